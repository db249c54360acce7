using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using pelterel.Valviza;
using Shop;

namespace Valviza.Tests
{
    /// <summary>
    /// A new SQL Server Compact database file (through the stand-in) with the example's tables.
    /// </summary>
    internal static class ShopDatabase
    {
        public static string File(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public static string CreateSqlCe()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sdf");
            string connection = "Data Source=" + file;
            string script = System.IO.File.ReadAllText(File("Shop.sqlce.sql")) + System.IO.File.ReadAllText(File("TransactionLog.SqlCe.sql"));
            foreach (string statement in script.Split(';'))
            {
                if (statement.Trim().Length > 0)
                    Query(connection, statement);
            }
            return connection;
        }

        /// <summary>Runs one SQL CE statement and gives the rows it returns.</summary>
        public static List<object[]> Query(string connection, string text, params DbParameter[] parameters)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlCeConnection cn = new SqlCeConnection(connection))
            {
                cn.Open();
                SqlCeCommand command = new SqlCeCommand(text, cn);
                command.Parameters.AddRange(parameters);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public static ShopModel OpenSqlCe(bool syncTracking = false)
        {
            return new ShopModel(new SqlCeProvider(CreateSqlCe()), syncTracking);
        }
    }
}
