// Stand-in for Microsoft SQL Server: runs a T-SQL batch on SQLite. Statements begin on a new line
// (or after ';'); transactions, if/begin/end, return, set of variables and exec of procedures are
// run here, other statements go to SQLite with the T-SQL dialect rewritten: top, @@error,
// getdate(), user_name(), scope_identity(), the dbo schema, (max) and int identity(1,1) primary
// key in DDL, and calls of table functions. Procedures and table functions are the rows of the
// table routines (name, params, body) of the database file: params lists the @names in order, and
// body is SQLite SQL over them. A procedure sends the rows of its body's result sets; its output
// parameters and return value come from the columns of the last row (named as the parameter, with
// or without @, and return).
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    internal sealed class Batch
    {
        private static readonly Regex _token = new Regex(@"(\s+|--[^\n]*|/\*[\s\S]*?\*/)|([Nn]?'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|@@?\w+|\d+(?:\.\d+)?(?:[eE][-+]?\d+)?|\w+|<>|<=|>=|!=|\|\||[\s\S])");
        private static readonly string[] _starts = { "select", "insert", "update", "delete", "exec", "execute", "if", "begin", "commit", "rollback", "return", "end", "create", "drop", "alter" };

        private sealed class Routine
        {
            public string[] Parameters;
            public string Body;
        }

        private sealed class Failure : Exception
        {
            public readonly int Number;

            public Failure(int number, string message) : base(message) { Number = number; }
        }

        private readonly Session _session;
        private readonly Dictionary<string, Variable> _variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Routine> _routines;
        private int _error;

        public Batch(Session session, List<Variable> variables)
        {
            _session = session;
            foreach (Variable variable in variables)
                _variables[variable.Name] = variable;
        }

        /// <summary>Runs the statements; an error is sent and sets @@error, and the batch goes on.</summary>
        public int Run(string text)
        {
            List<List<string>> statements = Split(text);
            for (int pc = 0; pc < statements.Count; pc++)
            {
                List<string> s = statements[pc];
                try
                {
                    switch (s[0].ToLowerInvariant())
                    {
                        case "if":
                            // Only the one statement or begin ... end block after a false
                            // condition is skipped. An else branch is not handled here, unlike
                            // T-SQL's IF ... ELSE; else stays a token of whichever statement it
                            // follows.
                            if (Convert.ToInt64(this.Evaluate(new[] { "case", "when" }.Concat(s.Skip(1)).Concat(new[] { "then", "1", "else", "0", "end" }).ToList())) == 0)
                                pc = Skip(statements, pc + 1);
                            break;
                        case "begin":
                            if (s.Count > 1)
                                this.Transaction("begin");
                            break;
                        case "end":
                            break;
                        case "commit":
                        case "rollback":
                            this.Transaction(s[0].ToLowerInvariant());
                            break;
                        case "return":
                            return s.Count > 1 ? Convert.ToInt32(this.Evaluate(s.GetRange(1, s.Count - 1))) : 0;
                        case "set":
                            // Only set @variable = expression is run here; any other set, such as
                            // set nocount on, is ignored, while SQL Server applies it.
                            if (s.Count > 3 && s[1].StartsWith("@") && s[2] == "=")
                            {
                                Variable variable = this.Find(s[1]);
                                variable.Value = variable.Type.Coerce(this.Evaluate(s.GetRange(3, s.Count - 3)));
                            }
                            break;
                        case "exec":
                        case "execute":
                            this.Exec(s);
                            break;
                        default:
                            using (SqliteCommand command = this.Command(Rewrite(s)))
                                this.Send(command);
                            break;
                    }
                    _error = 0;
                }
                catch (Exception e)
                {
                    Failure failure = e as Failure;
                    // Any exception other than Failure, including every SQLite error, is reported
                    // as number 50000. SQL Server gives each error its own number, such as 2627
                    // for a duplicate primary key, and it ends the batch on some errors, such as a
                    // failed conversion, where this stub runs on.
                    _error = failure != null ? failure.Number : 50000;
                    _session.Error(_error, e.Message.Replace("\r", string.Empty).Replace("SQLite error\n", string.Empty));
                    _session.StatementDone(true, -1);
                }
            }
            return 0;
        }

        private static List<string> Tokens(string text)
        {
            return _token.Matches(text).Cast<Match>().Where(it => it.Groups[2].Success).Select(it => it.Value).ToList();
        }

        /// <summary>
        /// Splits the batch into statements: at ';' and where a statement keyword (or set of a
        /// variable) opens a line outside brackets.
        /// </summary>
        private static List<List<string>> Split(string text)
        {
            List<List<string>> result = new List<List<string>>();
            List<string> current = new List<string>();
            List<string> tokens = new List<string>();
            List<bool> lineStarts = new List<bool>();
            bool lineStart = true;
            foreach (Match match in _token.Matches(text))
            {
                if (match.Groups[1].Success)
                    lineStart |= match.Value.Contains("\n");
                else
                {
                    tokens.Add(match.Value);
                    lineStarts.Add(lineStart);
                    lineStart = false;
                }
            }
            int depth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i], lower = token.ToLowerInvariant();
                bool starts = lineStarts[i] && (_starts.Contains(lower) || lower == "set" && i + 1 < tokens.Count && tokens[i + 1].StartsWith("@"));
                if (depth == 0 && current.Count > 0 && (token == ";" || starts))
                {
                    result.Add(current);
                    current = new List<string>();
                }
                depth += token == "(" ? 1 : token == ")" ? -1 : 0;
                if (token != ";")
                    current.Add(token);
            }
            if (current.Count > 0)
                result.Add(current);
            return result;
        }

        /// <summary>The last statement that a false if skips: the next one, or its begin ... end block.</summary>
        private static int Skip(List<List<string>> statements, int index)
        {
            if (index >= statements.Count || statements[index][0].ToLowerInvariant() != "begin" || statements[index].Count > 1)
                return index;
            for (int depth = 0; index < statements.Count; index++)
            {
                string first = statements[index][0].ToLowerInvariant();
                if (first == "begin" && statements[index].Count == 1)
                    depth++;
                else if (first == "end" && --depth == 0)
                    break;
            }
            return index;
        }

        private void Transaction(string action)
        {
            if (action == "begin")
            {
                if (_session.TranCount++ == 0)
                    this.Execute("begin");
            }
            else if (_session.TranCount == 0)
                throw new Failure(action == "commit" ? 3902 : 3903, string.Format("The {0} TRANSACTION request has no corresponding BEGIN TRANSACTION.", action.ToUpperInvariant()));
            else if (action == "rollback")
            {
                _session.TranCount = 0;
                this.Execute("rollback");
            }
            else if (--_session.TranCount == 0)
                this.Execute("commit");
        }

        private void Execute(string text)
        {
            using (SqliteCommand command = _session.Connection.CreateCommand())
            {
                command.CommandText = text;
                command.ExecuteNonQuery();
            }
        }

        private Variable Find(string name)
        {
            Variable result;
            if (!_variables.TryGetValue(name, out result))
                throw new Failure(137, string.Format("Must declare the scalar variable \"{0}\".", name));
            return result;
        }

        /// <summary>The value of a T-SQL expression.</summary>
        private object Evaluate(List<string> expression)
        {
            using (SqliteCommand command = this.Command(Rewrite(new[] { "select" }.Concat(expression).ToList())))
            using (SqliteDataReader reader = command.ExecuteReader())
                return reader.Read() ? reader.GetValue(0) : DBNull.Value;
        }

        /// <summary>
        /// exec [@r =] name args: positional or @name = value arguments, output ones taking the
        /// columns of the last row the body returns, @r its return column (0 without one).
        /// </summary>
        private void Exec(List<string> s)
        {
            int i = 1;
            string result = null;
            if (s.Count > 2 && s[1].StartsWith("@") && s[2] == "=")
            {
                result = s[1];
                i = 3;
            }
            while (i + 1 < s.Count && s[i + 1] == ".")
                i += 2;
            string name = s[i++].Trim('[', ']');
            Routine routine = this.Lookup(name);
            if (routine == null)
                throw new Failure(2812, string.Format("Could not find stored procedure '{0}'.", name));
            // Parameters not given an argument are bound as DBNull with no check; SQL Server fails
            // such a call with error 201 when the parameter has no default.
            Dictionary<string, object> values = routine.Parameters.ToDictionary(it => it, it => (object)DBNull.Value, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> outputs = new Dictionary<string, string>();
            List<List<string>> arguments = Arguments(s.GetRange(i, s.Count - i));
            for (int position = 0; position < arguments.Count; position++)
            {
                List<string> argument = arguments[position];
                string parameter = position < routine.Parameters.Length ? routine.Parameters[position] : null;
                // A positional argument after a named one is accepted here, although SQL Server
                // rejects it.
                if (argument.Count > 2 && argument[0].StartsWith("@") && argument[1] == "=")
                {
                    parameter = argument[0];
                    argument = argument.GetRange(2, argument.Count - 2);
                    if (!values.ContainsKey(parameter))
                        throw new Failure(8145, string.Format("{0} is not a parameter for procedure {1}.", parameter, name));
                }
                if (parameter == null)
                    throw new Failure(8144, string.Format("Procedure or function {0} has too many arguments specified.", name));
                string last = argument[argument.Count - 1].ToLowerInvariant();
                if (last == "output" || last == "out")
                {
                    argument = argument.GetRange(0, argument.Count - 1);
                    outputs[parameter] = argument[0];
                }
                values[parameter] = this.Evaluate(argument);
            }

            Dictionary<string, object> row;
            using (SqliteCommand command = _session.Connection.CreateCommand())
            {
                command.CommandText = routine.Body;
                foreach (KeyValuePair<string, object> value in values)
                    command.Parameters.Add(new SqliteParameter(value.Key, value.Value));
                row = this.Send(command);
            }
            object data;
            foreach (KeyValuePair<string, string> output in outputs)
            {
                if (row.TryGetValue(output.Key.TrimStart('@'), out data))
                {
                    Variable variable = this.Find(output.Value);
                    variable.Value = variable.Type.Coerce(data);
                }
            }
            if (result != null)
            {
                Variable variable = this.Find(result);
                variable.Value = variable.Type.Coerce(row.TryGetValue("return", out data) ? data : 0);
            }
        }

        /// <summary>The comma-separated parts of a list, outside brackets.</summary>
        private static List<List<string>> Arguments(List<string> tokens)
        {
            List<List<string>> result = new List<List<string>>();
            List<string> current = new List<string>();
            int depth = 0;
            foreach (string token in tokens)
            {
                if (token == "," && depth == 0)
                {
                    result.Add(current);
                    current = new List<string>();
                    continue;
                }
                depth += token == "(" ? 1 : token == ")" ? -1 : 0;
                current.Add(token);
            }
            if (current.Count > 0)
                result.Add(current);
            return result;
        }

        private Routine Lookup(string name)
        {
            if (_routines == null)
            {
                _routines = new Dictionary<string, Routine>(StringComparer.OrdinalIgnoreCase);
                using (SqliteCommand command = _session.Connection.CreateCommand())
                {
                    command.CommandText = "select name from sqlite_master where type = 'table' and name = 'routines'";
                    if (command.ExecuteScalar() != null)
                    {
                        command.CommandText = "select name, params, body from routines";
                        using (SqliteDataReader reader = command.ExecuteReader())
                            while (reader.Read())
                                _routines[reader.GetString(0)] = new Routine() { Parameters = (reader.IsDBNull(1) ? string.Empty : reader.GetString(1)).Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), Body = reader.GetString(2) };
                    }
                }
            }
            Routine result;
            _routines.TryGetValue(name, out result);
            return result;
        }

        /// <summary>Rewrites a T-SQL statement for SQLite.</summary>
        private string Rewrite(List<string> t)
        {
            StringBuilder text = new StringBuilder();
            Dictionary<int, string> limits = new Dictionary<int, string>();
            bool identity = false;
            for (int i = 0; i <= t.Count; i++)
            {
                string limit;
                if (limits.TryGetValue(i, out limit))
                    text.Append(limit);
                if (i == t.Count)
                    break;
                string token = t[i], lower = token.ToLowerInvariant();
                string next = i + 1 < t.Count ? t[i + 1] : string.Empty;
                bool call = next == "(" && i + 2 < t.Count && t[i + 2] == ")";
                if (lower == "@@error")
                    token = "@__error";
                else if (call && (lower == "getdate" || lower == "user_name" || lower == "scope_identity"))
                {
                    // scope_identity() becomes last_insert_rowid(), which gives the connection's
                    // last inserted rowid, or 0 before any insert. SQL Server instead gives the
                    // last identity value of the current scope, or null.
                    token = lower == "getdate" ? "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')" : lower == "user_name" ? "@__user" : "last_insert_rowid()";
                    i += 2;
                }
                else if ((lower == "dbo" || lower == "[dbo]") && next == ".")
                {
                    token = string.Empty;
                    i++;
                }
                else if (lower.StartsWith("n'"))
                    token = token.Substring(1);
                else if (token == "(" && next.ToLowerInvariant() == "max" && i + 2 < t.Count && t[i + 2] == ")")
                {
                    token = string.Empty;
                    i += 2;
                }
                else if (lower == "identity" && next == "(")
                {
                    identity = true;
                    token = string.Empty;
                    while (t[i] != ")")
                        i++;
                    text.Replace(" int ", " integer ", text.Length - 5, 5);
                }
                else if (lower == "key" && identity)
                {
                    identity = false;
                    token = "key autoincrement";
                }
                else if (lower == "top" && i > 0 && (t[i - 1].ToLowerInvariant() == "select" || t[i - 1].ToLowerInvariant() == "distinct"))
                {
                    string count = next == "(" ? t[i + 2] : next;
                    i += next == "(" ? 3 : 1;
                    int end = i + 1;
                    for (int depth = 0; end < t.Count && (t[end] != ")" || depth-- > 0); end++)
                        depth += t[end] == "(" ? 1 : 0;
                    limits[end] = (limits.ContainsKey(end) ? limits[end] : string.Empty) + " limit " + count;
                    token = string.Empty;
                }
                else if (next == "(" && this.Lookup(token.Trim('[', ']')) != null)
                {
                    Routine routine = this.Lookup(token.Trim('[', ']'));
                    int end = i + 2;
                    for (int depth = 0; t[end] != ")" || depth-- > 0; end++)
                        depth += t[end] == "(" ? 1 : 0;
                    List<List<string>> arguments = Arguments(t.GetRange(i + 2, end - i - 2));
                    List<string> body = Tokens(routine.Body);
                    for (int b = 0; b < body.Count; b++)
                    {
                        int index = Array.FindIndex(routine.Parameters, it => string.Equals(it, body[b], StringComparison.OrdinalIgnoreCase));
                        if (index >= 0 && index < arguments.Count)
                            body[b] = "(" + this.Rewrite(arguments[index]) + ")";
                    }
                    token = "(" + string.Join(" ", body) + ")";
                    i = end;
                }
                text.Append(' ').Append(token).Append(' ');
            }
            return text.ToString();
        }

        /// <summary>A SQLite command for rewritten text, with the variables it names bound.</summary>
        private SqliteCommand Command(string text)
        {
            SqliteCommand result = _session.Connection.CreateCommand();
            result.CommandText = text;
            foreach (string name in Tokens(text).Where(it => it.StartsWith("@")).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                object value = name == "@__error" ? _error : name == "@__user" ? _session.User : this.Find(name).Value;
                result.Parameters.Add(new SqliteParameter(name, value));
            }
            return result;
        }

        /// <summary>
        /// Runs a command and sends each result set it gives (or its count of changed rows). The
        /// last row sent comes back by column name (without a leading @).
        /// </summary>
        private Dictionary<string, object> Send(SqliteCommand command)
        {
            Dictionary<string, object> last = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                bool any = false;
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    any = true;
                    List<string> names = new List<string>();
                    List<TdsType> types = new List<TdsType>();
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        names.Add(reader.GetName(i));
                        types.Add(ColumnType(reader.GetDataTypeName(i) ?? string.Empty, rows.Select(it => it[i]).Where(it => !(it is DBNull)).ToList()));
                        foreach (object[] row in rows)
                        {
                            row[i] = types[i].Coerce(row[i]);
                            last[names[i].TrimStart('@')] = row[i];
                        }
                    }
                    _session.Result(names, types, rows);
                    _session.StatementDone(false, rows.Count);
                }
                while (reader.NextResult());
                if (!any)
                    _session.StatementDone(false, reader.RecordsAffected);
            }
            return last;
        }

        /// <summary>
        /// The type of a column: from its declared SQL type, or for an expression from its values
        /// (integers are int when they fit, as SQL Server's integer expressions).
        /// </summary>
        private static TdsType ColumnType(string declared, List<object> values)
        {
            Match match = Regex.Match(declared.ToLowerInvariant(), @"^\s*(\w*)\s*(?:\(\s*\d+\s*(?:,\s*(\d+)\s*)?\))?");
            byte scale = match.Groups[2].Success ? byte.Parse(match.Groups[2].Value) : (byte)0;
            Type type;
            switch (match.Groups[1].Value)
            {
                case "int": case "integer": type = typeof(int); break;
                case "bigint": type = typeof(long); break;
                case "smallint": type = typeof(short); break;
                case "tinyint": type = typeof(byte); break;
                case "bit": type = typeof(bool); break;
                case "uniqueidentifier": type = typeof(Guid); break;
                case "datetime": case "datetime2": case "smalldatetime": case "date": type = typeof(DateTime); break;
                case "money": case "smallmoney": type = typeof(decimal); scale = 4; break;
                case "decimal": case "numeric": type = typeof(decimal); break;
                case "float": type = typeof(double); break;
                case "real": type = typeof(float); break;
                case "binary": case "varbinary": case "image": case "blob": type = typeof(byte[]); break;
                case "":
                    // An expression column with no non-null values is typed as string here, while
                    // SQL Server types an expression column from the expression itself.
                    type = values.Count == 0 ? typeof(string) : values[0].GetType();
                    if (type == typeof(long) && values.All(it => it is long && (long)it >= int.MinValue && (long)it <= int.MaxValue))
                        type = typeof(int);
                    break;
                default: type = typeof(string); break;
            }
            return TdsType.For(type, scale);
        }
    }
}
