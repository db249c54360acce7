// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): commands. The SQL CE dialect
// that the callers send is rewritten for SQLite before it runs.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Text;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex _top = new Regex(@"\bselect(\s+distinct)?\s+top\s*(\(\s*(\d+)\s*\)|(\d+))", RegexOptions.IgnoreCase);
        private static readonly Regex _identityColumn = new Regex(@"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+primary\s+key)?", RegexOptions.IgnoreCase);
        private SqlCeConnection _connection;
        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();

        public SqlCeCommand() { this.CommandText = string.Empty; this.CommandType = CommandType.Text; }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : this()
        {
            this.CommandText = commandText;
            _connection = connection;
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlCeParameterCollection Parameters { get { return _parameters; } }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }

        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel() { }

        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() { return new SqlCeParameter(); }

        public override int ExecuteNonQuery()
        {
            lock (this.Shared)
            {
                using (SqliteCommand command = this.Translate())
                {
                    int result = command.ExecuteNonQuery();
                    this.KeepIdentity();
                    return result;
                }
            }
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = this.ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        /// <summary>
        /// The behavior argument is ignored, so CloseConnection, for one, leaves the connection
        /// open when the reader closes; SQL Server Compact closes it.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            lock (this.Shared)
            {
                SqliteCommand command = this.Translate();
                SqlCeDataReader result = new SqlCeDataReader(command, command.ExecuteReader());
                this.KeepIdentity();
                return result;
            }
        }

        private SqlCeConnection.Store Shared
        {
            get
            {
                if (_connection == null || _connection.State != ConnectionState.Open)
                    throw new InvalidOperationException("The command needs an open connection.");
                return _connection.Shared;
            }
        }

        /// <summary>
        /// Makes the SQLite command: the text in SQLite's dialect and the parameters it names.
        /// </summary>
        private SqliteCommand Translate()
        {
            // TableDirect commands, which SQL Server Compact accepts, throw here as well, as
            // stored procedures do.
            if (this.CommandType != CommandType.Text)
                throw new NotSupportedException("SQL Server Compact runs text commands only.");
            string text = Rewrite(this.CommandText);
            SqliteCommand result = _connection.Shared.Connection.CreateCommand();
            result.CommandText = text;
            foreach (SqlCeParameter parameter in _parameters)
            {
                string name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                if (Regex.IsMatch(text, Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase))
                {
                    SqliteParameter p = new SqliteParameter(name, parameter.DbType);
                    p.Value = parameter.Value ?? DBNull.Value;
                    result.Parameters.Add(p);
                }
            }
            if (text.Contains("@__identity"))
                result.Parameters.Add(new SqliteParameter("@__identity", _connection.Identity));
            return result;
        }

        /// <summary>
        /// An insert of this logical connection sets its @@identity; inserts of other connections don't.
        /// </summary>
        private void KeepIdentity()
        {
            if (this.CommandText.TrimStart().StartsWith("insert", StringComparison.OrdinalIgnoreCase))
            {
                using (SqliteCommand command = _connection.Shared.Connection.CreateCommand())
                {
                    command.CommandText = "select last_insert_rowid()";
                    _connection.Identity = command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Rewrites the SQL CE dialect: top(N) becomes limit N at the end of its select, @@identity is the
        /// connection's own value, getdate() the local time, and an int identity column SQLite's
        /// autoincrement key.
        /// </summary>
        internal static string Rewrite(string text)
        {
            text = Regex.Replace(text, @"@@identity\b", "@__identity", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bgetdate\s*\(\s*\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            text = _identityColumn.Replace(text, "integer primary key autoincrement");
            Match top;
            while ((top = _top.Match(text)).Success)
            {
                string count = top.Groups[3].Success ? top.Groups[3].Value : top.Groups[4].Value;
                int end = EndOfSelect(text, top.Index + top.Length);
                StringBuilder sb = new StringBuilder(text);
                sb.Insert(end, " limit " + count + " ");
                sb.Remove(top.Index, top.Length);
                sb.Insert(top.Index, "select" + top.Groups[1].Value);
                text = sb.ToString();
            }
            return text;
        }

        /// <summary>
        /// The position where a select that starts before <paramref name="start"/> ends: the closing
        /// bracket of its subquery, a ';' or the end of the text.
        /// </summary>
        private static int EndOfSelect(string text, int start)
        {
            int depth = 0;
            char quote = '\0';
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                    quote = c;
                else if (c == '(')
                    depth++;
                else if (c == ')' && depth-- == 0)
                    return i;
                else if (c == ';' && depth == 0)
                    return i;
            }
            return text.Length;
        }
    }
}
