using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using Microsoft.CSharp;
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

        /// <summary>Runs a load with DbDebugInfo recording the commands it sends.</summary>
        public static T Recorded<T>(Func<T> load)
        {
            DbDebugInfo.IsStarted = true;
            try
            {
                return load();
            }
            finally
            {
                DbDebugInfo.IsStarted = false;
            }
        }

        /// <summary>Compiles the code generated from a design model and opens its model over a new SQL CE database.</summary>
        public static dynamic OpenGenerated(pelterel.Valviza.Design.Model design)
        {
            // The runtime keeps item information by type name, so each compiled model gets a namespace of its own.
            design.Namespace = "Generated" + Guid.NewGuid().ToString("N");
            CompilerParameters parameters = new CompilerParameters(new[] { "System.dll", "System.Data.dll", "System.Xml.dll", "System.Drawing.dll", typeof(BaseModel).Assembly.Location }) { GenerateInMemory = true };
            Type model = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, design.GenerateCode()).CompiledAssembly.GetType(design.Namespace + ".ShopModel");
            return Activator.CreateInstance(model, new SqlCeProvider(CreateSqlCe()), false);
        }

        public static ShopModel OpenSqlCe(bool syncTracking = false)
        {
            return new ShopModel(new SqlCeProvider(CreateSqlCe()), syncTracking);
        }
    }
}
