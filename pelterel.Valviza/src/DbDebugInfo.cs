using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace pelterel.Valviza
{
    /// <summary>
    /// Класс, обеспечивающий отладку баз данных
    /// </summary>
    public class DbDebugInfo
    {
        /// <summary>
        /// Возвращает признак, указывающий на то, что отладка запущена
        /// </summary>
        public static bool IsStarted { get; set; }

        /// <summary>
        /// Возвращает список произошедших обращений к базе данных
        /// </summary>
        /// <remarks>A copy taken under the log's lock, so commands run while it is read do not change it.</remarks>
        public static List<DbDebugInfo> Info { get { lock (_lockObject) { return new List<DbDebugInfo>(_info); } } }

        /// <summary>
        /// Создает экземпляр класса DbDebugInfo
        /// </summary>
        /// <param name="command">Запрос к базе данных</param>
        /// <param name="error">Произошедшая ошибка</param>
        private DbDebugInfo(DbCommand command, Exception error)
        {
            // The connection must already be set on the command, since its connection string is
            // read here.
            CoreException.CheckEmpty("command", command);
            Time = DateTime.Now;
            ConnectionString = command.Connection.ConnectionString;
            CommandText = command.CommandText;
            Parameters = new List<DbParameter>();
            // Parameter objects are kept as references, so later changes to the command's
            // parameters show up in this record.
            foreach (DbParameter param in command.Parameters) { Parameters.Add(param); }
            Error = error;
        }

        /// <summary>
        /// Добавляет запись по обращению к базе данных
        /// </summary>
        private static void AddInfo(DbDebugInfo info)
        {
            // Commands may run on several threads, so every access to the shared log goes through
            // the same lock.
            lock (_lockObject)
            {
                _info.Add(info);
            }
        }

        /// <summary>
        /// Выполняет запрос к базе данных, возвращает результат и, если включена отладка, фиксирует информацию об обращении к базе данных
        /// </summary>
        /// <param name="command">Запрос к базе данных</param>
        internal static DbDataReader ExecuteReader(DbCommand command)
        {
            DbDataReader reader = null;

            // The flag is read once per call; toggling it mid-call affects only later commands.
            if (IsStarted)
            {
                try
                {
                    reader = command.ExecuteReader();
                    // The record is added only after the reader opens, so a failed open is logged
                    // once, by the catch below.
                    AddInfo(new DbDebugInfo(command, null));
                }
                catch (Exception ex)
                {
                    AddInfo(new DbDebugInfo(command, ex));
                    // Rethrowing with "throw" keeps the original stack trace.
                    throw;
                }
            }
            else
            {
                reader = command.ExecuteReader();
            }

            return reader;
        }

        /// <summary>
        /// Выполняет запрос к базе данных и, если включена отладка, фиксирует информацию об обращении к базе данных
        /// </summary>
        /// <param name="command">Запрос к базе данных</param>
        internal static void ExecuteNonQuery(DbCommand command)
        {
            if (IsStarted)
            {
                try
                {
                    command.ExecuteNonQuery();
                    AddInfo(new DbDebugInfo(command, null));
                }
                catch (Exception ex)
                {
                    AddInfo(new DbDebugInfo(command, ex));
                    // Rethrowing with "throw" keeps the original stack trace.
                    throw;
                }
            }
            else
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Очищает журнал обращения к базе данных
        /// </summary>
        public static void Clear()
        {
            lock (_lockObject)
            {
                _info.Clear();
            }
        }

        /// <summary>
        /// Сохраняет журнал в файл
        /// </summary>
        /// <param name="filename">Имя файла</param>
        public static void Save(string filename)
        {
            StringBuilder text;
            string sep;

            // The whole log is built and written under the lock, so records added during a save
            // wait until the file is written.
            lock (_lockObject)
            {
                text = new StringBuilder();

                foreach (DbDebugInfo info in _info)
                {
                    // A separator goes before every record except the first, so an empty log
                    // writes an empty file.
                    if (text.Length > 0) { text.AppendLine("********"); }
                    text.AppendLine(XString.Values("Time: {0}", info.Time));
                    text.AppendLine(XString.Values("Connection: {0}", HidePassword(info.ConnectionString)));
                    text.AppendLine(XString.Values("Command: {0}", info.CommandText));
                    text.Append("Parameters: ");
                    if (info.Parameters != null && info.Parameters.Count > 0)
                    {
                        sep = "";
                        foreach (DbParameter param in info.Parameters)
                        {
                            // Doubled braces are meant to print literal braces around name, type
                            // and value; whether this works depends on XString.Values.
                            text.Append(XString.Values("{0}{{1}, {2}, {3}}", sep, param.ParameterName, param.DbType, param.Value));
                            // Parameters after the first are prefixed with a semicolon, giving
                            // "{a, ...};{b, ...}".
                            sep = ";";
                        }
                    }
                    text.AppendLine();
                    text.AppendLine(XString.Values("Error: {0}", info.Error));
                }

                System.IO.File.WriteAllText(filename, text.ToString());
            }
        }

        /// <summary>
        /// Скрывает пароль в строке подключения
        /// </summary>
        /// <param name="connectionString">Строка подключения</param>
        private static string HidePassword(string connectionString)
        {
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                // Covers the usual password keywords plus the SQL Server Compact one.
                foreach (string key in new string[] { "Password", "Pwd", "ssce:database password" })
                {
                    if (builder.ContainsKey(key)) { builder[key] = "*****"; }
                }
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                return connectionString;
            }
        }

        /// <summary>
        /// Возвращает время обращения к базе данных
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// Возвращает строку подключения к базе данных
        /// </summary>
        public string ConnectionString { get; private set; }
        
        /// <summary>
        /// Возвращает запрос к базе данных
        /// </summary>
        public string CommandText { get; private set; }

        /// <summary>
        /// Возвращает список параметров запроса
        /// </summary>
        public List<DbParameter> Parameters { get; private set; }

        /// <summary>
        /// Возвращает произошедшую ошибку
        /// </summary>
        public Exception Error { get; private set; }

        #region

        private static List<DbDebugInfo> _info = new List<DbDebugInfo>();

        private static object _lockObject = new object();
        #endregion
    }
}
