// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): parameters.
namespace System.Data.SqlServerCe
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;

    public sealed class SqlCeParameter : DbParameter
    {
        private DbType _dbType = DbType.String;
        private SqlDbType _sqlDbType = SqlDbType.NVarChar;

        public SqlCeParameter() { this.ParameterName = string.Empty; this.SourceColumn = string.Empty; }

        public SqlCeParameter(string parameterName, object value) : this()
        {
            this.ParameterName = parameterName;
            this.Value = value;
            if (value != null && value != DBNull.Value)
                this.DbType = Type.GetTypeCode(value.GetType()) == TypeCode.Object ? (value is Guid ? DbType.Guid : value is byte[] ? DbType.Binary : DbType.Object) : (DbType)Enum.Parse(typeof(DbType), Type.GetTypeCode(value.GetType()).ToString());
        }

        public override DbType DbType
        {
            get { return _dbType; }
            // Every DbType other than Binary sets NVarChar here, whereas SQL Server Compact's
            // parameter sets the matching SqlDbType, such as Int for Int32.
            set { _dbType = value; _sqlDbType = value == DbType.Binary ? SqlDbType.VarBinary : SqlDbType.NVarChar; }
        }

        /// <summary>The SQL CE type; only image is told apart from the DbType, as a binary value.</summary>
        public SqlDbType SqlDbType
        {
            get { return _sqlDbType; }
            // Only the binary kinds change DbType here; in SQL Server Compact every SqlDbType sets
            // its matching DbType, such as Int32 for Int.
            set { _sqlDbType = value; _dbType = value == SqlDbType.Image || value == SqlDbType.VarBinary || value == SqlDbType.Binary ? DbType.Binary : _dbType; }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value { get; set; }

        public override void ResetDbType() { this.DbType = DbType.String; }
    }

    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly List<SqlCeParameter> _items = new List<SqlCeParameter>();

        public SqlCeParameter AddWithValue(string parameterName, object value)
        {
            SqlCeParameter result = new SqlCeParameter(parameterName, value);
            _items.Add(result);
            return result;
        }

        public override int Count { get { return _items.Count; } }

        public override object SyncRoot { get { return ((ICollection)_items).SyncRoot; } }

        public override int Add(object value)
        {
            _items.Add((SqlCeParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                this.Add(value);
        }

        public override void Clear() { _items.Clear(); }

        public override bool Contains(object value) { return _items.Contains(value as SqlCeParameter); }

        public override bool Contains(string value) { return this.IndexOf(value) != -1; }

        public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }

        public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }

        public override int IndexOf(object value) { return _items.IndexOf(value as SqlCeParameter); }

        public override int IndexOf(string parameterName) { return _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase)); }

        public override void Insert(int index, object value) { _items.Insert(index, (SqlCeParameter)value); }

        public override void Remove(object value) { _items.Remove(value as SqlCeParameter); }

        public override void RemoveAt(int index) { _items.RemoveAt(index); }

        public override void RemoveAt(string parameterName) { _items.RemoveAt(this.IndexOf(parameterName)); }

        protected override DbParameter GetParameter(int index) { return _items[index]; }

        protected override DbParameter GetParameter(string parameterName) { return _items[this.IndexOf(parameterName)]; }

        protected override void SetParameter(int index, DbParameter value) { _items[index] = (SqlCeParameter)value; }

        protected override void SetParameter(string parameterName, DbParameter value) { _items[this.IndexOf(parameterName)] = (SqlCeParameter)value; }
    }
}
