/*
 * Reads SQL Server catalog metadata and turns it into the designer's Item, Field, SourceParameter,
 * Procedure and ProcedureParameter lists, and builds the connection string these reads use. Each
 * read method opens its own SqlConnection, runs a query text taken from Resources, maps every
 * returned row into one object and closes the connection, so no state is shared between calls.
 * Per-object methods pass the object name as the @name parameter, so a name returned by an Items
 * method can be fed back to get its fields or parameters. Procedure result columns are found
 * differently: the procedure itself is executed in SchemaOnly mode with every parameter bound to
 * DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Schema provider for SQL Server that overrides BaseProviderSchema; it holds no fields, so
    /// each override works only from the connection string and name it is given.
    /// </summary>
    class MS_SQL_Server_2008_Schema : BaseProviderSchema
    {
        /// <summary>
        /// Returns the string produced by SqlConnectionStringBuilder; for example server "srv",
        /// database "db" and integrated true yield a string with Data Source, Initial Catalog and
        /// Integrated Security=True and no credentials.
        /// </summary>
        public override string GetConnectionString(string server, string database, bool integrated, string user, string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.InitialCatalog = database;
            builder.IntegratedSecurity = integrated;

            // User and password are applied only for SQL authentication, so with integrated true
            // they are ignored even when non-null.
            if (!integrated)
            {
                builder.UserID = user;
                builder.Password = password;

            }

            return builder.ToString();
        }


        /// <summary>
        /// Each table row becomes one Item whose Name, Description, Source and Target are filled
        /// from that row; an empty query result gives an empty list.
        /// </summary>
        public override List<Item> GetTableItems(string connectionString)
        {
            List<Item> result = new List<Item>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_TableItems;

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Item item = new Item();
                // IsDbNull is given null as its second argument here, so a DBNull column yields a
                // null string rather than a cast failure.
                item.Name = IsDbNull<string>(reader["Name"], null);
                // A table is both a source (read as Table) and a writable target. Views, functions
                // and procedures get a null Target.
                item.Description = IsDbNull<string>(reader["Description"], null);
                // A table is both a source (read as Table) and a writable target. Views,
                // functions and procedures get a null Target.
                item.Sources.Add(new Source() { DbObject = item.Name, Type = SourceTypes.Table });
                item.Target = new Target() { DbObject = item.Name, Type = TargetTypes.Table };

                result.Add(item);
            }

            connection.Close();

            return result;
        }

        public override List<Field> GetTableItemFields(string connectionString, string name)
        {
            List<Field> result = new List<Field>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_TableItemFields;

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Field field = new Field();
                // Column names are passed through XString.FirstToUpper before use, and the same
                // step is applied to view, function and procedure result columns, so all field
                // names go through one normalisation.
                field.Name = XString.FirstToUpper(IsDbNull<string>(reader["Name"], null));
                field.Description = IsDbNull<string>(reader["Description"], null);
                // The three flags fall back to false when their column is DBNull, so a missing
                // value never marks a column as key, nullable or identity.
                field.IsKey = IsDbNull<bool>(reader["IsKey"], false);
                field.IsNullable = IsDbNull<bool>(reader["IsNullable"], false);
                field.IsIdentity = IsDbNull<bool>(reader["IsIdentity"], false);
                // The type comes from the database type name string in the Type column; procedure
                // fields below use GetTypeBySysType with a CLR type instead.
                field.Type = XFieldTypes.GetTypeByDbType(IsDbNull<string>(reader["Type"], null));

                result.Add(field);
            }

            connection.Close();

            return result;
        }

        public override List<Item> GetViewItems(string connectionString)
        {
            List<Item> result = new List<Item>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_ViewItems;

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Item item = new Item();
                // The as cast turns DBNull into null, matching the null fallback used for tables.
                item.Name = reader["Name"] as string;
                item.Description = reader["Description"] as string;
                item.Sources.Add(new Source() { DbObject = item.Name, Type = SourceTypes.View });
                // Views are read-only here: the Item gets a View source and no Target.
                item.Target = null;

                result.Add(item);
            }

            connection.Close();

            return result;
        }

        public override List<Field> GetViewItemFields(string connectionString, string name)
        {
            List<Field> result = new List<Field>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_ViewItemFields;

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Field field = new Field();
                // Name and Type are cast directly with (string), so a DBNull in either column
                // throws InvalidCastException instead of falling back to null as Description does.
                field.Name = XString.FirstToUpper((string)reader["Name"]);
                field.Description = IsDbNull<string>(reader["Description"], null);
                field.IsKey = IsDbNull<bool>(reader["IsKey"], false);
                field.IsNullable = IsDbNull<bool>(reader["IsNullable"], false);
                field.IsIdentity = IsDbNull<bool>(reader["IsIdentity"], false);
                field.Type = XFieldTypes.GetTypeByDbType((string)reader["Type"]);

                result.Add(field);
            }

            connection.Close();

            return result;
        }

        /// <summary>
        /// Same row mapping as views, but the single Source is typed Function.
        /// </summary>
        public override List<Item> GetFunctionItems(string connectionString)
        {
            List<Item> result = new List<Item>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_FunctionItems;

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Item item = new Item();
                item.Name = reader["Name"] as string;
                item.Description = reader["Description"] as string;
                item.Sources.Add(new Source() { DbObject = item.Name, Type = SourceTypes.Function });
                item.Target = null;

                result.Add(item);
            }

            connection.Close();

            return result;
        }

        public override List<Field> GetFunctionItemFields(string connectionString, string name)
        {
            List<Field> result = new List<Field>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_FunctionItemFields;

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Field field = new Field();
                field.Name = XString.FirstToUpper((string)reader["Name"]);
                field.Description = IsDbNull<string>(reader["Description"], null);
                field.IsKey = IsDbNull<bool>(reader["IsKey"], false);
                field.IsNullable = IsDbNull<bool>(reader["IsNullable"], false);
                field.IsIdentity = IsDbNull<bool>(reader["IsIdentity"], false);
                field.Type = XFieldTypes.GetTypeByDbType((string)reader["Type"]);

                result.Add(field);
            }

            connection.Close();

            return result;
        }

        /// <summary>
        /// Returns the function's declared parameters, each with name, mapped type, Order and Size
        /// taken from the query row.
        /// </summary>
        public override List<SourceParameter> GetFunctionItemParameters(string connectionString, string name)
        {
            List<SourceParameter> result = new List<SourceParameter>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_FunctionItemParameters;

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                SourceParameter field = new SourceParameter();
                field.Name = (string)reader["Name"];
                //we need to remove the @ character 
                field.Name = field.Name.Replace("@", "");
                field.Type = XFieldTypes.GetTypeByDbType((string)reader["Type"]);
                // Order and Size go through Convert.ToInt32, so numeric columns of other integer
                // types such as smallint are accepted.
                field.Order = Convert.ToInt32(reader["Order"]);
                field.Size = Convert.ToInt32(reader["Size"]);

                result.Add(field);
            }

            connection.Close();


            return result;
        }

        /// <summary>
        /// Same row mapping as views and functions, but the single Source is typed Procedure.
        /// </summary>
        public override List<Item> GetProcedureItems(string connectionString)
        {
            List<Item> result = new List<Item>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_ProcedureItems;

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Item item = new Item();
                item.Name = reader["Name"] as string;
                item.Description = reader["Description"] as string;
                item.Sources.Add(new Source() { DbObject = item.Name, Type = SourceTypes.Procedure });
                item.Target = null;

                result.Add(item);
            }

            connection.Close();

            return result;
        }

        /// <summary>
        /// The name is used as the command text with CommandType.StoredProcedure, so the procedure
        /// itself is called rather than a catalog query; the parameters list, such as one built by
        /// GetProcedureItemParameters, supplies the names and types to bind.
        /// </summary>
        public override List<Field> GetProcedureItemFields(string connectionString, string name, List<SourceParameter> parameters)
        {
            List<Field> result = new List<Field>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand(name, connection);
            command.CommandType = CommandType.StoredProcedure;
            foreach (SourceParameter parameter in parameters)
            {
                // Each SourceParameter type is mapped back to a database type by
                // XFieldTypes.GetDbType, the reverse direction of GetTypeByDbType.
                SqlParameter sqlParameter = new SqlParameter(parameter.Name, XFieldTypes.GetDbType(parameter.Type));
                // Every parameter is bound to DBNull because only the shape of the result is
                // wanted, not data.
                sqlParameter.Value = DBNull.Value;
                command.Parameters.Add(sqlParameter);
            }

            connection.Open();

            // SchemaOnly asks the server for column information only, so the reader yields
            // metadata and no rows; this reader is disposed by using.
            using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
            {

                // One Field per result column; if the procedure returns no result set, FieldCount
                // is 0 and the list stays empty.
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    Field field = new Field();
                    field.Name = XString.FirstToUpper(reader.GetName(i));
                    // Column metadata from the reader carries no description or key and identity
                    // information, so fixed values are used: empty description, not key, nullable,
                    // not identity.
                    field.Description = string.Empty;
                    field.IsKey = false;
                    field.IsNullable = true;
                    field.IsIdentity = false;
                    // The type is mapped from the CLR type reported for the column, for example
                    // typeof(int) for an int column.
                    field.Type = XFieldTypes.GetTypeBySysType(reader.GetFieldType(i));

                    result.Add(field);

                }
            }

            connection.Close();

            return result;
        }

        /// <summary>
        /// Same mapping as GetFunctionItemParameters, but reads the ProcedureItemParameters query,
        /// producing SourceParameter objects for a procedure used as a data source.
        /// </summary>
        public override List<SourceParameter> GetProcedureItemParameters(string connectionString, string name)
        {
            List<SourceParameter> result = new List<SourceParameter>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_ProcedureItemParameters;

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                SourceParameter field = new SourceParameter();
                field.Name = (string)reader["Name"];
                //we need to remove the @ character 
                field.Name = field.Name.Replace("@", "");
                field.Type = XFieldTypes.GetTypeByDbType((string)reader["Type"]);
                field.Order = Convert.ToInt32(reader["Order"]);
                field.Size = Convert.ToInt32(reader["Size"]);

                result.Add(field);
            }

            connection.Close();


            return result;
        }

        /// <summary>
        /// Lists procedures as logic Procedure objects rather than source Items; each row's Name is
        /// also used as its DbObject.
        /// </summary>
        public override List<Procedure> GetLogicProcedures(string connectionString)
        {
            List<Procedure> result = new List<Procedure>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_Procedures;

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                Procedure item = new Procedure();
                item.Name = reader["Name"] as string;
                item.Description = reader["Description"] as string;
                item.DbObject = item.Name;

                result.Add(item);
            }

            connection.Close();

            return result;
        }

        /// <summary>
        /// Parameters for a logic procedure, mapped into ProcedureParameter rather than
        /// SourceParameter but otherwise read the same way: @ removed, type from the type name,
        /// Order and Size converted to int.
        /// </summary>
        public override List<ProcedureParameter> GetLogicProcedureParameters(string connectionString, string name)
        {
            List<ProcedureParameter> result = new List<ProcedureParameter>();

            SqlConnection connection = new SqlConnection(connectionString);
            SqlCommand command = new SqlCommand();
            command.Connection = connection;
            command.CommandText = Resources.MS_SQL_Server_2008_ProcedureParameters;

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);

            connection.Open();

            SqlDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                ProcedureParameter field = new ProcedureParameter();
                field.Name = (string)reader["Name"];
                //we need to remove the @ character 
                field.Name = field.Name.Replace("@", "");
                field.Type = XFieldTypes.GetTypeByDbType((string)reader["Type"]);
                field.Order = Convert.ToInt32(reader["Order"]);
                field.Size = Convert.ToInt32(reader["Size"]);

                result.Add(field);
            }

            connection.Close();


            return result;
        }
    }
}
