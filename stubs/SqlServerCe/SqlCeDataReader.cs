// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): the data reader. Values come
// back in the type of the declared column, as SQL CE gives them.
namespace System.Data.SqlServerCe
{
    using System.Collections;
    using System.Data.Common;
    using Mono.Data.Sqlite;

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteCommand _command;
        private readonly SqliteDataReader _reader;

        internal SqlCeDataReader(SqliteCommand command, SqliteDataReader reader)
        {
            _command = command;
            _reader = reader;
        }

        /// <summary>
        /// SQL CE knows no 64-bit "integer": such a column (an identity key) and an integer expression
        /// with no declared type are int, as in SQL CE.
        /// </summary>
        public override object GetValue(int ordinal)
        {
            object result = _reader.GetValue(ordinal);
            string declared = _reader.GetDataTypeName(ordinal);
            if (result is long && (string.IsNullOrEmpty(declared) || declared.Equals("integer", StringComparison.OrdinalIgnoreCase)) && (long)result >= int.MinValue && (long)result <= int.MaxValue)
                result = (int)(long)result;
            return result;
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, this.FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = this.GetValue(i);
            return count;
        }

        public override object this[int ordinal] { get { return this.GetValue(ordinal); } }

        public override object this[string name] { get { return this.GetValue(this.GetOrdinal(name)); } }

        public override int Depth { get { return 0; } }

        public override int FieldCount { get { return _reader.FieldCount; } }

        public override bool HasRows { get { return _reader.HasRows; } }

        public override bool IsClosed { get { return _reader.IsClosed; } }

        public override int RecordsAffected { get { return _reader.RecordsAffected; } }

        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(this.GetValue(ordinal)); }

        public override byte GetByte(int ordinal) { return Convert.ToByte(this.GetValue(ordinal)); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }

        public override char GetChar(int ordinal) { return Convert.ToChar(this.GetValue(ordinal)); }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }

        public override string GetDataTypeName(int ordinal) { return _reader.GetDataTypeName(ordinal); }

        public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(this.GetValue(ordinal)); }

        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(this.GetValue(ordinal)); }

        public override double GetDouble(int ordinal) { return Convert.ToDouble(this.GetValue(ordinal)); }

        /// <summary>
        /// The type comes from SQLite unchanged, so for a column whose values GetValue narrows to
        /// int it can name long; SQL Server Compact names the type of the values it returns.
        /// </summary>
        public override Type GetFieldType(int ordinal) { return _reader.GetFieldType(ordinal); }

        public override float GetFloat(int ordinal) { return Convert.ToSingle(this.GetValue(ordinal)); }

        public override Guid GetGuid(int ordinal) { return (Guid)this.GetValue(ordinal); }

        public override short GetInt16(int ordinal) { return Convert.ToInt16(this.GetValue(ordinal)); }

        public override int GetInt32(int ordinal) { return Convert.ToInt32(this.GetValue(ordinal)); }

        public override long GetInt64(int ordinal) { return Convert.ToInt64(this.GetValue(ordinal)); }

        public override string GetName(int ordinal) { return _reader.GetName(ordinal); }

        /// <summary>As in ADO.NET, a column that is not there throws; SQLite's reader answers -1.</summary>
        public override int GetOrdinal(string name)
        {
            int result = _reader.GetOrdinal(name);
            if (result < 0)
                throw new IndexOutOfRangeException(name);
            return result;
        }

        public override string GetString(int ordinal) { return (string)this.GetValue(ordinal); }

        public override DataTable GetSchemaTable() { return _reader.GetSchemaTable(); }

        public override bool IsDBNull(int ordinal) { return _reader.IsDBNull(ordinal); }

        public override bool NextResult() { return _reader.NextResult(); }

        public override bool Read() { return _reader.Read(); }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

        public override void Close()
        {
            _reader.Close();
            _command.Dispose();
        }
    }
}
