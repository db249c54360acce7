/*
 * Reads table metadata from a SQL Server Compact database into design model objects, as an
 * override of BaseProviderSchema. GetTableItems and GetTableItemFields each open a
 * SqlCeConnection, run query text stored in Resources, map every row and then close the
 * connection. The overrides for views, functions, procedures and logic procedures return new empty
 * lists, so callers get no entries rather than null.
 */
using System;
using System.Collections.Generic;

namespace pelterel.Valviza.Design
{
    class MS_SQL_Server_Ce_Schema : BaseProviderSchema
    {
        /// <summary>
        /// Only server and password go into the string, with server as the Data Source. The
        /// database, integrated and user arguments are not used.
        /// </summary>
        public override string GetConnectionString(string server, string database, bool integrated, string user, string password)
        {
            var connectionString = XString.Values("Data Source={0};Password={1}",
                server, password);

            return connectionString;
        }


        public override List<Item> GetTableItems(string connectionString)
        {
            var items = new List<Item>();
            var cn = new System.Data.SqlServerCe.SqlCeConnection(connectionString);
            var cm = new System.Data.SqlServerCe.SqlCeCommand();
            cm.Connection = cn;
            cm.CommandText = Resources.MS_SQL_Server_Ce_TableItems;

            cn.Open();

            var reader = cm.ExecuteReader();
            while (reader.Read())
            {
                var item = new Item();
                // IsDbNull is given null as the fallback for these string columns.
                item.Name = IsDbNull<string>(reader["Name"], null);
                item.Description = IsDbNull<string>(reader["Description"], null);

                // Each table becomes an item that reads from and writes to that same table,
                // through a matching Table source and Table target.
                item.Sources.Add(new Source() { DbObject = item.Name, Type = SourceTypes.Table });
                item.Target = new Target() { DbObject = item.Name, Type = TargetTypes.Table };

                items.Add(item);
            }

            cn.Close();

            return items;
        }

        public override List<Field> GetTableItemFields(string connectionString, string name)
        {
            var items = new List<Field>();
            var cn = new System.Data.SqlServerCe.SqlCeConnection(connectionString);
            var cm = new System.Data.SqlServerCe.SqlCeCommand();
            cm.Connection = cn;
            cm.CommandText = Resources.MS_SQL_Server_Ce_TableItemFields;

            // The query text holds a #name token. With a name, the token becomes the @name
            // parameter bound to that value. With a null or empty name, it becomes the column
            // reference t.[table_name] and no parameter is added.
            if (!string.IsNullOrEmpty(name))
            {
                cm.CommandText = cm.CommandText.Replace("#name", "@name");
                cm.Parameters.AddWithValue("@name", name);
            }
            else
            {
                cm.CommandText = cm.CommandText.Replace("#name", "t.[table_name]");
            }

            cn.Open();

            var reader = cm.ExecuteReader();
            while (reader.Read())
            {
                var item = new Field();
                // FirstToUpper is applied to the column name. The three flag columns fall back to
                // false.
                item.Name = IsDbNull<string>(reader["Name"], null).FirstToUpper();
                item.Description = IsDbNull<string>(reader["Description"], null);

                item.IsKey = IsDbNull<bool>(reader["IsKey"], false);
                item.IsNullable = IsDbNull<bool>(reader["IsNullable"], false);
                item.IsIdentity = IsDbNull<bool>(reader["IsIdentity"], false);

                // The type name read from the database is mapped to a field type by
                // XFieldTypes.GetTypeByDbType.
                item.Type = XFieldTypes.GetTypeByDbType(IsDbNull<string>(reader["Type"], null));

                items.Add(item);
            }

            cn.Close();

            return items;
        }

        public override List<Item> GetViewItems(string connectionString)
        {
            var items = new List<Item>();

            return items;
        }

        public override List<Field> GetViewItemFields(string connectionString, string name)
        {
            var items = new List<Field>();

            return items;
        }

        public override List<Item> GetFunctionItems(string connectionString)
        {
            var items = new List<Item>();

            return items;
        }

        public override List<Field> GetFunctionItemFields(string connectionString, string name)
        {
            var items = new List<Field>();

            return items;
        }

        public override List<SourceParameter> GetFunctionItemParameters(string connectionString, string name)
        {
            var items = new List<SourceParameter>();

            return items;
        }

        public override List<Item> GetProcedureItems(string connectionString)
        {
            var items = new List<Item>();

            return items;
        }

        public override List<Field> GetProcedureItemFields(string connectionString, string name, List<SourceParameter> parameters)
        {
            var items = new List<Field>();

            return items;
        }

        public override List<SourceParameter> GetProcedureItemParameters(string connectionString, string name)
        {
            var items = new List<SourceParameter>();

            return items;
        }

        /// <summary>
        /// The empty list gives DbProceduresPage an empty tree, so that page raises SkipPage for
        /// this provider.
        /// </summary>
        public override List<Procedure> GetLogicProcedures(string connectionString)
        {
            var items = new List<Procedure>();

            return items;
        }

        public override List<ProcedureParameter> GetLogicProcedureParameters(string connectionString, string name)
        {
            var items = new List<ProcedureParameter>();

            return items;
        }
    }
}
