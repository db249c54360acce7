using System;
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
            using (SqlCeConnection cn = new SqlCeConnection(connection))
            {
                cn.Open();
                string script = System.IO.File.ReadAllText(File("Shop.sqlce.sql")) + System.IO.File.ReadAllText(File("TransactionLog.SqlCe.sql"));
                foreach (string statement in script.Split(';'))
                {
                    if (statement.Trim().Length > 0)
                        new SqlCeCommand(statement, cn).ExecuteNonQuery();
                }
            }
            return connection;
        }

        public static ShopModel OpenSqlCe(bool syncTracking = false)
        {
            return new ShopModel(new SqlCeProvider(CreateSqlCe()), syncTracking);
        }
    }
}
