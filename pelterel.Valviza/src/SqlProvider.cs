/*
 * Turns model metadata into SQL Server command text and runs it. It builds load queries over
 * table, view, function and procedure sources, calls to logical procedures, and saves made of
 * inserts, updates, deletes, procedure calls and archive records. A load builds one command
 * holding the main select plus one select per immediately loaded link, and LoadList reads the
 * result sets back in that order. A save first walks an item and its links with GetSaveCommands,
 * gathering commands in dependency order, conflicts and an outfields list that ties output
 * parameters to their copies. SaveItem then packs those commands into parameter-limited
 * transactions on one connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace pelterel.Valviza {
    /// <summary>
    /// Every command this provider builds is plain text with CommandType.Text, including procedure
    /// calls. These are written as exec statements so several of them can be concatenated into one
    /// batch. All parameters are SqlParameter objects created through CreateParameter, except the
    /// carrier parameters that SaveItem adds while batching.
    /// </summary>
    public sealed class SqlProvider : BaseProvider {
        private static uint _newCommandParameterNameIndex;

        public SqlProvider() : base() {
        }

        /// <summary>
        /// Keeps the given connection string in the base class; GetConnection reads it back each
        /// time a connection is needed.
        /// </summary>
        public SqlProvider(string connection) : base(connection) {
        }

        /// <summary>
        /// Each call returns a new, unopened SqlConnection, and the callers in this class open and
        /// close it themselves. A null or empty connection string throws
        /// ConnectionStringEmptyException before any connection object is created.
        /// </summary>
        internal override DbConnection GetConnection() {
            if (string.IsNullOrEmpty(ConnectionString)) {
                throw new ConnectionStringEmptyException("Строка подключения к БД пустая");
            }

            DbConnection connection = new SqlConnection() {
                ConnectionString = ConnectionString
            };

            return connection;
        }

        /// <summary>
        /// Runs a logical procedure and returns its return code, with null read as 0. Output
        /// parameters are copied back into the matching values by name; a null output becomes 0.
        /// </summary>
        internal override int ExecuteProcedure(BaseModel model, Type itemType, ProcedureAttribute procedure, List<NValue> values) {
            // Stays 0 when the procedure returns null; the loop below overwrites it from the
            // parameter whose direction is Output.
            int returnCode = 0;
            // The command is fully built, and missing required values are reported, before any
            // connection is opened.
            var command = GetExecuteProcedureCommand(procedure, values);
            var connection = GetConnection();
            command.Connection = connection;
            // The connection is closed in finally even when execution throws. Output values stay
            // on the parameter objects, so they are read after closing.
            connection.Open();
            try {
                model.ExecuteNonQuery(command, false);
            }
            finally {
                connection.Close();
            }

            // Two kinds of parameter carry results here. One is the return-code parameter, created
            // with Direction Output. The others are the declared output parameters, created as
            // InputOutput with SourceColumn set. Input-only parameters keep an empty SourceColumn
            // and are passed over.
            foreach (DbParameter parameter in command.Parameters) {
                if (parameter.Direction == ParameterDirection.Output) {
                    // The cast assumes an Int32, which matches the type the return-code parameter
                    // was created with. For example, a procedure that ends with return 3 yields 3,
                    // and a null result yields 0.
                    returnCode = parameter.Value == DBNull.Value ? 0 : (int)parameter.Value;
                    continue;
                }

                // SourceColumn is set only for the procedure's output parameters, so only those
                // are written back.
                if (parameter.SourceColumn != string.Empty) {
                    // Names are compared ignoring case, so a SourceColumn of Total updates a value
                    // named total. When several values share a name, List.Find updates only the
                    // first.
                    var data = values.Find(it => string.Compare(it.Name, parameter.SourceColumn, true) == 0);
                    if (data != null) {
                        data.Value = parameter.Value == DBNull.Value ? null : parameter.Value;
                    }
                }
            }

            return returnCode;
        }

        private DbCommand GetExecuteProcedureCommand(ProcedureAttribute procedure, List<NValue> values) {
            // A procedure without declared parameters rejects any values passed to it. Values that
            // do not match a declared name are ignored.
            if (procedure.Parameters.Count == 0 && values != null && values.Count != 0) {
                throw new CoreException("Логическая процедура '{0}' не поддерживает параметров.".Values(procedure.Name));
            }

            var command = new SqlCommand();
            SetTimeoutLogicalProcedureCommand(command);
            command.CommandType = CommandType.Text;
            StringBuilder text = new StringBuilder();
            // Size -1 and a null value give an Int32 parameter whose value starts as DBNull until
            // the procedure sets it.
            var parameter = CreateParameter(DbType.Int32, -1, BinaryTypes.None, null);
            parameter.Direction = ParameterDirection.Output;
            command.Parameters.Add(parameter);
            // The return value is bound to the first parameter, which is created as an Int32
            // output.
            text.AppendLine("exec {0} = {1}".Values(parameter.ParameterName, procedure.DbObject));
            string separator = "\t";
            // Arguments follow the declared parameter order, not the order of the values list, and
            // each value is found by name ignoring case. A missing optional parameter is left out
            // of the call, so SQL Server applies that parameter's default.
            foreach (var attribute in procedure.Parameters) {
                var data = values.Find(it => string.Compare(it.Name, attribute.Name, true) == 0);
                if (data == null) {
                    if (!attribute.IsOptional) {
                        throw new CoreException("Для логической процедуры '{0}' требуется передать параметр '{1}'.".Values(procedure.Name, attribute.Name));
                    }
                    continue;
                }

                var sqlparameter = CreateParameter(attribute.Type, attribute.Size, BinaryTypes.None, data.Value);
                command.Parameters.Add(sqlparameter);
                if (attribute.IsOutput) {
                    // SourceColumn records the declared name, so ExecuteProcedure can copy the
                    // returned value into the value with that name.
                    sqlparameter.SourceColumn = attribute.Name;
                    // InputOutput sends the caller's current value in and brings the procedure's
                    // value back.
                    sqlparameter.Direction = ParameterDirection.InputOutput;
                    text.AppendLine("{0}{1} = {2} output".Values(separator, GetFormattedParameterName(attribute.Name), sqlparameter.ParameterName));
                }
                else {
                    text.AppendLine("{0}{1} = {2}".Values(separator, GetFormattedParameterName(attribute.Name), sqlparameter.ParameterName));
                }

                // Switched after the first argument is written, so every later argument line
                // starts with a comma and the first does not.
                separator = "\t, ";
            }

            command.CommandText = text.ToString();

            return command;
        }

        private string GetFormattedParameterName(string name) {
            string result = "{0}{1}".Values(name.StartsWith("@") ? "" : "@", name);
            return result;
        }

        /// <summary>
        /// Copies a linked value into a new parameter of the command under the same name and
        /// registers it with the producing output, so the batching step can tie it back to the
        /// value produced in the same or an earlier batch.
        /// </summary>
        private DbParameter AddLinkedParameterCopy(DbCommand command, DbParameter linked, BinaryTypes binaryType, List<OutputField> outfields) {
            // The copy keeps the linked parameter's DbType, Size and current value; only the
            // binary handling comes from the field being written.
            DbParameter parameter = CreateParameter(linked.DbType, linked.Size, binaryType, linked.Value);
            parameter.ParameterName = linked.ParameterName;
            command.Parameters.Add(parameter);
            // The match is by reference to the output's own parameter. When no output holds it,
            // the copy is still added but not registered, and batching leaves it as an ordinary
            // parameter.
            var output = outfields.Find(it => it.Parameter == linked);
            if (output != null) {
                output.LinkedParameters.Add(parameter);
            }
            return parameter;
        }

        /// <summary>
        /// Object maps to image and String to nvarchar; every other type passes through DbType. Null
        /// becomes DBNull. Image values are converted to bytes first.
        /// </summary>
        internal override DbParameter CreateParameter(DbType type, int size, BinaryTypes binaryType, object value) {
            // A new parameter starts with input direction; callers that need an output change
            // Direction after creation.
            var parameter = new SqlParameter();
            if (type == DbType.Object) {
                parameter.SqlDbType = SqlDbType.Image;
            }
            else if (type == DbType.String) {
                parameter.SqlDbType = SqlDbType.NVarChar;
            }
            else {
                // Setting DbType lets SqlClient choose the matching SqlDbType; for example,
                // DbType.Int64 becomes bigint.
                parameter.DbType = type;
            }

            // Callers pass -1 for variable-length values and 0 where the size should follow the
            // value. On an nvarchar parameter, -1 means max length to SqlClient, and 0 lets
            // SqlClient infer the size from the value.
            parameter.Size = size;
            // The name counter is static and shared by all instances, so parameter names stay
            // distinct across commands that are later merged. It is not synchronized, and as a
            // uint it wraps to 0 after 4294967295.
            parameter.ParameterName = GetFormattedParameterName("_parameter{0}".Values(_newCommandParameterNameIndex++));
            if (value == null) {
                parameter.Value = DBNull.Value;
            }
            else if (binaryType == BinaryTypes.Image) {
                // The cast throws InvalidCastException when an image-typed field holds anything
                // other than a System.Drawing.Image.
                parameter.Value = XImage.ToBinary((System.Drawing.Image)value);
            }
            else {
                parameter.Value = value;
            }

            return parameter;
        }

        /// <summary>
        /// Loads a list and its immediately linked records in one batched query. The reader returns
        /// the main set first, then one set per link, in the order the links were added.
        /// </summary>
        internal override List<TItem> LoadList<TItem>(IInternalItemSource itemsource, string source, List<NValue> values, Condition condition, bool withManualFields, SelectSessions session) {
            List<TItem> result = new List<TItem>();
            // The values are cloned so that changes made while building the query do not reach the
            // caller's list.
            values = NValue.CloneList(values);
            // Filled through the ref parameter in the same order the link selects are appended to
            // the command text. That is also the order their result sets arrive in.
            List<LinkAttribute> links = new List<LinkAttribute>();
            var linkedLists = new List<List<BaseItem>>();
            // withlinks is true only here; page readers and link subqueries pass false, so links
            // are loaded one level deep.
            var command = GetLoadCommand(itemsource.Model, itemsource.Info, source, values, condition, null, true, ref links, withManualFields);
            SetTimeoutSelectCommand(command);
            var connection = GetConnection();
            command.Connection = connection;
            connection.Open();
            try {
                // The main set is read first with the caller's session; ReadNextList then advances
                // the same reader to each following result set.
                var reader = itemsource.Model.ExecuteReader(command, false);
                itemsource.ReadList(result, reader, itemsource.Info, itemsource, session);
                // Linked result sets are read only when the main set has rows. With an empty main set
                // they are left unread before the connection closes.
                if (result.Count > 0 && links != null) {
                    foreach (LinkAttribute link in links) {
                        var linkedlist = new List<BaseItem>();
                        // Linked lists are read without a session, each with the item source the
                        // model registers for the linked type.
                        itemsource.ReadNextList(linkedlist, reader, link.ForeignInfo, itemsource.Model.GetDSource(link.ForeignInfo.Type), null);
                        linkedLists.Add(linkedlist);
                    }
                }
            }
            finally {
                connection.Close();
            }

            if (result.Count > 0) {
                // linkedLists[i] belongs to links[i], because both lists were appended in the same
                // loop. With an empty main set, linked items are neither joined nor registered.
                for (int i = 0; i < links.Count; i++) {
                    itemsource.JoinList(result, linkedLists[i], links[i], true);
                    Sync.RegisterLoadItems(linkedLists[i]);
                }
            }

            // Registration receives a copy of the list, so the list returned to the caller is a
            // separate object.
            Sync.RegisterLoadItems(new List<TItem>(result));

            return result;
        }

        private string InitializeQueryParameters(List<NValue> parameters, string text, ref DbCommand command) {
            string result = text;
            if (parameters != null) {
                foreach (var parameter in parameters) {
                    var name = Regex.Escape(parameter.Name) + @"\b";
                    if (Regex.IsMatch(result, name)) {
                        var sqlparameter = CreateParameter(parameter.Type, parameter.Size, parameter.BinaryType, parameter.Value);
                        command.Parameters.Add(sqlparameter);
                        // The same condition can be expanded more than once, in the main query and
                        // in each link subquery. Each expansion creates its own parameters with
                        // new names.
                        result = Regex.Replace(result, name, sqlparameter.ParameterName);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each immediately loaded link, builds a select from the linked entity's source,
        /// joined to a subquery over the main source. It then appends that select to the main
        /// command's text and moves its parameters there. Select fields and on fields are paired by
        /// position, key by key. The i-th primary field is selected as __lk followed by i, and the
        /// i-th foreign field is compared with it, giving __lt.__lk0 = ParentId for one key.
        /// </summary>
        private void AddLinkLoadCommands(BaseModel model, ItemInfo info, SourceAttribute source, Condition condition, List<NValue> values, LinkJoin join, ref DbCommand command, ref List<LinkAttribute> links) {
            List<NValue> parameters;
            LinkJoin linkjoin;
            DbCommand linkcommand;
            Condition linkcondition;
            // Each link gets its own query, joined to a subquery that repeats the main filter and
            // top, so only the linked rows that belong to the loaded page are returned.
            foreach (var attribute in info.LinkImmediatelyFields) {
                parameters = new List<NValue>();
                foreach (var parameter in attribute.Parameters) {
                    // Link parameters come from the attribute's declared values, resolved through
                    // the model, not from the caller's values.
                    parameters.Add(model.GetParameterNValue(parameter.Name, parameter.Value));
                }

                // The link query has a condition of its own, separate from the main one, whose
                // only setting here is the distinct flag. The main filter reaches the link only
                // through the join subquery.
                linkcondition = new Condition(0);
                // Many-to-one links use distinct, so a parent shared by several loaded rows is
                // returned only once.
                linkcondition.WithDistinct = attribute.Type == LinkTypes.rM21;

                linkjoin = new LinkJoin();
                linkjoin.MainCondition = condition;
                // The aliases __lk and __lt are fixed. The join text uses them to name the
                // selected key columns and the derived table.
                linkjoin.FieldAlias = "__lk";
                linkjoin.SelectFields = new List<string>();
                foreach (var key in attribute.Keys) {
                    // A key bound to a field uses that field's load alias; otherwise the raw
                    // Primary name is used as written. The same rule applies to the foreign side
                    // below.
                    if (key.PrimaryInfo != null) {
                        linkjoin.SelectFields.Add(key.PrimaryInfo.LoadAlias);
                    }
                    else {
                        linkjoin.SelectFields.Add(key.Primary);
                    }
                }

                // The subquery reads from the main source, so the main where and order text
                // resolve against the same columns there as in the main query. The main values are
                // passed along for a function source.
                linkjoin.Source = source.DbObject;
                linkjoin.SourceType = source.Type;
                linkjoin.SourceParameters = values;
                linkjoin.OnFields = new List<string>();
                foreach (var key in attribute.Keys) {
                    if (key.ForeignInfo != null) {
                        linkjoin.OnFields.Add(key.ForeignInfo.LoadAlias);
                    }
                    else {
                        linkjoin.OnFields.Add(key.Foreign);
                    }
                }

                linkjoin.SubqueryAlias = "__lt";

                // Loads the linked entity without its own links and without manual-load fields.
                // The ref links list is passed through but left untouched, since withlinks is
                // false.
                linkcommand = GetLoadCommand(model, attribute.ForeignInfo, attribute.Source, parameters, linkcondition, linkjoin, false, ref links, false);

                // Merging after each link keeps the selects in the command text in the same order
                // as the links list, which LoadList relies on when reading result sets.
                MergeCommands(linkcommand, command);

                links.Add(attribute);
            }
        }

        /// <summary>
        /// Resolves the named source of the entity and dispatches to the builder for its type. When
        /// withlinks is true and the source allows links, table, view and function sources also get
        /// one merged select per immediately loaded link. Procedure sources get none.
        /// </summary>
        private DbCommand GetLoadCommand(BaseModel model, ItemInfo info, string name, List<NValue> values, Condition condition, LinkJoin join, bool withlinks, ref List<LinkAttribute> links, bool withManualFields) {
            DbCommand result;
            SourceAttribute source = info.GetSource(name);
            if (source == null) {
                throw new CoreException("Источник данных '{0}' не описан для сущности '{1}'.".Values(name, info.Type.FullName));
            }

            // A source marked WithoutLinks turns link loading off even when the caller asked for
            // it.
            if (withlinks && source.WithoutLinks) {
                withlinks = false;
            }
            // Table, view and function sources share the same key-ordering and link steps and
            // differ only in the builder they call.
            switch (source.Type) {
                case SourceTypes.Table:
                    // When linked data is loaded with top but no order, ordering by the key fields
                    // makes the main query and the link subqueries select the same rows. This
                    // changes condition.Order on the caller's object.
                    if (withlinks && info.LinkImmediatelyFields.Count > 0 && info.ExistGuidKey && condition != null && condition.Top > 0 && condition.Order == string.Empty) {
                        // The first key adds no separator and later ones add a comma, so key
                        // fields Id and Code give the order Id, Code.
                        string separator = "";
                        foreach (var field in info.KeyFields) {
                            condition.Order += "{0}{1}".Values(separator, field.LoadAlias);
                            separator = ", ";
                        }
                    }

                    result = GetLoadFromTableCommand(info, source, values, condition, join, withManualFields);
                    if (withlinks) {
                        AddLinkLoadCommands(model, info, source, condition, values, join, ref result, ref links);
                    }
                    break;
                case SourceTypes.View:
                    // Same key-ordering rule as for tables.
                    if (withlinks && info.LinkImmediatelyFields.Count > 0 && info.ExistGuidKey && condition != null && condition.Top > 0 && condition.Order == string.Empty) {
                        string separator = "";
                        foreach (var field in info.KeyFields) {
                            condition.Order += "{0}{1}".Values(separator, field.LoadAlias);
                            separator = ", ";
                        }
                    }

                    result = GetLoadFromViewCommand(info, source, values, condition, join, withManualFields);
                    if (withlinks) {
                        AddLinkLoadCommands(model, info, source, condition, values, join, ref result, ref links);
                    }
                    break;
                case SourceTypes.Function:
                    // Same key-ordering rule as for tables.
                    if (withlinks && info.LinkImmediatelyFields.Count > 0 && info.ExistGuidKey && condition != null && condition.Top > 0 && condition.Order == string.Empty) {
                        string separator = "";
                        foreach (var field in info.KeyFields) {
                            condition.Order += "{0}{1}".Values(separator, field.LoadAlias);
                            separator = ", ";
                        }
                    }

                    result = GetLoadFromFunctionCommand(info, source, values, condition, join, withManualFields);
                    if (withlinks) {
                        AddLinkLoadCommands(model, info, source, condition, values, join, ref result, ref links);
                    }
                    break;
                case SourceTypes.Procedure:
                    // Procedure sources get neither the key ordering nor link selects, and their
                    // builder rejects any condition.
                    result = GetLoadFromProcedureCommand(info, source, values, condition, join);
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает тип источника данных '{1}'.".Values(GetType().FullName, source.Type));
            }

            return result;
        }

        /// <summary>
        /// Builds select [distinct] [top n] and the columns from the table, then the optional join
        /// subquery, the where clause and the order by, in that order. Table sources take no
        /// values, and any non-empty values list throws. For example, Top 10 with no where clause
        /// gives select top 10, the column lines and the from line.
        /// </summary>
        private DbCommand GetLoadFromTableCommand(ItemInfo info, SourceAttribute source, List<NValue> values, Condition condition, LinkJoin join, bool withManualFields) {
            if (values != null && values.Count > 0) {
                throw new CoreException("Провайдер '{0}' не поддерживает параметры источника типа '{1}'.".Values(GetType().FullName, SourceTypes.Table));
            }

            DbCommand result;
            // A null condition is read as no distinct, no top, an empty where, an empty order and
            // no parameters.
            bool withdistinct = condition != null ? condition.WithDistinct : false;
            uint top = condition != null ? condition.Top : 0;
            string where = condition != null ? condition.Where : string.Empty;
            string order = condition != null ? condition.Order : string.Empty;
            List<NValue> parameters = condition != null ? condition.Parameters : null;

            result = new SqlCommand();
            SetTimeoutSelectCommand(result);
            result.CommandType = CommandType.Text;
            StringBuilder text = new StringBuilder();
            text.AppendLine("select{0}{1}".Values(withdistinct ? " distinct" : "", top != 0 ? " top {0}".Values(top) : ""));
            // A source flagged IsLoyalty selects every column with *, so the entity's field list
            // and the manual-load rule are not applied.
            if (source.IsLoyalty) {
                text.AppendLine("\t*");
            }
            else {
                string separator = "\t";
                foreach (FieldAttribute field in info.FieldsForLoad) {
                    // A manual-load field that is not requested is still selected, as null under
                    // its alias, so the reader sees the same column set either way.
                    if (withManualFields || !field.IsManualLoad) {
                        text.AppendLine("{0}{1}".Values(separator, field.LoadAlias));
                    }
                    else {
                        text.AppendLine("{0}null as {1}".Values(separator, field.LoadAlias));
                    }
                    separator = "\t, ";
                }
            }
            text.AppendLine("from {0}".Values(source.DbObject));
            if (join != null) {
                // The join text sits between from and where, so the outer where clause still
                // filters the joined rows.
                text.AppendLine(AddJoinSubquery(join, ref result));
            }
            // Where parameters are created only when there is a where clause, and only for the
            // names that occur in it.
            if (where != string.Empty) {
                where = InitializeQueryParameters(parameters, where, ref result);
                text.AppendLine("where {0}".Values(where));
            }
            // The order text is inserted as written, without parameter expansion.
            if (order != string.Empty) {
                text.AppendLine("order by {0}".Values(order));
            }
            result.CommandText = text.ToString();

            return result;
        }

        /// <summary>
        /// Returns the join text for a link query. It is a derived table that repeats the main
        /// query's source, top, where and order but selects only the primary key fields, under the
        /// aliases __lk0, __lk1 and so on. An on clause then compares them with the linked entity's
        /// foreign fields. Any parameters it needs are added to the command passed in, which is the
        /// link command and is later merged into the main one.
        /// </summary>
        private string AddJoinSubquery(LinkJoin join, ref DbCommand command) {
            string result;
            StringBuilder text = new StringBuilder();
            text.AppendLine("\tjoin");
            text.AppendLine("\t(");
            // Top is repeated so the subquery covers the same page as the main query; with Top 0
            // it covers every matching row.
            text.AppendLine("\t\tselect{0}".Values(join.MainCondition != null && join.MainCondition.Top != 0 ? " top {0}".Values(join.MainCondition.Top) : ""));
            string separator = "\t\t\t";
            int index;
            string field;
            // For SelectFields Id and Kind, the subquery selects Id as __lk0 and Kind as __lk1.
            for (index = 0; index < join.SelectFields.Count; index++) {
                field = join.SelectFields[index];
                text.AppendLine("{0}{1} as {2}{3}".Values(separator, field, join.FieldAlias, index));
                separator = "\t\t\t, ";
            }
            switch (join.SourceType) {
                case SourceTypes.Table:
                case SourceTypes.View:
                    text.AppendLine("\t\tfrom {0}".Values(join.Source));
                    break;
                case SourceTypes.Function:
                    // Function arguments are taken from SourceParameters in list order, not
                    // matched by name, and each gets a new parameter.
                    text.Append("from {0}(".Values(join.Source));
                    string comma = "";
                    foreach (NValue parameter in join.SourceParameters) {
                        DbParameter dbparameter = CreateParameter(parameter.Type, parameter.Size, parameter.BinaryType, parameter.Value);
                        command.Parameters.Add(dbparameter);
                        text.Append("{0}{1}".Values(comma, dbparameter.ParameterName));
                        comma = ", ";
                    }
                    text.AppendLine(")");
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает тип источника данных '{1}' в качестве источников данных для подзапросов присоединения.".Values(GetType().FullName, join.SourceType));
            }
            if (join.MainCondition != null && join.MainCondition.Where != string.Empty) {
                var where = InitializeQueryParameters(join.MainCondition.Parameters, join.MainCondition.Where, ref command);
                text.AppendLine("where {0}".Values(where));
            }
            // The order is applied only together with top, since SQL Server rejects order by in a
            // subquery without top.
            if (join.MainCondition != null && join.MainCondition.Order != string.Empty && join.MainCondition.Top != 0) {
                text.AppendLine("\t\torder by {0}".Values(join.MainCondition.Order));
            }
            // The derived table is named by SubqueryAlias. Each on line compares one aliased key
            // with one foreign field, joined by and. With OnFields ParentId and Kind, this gives
            // __lt.__lk0 = ParentId and __lt.__lk1 = Kind.
            text.AppendLine("\t) {0} on".Values(join.SubqueryAlias));
            string condition = "\t\t";
            for (index = 0; index < join.OnFields.Count; index++) {
                field = join.OnFields[index];
                text.AppendLine("{0}{1}.{2}{3} = {4}".Values(condition, join.SubqueryAlias, join.FieldAlias, index, field));
                condition = "\t\tand ";
            }
            result = text.ToString();
            return result;
        }

        /// <summary>
        /// Builds the same shape of query as the table builder, over a view. View sources also take
        /// no values, and a non-empty values list throws.
        /// </summary>
        private DbCommand GetLoadFromViewCommand(ItemInfo info, SourceAttribute source, List<NValue> values, Condition condition, LinkJoin join, bool withManualFields) {
            if (values != null && values.Count > 0) {
                throw new CoreException("Провайдер '{0}' не поддерживает параметры источника типа '{1}'.".Values(GetType().FullName, SourceTypes.Table));
            }

            DbCommand result;
            bool withdistinct = condition != null ? condition.WithDistinct : false;
            uint top = condition != null ? condition.Top : 0;
            string where = condition != null ? condition.Where : string.Empty;
            string order = condition != null ? condition.Order : string.Empty;
            List<NValue> parameters = condition != null ? condition.Parameters : null;

            result = new SqlCommand();
            SetTimeoutSelectCommand(result);
            result.CommandType = CommandType.Text;
            StringBuilder text = new StringBuilder();
            text.AppendLine("select{0}{1}".Values(withdistinct ? " distinct" : "", top != 0 ? " top {0}".Values(top) : ""));
            if (source.IsLoyalty) {
                text.AppendLine("\t*");
            }
            else {
                string separator = "\t";
                foreach (FieldAttribute field in info.FieldsForLoad) {
                    if (withManualFields || !field.IsManualLoad) {
                        text.AppendLine("{0}{1}".Values(separator, field.LoadAlias));
                    }
                    else {
                        text.AppendLine("{0}null as {1}".Values(separator, field.LoadAlias));
                    }
                    separator = "\t, ";
                }
            }
            text.AppendLine("from {0}".Values(source.DbObject));
            if (join != null) {
                text.AppendLine(AddJoinSubquery(join, ref result));
            }
            if (where != string.Empty) {
                where = InitializeQueryParameters(parameters, where, ref result);
                text.AppendLine("where {0}".Values(where));
            }
            if (order != string.Empty) {
                text.AppendLine("order by {0}".Values(order));
            }
            result.CommandText = text.ToString();

            return result;
        }

        /// <summary>
        /// Builds the select like the table builder but calls the function in the from clause, with
        /// one parameter per declared argument. The join subquery, where and order follow the call.
        /// </summary>
        private DbCommand GetLoadFromFunctionCommand(ItemInfo info, SourceAttribute source, List<NValue> values, Condition condition, LinkJoin join, bool withManualFields) {
            // A function source must receive exactly as many values as it declares, and each value
            // must match a parameter name, ignoring case.
            if (source.Parameters.Count == 0) {
                if (values != null && values.Count != 0) {
                    throw new CoreException("Источник данных '{0}' не поддерживает параметров.".Values(source.DisplayName));
                }
            }
            else if (source.Parameters.Count != 0) {
                // For example, a source with two declared parameters throws here for a null list,
                // or for a list of one or three values.
                if (values == null || (values != null && values.Count != source.Parameters.Count)) {
                    throw new CoreException("Источник данных '{0}' требует передачи {1} параметров.".Values(source.DisplayName, source.Parameters.Count));
                }
            }

            DbCommand result;
            bool withdistinct = condition != null ? condition.WithDistinct : false;
            uint top = condition != null ? condition.Top : 0;
            string where = condition != null ? condition.Where : string.Empty;
            string order = condition != null ? condition.Order : string.Empty;
            List<NValue> parameters = condition != null ? condition.Parameters : null;

            result = new SqlCommand();
            SetTimeoutSelectCommand(result);
            result.CommandType = CommandType.Text;
            StringBuilder text = new StringBuilder();
            text.AppendLine("select{0}{1}".Values(withdistinct ? " distinct" : "", top != 0 ? " top {0}".Values(top) : ""));
            if (source.IsLoyalty) {
                text.AppendLine("\t*");
            }
            else {
                string separator = "\t";
                foreach (FieldAttribute field in info.FieldsForLoad) {
                    if (withManualFields || !field.IsManualLoad) {
                        text.AppendLine("{0}{1}".Values(separator, field.LoadAlias));
                    }
                    else {
                        text.AppendLine("{0}null as {1}".Values(separator, field.LoadAlias));
                    }
                    separator = "\t, ";
                }
            }
            text.Append("from {0}(".Values(source.DbObject));
            string comma = "";
            NValue data;
            DbParameter dbparameter;
            // Arguments are written in declaration order, and each value is found by name ignoring
            // case. So values b = 2 and a = 1 for a function declared with a then b give a call
            // whose first parameter carries 1 and second carries 2. A matching count with a name
            // that does not match still throws below.
            foreach (SourceParameterAttribute parameter in source.Parameters) {
                data = values.Find(it => string.Compare(it.Name, parameter.Name, true) == 0);
                if (data == null) {
                    throw new CoreException("Для источника данных '{0}' требуется передать параметр '{1}'.".Values(source.Name, parameter.Name));
                }
                dbparameter = CreateParameter(parameter.Type, parameter.Size, BinaryTypes.None, data.Value);
                result.Parameters.Add(dbparameter);
                text.Append("{0}{1}".Values(comma, dbparameter.ParameterName));
                comma = ", ";
            }
            text.AppendLine(")");
            if (join != null) {
                text.AppendLine(AddJoinSubquery(join, ref result));
            }
            if (where != string.Empty) {
                where = InitializeQueryParameters(parameters, where, ref result);
                text.AppendLine("where {0}".Values(where));
            }
            if (order != string.Empty) {
                text.AppendLine("order by {0}".Values(order));
            }
            result.CommandText = text.ToString();

            return result;
        }

        /// <summary>
        /// Builds an exec of a procedure source with one positional argument per declared
        /// parameter. It first rejects any condition and checks the value count the same way the
        /// function builder does.
        /// </summary>
        private DbCommand GetLoadFromProcedureCommand(ItemInfo info, SourceAttribute source, List<NValue> values, Condition condition, LinkJoin join) {
            // A procedure source cannot be filtered, ordered, limited or joined.
            if (condition != null) {
                if (condition.Order != string.Empty || condition.Top != 0 || join != null || condition.Where != string.Empty || (condition.Parameters != null && condition.Parameters.Count > 0)) {
                    throw new ConditionNotAllowedException("Источник данных '{0}' не поддерживает условий получения данных.".Values(source.DisplayName));
                }
            }

            if (source.Parameters.Count == 0) {
                if (values != null && values.Count != 0) {
                    throw new CoreException("Источник данных '{0}' не поддерживает параметров.".Values(source.DisplayName));
                }
            }
            else if (source.Parameters.Count != 0) {
                if (values == null || (values != null && values.Count != source.Parameters.Count)) {
                    throw new CoreException("Источник данных '{0}' требует передачи {1} параметров.".Values(source.DisplayName, source.Parameters.Count));
                }
            }

            DbCommand result;

            result = new SqlCommand();
            SetTimeoutSelectCommand(result);
            result.CommandType = CommandType.Text;
            StringBuilder text = new StringBuilder();
            // Arguments carry no names, so they bind by position: their order here, the
            // declaration order, must match the procedure's own parameter order.
            text.AppendLine("exec {0}".Values(source.DbObject));
            string separator = "\t";
            NValue data;
            DbParameter parameter;
            foreach (SourceParameterAttribute attribute in source.Parameters) {
                data = values.Find(it => string.Compare(it.Name, attribute.Name, true) == 0);
                if (data == null) {
                    throw new CoreException("Для источника данных '{0}' требуется передать параметр '{1}'.".Values(source.Name, attribute.Name));
                }
                parameter = CreateParameter(attribute.Type, attribute.Size, BinaryTypes.None, data.Value);
                result.Parameters.Add(parameter);
                text.AppendLine("{0}{1}".Values(separator, parameter.ParameterName));
                separator = "\t, ";
            }
            result.CommandText = text.ToString();

            return result;
        }

        /// <summary>
        /// Builds the load command without link selects, since links stays null and withlinks is
        /// false, and hands it to the page reader. No connection is set on the command here.
        /// </summary>
        internal override ItemPageReader<TItem> NewPageReader<TItem>(IInternalItemSource itemsource, int length, string source, List<NValue> values, Condition condition, bool withManualFields) {
            ItemPageReader<TItem> result = null;
            List<LinkAttribute> links = null;
            var command = GetLoadCommand(itemsource.Model, itemsource.Info, source, values, condition, null, false, ref links, withManualFields);

            result = new ItemPageReader<TItem>(itemsource, command);

            return result;
        }

        /// <summary>
        /// The source command's parameters move to the destination; they are removed first, because
        /// a parameter can belong to only one collection.
        /// </summary>
        private void MergeCommands(DbCommand source, DbCommand destination) {
            destination.CommandText = destination.CommandText + source.CommandText + Environment.NewLine;
            // The first element is taken each time because removal shifts the rest down; the loop
            // ends when the collection is empty.
            while (source.Parameters.Count > 0) {
                DbParameter parameter = source.Parameters[0];
                source.Parameters.Remove(parameter);
                destination.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Joins the texts in list order, one per line, and moves every parameter into a new
        /// command with the save timeout. The input commands are left without parameters, so each
        /// can be merged only once.
        /// </summary>
        private DbCommand MergeCommands(List<DbCommand> list) {
            DbCommand result = new SqlCommand();
            result.CommandType = CommandType.Text;
            SetTimeoutSaveCommand(result);
            StringBuilder text = new StringBuilder();
            foreach (DbCommand command in list) {
                text.AppendLine(command.CommandText);
                while (command.Parameters.Count > 0) {
                    DbParameter parameter = command.Parameters[0];
                    command.Parameters.Remove(parameter);
                    result.Parameters.Add(parameter);
                }
            }
            result.CommandText = text.ToString();

            return result;
        }

        /// <summary>
        /// Saves an item and everything reachable through its links. Nothing runs when any conflict
        /// is found. Otherwise the ordered commands are split into batches, each wrapped in begin
        /// and commit transaction, and executed one after another on a single connection. outfields
        /// lists every output parameter with its item and field, and items lists every item that
        /// produced commands.
        /// </summary>
        internal override void SaveItem(BaseItem item, out List<OutputField> outfields, out List<BaseItem> items, out List<SaveConflict> conflicts) {
            List<DbCommand> commandlist = new List<DbCommand>();
            conflicts = new List<SaveConflict>();
            outfields = new List<OutputField>();
            items = new List<BaseItem>();

            OutputField outline;
            // Conflicts are collected while commands are built; if any exist, nothing is executed.
            commandlist.AddRange(GetSaveCommands(item, ref outfields, ref items, out outline, null, null, null, conflicts));
            if (conflicts.Count == 0) {
                // For example, commands with 1000, 900 and 300 parameters form two batches. 1000
                // and 900 give 1900, below 2050, but adding 300 would give 2200, so the last
                // command opens the second batch.
                int LIMIT = 2050;
                DbConnection connection = null;
                while (commandlist.Count > 0) {
                    int parameterCount = 0;
                    List<DbCommand> batchcommandlist = new List<DbCommand>();
                    // A batch takes commands while its parameter count stays below 2050; SQL
                    // Server accepts at most 2100 parameters per request, and the bracketing
                    // begin/commit commands add none. A single command with 2050 or more
                    // parameters is never taken, so the outer loop would not end for it.
                    while (commandlist.Count > 0 && parameterCount + commandlist[0].Parameters.Count < LIMIT) {
                        DbCommand command = commandlist[0];
                        // Linked parameters are resolved when their command joins a batch. That
                        // happens after all earlier batches have run, so output values from those
                        // batches are already on their parameter objects.
                        for (int i = 0; i < command.Parameters.Count; i++) {
                            DbParameter parameter = command.Parameters[i];
                            // A parameter that was linked to an earlier output field (an identity
                            // or output value from a preceding insert or procedure) is rewritten
                            // to use that output parameter's name, so the later statement reads
                            // the value produced inside the same batch.
                            OutputField output = outfields.Find(it => it.LinkedParameters.Contains(parameter));
                            // Only copies registered through LinkedParameters match here; every
                            // other parameter is left as built.
                            if (output != null) {
                                bool exist = false;
                                foreach (DbCommand batchcommand in batchcommandlist) {
                                    foreach (DbParameter batchparameter in batchcommand.Parameters) {
                                        // Parameters are compared by name: the output parameter
                                        // counts as present if it, or a parameter carrying its
                                        // value from an earlier batch, is already in the current
                                        // batch.
                                        if (batchparameter.ParameterName == output.Parameter.ParameterName) {
                                            exist = true;
                                            break;
                                        }
                                    }
                                }

                                // The renaming in the text happens whether or not the output
                                // parameter is present; only the parameter collection differs
                                // between the two branches.
                                command.CommandText = command.CommandText.Replace(parameter.ParameterName, output.Parameter.ParameterName);
                                // When the producing command is in this batch, the SQL variable is
                                // already declared there, so the duplicate parameter is dropped to
                                // keep one declaration per name; the index steps back so the
                                // parameter that moves into its place is checked too.
                                if (exist) {
                                    command.Parameters.Remove(parameter);
                                    i--;
                                }
                                else {
                                    // When the producing command ran in an earlier batch, its
                                    // value is already known, so a plain input parameter with the
                                    // same name carries that value into this batch, in place of
                                    // the linked one.
                                    command.Parameters.Remove(parameter);
                                    i--;
                                    DbParameter p = new SqlParameter();
                                    p.ParameterName = output.Parameter.ParameterName;
                                    p.DbType = output.Parameter.DbType;
                                    // The value is read now, after the earlier batch returned it
                                    // through its InputOutput parameter. The new parameter is a
                                    // plain input.
                                    p.Value = output.Parameter.Value;
                                    command.Parameters.Add(p);
                                }
                            }
                        }
                        batchcommandlist.Add(commandlist[0]);
                        // Counted after the rewriting, which removes a linked parameter or
                        // replaces it with one carrier, so the count can only stay the same or
                        // shrink.
                        parameterCount += commandlist[0].Parameters.Count;
                        // Commands are consumed from the front, so the batches keep the dependency
                        // order built by GetSaveCommands.
                        commandlist.Remove(commandlist[0]);
                    }
                    if (batchcommandlist.Count > 0) {
                        DbCommand command = new SqlCommand();
                        SetTimeoutSaveCommand(command);
                        StringBuilder text = new StringBuilder();
                        // Each batch is wrapped in its own transaction; a failure rolls back only
                        // the current batch, and batches already committed stay committed.
                        AddBeginTranToCommand(text);
                        command.CommandText = text.ToString();
                        // The begin command goes first and the commit last. The merged text reads
                        // begin transaction, then the statements in order, then commit
                        // transaction.
                        batchcommandlist.Insert(0, command);
                        
                        command = new SqlCommand();
                        SetTimeoutSaveCommand(command);
                        text = new StringBuilder();
                        AddCommitTranToCommand(text);
                        command.CommandText = text.ToString();
                        batchcommandlist.Add(command);
                        
                        command = MergeCommands(batchcommandlist);
                        SetTimeoutSaveCommand(command);
                        // One connection is opened lazily and reused for every batch, so all
                        // batches run on the same session.
                        if (command.CommandText != string.Empty) {
                            if (connection == null) {
                                connection = GetConnection();
                                connection.Open();
                            }
                            command.Connection = connection;
                            try {
                                ((IInternalBaseItem)item).Owner.Model.ExecuteNonQuery(command, true);
                            }
                            catch {
                                // On failure the shared connection is closed and the exception
                                // propagates, so no later batch is built or run.
                                connection.Close();
                                throw;
                            }
                        }
                    }
                }
                // Closed once after the last batch; it stays null when no batch had any text to
                // run.
                if (connection != null) {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Deleted members of a list are handled before the remaining ones, so their delete
        /// statements run ahead of inserts and updates that might reuse the same keys.
        /// </summary>
        private List<DbCommand> GetSaveCommands(IInternalSList list, ref List<OutputField> outfields, ref List<BaseItem> items, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity, List<SaveConflict> conflicts) {
            List<DbCommand> result = new List<DbCommand>();
            // A list has no single identity, so the caller gets null here.
            outIdentity = null;
            OutputField identity;

            foreach (BaseItem item in list.Deleted) {
                // Deleted items get no parent identities; their key fields are written from their
                // own values.
                result.AddRange(GetSaveCommands(item, ref outfields, ref items, out identity, null, null, null, conflicts));
            }

            foreach (BaseItem item in list) {
                // Each remaining item gets the one-to-many parent identity, so a new child can
                // take the parent's key from its output parameter. The one-to-one identity does
                // not apply to list members.
                result.AddRange(GetSaveCommands(item, ref outfields, ref items, out identity, rM21Identities, null, r12MIdentity, conflicts));
            }

            return result;
        }

        /// <summary>
        /// Orders the commands for one item and its linked items: for new, changed or unchanged
        /// items, many-to-one parents first, then the item, then one-to-one and one-to-many
        /// children, so parent keys exist before children use them. For deleted items the order is
        /// reversed: one-to-many and one-to-one children first, then the item, then many-to-one
        /// parents, so no row is removed while others still point at it.
        /// </summary>
        private List<DbCommand> GetSaveCommands(BaseItem item, ref List<OutputField> outfields, ref List<BaseItem> items, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity, List<SaveConflict> conflicts) {
            List<DbCommand> result = new List<DbCommand>();
            outIdentity = null;
            // The items list works as a visited set; it stops endless recursion through cyclic
            // links and keeps an item from being saved twice.
            if (items.Contains(item)) {
                return result;
            }

            items.Add(item);

            OutputField identity;
            // Actual items are walked too, because linked items may need saving even when this one
            // does not. Actual produces no command of its own.
            if (((IBaseItem)item).State == ItemStates.Actual || ((IBaseItem)item).State == ItemStates.New || ((IBaseItem)item).State == ItemStates.Modified) {
                if (item.Links != null) {
                    foreach (LinkItem definition in item.Links.Values) {
                        if (definition.Type == LinkTypes.rM21) {
                            if (definition.Value != null) {
                                // A many-to-one parent is walked as a fresh root with no
                                // identities from this item, and its commands come before this
                                // item's.
                                result.AddRange(GetSaveCommands((BaseItem)definition.Value, ref outfields, ref items, out identity, null, null, null, conflicts));
                                // A parent's identity output is passed down so the item's foreign
                                // key field can take the value produced by the parent's insert
                                // within the same batch.
                                if (identity != null) {
                                    // The list is created on first need, and a list passed in by
                                    // the caller is appended to.
                                    if (rM21Identities == null) {
                                        rM21Identities = new List<OutputIdentity>();
                                    }
                                    rM21Identities.Add(new OutputIdentity(identity, definition));
                                }
                            }
                        }
                    }
                }
                // outIdentity is set here when this item's own insert or procedure call returns
                // its identity; it is then offered to the children below.
                var list = GetSaveCommand(item, ref outfields, out outIdentity, rM21Identities, r121Identity, r12MIdentity, conflicts);
                if (list.Count > 0) {
                    result.AddRange(list);
                }
                if (item.Links != null) {
                    foreach (LinkItem definition in item.Links.Values) {
                        if (definition.Type == LinkTypes.r121) {
                            if (definition.Value != null) {
                                // A one-to-one child receives this item's identity as
                                // r121Identity, which CheckLinkKeyParameter matches only against
                                // the child's key fields.
                                result.AddRange(GetSaveCommands((BaseItem)definition.Value, ref outfields, ref items, out identity, null, outIdentity != null ? new OutputIdentity(outIdentity, definition) : null, null, conflicts));
                            }
                        }
                    }
                }
                if (item.Links != null) {
                    foreach (LinkItem definition in item.Links.Values) {
                        if (definition.Type == LinkTypes.r12M) {
                            if (definition.Value != null) {
                                // A one-to-many list receives the identity as r12MIdentity, which
                                // is matched against non-key fields such as a child's reference to
                                // its parent.
                                result.AddRange(GetSaveCommands((IInternalSList)definition.Value, ref outfields, ref items, out identity, null, null, outIdentity != null ? new OutputIdentity(outIdentity, definition) : null, conflicts));
                            }
                        }
                    }
                }
            }
            else if (((IBaseItem)item).State == ItemStates.Deleted) {
                // The deleted branch passes no identities to any link, so every key is written
                // from the items' own field values.
                if (item.Links != null) {
                    foreach (LinkItem definition in item.Links.Values) {
                        if (definition.Type == LinkTypes.r12M) {
                            if (definition.Value != null) {
                                result.AddRange(GetSaveCommands((IInternalSList)definition.Value, ref outfields, ref items, out identity, null, null, null, conflicts));
                            }
                        }
                    }
                }
                if (item.Links != null) {
                    foreach (LinkItem definition in item.Links.Values) {
                        if (definition.Type == LinkTypes.r121) {
                            if (definition.Value != null) {
                                result.AddRange(GetSaveCommands((BaseItem)definition.Value, ref outfields, ref items, out identity, null, null, null, conflicts));
                            }
                        }
                    }
                }
                // The local identity is used as the out argument, so outIdentity stays null for a
                // deleted item.
                var list = GetSaveCommand(item, ref outfields, out identity, null, null, null, conflicts);
                if (list.Count > 0) {
                    result.AddRange(list);
                }
                if (item.Links != null) {
                    foreach (LinkItem definition in item.Links.Values) {
                        if (definition.Type == LinkTypes.rM21) {
                            if (definition.Value != null) {
                                result.AddRange(GetSaveCommands((BaseItem)definition.Value, ref outfields, ref items, out identity, null, null, null, conflicts));
                            }
                        }
                    }
                }
            }
            else {
                throw new CoreException("Состояние объекта данных '{0}' не поддерживается.".Values(((IBaseItem)item).State));
            }

            // An item that produced no commands is removed from the visited set, so it can still
            // be saved if it is reached later through another link.
            if (result.Count == 0) {
                items.Remove(item);
            }

            return result;
        }

        /// <summary>
        /// Returns the output parameter that supplies this field's value from a linked item's
        /// identity, or null when the field takes its own value. A key field is matched only
        /// against a one-to-one parent. A non-key field is matched against a one-to-many parent
        /// first, then against many-to-one parents.
        /// </summary>
        private DbParameter CheckLinkKeyParameter(ItemInfo info, FieldAttribute field, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity) {
            // Take a one-to-many link whose key pairs the parent's Id as primary with the child's
            // ParentId as foreign. For the child's ParentId, a non-key field, this returns the
            // parent's identity parameter. The child's insert then uses the name that the parent's
            // insert set with scope_identity().
            DbParameter result = null;
            if (field.IsKey) {
                if (r121Identity != null) {
                    foreach (LinkKeyAttribute keyattribute in r121Identity.Link.Keys) {
                        if (keyattribute.PrimaryInfo == r121Identity.Field && keyattribute.ForeignInfo == field) {
                            result = r121Identity.Parameter;
                            break;
                        }
                    }
                }
            }
            else {
                if ((r12MIdentity != null)) {
                    foreach (LinkKeyAttribute keyattribute in r12MIdentity.Link.Keys) {
                        if ((keyattribute.PrimaryInfo == r12MIdentity.Field && keyattribute.ForeignInfo == field)) {
                            result = r12MIdentity.Parameter;
                            break;
                        }
                    }
                }
                // Many-to-one parents are searched in the order they were added, and the first
                // matching key wins.
                if (result == null && (rM21Identities != null)) {
                    foreach (OutputIdentity rM21Identity in rM21Identities) {
                        foreach (LinkKeyAttribute keyattribute in rM21Identity.Link.Keys) {
                            // For many-to-one links the roles are swapped: this item holds the
                            // primary side of the key and the parent's output field is the foreign
                            // side.
                            if ((keyattribute.PrimaryInfo == field && keyattribute.ForeignInfo == rM21Identity.Field)) {
                                result = rM21Identity.Parameter;
                                break;
                            }
                        }
                        if (result != null) {
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// After each statement, any error rolls back the open transaction and ends the batch, so
        /// the statements that follow never run.
        /// </summary>
        private void AddCheckAndRollbackToCommand(StringBuilder query) {
            // @@error reflects only the statement just before it, so this block must directly
            // follow the statement it guards. In the table insert it comes before the
            // scope_identity() assignment, which would reset @@error to 0.
            query.AppendLine("if @@error <> 0");
            query.AppendLine("begin");
            query.AppendLine("\trollback transaction");
            // return ends the whole batch, so the commit at its end is skipped as well.
            query.AppendLine("\treturn");
            query.AppendLine("end");
        }

        private void AddBeginTranToCommand(StringBuilder query) {
            // Used only by SaveItem, once at the start of each batch.
            query.AppendLine("begin transaction");
        }

        private void AddCommitTranToCommand(StringBuilder query) {
            // Used only by SaveItem, once at the end of each batch.
            query.AppendLine("commit transaction");
        }

        /// <summary>
        /// Dispatches on the target type of the item's entity. When the main save produced commands
        /// and the entity has an archive, it appends the archive command after them, so the archive
        /// can use the identity set by the insert.
        /// </summary>
        private List<DbCommand> GetSaveCommand(BaseItem item, ref List<OutputField> outfields, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity, List<SaveConflict> conflicts) {
            List<DbCommand> result = new List<DbCommand>();
            // The target comes from the entity info, so every item of one entity is saved the same
            // way.
            TargetAttribute target = ((IInternalBaseItem)item).Owner.Info.Target;
            switch (target.Type) {
                case TargetTypes.Table:
                    result = GetSaveToTableCommand(item, target, ref outfields, out outIdentity, rM21Identities, r121Identity, r12MIdentity, conflicts);
                    break;
                case TargetTypes.Procedure:
                    // The assignment clears only the local copy, so the caller's conflict list is
                    // unchanged.
                    conflicts = null;
                    result = GetSaveToProcedureCommand(item, target, ref outfields, out outIdentity, rM21Identities, r121Identity, r12MIdentity);
                    break;
                case TargetTypes.Procedures:
                    conflicts = null;
                    result = GetSaveToProceduresCommand(item, target, ref outfields, out outIdentity, rM21Identities, r121Identity, r12MIdentity);
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает тип приемника данных '{1}'.".Values(GetType().FullName, target.Type));
            }

            // An item in state Actual produces no main command, so it gets no archive record
            // either.
            if (result.Count > 0 && ((IInternalBaseItem)item).Owner.Info.Archive != null) {
                var command = GetSaveArchiveCommand(item, ref outfields, outIdentity, rM21Identities, r121Identity, r12MIdentity);
                if (command != null && command.CommandText != string.Empty) {
                    result.Add(command);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a literal to put directly into the SQL for guid, integer and boolean values,
        /// "null" for null, and an empty string for every other type, which means the value goes
        /// through a parameter instead. Binary fields always yield an empty string.
        /// </summary>
        private string CheckSimpleParameterValue(FieldAttribute field, object value) {
            // An empty result tells the caller to create a parameter; any other result is written
            // into the SQL as is.
            string result = string.Empty;
            if (field.BinaryType == BinaryTypes.None) {
                if (value == null) {
                    // For a non-binary field, null becomes the literal null whatever the field
                    // type. A null DateTime is therefore written inline, while a non-null one
                    // still goes through a parameter.
                    result = "null";
                }
                else {
                    if (field.Type == DbType.Guid) {
                        // Guid values print as their standard text, so quoting them gives a valid
                        // SQL literal; for example, 'a0b1…' compares against a uniqueidentifier
                        // column.
                        result = "'" + value + "'";
                    }
                    else if (field.Type == DbType.Int16 || field.Type == DbType.Int32 || field.Type == DbType.Int64 || field.Type == DbType.Byte) {
                        // Integer values are written with ToString, so 42 gives 42 and -5 gives
                        // -5.
                        result = value.ToString();
                    }
                    else if (field.Type == DbType.Boolean) {
                        // Booleans become bit literals, so true is written as 1 and false as 0.
                        result = ((bool)value) ? "1" : "0";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the insert, update or delete for a table target. Every case falls through to
        /// Actual, which only breaks, so each state adds at most one command. When conflicts are
        /// present, no command is added.
        /// </summary>
        private List<DbCommand> GetSaveToTableCommand(BaseItem item, TargetAttribute target, ref List<OutputField> outfields, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity, List<SaveConflict> conflicts) {
            List<DbCommand> result = new List<DbCommand>();
            outIdentity = null;
            var info = ((IInternalBaseItem)item).Owner.Info;
            // Table targets cannot return output fields other than the identity, so the model may
            // not declare any.
            if (info.OutputFields.Count != 0) {
                throw new CoreException("Выходные поля данных не поддерживаются дла приемника типа '{0}' ({1}).".Values(TargetTypes.Table, info.Type.FullName));
            }
            DbCommand command;
            StringBuilder text; string separator; string condition; string valueSeparator;
            DbParameter parameter;
            object value;
            string checkstring;

            switch (((IBaseItem)item).State) {
                case ItemStates.New:
                    // The conflicts list is shared by the whole save, so conflicts recorded by
                    // items reached earlier in the walk also stop this insert.
                    if (conflicts.Count != 0) {
                        goto case ItemStates.Actual;
                    }
                    
                    command = new SqlCommand();
                    SetTimeoutSaveCommand(command);
                    command.CommandType = CommandType.Text;
                    text = new StringBuilder();
                    text.AppendLine("insert into {0}".Values(target.DbObject));
                    text.AppendLine("(");
                    separator = "\t";
                    // Identity columns are left out because the database assigns them. For fields
                    // Id as identity, Name and ParentId, the statement reads insert into the table
                    // (Name, ParentId) values (...). Each value is a literal or a parameter name.
                    foreach (FieldAttribute field in info.FieldsForSaveNew) {
                        if (!field.IsIdentity) {
                            text.AppendLine("{0}{1}".Values(separator, field.SaveAlias));
                            separator = "\t, ";
                        }
                    }
                    text.AppendLine(")");
                    text.AppendLine("values");
                    text.AppendLine("(");
                    valueSeparator = "\t";
                    // This loop must skip the same fields in the same order as the column loop, so
                    // the nth value lines up with the nth column.
                    foreach (FieldAttribute field in info.FieldsForSaveNew) {
                        if (!field.IsIdentity) {
                            // A field fed by a linked item's identity takes that parameter in
                            // place of its own value.
                            DbParameter linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                            if (linkedParameter == null) {
                                value = field.GetValue(item);
                                checkstring = CheckSimpleParameterValue(field, value);
                                if (!string.IsNullOrEmpty(checkstring)) {
                                    text.AppendLine("{0}{1}".Values(valueSeparator, checkstring));
                                    valueSeparator = "\t, ";
                                }
                                else {
                                    parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                    command.Parameters.Add(parameter);
                                    text.AppendLine("{0}{1}".Values(valueSeparator, parameter.ParameterName));
                                    valueSeparator = "\t, ";
                                }
                            }
                            else {
                                var oldparameter = linkedParameter;
                                // The linked value is copied into a new parameter under the same
                                // name, so each command has its own parameter object. It is
                                // registered as linked, so the batching step can tie it back to
                                // the producing output.
                                parameter = CreateParameter(oldparameter.DbType, oldparameter.Size, field.BinaryType, oldparameter.Value);
                                parameter.ParameterName = oldparameter.ParameterName;
                                command.Parameters.Add(parameter);
                                var output = outfields.Find(it => it.Parameter == oldparameter);
                                if (output != null) {
                                    output.LinkedParameters.Add(parameter);
                                }
                                text.AppendLine("{0}{1}".Values(valueSeparator, parameter.ParameterName));
                                valueSeparator = "\t, ";
                            }
                        }
                    }
                    text.AppendLine(")");
                    AddCheckAndRollbackToCommand(text);
                    // The identity is read with scope_identity() right after the insert and
                    // returned through an InputOutput parameter, so later statements in the batch
                    // and the caller can use the new key.
                    if (info.IdentityField != null) {
                        // The parameter starts as DBNull and is filled by the set statement.
                        // Registering it in outfields lets later commands and the caller read the
                        // new key.
                        parameter = CreateParameter(info.IdentityField.Type, info.IdentityField.Size, BinaryTypes.None, null);
                        parameter.Direction = ParameterDirection.InputOutput;
                        command.Parameters.Add(parameter);
                        text.AppendLine("set {0} = scope_identity()".Values(parameter.ParameterName));
                        // outIdentity stays null for an entity without an identity field, and then
                        // no linked item can take its key from this insert.
                        outfields.Add(outIdentity = new OutputField(info.IdentityField, item, parameter));
                    }
                    command.CommandText = text.ToString();
                    result.Add(command);

                    goto case ItemStates.Actual;
                case ItemStates.Modified:
                    // Works out which fields to write and records concurrency conflicts; if any
                    // conflict is found, no update is built.
                    var fields = GetConcurentSavingFields(item, conflicts);
                    if (conflicts.Count != 0) {
                        goto case ItemStates.Actual;
                    }
                    command = new SqlCommand();
                    SetTimeoutSaveCommand(command);
                    command.CommandType = CommandType.Text;
                    text = new StringBuilder();
                    text.AppendLine("update {0}".Values(target.DbObject));
                    text.AppendLine("set");
                    valueSeparator = "\t";
                    // Only the fields returned by GetConcurentSavingFields are candidates, and
                    // keys and identities are never set here; they identify the row in the where
                    // clause. ManualFieldsState is split on semicolons and matched exactly. So
                    // with Photo;Notes, a manual field named Notes is written and one named Photo2
                    // is not.
                    foreach (FieldAttribute field in fields) {
                        // Of the manual-load fields only those set since the last save are written.
                        if (!field.IsKey && !field.IsIdentity && (!field.IsManualLoad || Array.IndexOf(item.ManualFieldsState.Split(';'), field.Name) != -1)) {
                            var linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                            if (linkedParameter == null) {
                                value = field.GetValue(item);
                                checkstring = CheckSimpleParameterValue(field, value);
                                if (!string.IsNullOrEmpty(checkstring)) {
                                    text.AppendLine("{0}{1} = {2}".Values(valueSeparator, field.SaveAlias, checkstring));
                                    valueSeparator = "\t, ";
                                }
                                else {
                                    parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                    command.Parameters.Add(parameter);
                                    text.AppendLine("{0}{1} = {2}".Values(valueSeparator, field.SaveAlias, parameter.ParameterName));
                                    valueSeparator = "\t, ";
                                }
                            } else {
                                // Same copy of the linked value as for inserts, so the batching
                                // step can give it the value produced in an earlier batch.
                                AddLinkedParameterCopy(command, linkedParameter, field.BinaryType, outfields);
                                // The SQL refers to the linked parameter's name, which is also the
                                // copy's name, so the copy supplies the value.
                                text.AppendLine("{0}{1} = {2}".Values(valueSeparator, field.SaveAlias, linkedParameter.ParameterName));
                                valueSeparator = "\t, ";
                            }
                        }
                    }
                    text.AppendLine("where");
                    condition = "\t";
                    // Each key field adds one and-joined comparison; for an integer key Id holding
                    // 5, the clause is where Id = 5. A key supplied by a one-to-one parent uses
                    // that parent's parameter name.
                    foreach (FieldAttribute field in info.KeyFields) {
                        var linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        if (linkedParameter == null) {
                            value = field.GetValue(item);
                            checkstring = string.Empty;
                            // An identity key always goes through a parameter, even when a literal
                            // would fit.
                            if (!field.IsIdentity) {
                                checkstring = CheckSimpleParameterValue(field, value);
                            }

                            if (checkstring != string.Empty) {
                                text.AppendLine("{0}{1} = {2}".Values(condition, field.SaveAlias, checkstring));
                                condition = "\tand ";
                            }
                            else {
                                parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                command.Parameters.Add(parameter);
                                text.AppendLine("{0}{1} = {2}".Values(condition, field.SaveAlias, parameter.ParameterName));
                                condition = "\tand ";
                            }
                        } else {
                            text.AppendLine("{0}{1} = {2}".Values(condition, field.SaveAlias, linkedParameter.ParameterName));
                            condition = "\tand ";
                        }
                    }
                    AddCheckAndRollbackToCommand(text);
                    command.CommandText = text.ToString();
                    result.Add(command);

                    goto case ItemStates.Actual;
                // A delete matches the row by the same key rule as the update, and it is skipped
                // when conflicts exist.
                case ItemStates.Deleted:
                    if (conflicts.Count != 0) {
                        goto case ItemStates.Actual;
                    }
                    
                    command = new SqlCommand();
                    SetTimeoutSaveCommand(command);
                    command.CommandType = CommandType.Text;
                    text = new StringBuilder();
                    text.AppendLine("delete from {0}".Values(target.DbObject));
                    text.AppendLine("where");
                    condition = "\t";
                    foreach (FieldAttribute field in info.KeyFields) {
                        var linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        if (linkedParameter == null) {
                            value = field.GetValue(item);
                            checkstring = string.Empty;
                            if (!field.IsIdentity) {
                                checkstring = CheckSimpleParameterValue(field, value);
                            }
                            if (checkstring != string.Empty) {
                                text.AppendLine("{0}{1} = {2}".Values(condition, field.SaveAlias, checkstring));
                                condition = "\tand ";
                            } else {
                                parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                command.Parameters.Add(parameter);
                                text.AppendLine("{0}{1} = {2}".Values(condition, field.SaveAlias, parameter.ParameterName));
                                condition = "\tand ";
                            }
                        } else {
                            text.AppendLine("{0}{1} = {2}".Values(condition, field.SaveAlias, linkedParameter.ParameterName));
                            condition = "\tand ";
                        }
                    }
                    AddCheckAndRollbackToCommand(text);
                    command.CommandText = text.ToString();
                    result.Add(command);

                    goto case ItemStates.Actual;
                // Actual adds nothing, and every other case jumps here when done.
                case ItemStates.Actual:
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает состояние объекта '{1}'.".Values(GetType().FullName, ((IBaseItem)item).State));
            }

            return result;
        }

        /// <summary>
        /// Saves through one procedure for insert, update and delete, telling them apart by a mode
        /// argument whose value depends on the item state. Fields follow it as named arguments.
        /// Output fields, and the identity of a new item, become InputOutput parameters registered
        /// in outfields.
        /// </summary>
        private List<DbCommand> GetSaveToProcedureCommand(BaseItem item, TargetAttribute target, ref List<OutputField> outfields, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity) {
            List<DbCommand> result = new List<DbCommand>();
            outIdentity = null;

            BaseModel model = ((IInternalBaseItem)item).Owner.Model;
            // The mode definition is looked up in the model by the name the target gives; an
            // unknown name throws before any command is built.
            TargetModeAttribute mode = model.Info.GetMode(target.Mode);
            if (mode == null) {
                throw new CoreException("В модели данных '{0}' для сущности данных '{1}' не описан режим приемника данных '{2}'.".Values(model.GetType().FullName, item.GetType().FullName, target.Mode));
            }
            var info = ((IInternalBaseItem)item).Owner.Info;
            DbCommand command;
            StringBuilder text;
            DbParameter parameter;
            object value;
            string checkstring;
            OutputField identity;
            switch (((IBaseItem)item).State) {
                case ItemStates.New:
                case ItemStates.Modified:
                case ItemStates.Deleted:
                    command = new SqlCommand();
                    SetTimeoutSaveCommand(command);
                    command.CommandType = CommandType.Text;
                    text = new StringBuilder();
                    // Passes the mode value that matches the item's state, so a single procedure
                    // can tell insert, update and delete apart.
                    parameter = CreateParameter(DbType.String, 0, BinaryTypes.None, mode.GetValue(((IBaseItem)item).State));
                    // For a new item with an identity, the text reads exec dbo.SaveT @mode =
                    // @_parameter10. It is followed by lines such as , @Name = @_parameter11 and ,
                    // @Id = @_parameter12 output.
                    command.Parameters.Add(parameter);
                    text.AppendLine("exec {0} {1} = {2}".Values(target.DbObject, GetFormattedParameterName(mode.Parameter), parameter.ParameterName));
                    // Every argument line starts with a comma, because the mode argument comes
                    // first.
                    foreach (FieldAttribute field in info.FieldsForSave) {
                        var linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        if (linkedParameter == null) {
                            value = field.GetValue(item);
                            checkstring = string.Empty;
                            if (!field.IsOutput) {
                                // The identity of a new item has no value yet, so it is always
                                // sent as an output parameter rather than a literal.
                                if (!(field.IsIdentity && ((IBaseItem)item).State == ItemStates.New)) {
                                    checkstring = CheckSimpleParameterValue(field, value);
                                }
                            }
                            if (checkstring != string.Empty) {
                                text.AppendLine("\t, {0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), checkstring));
                            }
                            else {
                                parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                command.Parameters.Add(parameter);
                                if (field.IsOutput || (field.IsIdentity && ((IBaseItem)item).State == ItemStates.New)) {
                                    parameter.Direction = ParameterDirection.InputOutput;
                                    text.AppendLine("\t, {0} = {1} output".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName));
                                    identity = new OutputField(field, item, parameter);
                                    outfields.Add(identity);
                                    if (field.IsIdentity && ((IBaseItem)item).State == ItemStates.New) {
                                        // Only the identity of a new item is handed back as
                                        // outIdentity, so only it is offered to linked items.
                                        // Other outputs are returned through outfields alone.
                                        outIdentity = identity;
                                    }
                                }
                                else {
                                    text.AppendLine("\t, {0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName));
                                }
                            }
                        } else {
                            // Same copy of the linked value as for table inserts.
                            AddLinkedParameterCopy(command, linkedParameter, field.BinaryType, outfields);
                            text.AppendLine("\t, {0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), linkedParameter.ParameterName));
                        }
                    }
                    AddCheckAndRollbackToCommand(text);
                    command.CommandText = text.ToString();
                    result.Add(command);
                    goto case ItemStates.Actual;
                case ItemStates.Actual:
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает состояние объекта '{1}'.".Values(GetType().FullName, ((IBaseItem)item).State));
            }

            return result;
        }

        /// <summary>
        /// Saves through a separate procedure per state: DbObjectNew with FieldsForSaveNew,
        /// DbObjectModified with FieldsForSaveModified, and DbObjectDeleted with
        /// FieldsForSaveDeleted. Each call uses named arguments, and output fields become
        /// InputOutput parameters registered in outfields.
        /// </summary>
        private List<DbCommand> GetSaveToProceduresCommand(BaseItem item, TargetAttribute target, ref List<OutputField> outfields, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity) {
            List<DbCommand> result = new List<DbCommand>();
            outIdentity = null;

            var info = ((IInternalBaseItem)item).Owner.Info;
            DbCommand command; StringBuilder text; string separator;
            DbParameter parameter;
            object value;
            string checkstring;
            OutputField identity;
            switch (((IBaseItem)item).State) {
                case ItemStates.New:
                    command = new SqlCommand();
                    SetTimeoutSaveCommand(command);
                    command.CommandType = CommandType.Text;
                    text = new StringBuilder();
                    text.AppendLine("exec {0}".Values(target.DbObjectNew));
                    separator = "\t";
                    foreach (FieldAttribute field in info.FieldsForSaveNew) {
                        var linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        if (linkedParameter == null) {
                            value = field.GetValue(item);
                            checkstring = string.Empty;
                            // Output and identity fields of a new item go through parameters,
                            // since their values come back from the call.
                            if (!field.IsOutput && !field.IsIdentity) {
                                checkstring = CheckSimpleParameterValue(field, value);
                            }
                            if (checkstring != string.Empty) {
                                text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), checkstring, separator));
                            } else {
                                parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                command.Parameters.Add(parameter);
                                if (field.IsOutput || field.IsIdentity) {
                                    parameter.Direction = ParameterDirection.InputOutput;
                                    text.AppendLine("{2}{0} = {1} output".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName, separator));
                                    identity = new OutputField(field, item, parameter);
                                    outfields.Add(identity);
                                    // Any identity field of a new item becomes outIdentity; if
                                    // several identity fields are declared, the last one in
                                    // FieldsForSaveNew wins.
                                    if (field.IsIdentity) {
                                        outIdentity = identity;
                                    }
                                }
                                else {
                                    text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName, separator));
                                }
                            }
                        } else {
                            // Same copy of the linked value as for table inserts.
                            AddLinkedParameterCopy(command, linkedParameter, field.BinaryType, outfields);
                            text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), linkedParameter.ParameterName, separator));
                        }
                        separator = "\t, ";
                    }
                    AddCheckAndRollbackToCommand(text);
                    command.CommandText = text.ToString();
                    result.Add(command);
                    goto case ItemStates.Actual;
                case ItemStates.Modified:
                    command = new SqlCommand();
                    SetTimeoutSaveCommand(command);
                    command.CommandType = CommandType.Text;
                    text = new StringBuilder();
                    text.AppendLine("exec {0}".Values(target.DbObjectModified));
                    separator = "\t";
                    foreach (FieldAttribute field in info.FieldsForSaveModified) {
                        var linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        if (linkedParameter == null) {
                            value = field.GetValue(item);
                            checkstring = string.Empty;
                            if (!field.IsOutput) {
                                checkstring = CheckSimpleParameterValue(field, value);
                            }
                            if (checkstring != string.Empty) {
                                text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), checkstring, separator));
                            }
                            else {
                                parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                command.Parameters.Add(parameter);
                                // On update only output fields come back. An identity field is
                                // passed in like any other field, possibly as an inline literal.
                                if (field.IsOutput) {
                                    parameter.Direction = ParameterDirection.InputOutput;
                                    text.AppendLine("{2}{0} = {1} output".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName, separator));
                                    outfields.Add(new OutputField(field, item, parameter));
                                }
                                else {
                                    text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName, separator));
                                }
                            }
                        } else {
                            // Same copy of the linked value as for table inserts.
                            AddLinkedParameterCopy(command, linkedParameter, field.BinaryType, outfields);
                            text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), linkedParameter.ParameterName, separator));
                        }
                        separator = "\t, ";
                    }
                    AddCheckAndRollbackToCommand(text);
                    command.CommandText = text.ToString();
                    result.Add(command);
                    // Modified breaks here rather than falling through to Actual; the effect is
                    // the same, since Actual does nothing.
                    break;
                case ItemStates.Deleted:
                    command = new SqlCommand();
                    SetTimeoutSaveCommand(command);
                    command.CommandType = CommandType.Text;
                    text = new StringBuilder();
                    text.AppendLine("exec {0}".Values(target.DbObjectDeleted));
                    separator = "\t";
                    foreach (FieldAttribute field in info.FieldsForSaveDeleted) {
                        var linkedParameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        if (linkedParameter == null) {
                            value = field.GetValue(item);
                            checkstring = string.Empty;
                            if (!field.IsOutput) {
                                checkstring = CheckSimpleParameterValue(field, value);
                            }
                            if (checkstring != string.Empty) {
                                text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), checkstring, separator));
                            }
                            else {
                                parameter = CreateParameter(field.Type, field.Size, field.BinaryType, value);
                                command.Parameters.Add(parameter);
                                // On delete, as on update, only output fields are registered as
                                // outputs, and no identity is handed to linked items.
                                if (field.IsOutput) {
                                    parameter.Direction = ParameterDirection.InputOutput;
                                    text.AppendLine("{2}{0} = {1} output".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName, separator));
                                    outfields.Add(new OutputField(field, item, parameter));
                                }
                                else {
                                    text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), parameter.ParameterName, separator));
                                }
                            }
                        } else {
                            text.AppendLine("{2}{0} = {1}".Values(GetFormattedParameterName(field.SaveAlias), linkedParameter.ParameterName, separator));
                        }
                        separator = "\t, ";
                    }
                    AddCheckAndRollbackToCommand(text);
                    command.CommandText = text.ToString();
                    result.Add(command);
                    goto case ItemStates.Actual;
                case ItemStates.Actual:
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает состояние объекта '{1}'.".Values(GetType().FullName, ((IBaseItem)item).State));
            }

            return result;
        }

        /// <summary>
        /// Builds the audit record for a saved item. It is called only when the main save produced
        /// commands.
        /// </summary>
        private DbCommand GetSaveArchiveCommand(BaseItem item, ref List<OutputField> outfields, OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity) {
            DbCommand command;
            ArchiveAttribute archive = ((IInternalBaseItem)item).Owner.Info.Archive;
            // The archive type is found by name in the model and supplies the action, user and
            // time column names and values. A missing type throws before any command is built.
            ArchiveTypeAttribute type = ((IInternalBaseItem)item).Owner.Model.Info.GetArchiveType(archive.Type);
            if (type == null) {
                throw new CoreException("В модели данных '{0}' не описан тип механизма архивирования с именем '{1}'.".Values(((IInternalBaseItem)item).Owner.Model.GetType().FullName, archive.Type));
            }

            switch (archive.DbObjectType) {
                case ArchiveTargetTypes.Table:
                    command = GetSaveArchiveToTableCommand(item, archive, type, ref outfields, outIdentity, rM21Identities, r121Identity, r12MIdentity);
                    break;
                case ArchiveTargetTypes.Procedure:
                    command = GetSaveArchiveToProcedureCommand(item, archive, type, ref outfields, outIdentity, rM21Identities, r121Identity, r12MIdentity);
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает тип объекта БД для архивации '{1}'.".Values(GetType().FullName, archive.DbObjectType));
            }

            return command;
        }

        /// <summary>
        /// Builds one insert into the archive table: the entity's archive fields followed by the
        /// action, user and time columns, in that order on both the column and the value side.
        /// State Actual gives null, which GetSaveCommand leaves out.
        /// </summary>
        private DbCommand GetSaveArchiveToTableCommand(BaseItem item, ArchiveAttribute archive, ArchiveTypeAttribute type, ref List<OutputField> outfields, OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity) {
            DbCommand result;
            var info = ((IInternalBaseItem)item).Owner.Info;
            switch (((IBaseItem)item).State) {
                case ItemStates.Actual:
                    result = null;
                    break;
                case ItemStates.New:
                case ItemStates.Modified:
                case ItemStates.Deleted:
                    result = new SqlCommand();
                    SetTimeoutSaveCommand(result);
                    result.CommandType = CommandType.Text;
                    StringBuilder text = new StringBuilder();
                    text.AppendLine("insert into {0}".Values(archive.DbObject));
                    text.AppendLine("(");
                    string separator = "\t";
                    foreach (FieldAttribute field in info.ArchiveFields) {
                        text.AppendLine("{0}{1}".Values(separator, field.SaveAlias));
                        separator = "\t, ";
                    }
                    // The three archive-type columns follow the archive fields, so the values
                    // below must be written in the same order.
                    text.AppendLine("{0}{1}".Values(separator, type.ActionField));
                    separator = "\t, ";
                    text.AppendLine("{0}{1}".Values(separator, type.UserField));
                    separator = "\t, ";
                    text.AppendLine("{0}{1}".Values(separator, type.TimeField));
                    separator = "\t, ";
                    text.AppendLine(")");
                    text.AppendLine("values");
                    text.AppendLine("(");
                    separator = "\t";
                    DbParameter parameter;
                    foreach (FieldAttribute field in info.ArchiveFields) {
                        // For a new item, the archive row takes the identity produced by the
                        // insert. This assumes outIdentity was set whenever the item has an
                        // identity archive field.
                        if (field.IsIdentity && ((IBaseItem)item).State == ItemStates.New) {
                            parameter = outIdentity.Parameter;
                        } else {
                            // Other fields may still come from a linked item's identity; they are
                            // then copied and registered the same way as table insert values.
                            parameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        }
                        if (parameter == null) {
                            // A field with no linked source gets a new parameter holding its own
                            // value; archive values are not inlined as literals.
                            parameter = CreateParameter(field.Type, field.Size, field.BinaryType, field.GetValue(item));
                            result.Parameters.Add(parameter);
                        }
                        else {
                            var oldparameter = parameter;
                            parameter = CreateParameter(oldparameter.DbType, oldparameter.Size, field.BinaryType, oldparameter.Value);
                            parameter.ParameterName = oldparameter.ParameterName;
                            result.Parameters.Add(parameter);
                            var output = outfields.Find(it => it.Parameter == oldparameter);
                            if (output != null) {
                                output.LinkedParameters.Add(parameter);
                            }
                        }
                        text.AppendLine("{0}{1}".Values(separator, parameter.ParameterName));
                        separator = "\t, ";
                    }
                    // The action value is chosen by the archive type for this item and is passed
                    // as a string parameter.
                    var parameterAction = CreateParameter(DbType.String, -1, BinaryTypes.None, type.GetActionValue(item));
                    result.Parameters.Add(parameterAction);
                    text.AppendLine("{0}{1}".Values(separator, parameterAction.ParameterName));
                    separator = "\t, ";
                    // Either a parameter carries the user name the model supplies, or user_name()
                    // is written inline; both fill the same user column.
                    if (!type.IsDbUserGet) {
                        var parameterUser = CreateParameter(DbType.String, -1, BinaryTypes.None, type.GetUserModelValue(item));
                        result.Parameters.Add(parameterUser);
                        text.AppendLine("{0}{1}".Values(separator, parameterUser.ParameterName));
                    }
                    else {
                        // When the database supplies the user, user_name() and getdate() are
                        // evaluated on the server inside the batch.
                        text.AppendLine("{0}{1}".Values(separator, "user_name()"));
                    }
                    separator = "\t, ";
                    // The time column takes the server's getdate() in both user modes.
                    text.AppendLine("{0}{1}".Values(separator, "getdate()"));
                    separator = "\t, ";
                    text.AppendLine(")");
                    AddCheckAndRollbackToCommand(text);
                    result.CommandText = text.ToString();
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает состояние объекта '{1}'.".Values(GetType().FullName, ((IBaseItem)item).State));
            }

            return result;
        }

        /// <summary>
        /// Calls the archive procedure with named arguments: the archive fields, then the action,
        /// user and time. When the database supplies the user, that user and the time are first
        /// assigned to parameters by set statements at the top of the text.
        /// </summary>
        private DbCommand GetSaveArchiveToProcedureCommand(BaseItem item, ArchiveAttribute archive, ArchiveTypeAttribute type, ref List<OutputField> outfields, OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity) {
            DbCommand result;
            var info = ((IInternalBaseItem)item).Owner.Info;
            switch (((IBaseItem)item).State) {
                case ItemStates.Actual:
                    result = null;
                    break;
                case ItemStates.New:
                case ItemStates.Modified:
                case ItemStates.Deleted:
                    result = new SqlCommand();
                    SetTimeoutSaveCommand(result);
                    result.CommandType = CommandType.Text;
                    StringBuilder text = new StringBuilder();
                    DbParameter parameterUser = null;
                    if (type.IsDbUserGet) {
                        parameterUser = CreateParameter(DbType.String, -1, BinaryTypes.None, null);
                        result.Parameters.Add(parameterUser);
                        // Procedure arguments cannot be expressions, so the user name and time are
                        // first assigned to parameters and then passed by name.
                        text.AppendLine("set {0} = {1}".Values(parameterUser.ParameterName, "(select user_name())"));
                    }
                    // The time parameter starts as DBNull and is filled by the set statement
                    // before the exec line uses it.
                    DbParameter parameterDateTime = CreateParameter(DbType.DateTime, -1, BinaryTypes.None, null);
                    result.Parameters.Add(parameterDateTime);
                    text.AppendLine("set {0} = {1}".Values(parameterDateTime.ParameterName, "(select getdate())"));
                    text.AppendLine("exec {0}".Values(archive.DbObject));
                    string separator = "\t";
                    DbParameter parameter;
                    foreach (FieldAttribute field in info.ArchiveFields) {
                        // As for the archive table, a new item's identity field uses the insert's
                        // identity parameter.
                        if (field.IsIdentity && ((IBaseItem)item).State == ItemStates.New) {
                            parameter = outIdentity.Parameter;
                        } else {
                            parameter = CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        }
                        if (parameter == null) {
                            parameter = CreateParameter(field.Type, field.Size, field.BinaryType, field.GetValue(item));
                            result.Parameters.Add(parameter);
                        }
                        else {
                            // Same copy of the linked value as for the archive table.
                            parameter = AddLinkedParameterCopy(result, parameter, field.BinaryType, outfields);
                        }
                        text.AppendLine("{0}{1} = {2}".Values(separator, GetFormattedParameterName(field.SaveAlias), parameter.ParameterName));
                        separator = "\t, ";
                    }
                    // The action, user and time arguments follow the archive fields, named by the
                    // archive type's column names.
                    var parameterAction = CreateParameter(DbType.String, -1, BinaryTypes.None, type.GetActionValue(item));
                    result.Parameters.Add(parameterAction);
                    text.AppendLine("{0}{1} = {2}".Values(separator, GetFormattedParameterName(type.ActionField), parameterAction.ParameterName));
                    separator = "\t, ";
                    if (!type.IsDbUserGet)
                    {
                        var parameterUserDescription = CreateParameter(DbType.String, -1, BinaryTypes.None, type.GetUserModelValue(item));
                        result.Parameters.Add(parameterUserDescription);
                        text.AppendLine("{0}{1} = {2}".Values(separator, GetFormattedParameterName(type.UserField), parameterUserDescription.ParameterName));
                    }
                    else {
                        // parameterUser is non-null here, since it was created above exactly when
                        // IsDbUserGet is true.
                        text.AppendLine("{0}{1} = {2}".Values(separator, GetFormattedParameterName(type.UserField), parameterUser.ParameterName));
                    }
                    separator = "\t, ";
                    text.AppendLine("{0}{1} = {2}".Values(separator, GetFormattedParameterName(type.TimeField), parameterDateTime.ParameterName));
                    separator = "\t, ";
                    AddCheckAndRollbackToCommand(text);
                    result.CommandText = text.ToString();
                    break;
                default:
                    throw new CoreException("Провайдер '{0}' не поддерживает состояние объекта '{1}'.".Values(GetType().FullName, ((IBaseItem)item).State));
            }

            return result;
        }

        /// <summary>
        /// Wraps caller-supplied SQL and parameters in a text command on the given connection with
        /// the save timeout. The parameters list must not be null, and a parameter that already
        /// belongs to another command's collection cannot be added to this one.
        /// </summary>
        internal override DbCommand CreateCommand(DbConnection connection, string text, List<DbParameter> parameters) {
            DbCommand result = new SqlCommand();
            SetTimeoutSaveCommand(result);
            result.CommandType = CommandType.Text;
            result.Connection = connection;
            result.CommandText = text;
            result.Parameters.AddRange(parameters.ToArray());
            return result;
        }
    }
}
