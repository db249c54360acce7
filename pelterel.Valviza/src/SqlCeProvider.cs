namespace pelterel.Valviza
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlServerCe;
    using System.Drawing;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Провайдер для работы с источниками и приемниками данных в формате Microsoft SQL Server Compact.
    /// </summary>
    public sealed class SqlCeProvider : BaseProvider
    {
        /// <summary>
        /// Счетчик имен параметров, генерируемых провайдером.
        /// </summary>
        private static uint _newCommandParameterNameIndex = 0;

        /// <summary>
        /// Инициализация нового экземпляра провайдера.
        /// </summary>
        public SqlCeProvider() : base() { }

        /// <summary>
        /// Инициализация нового экземпляра провайдера.
        /// </summary>
        public SqlCeProvider(string connection) : base(connection) { }

        /// <summary>
        /// Возвращает объект подключения к модели данных, с помощью которого провайдер работает с данными.
        /// </summary>
        /// <returns>Объект соединения с моделью данных.</returns>
        internal override DbConnection GetConnection()
        {
            // A connection is never created with an empty connection string.
            if (String.IsNullOrEmpty(this.ConnectionString))
            {
                throw new ConnectionStringEmptyException("Строка подключения к БД пустая");
            }
            DbConnection result = new SqlCeConnection() { ConnectionString = this.ConnectionString };
            return result;
        }

        /// <summary>
        /// Выполняет автоматическое сохранение объекта данных указанного типа, описанное с помощью логических процедур.
        /// </summary>
        /// <param name="model">Модель данных, которая выполняет операцию.</param>
        /// <param name="itemType">Тип объекта данных, для которого выполняется автоматическое сохранение.</param>
        /// <param name="procedure">Описание логической процедуры автосохранения объекта данных указанного типа.</param>
        /// <param name="values">Список параметров процедуры автосохранения объекта данных.</param>
        /// <returns>Количество обработанных записей в хранилище данных при выполнении логической процедуры.</returns>
        /// <exception cref="CoreException">Если провайдер не поддерживает выполнение запрошенной операции. Например, этот метод не поддерживают провайдеры на базе ADO.NET OLE DB, ODBC, поскольку модели данных могут подключаться к различным источникам данных через один и тот же провайдер, при этом хранимые процедуры могут отличаться. Такой функционал должен быть реализован отдельным провайдером для каждого объекта БД, с которым должна работатьмодель данных.</exception>
        internal override int ExecuteProcedure(BaseModel model, Type itemType, ProcedureAttribute procedure, List<NValue> values)
        {
            // Logical procedures are not supported by this provider and always throw.
            throw NotSupportException(this.GetType(), "Выполнение логической процедуры");
        }

        /// <summary>
        /// Возвращает форматированное имя параметра.
        /// </summary>
        /// <param name="name">Имя для форматирования.</param>
        /// <returns>Форматированное имя параметра.</returns>
        private string GetFormattedParameterName(string name)
        {
            // The "@" prefix is added only when missing, so formatting an already formatted name
            // leaves it unchanged.
            string result = XString.Values("{0}{1}", name.StartsWith("@") ? "" : "@", name);
            return result;
        }

        /// <summary>
        /// Возвращает деформатированное имя параметра.
        /// </summary>
        /// <param name="name">Имя для деформатирования.</param>
        /// <returns>Деформатированное имя параметра.</returns>
        private string GetDeformattedParameterName(string name)
        {
            // Only a single leading "@" is removed.
            string result = name.StartsWith("@") ? name.Substring(1, name.Length - 1) : name;
            return result;
        }

        /// <summary>
        /// Создает объект параметра для объекта команды.
        /// </summary>
        /// <param name="type">Тип данных значения параметра.</param>
        /// <param name="size">Размер параметра.</param>
        /// <param name="value">Целевое значение параметра.</param>
        /// <returns>Объект параметра команды.</returns>
        internal override DbParameter CreateParameter(DbType type, int size, BinaryTypes binaryType, object value)
        {
            SqlCeParameter result = new SqlCeParameter();
            // DbType.Object is stored as an Image column; image values are converted to bytes
            // before binding.
            if (type == DbType.Object)
            {
                result.SqlDbType = SqlDbType.Image;
            }
            else
            {
                result.DbType = type;
            }
            // A size of -1 means unspecified and is mapped to 0, which lets the provider infer the
            // length from the value.
            result.Size = size == -1 ? 0 : size;
            // The counter is static and never reset, so every parameter created by any instance
            // gets a distinct name such as @_parameter0, @_parameter1; names stay unique across
            // all commands of one save, which lets a parameter be shared between an insert and a
            // later command by name. The increment is not atomic, so concurrent callers can
            // receive the same index.
            result.ParameterName = this.GetFormattedParameterName(XString.Values("_parameter{0}", SqlCeProvider._newCommandParameterNameIndex++));
            if (value == null)
            {
                // Null values are sent as DBNull, since ADO.NET does not accept a null Value as
                // SQL NULL.
                result.Value = DBNull.Value;
            }
            else if (binaryType == BinaryTypes.Image)
            {
                result.Value = XImage.ToBinary((Image)value);
            }
            else
            {
                result.Value = value;
            }
            return result;
        }

        /// <summary>
        /// Загружает список объектов указанного типа из указанного источника данных, используя указанные параметры.
        /// </summary>
        /// <typeparam name="TItem">Тип загружаемых объектов данных.</typeparam>
        /// <param name="source">Имя источника данных.</param>
        /// <param name="values">Список параметров источника данных.</param>
        /// <param name="condition">Описательная модель условия выборки объектов из источника данных (полная выборка, если - null).</param>
        /// <param name="withManualFields">Признак того, что загружать нужно все поля объекта данных, или только те, которые не помечены как ручные (если - true, то загружаются все, иначе только автоматические).</param>
        /// <param name="session">Сеанс загрузки данных, с помощью которого была выполнена текущая операция.</param>
        /// <returns>Список загруженных объектов данных.</returns>
        /// <exception cref="CoreException">Если тип источника данных подключаемого источника данных не соответствует типам, поддерживаемым в текущей реализации провайдера данных.</exception>
        internal override List<TItem> LoadList<TItem>(IInternalItemSource itemsource, string source, List<NValue> values, Condition condition, bool withManualFields, SelectSessions session)
        {
            List<TItem> result = new List<TItem>();
            // Values are cloned so that changes made while building queries do not leak back to
            // the caller's list.
            values = NValue.CloneList(values);
            // Получаем описания загружаемых полей вторичных объектов
            List<LinkAttribute> links = new List<LinkAttribute>();
            // Списки вторичных объектов
            List<List<BaseItem>> linkedLists = new List<List<BaseItem>>();
            List<DbCommand> loadcommands = this.GetLoadCommands(itemsource.Model, itemsource.Info, source, values, condition, null, true, ref links, withManualFields);
            if (loadcommands.Count > 0)
            {
                DbConnection connection = this.GetConnection();
                connection.Open();
                try
                {
                    DbCommand command0 = loadcommands[0];
                    command0.Connection = connection;
                    DbDataReader master = itemsource.Model.ExecuteReader(command0, false);

                    itemsource.ReadList(result, master, itemsource.Info, itemsource, session);
                    // Объекты, полученные в результате основного запроса, не пустые и имеется информация о вторичных объектах, которые нужно загрузить.
                    if (loadcommands.Count > 1 && result.Count > 0 && links != null)
                    {
                        foreach (LinkAttribute link in links)
                        {
                            // Command index is link position plus one because command 0 is the main
                            // query. IndexOf returns the first match, so a duplicate link would reuse
                            // the same command.
                            DbCommand command = loadcommands[links.IndexOf(link) + 1];
                            command.Connection = connection;
                            DbDataReader detail = itemsource.Model.ExecuteReader(command, false);
                            List<BaseItem> linkedlist = new List<BaseItem>();
                            itemsource.ReadList(linkedlist, detail, link.ForeignInfo, itemsource.Model.GetDSource(link.ForeignInfo.Type), null);

                            linkedLists.Add(linkedlist);
                        }
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            // Объединяем списки
            if (result.Count > 0)
            {
                for (int i = 0; i < links.Count; i++)
                {
                    itemsource.JoinList(result, linkedLists[i], links[i], true);
                    Sync.RegisterLoadItems(linkedLists[i]);
                }
            }
            Sync.RegisterLoadItems(new List<TItem>(result));
            return result;
        }

        /// <summary>
        /// Инициализирует параметры в SQL выражении и добавляет необходимые параметры в команду.
        /// </summary>
        /// <param name="parameters">Список исходных параметров для выполнения текстового выражения записи или выборки данных.</param>
        /// <param name="text">Текст SQL выражения для записи или выборки данных,</param>
        /// <param name="command">Формируемая команда для записи или выборки данных.</param>
        /// <returns>Обновленный текст SQL выражения для записи или выборки данных.</returns>
        private string InitializeQueryParameters(List<NValue> parameters, string text, ref DbCommand command)
        {
            string result = text;
            if (parameters != null)
            {
                // Проверяем на наличие дополнительных параметров для добавления в условие
                foreach (NValue parameter in parameters)
                {
                    // Only whole parameter names are replaced, so @a is not rewritten inside @ab.
                    string name = Regex.Escape(parameter.Name) + @"\b";
                    if (Regex.IsMatch(result, name))
                    {
                        DbParameter parameterEx = this.CreateParameter(parameter.Type, parameter.Size, parameter.BinaryType, parameter.Value);
                        command.Parameters.Add(parameterEx);
                        result = Regex.Replace(result, name, parameterEx.ParameterName);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Добавляет в список команды выборки данных подчиненных объектов, объекты для которых нужно загрузить отдельным запросом.
        /// </summary>
        /// <param name="model">Модель данных, которая выполняет операцию.</param>
        /// <param name="info">Метаданные загружаемых объектов.</param>
        /// <param name="source">Описание источника данных загружаемых объектов.</param>
        /// <param name="condition">Описательная модель условия выборки объектов из источника данных.</param>
        /// <param name="values">Значения параметров, используемых в процессе получения данных из источника данных.</param>
        /// <param name="join">Описатель подзапроса присоединения.</param>
        /// <param name="links">Список описаний загружаемых подчиненных объектов метаданных.</param>
        /// <returns>Обновленный список команд выборки данных для выполнения запроса на отдельно загружаемые подчиненные объекты.</returns>
        private List<DbCommand> AddLinkLoadCommands(BaseModel model, ItemInfo info, SourceAttribute source, Condition condition, List<NValue> values, LinkJoin join, ref List<LinkAttribute> links)
        {
            // Результат: все команды для загрузки объектов данных
            List<DbCommand> resultcommands = new List<DbCommand>();
            // Список значений параметров источника для текущего подчиненного объекта
            List<NValue> linkvalues;
            // Объект параметров присоединения для загрузки подчиненного объекта
            LinkJoin linkjoin;
            // Описательная модель условия выборки объектов из источника данных
            // для вторичных объектов
            Condition linkcondition;
            foreach (LinkAttribute link in info.LinkImmediatelyFields)
            {
                // Формируем приемник для значений параметров подчиненного объекта данных
                linkvalues = new List<NValue>();
                foreach (LinkParameterAttribute linkparameter in link.Parameters)
                {
                    linkvalues.Add(model.GetParameterNValue(linkparameter.Name, linkparameter.Value));
                }
                // Each linked query gets its own empty condition; the main condition is carried
                // only inside the join subquery.
                linkcondition = new Condition(0);
                // Если полная загрузка, добавляем признак выборки без дубликатов
                linkcondition.WithDistinct = link.Type == LinkTypes.rM21;
                // Создаем объект параметров присоединения таблицы родительского объекта
                linkjoin = new LinkJoin();
                // The linked query joins to a subquery that repeats the main selection (top,
                // where, order), so only linked rows belonging to the loaded main rows are
                // returned.
                linkjoin.MainCondition = condition;
                linkjoin.FieldAlias = "__lk";
                linkjoin.SelectFields = new List<string>();
                foreach (LinkKeyAttribute linkkey in link.Keys)
                {
                    // Первичные родительские ключевые поля берутся непосредственно из подзапроса основного запроса
                    if (linkkey.PrimaryInfo != null)
                    {
                        linkjoin.SelectFields.Add(linkkey.PrimaryInfo.LoadAlias);
                    }
                    else
                    {
                        linkjoin.SelectFields.Add(linkkey.Primary);
                    }
                }
                linkjoin.Source = source.DbObject;
                linkjoin.SourceType = source.Type;
                linkjoin.SourceParameters = values;
                linkjoin.OnFields = new List<string>();
                foreach (LinkKeyAttribute linkkey in link.Keys)
                {
                    // Вторичные ключевые поля берутся непосредственно из подзапроса основного запроса
                    if (linkkey.ForeignInfo != null)
                    {
                        linkjoin.OnFields.Add(linkkey.ForeignInfo.LoadAlias);
                    }
                    else
                    {
                        linkjoin.OnFields.Add(linkkey.Foreign);
                    }
                }
                linkjoin.SubqueryAlias = "__lt";
                // Добавляем команды загрузки вторичных объектов
                resultcommands.AddRange(this.GetLoadCommands(model, link.ForeignInfo, link.Source, linkvalues, linkcondition, linkjoin, false, ref links, false));
                // The link is appended after its commands are added, so link index i matches
                // command i + 1 in LoadList, since linked queries themselves are built without
                // nested links.
                links.Add(link);
            }
            return resultcommands;
        }

        /// <summary>
        /// Формирует и возвращает список команд для считывания данных.
        /// </summary>
        /// <param name="model">Модель данных, которая выполняет операцию.</param>
        /// <param name="info">Метаданные сущности, для которой получить команды.</param>
        /// <param name="name">Имя источника данных для выборки.</param>
        /// <param name="values">Список значений параметров источника данных.</param>
        /// <param name="condition">Описательная модель условия выборки объектов из источника данных.</param>
        /// <param name="join">Параметры подзапроса присоединения для получения вторичных объектов.</param>
        /// <param name="withlinks">Значение, указывающее что нужно ли добавлять те вторичные объекты, которые нужно загружать вторым запросом.</param>
        /// <param name="links">Описатели загружаемых вторичных объектов.</param>
        /// <param name="withManualFields">Признак того, что загружать нужно все поля объекта данных, или только те, которые не помечены как ручные (если - true, то загружаются все, иначе только автоматические).</param>
        /// <returns>Список команд для получения данных.</returns>
        private List<DbCommand> GetLoadCommands(BaseModel model, ItemInfo info, string name, List<NValue> values, Condition condition, LinkJoin join, bool withlinks, ref List<LinkAttribute> links, bool withManualFields)
        {
            // Результат
            List<DbCommand> result = new List<DbCommand>();
            // Описание источника данных получения результата
            SourceAttribute source = info.GetSource(name);
            if (source == null)
            {
                throw new CoreException(XString.Values("Источник данных '{0}' не описан для сущности '{1}'.", name, info.Type.FullName));
            }
            if (withlinks && source.WithoutLinks)
            {
                withlinks = false;
            }
            switch (source.Type)
            {
                case SourceTypes.Table:
                    // Определяем параметры для запроса выборки из первичной таблицы
                    DbCommand loadfromtablecommand;
                    // When linked objects are loaded by separate queries, a top(N) subquery must
                    // select the same N rows as the main query, so a deterministic order by the
                    // key fields is forced if none was given. This changes the caller's condition
                    // object.
                    if (withlinks && info.LinkImmediatelyFields.Count > 0 && info.ExistGuidKey && condition != null && condition.Top > 0 && condition.Order == String.Empty)
                    {
                        string orderprefix = "";
                        foreach (FieldAttribute key in info.KeyFields)
                        {
                            condition.Order += XString.Values("{0}{1}", orderprefix, key.LoadAlias);
                            orderprefix = ", ";
                        }
                    }
                    loadfromtablecommand = this.GetLoadFromTableCommand(info, source, values, condition, join, withManualFields);
                    if (loadfromtablecommand != null)
                    {
                        result.Add(loadfromtablecommand);
                        // Если нужно добавить команды для загрузки вторичных объектов
                        if (withlinks)
                        {
                            result.AddRange(this.AddLinkLoadCommands(model, info, source, condition, values, join, ref links));
                        }
                    }
                    break;
                case SourceTypes.View:
                    throw NotSupportException(this.GetType(), "Загрузка через представления не поддерживается");
                case SourceTypes.Function:
                    throw NotSupportException(this.GetType(), "Загрузка через пользвательские функции не поддерживается");
                case SourceTypes.Procedure:
                    throw NotSupportException(this.GetType(), "Загрузка через хранимые процедуры не поддерживается");
                default:
                    throw new CoreException(XString.Values("Провайдер '{0}' не поддерживает тип источника данных '{1}'.", this.GetType().FullName, source.Type));
            }
            return result;
        }

        /// <summary>
        /// Возвращает объект команды для выборки данных.
        /// </summary>
        /// <param name="info">Метаданные сущности, для которой получить команду.</param>
        /// <param name="source">Описание источника данных для считывания данных.</param>
        /// <param name="values">Список значений входных параметров источника данных.</param>
        /// <param name="condition">Описательная модель условия выборки объектов из источника данных.</param>
        /// <param name="join">Описатель подзапроса присоединения дополнительных ключейных полей.</param>
        /// <param name="withManualFields">Признак того, что загружать нужно все поля объекта данных, или только те, которые не помечены как ручные (если - true, то загружаются все, иначе только автоматические).</param>
        /// <returns>Объект команды для выборки данных.</returns>
        private DbCommand GetLoadFromTableCommand(ItemInfo info, SourceAttribute source, List<NValue> values, Condition condition, LinkJoin join, bool withManualFields)
        {
            // Table sources take no source parameters; any supplied values are rejected instead of
            // being silently ignored.
            if (values != null && values.Count > 0)
            {
                throw new CoreException(XString.Values("Провайдер '{0}' не поддерживает параметры источника типа '{1}'.", this.GetType().FullName, SourceTypes.Table));
            }
            DbCommand result;
            // Выборки
            bool withdistinct = condition != null ? condition.WithDistinct : false;
            // A Top of zero or no condition means no top clause is emitted.
            uint top = condition != null ? condition.Top : 0;
            string where = condition != null ? condition.Where : String.Empty;
            string order = condition != null ? condition.Order : String.Empty;
            List<NValue> wherevalues = condition != null ? condition.Parameters : null;
            // Параметры команды выборки
            result = new SqlCeCommand();
            base.SetTimeoutSelectCommand(result);
            result.CommandType = CommandType.Text;
            StringBuilder commandbuilder = new StringBuilder();
            // SELECT--------------------------------------------------------------------------
            commandbuilder.AppendLine(XString.Values("select{0}{1}", withdistinct ? " distinct" : "", top != 0 ? XString.Values(" top({0})", top) : ""));
            // A loyal source selects every column with "*" rather than the described field list.
            if (source.IsLoyalty)
            {
                commandbuilder.AppendLine("\t*");
            }
            else
            {
                string loadfieldprefix = "\t";
                foreach (FieldAttribute loadfield in info.FieldsForLoad)
                {
                    // Добавляем все поля, если запрошена полная загрузка, или если поле не помечено как ручная загрузка
                    if (withManualFields || !loadfield.IsManualLoad)
                    {
                        commandbuilder.AppendLine(XString.Values("{0}{1}", loadfieldprefix, loadfield.LoadAlias));
                    }
                    else
                    {
                        // Manual-load fields that are not requested are still selected as null
                        // under their alias, so the column layout the reader expects stays the
                        // same.
                        commandbuilder.AppendLine(XString.Values("{0}null as {1}", loadfieldprefix, loadfield.LoadAlias));
                    }
                    loadfieldprefix = "\t, ";
                }
            }
            // FROM----------------------------------------------------------------------------
            commandbuilder.AppendLine(XString.Values("from {0}", source.DbObject));
            // Добавляем подзапрос присоединения
            if (join != null)
            {
                commandbuilder.AppendLine(this.AddJoinSubquery(join, ref result));
            }
            // WHERE---------------------------------------------------------------------------
            if (where != String.Empty)
            {
                where = this.InitializeQueryParameters(wherevalues, where, ref result);
                commandbuilder.AppendLine(XString.Values("where {0}", where));
            }
            // ORDER---------------------------------------------------------------------------
            if (order != String.Empty)
            {
                commandbuilder.AppendLine(XString.Values("order by {0}", order));
            }
            result.CommandText = commandbuilder.ToString();
            return result;
        }

        /// <summary>
        /// Добавляет подзапрос присоединения к указанному выражению SQL.
        /// </summary>
        /// <param name="join">Описатель присоединения.</param>
        /// <param name="command">Команда - строитель модели параметров выражения SQL.</param>
        private string AddJoinSubquery(LinkJoin join, ref DbCommand command)
        {
            string result;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\tjoin");
            sb.AppendLine("\t(");
            sb.AppendLine(XString.Values("\t\tselect{0}", join.MainCondition != null && join.MainCondition.Top != 0 ? XString.Values(" top({0})", join.MainCondition.Top) : ""));
            string selectprefix = "\t\t\t";
            for (int i = 0; i < join.SelectFields.Count; i++)
            {
                string field = join.SelectFields[i];
                // Key columns are aliased with the field alias plus their position, e.g. __lk0 and
                // __lk1, and the on clause below pairs OnFields[i] with the same index, so
                // SelectFields and OnFields must line up one to one.
                sb.AppendLine(XString.Values("{0}{1} as {2}{3}", selectprefix, field, join.FieldAlias, i));
                selectprefix = "\t\t\t, ";
            }
            switch (join.SourceType)
            {
                case SourceTypes.Table:
                    sb.AppendLine(XString.Values("\t\tfrom {0}", join.Source));
                    break;
                case SourceTypes.Function:
                    // Function sources pass the main source parameters positionally, each as a
                    // fresh provider parameter.
                    sb.Append(XString.Values("from {0}(", join.Source));
                    string prefix = "";
                    foreach (NValue parameter in join.SourceParameters)
                    {
                        DbParameter p = this.CreateParameter(parameter.Type, parameter.Size, parameter.BinaryType, parameter.Value);
                        command.Parameters.Add(p);
                        sb.Append(XString.Values("{0}{1}", prefix, p.ParameterName));
                        prefix = ", ";
                    }
                    sb.AppendLine(")");
                    break;
                case SourceTypes.Procedure:
                case SourceTypes.View:
                default:
                    throw new CoreException(XString.Values("Провайдер '{0}' не поддерживает тип источника данных '{1}' в качестве источников данных для подзапросов присоединения.", this.GetType().FullName, join.SourceType));
            }
            if (join.MainCondition != null && join.MainCondition.Where != string.Empty)
            {
                string where = this.InitializeQueryParameters(join.MainCondition.Parameters, join.MainCondition.Where, ref command);
                sb.AppendLine(XString.Values("where {0}", where));
            }
            // Order by is emitted in the subquery only together with top, because an order by
            // without top is not accepted inside a derived table.
            if (join.MainCondition != null && join.MainCondition.Order != string.Empty && join.MainCondition.Top != 0)
            {
                sb.AppendLine(XString.Values("\t\torder by {0}", join.MainCondition.Order));
            }
            sb.AppendLine(XString.Values("\t) {0} on", join.SubqueryAlias));
            string onprefix = "\t\t";
            for (int i = 0; i < join.OnFields.Count; i++)
            {
                string onfield = join.OnFields[i];
                sb.AppendLine(XString.Values("{0}{1}.{2}{3} = {4}", onprefix, join.SubqueryAlias, join.FieldAlias, i, onfield));
                onprefix = "\t\tand ";
            }
            result = sb.ToString();
            return result;
        }

        /// <summary>
        /// Возвращает читателя страниц данных.
        /// </summary>
        /// <typeparam name="TItem">Тип объектов данных, для загрузки которых создается читатель страниц данных.</typeparam>
        /// <param name="itemsource">Контейнер объектов данных.</param>
        /// <param name="length">Количество объектов данных на странице.</param>
        /// <param name="source">Описание источника данных.</param>
        /// <param name="values">Список значений параметров источника данных.</param>
        /// <param name="condition">Описательная модель условия выборки объектов из источника данных.</param>
        /// <param name="withManualFields">Признак того, что загружать нужно все поля объекта данных, или только те, которые не помечены как ручные (если - true, то загружаются все, иначе только автоматические).</param>
        /// <returns>Читатель страниц данных для указанного типа данных и контейнера объектов данных.</returns>
        internal override ItemPageReader<TItem> NewPageReader<TItem>(IInternalItemSource itemsource, int length, string source, List<NValue> values, Condition condition, bool withManualFields)
        {
            ItemPageReader<TItem> result = null;
            // Для выборки страниц загружаем только основную таблицу, поэтому переменная не используется
            List<LinkAttribute> links = null;
            // Получаем команды для загрузки
            List<DbCommand> commands = this.GetLoadCommands(itemsource.Model, itemsource.Info, source, values, condition, null, false, ref links, withManualFields);
            if (commands.Count > 0)
            {
                // Only the first command is used; a null result means no command was built.
                result = new ItemPageReader<TItem>(itemsource, commands[0]);
            }
            return result;
        }

        /// <summary>
        /// Выполняет сохранение объекта данных и всех подчиненных ему объектов.
        /// </summary>
        /// <param name="item">Объект данных для сохранения.</param>
        /// <param name="outfields">Список выходных параметров.</param>
        /// <param name="items">Список объектов, которые нужно обновить в указанной последовательности.</param>
        /// <param name="conflicts">Отчет о выполнении записи объекта с выявленными конфликтами.</param>
        internal override void SaveItem(BaseItem item, out List<OutputField> outfields, out List<BaseItem> items, out List<SaveConflict> conflicts)
        {
            // Список всех объектов с информацией по обновлению их состояния
            List<DbCommand> commands = new List<DbCommand>();
            conflicts = new List<SaveConflict>();
            // Полученные значения параметров
            outfields = new List<OutputField>();
            items = new List<BaseItem>();
            // Для выборки не используется
            OutputField identity;
            // Identity from the root item is not used here; generated values reach callers through
            // outfields.
            commands.AddRange(this.GetSaveCommands(item, ref outfields, ref items, out identity, null, null, null));
            if (commands.Count > 0)
            {
                DbConnection connection = this.GetConnection();
                connection.Open();
                // All commands of the graph run in one transaction; on any failure the rollback is
                // attempted, its own errors are swallowed, and the original exception is rethrown.
                DbTransaction transaction = connection.BeginTransaction();
                try
                {
                    foreach (DbCommand command in commands)
                    {
                        command.Connection = connection;
                        command.Transaction = transaction;
                        // Если ожидается возврат идентификатора записи
                        if (outfields.Exists(p => command.Parameters.Contains(p.Parameter)))
                        {
                            DbDataReader reader = ((IInternalBaseItem)item).Owner.Model.ExecuteReader(command, true);
                            if (reader.Read())
                            {
                                // СУБД может ничего не вернуть при пустых изменениях
                                foreach (OutputField outfield in outfields.FindAll(p => command.Parameters.Contains(p.Parameter)))
                                {
                                    // The column name is the parameter name with "@" stripped,
                                    // matching the alias written into the identity select. The
                                    // value is also copied into every linked parameter, so later
                                    // commands that reuse this parameter's name see the generated
                                    // key before they run.
                                    outfield.Parameter.Value = reader.GetValue(reader.GetOrdinal(this.GetDeformattedParameterName(outfield.Parameter.ParameterName)));
                                    foreach (DbParameter linkedparameter in outfield.LinkedParameters)
                                    {
                                        linkedparameter.Value = outfield.Parameter.Value;
                                    }
                                }
                            }
                            reader.Close();
                        }
                        else
                        {
                            ((IInternalBaseItem)item).Owner.Model.ExecuteNonQuery(command, true);
                        }
                    }
                    transaction.Commit();
                }
                catch
                {
                    try { transaction.Rollback(); }
                    catch { }
                    throw;
                }
                finally
                {
                    // Closing errors are swallowed so they cannot hide the outcome of commit or
                    // rollback.
                    try { connection.Close(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Возвращает список команд для записи объектов указанного списка объектов.
        /// </summary>
        /// <param name="list">Целевой список объектов.</param>
        /// <param name="outfields">Список выходных параметров.</param>
        /// <param name="items">Список объектов, которые нужно обновить в указанной последовательности.</param>
        /// <param name="outIdentity">Описание выходного поля для получения значения, созданного приемником данных.</param>
        /// <param name="rM21Identities">Список значений выходных параметров приемника данных для сохраняемых подчиненных объектов со связью типа "один ко многим".</param>
        /// <param name="r121Identity">Значение выходного параметра сохраняемого объекта данных со связью типа "один к одному", который используетего владелец.</param>
        /// <param name="r12MIdentity">Значение выходного параметра сохраняемого объекта данных со связью типа "один ко многим", который используетего владелец.</param>
        /// <returns>Список команд для записи объектов указанного списка объектов.</returns>
        /// <exception cref="CoreException">Если тип приемника данных не поддерживается, состояние объектов данных не поддерживается.</exception>
        private List<DbCommand> GetSaveCommands(IInternalSList list, ref List<OutputField> outfields, ref List<BaseItem> items, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity)
        {
            // Список команд
            List<DbCommand> result = new List<DbCommand>();
            // Идентификатор для списка не формируется
            outIdentity = null;
            // Выходной параметр обработки отдельного объекта
            OutputField identity;
            foreach (BaseItem olditem in list.Deleted)
            {
                // Этот объект не обрабатывается, поскольку его текущее состояние не определено в связи с тем, что операция удаления.
                // Его нужно поместить в этот список, чтобы загрузить состояние прихраненения из провайдера данных.
                // Типы связей: один к одному, один ко многим, многие ко многим.
                result.AddRange(this.GetSaveCommands(olditem, ref outfields, ref items, out identity, null, null, null));
            }
            foreach (BaseItem item in list)
            {
                // Типы связей: один к одному, один ко многим, многие ко многим.
                result.AddRange(this.GetSaveCommands(item, ref outfields, ref items, out identity, rM21Identities, null, r12MIdentity));
            }
            return result;
        }

        /// <summary>
        /// Возвращает список команд для записи объекта и его подчиненных объектов данных.
        /// </summary>
        /// <param name="item">Целевой объект данных.</param>
        /// <param name="outfields">Список выходных параметров.</param>
        /// <param name="items">Список объектов, которые нужно обновить в указанной последовательности.</param>
        /// <param name="outIdentity">Описание выходного поля для получения значения, созданного приемником данных.</param>
        /// <param name="rM21Identities">Список значений выходных параметров приемника данных для сохраняемых подчиненных объектов со связью типа "один ко многим".</param>
        /// <param name="r121Identity">Значение выходного параметра сохраняемого объекта данных со связью типа "один к одному", который используетего владелец.</param>
        /// <param name="r12MIdentity">Значение выходного параметра сохраняемого объекта данных со связью типа "один ко многим", который используетего владелец.</param>
        /// <returns>Список команд для записи объекта и его подчиненных объектов данных.</returns>
        /// <exception cref="CoreException">Если тип приемника данных не поддерживается, состояние объектов данных не поддерживается.</exception>
        private List<DbCommand> GetSaveCommands(BaseItem item, ref List<OutputField> outfields, ref List<BaseItem> items, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity)
        {
            // Список команд
            List<DbCommand> result = new List<DbCommand>();
            // Идентификатор объекта
            outIdentity = null;
            // The items list doubles as a visited set; an item reached twice through links in the
            // graph produces commands only once, and this also stops cycles.
            if (!items.Contains(item))
            {
                items.Add(item);
                // Выходной параметр идентификатора объекта для обработки
                OutputField identity;
                switch (item.State)
                {
                    case ItemStates.New:
                    case ItemStates.Actual:
                    case ItemStates.Modified:
                        // Записываем предобработанные связанные объекты type=rM21
                        if (item.Links != null)
                        {
                            // Linked rM21 objects are written before the owner so that their
                            // generated keys exist; their output identities are passed on so the
                            // owner's foreign key fields bind to the same parameters.
                            foreach (LinkItem link in item.Links.Values)
                            {
                                if (link.Type == LinkTypes.rM21 && link.Value != null)
                                {
                                    // Команды для обработки связанных объектов type=rM21
                                    result.AddRange(this.GetSaveCommands((BaseItem)link.Value, ref outfields, ref items, out identity, null, null, null));
                                    // Добавляем выходной параметр предобработанного объекта
                                    if (identity != null)
                                    {
                                        if (rM21Identities == null)
                                        {
                                            rM21Identities = new List<OutputIdentity>();
                                        }
                                        rM21Identities.Add(new OutputIdentity(identity, link));
                                    }
                                }
                            }
                        }
                        // The owner's own commands go between the rM21 parents and the r121/r12M
                        // children, so child commands can reference the owner's freshly generated
                        // identity.
                        List<DbCommand> saveCommand = this.GetSaveCommand(item, ref outfields, out outIdentity, rM21Identities, r121Identity, r12MIdentity);
                        if (saveCommand.Count > 0)
                        {
                            result.AddRange(saveCommand);
                        }
                        // Записываем подчиненные объекты type=r121
                        if (item.Links != null)
                        {
                            foreach (LinkItem link in item.Links.Values)
                            {
                                if (link.Type == LinkTypes.r121 && link.Value != null)
                                {
                                    // Children receive the owner's identity wrapped with the link,
                                    // which lets CheckLinkKeyParameter bind their foreign key to
                                    // the owner's output parameter.
                                    result.AddRange(this.GetSaveCommands((BaseItem)link.Value, ref outfields, ref items, out identity, null, (outIdentity != null ? new OutputIdentity(outIdentity, link) : null), null));
                                }
                            }
                        }
                        // Записываем подчиненные объекты type=r12M
                        if (item.Links != null)
                        {
                            foreach (LinkItem link in item.Links.Values)
                            {
                                if (link.Type == LinkTypes.r12M && link.Value != null)
                                {
                                    result.AddRange(this.GetSaveCommands((IInternalSList)link.Value, ref outfields, ref items, out identity, null, null, (outIdentity != null ? new OutputIdentity(outIdentity, link) : null)));
                                }
                            }
                        }
                        break;
                    // On deletion the order is reversed: r12M and r121 children are removed first,
                    // then the item, then its rM21 linked objects, so no row is deleted while
                    // others still reference it.
                    case ItemStates.Deleted:
                        // Готовим подчиненные объекты type=r12M
                        if (item.Links != null)
                        {
                            foreach (LinkItem link in item.Links.Values)
                            {
                                if (link.Type == LinkTypes.r12M && link.Value != null)
                                {
                                    result.AddRange(this.GetSaveCommands((IInternalSList)link.Value, ref outfields, ref items, out identity, null, null, null));
                                }
                            }
                        }
                        // Готовим подчиненные объекты type=r121
                        if (item.Links != null)
                        {
                            foreach (LinkItem link in item.Links.Values)
                            {
                                if (link.Type == LinkTypes.r121 && link.Value != null)
                                {
                                    result.AddRange(this.GetSaveCommands((BaseItem)link.Value, ref outfields, ref items, out identity, null, null, null));
                                }
                            }
                        }
                        // Готовим объект
                        List<DbCommand> deleteObjectCommand = this.GetSaveCommand(item, ref outfields, out identity, null, null, null);
                        if (deleteObjectCommand.Count > 0)
                        {
                            result.AddRange(deleteObjectCommand);
                        }
                        // Готовим предобработанные связанные объекты type=rM21
                        if (item.Links != null)
                        {
                            foreach (LinkItem link in item.Links.Values)
                            {
                                if (link.Type == LinkTypes.rM21 && link.Value != null)
                                {
                                    result.AddRange(this.GetSaveCommands((BaseItem)link.Value, ref outfields, ref items, out identity, null, null, null));
                                }
                            }
                        }
                        break;
                    default:
                        throw new CoreException(XString.Values("Состояние объекта данных '{0}' не поддерживается.", item.State));
                }

                /* *
                 * Если нет команд обработки данных, то убираем объект из списка, поскольку его не получить
                 * непосредственно, он будет загружен автоматически. Также это нужно для того, чтобы нормально отрабатывала
                 * функция обработки событий строки данных ItemEvent.
                 * */
                if (result.Count == 0)
                {
                    items.Remove(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Проверяет входит ли указанное поле данных в состав ключевых полей связанных объектов, если - да, то возвращает параметр для его записи.
        /// </summary>
        /// <param name="info">Мета-описания владельца связанных объектов.</param>
        /// <param name="field">Проверяемое поле данных.</param>
        /// <param name="rM21Identities">Список готовых объектов связей rM21.</param>
        /// <param name="r121Identity">Готовый объект связи r121.</param>
        /// <param name="r12MIdentity">Готовый объект связи r12M.</param>
        /// <returns>Параметр из объекта связи, для которого был указан, иначе - null.</returns>
        private DbParameter CheckLinkKeyParameter(ItemInfo info, FieldAttribute field, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity)
        {
            DbParameter result = null;
            // Key fields can only be bound to an r121 owner's identity, where the child's key
            // equals the owner's key; non-key fields are checked against the r12M owner and then
            // against the rM21 parents. Note that for rM21 the comparison direction is reversed:
            // the current field is the primary side.
            if (field.IsKey)
            {
                if (r121Identity != null)
                {
                    foreach (LinkKeyAttribute key in r121Identity.Link.Keys)
                    {
                        if (key.PrimaryInfo == r121Identity.Field && key.ForeignInfo == field)
                        {
                            result = r121Identity.Parameter;
                            break;
                        }
                    }
                }
            }
            else
            {
                if (r12MIdentity != null)
                {
                    foreach (LinkKeyAttribute key in r12MIdentity.Link.Keys)
                    {
                        if (key.PrimaryInfo == r12MIdentity.Field && key.ForeignInfo == field)
                        {
                            result = r12MIdentity.Parameter;
                            break;
                        }
                    }
                }
                if (result == null && rM21Identities != null)
                {
                    foreach (OutputIdentity identity in rM21Identities)
                    {
                        foreach (LinkKeyAttribute key in identity.Link.Keys)
                        {
                            if (key.PrimaryInfo == field && key.ForeignInfo == identity.Field)
                            {
                                result = identity.Parameter;
                                break;
                            }
                        }
                        if (result != null)
                        {
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Возвращает список команд для записи указанного объекта данных.
        /// </summary>
        /// <param name="item">Целевой объект данных.</param>
        /// <param name="outfields">Список выходных параметров.</param>
        /// <param name="outIdentity">Описание выходного поля для получения значения, созданного приемником данных.</param>
        /// <param name="rM21Identities">Список значений выходных параметров приемника данных для сохраняемых подчиненных объектов со связью типа "один ко многим".</param>
        /// <param name="r121Identity">Значение выходного параметра сохраняемого объекта данных со связью типа "один к одному", который используетего владелец.</param>
        /// <param name="r12MIdentity">Значение выходного параметра сохраняемого объекта данных со связью типа "один ко многим", который используетего владелец.</param>
        /// <returns>Список команд для записи объекта.</returns>
        /// <exception cref="CoreException">Указанный в метаописании приемника данных тип не поддерживается.</exception>
        private List<DbCommand> GetSaveCommand(BaseItem item, ref List<OutputField> outfields, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity)
        {
            // Результат
            List<DbCommand> result = new List<DbCommand>();
            // Описатель приемника данных для сохранения данных объектов
            TargetAttribute target = ((IInternalBaseItem)item).Owner.Info.Target;
            outIdentity = null;
            switch (target.Type)
            {
                case TargetTypes.Table:
                    result.AddRange(this.GetSaveToTableCommand(item, target, ref outfields, out outIdentity, rM21Identities, r121Identity, r12MIdentity));
                    break;
                case TargetTypes.Procedure:
                    throw NotSupportException(this.GetType(), "Сохранение через одну многофункциональную процедуру");
                case TargetTypes.Procedures:
                    throw NotSupportException(this.GetType(), "Сохранение через несколько процедур");
                default:
                    throw new CoreException(XString.Values("Провайдер '{0}' не поддерживает тип приемника данных '{1}'.", this.GetType().FullName, target.Type));
            }
            // An archive row is added only when the item produced a table command and the type
            // declares an archive.
            if (result.Count > 0 && ((IInternalBaseItem)item).Owner.Info.Archive != null)
            {
                DbCommand archiveCommand = this.GetSaveArchiveCommand(item, ref outfields, outIdentity, rM21Identities, r121Identity, r12MIdentity);
                if (archiveCommand != null && archiveCommand.CommandText != String.Empty)
                {
                    result.Add(archiveCommand);
                }
            }
            return result;
        }

        /// <summary>
        /// Возвращает список команд для записи указанного объекта данных в таблицу.
        /// </summary>
        /// <param name="item">Целевой объект данных.</param>
        /// <param name="target">Описатель приемника данных объектов.</param>
        /// <param name="outfields">Список выходных параметров.</param>
        /// <param name="outIdentity">Описание выходного поля для получения значения, созданного приемником данных.</param>
        /// <param name="rM21Identities">Список значений выходных параметров приемника данных для сохраняемых подчиненных объектов со связью типа "один ко многим".</param>
        /// <param name="r121Identity">Значение выходного параметра сохраняемого объекта данных со связью типа "один к одному", который используетего владелец.</param>
        /// <param name="r12MIdentity">Значение выходного параметра сохраняемого объекта данных со связью типа "один ко многим", который используетего владелец.</param>
        /// <returns>Список команд для записи объекта данных в таблицу.</returns>
        /// <exception cref="CoreException">Тип приемника данных не "Таблица", а состояние объекта данных не поддерживается.</exception>
        private List<DbCommand> GetSaveToTableCommand(BaseItem item, TargetAttribute target, ref List<OutputField> outfields, out OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity)
        {
            // Результат
            List<DbCommand> result = new List<DbCommand>();
            // Мета-описатель объектов данных
            ItemInfo info = ((IInternalBaseItem)item).Owner.Info;
            // Output fields are not supported for table targets and cause an error before any
            // command is built.
            if (info.OutputFields.Count != 0)
            {
                throw new CoreException(XString.Values("Выходные поля данных не поддерживаются дла приемника типа '{0}' ({1}).", TargetTypes.Table, info.Type.FullName));
            }
            // Выходной параметр обработки
            outIdentity = null;
            switch (item.State)
            {
                case ItemStates.New:
                    DbCommand insertCommand = new SqlCeCommand();
                    base.SetTimeoutSaveCommand(insertCommand);
                    insertCommand.CommandType = CommandType.Text;
                    StringBuilder insertCommandBuilder = new StringBuilder();
                    insertCommandBuilder.AppendLine(XString.Values("insert into {0}", target.DbObject));
                    insertCommandBuilder.AppendLine("(");
                    string insertFieldPrefix = "\t";
                    foreach (FieldAttribute saveField in info.FieldsForSave)
                    {
                        if (!saveField.IsIdentity)
                        {
                            insertCommandBuilder.AppendLine(XString.Values("{0}{1}", insertFieldPrefix, saveField.SaveAlias));
                            insertFieldPrefix = "\t, ";
                        }
                    }
                    insertCommandBuilder.AppendLine(")");
                    insertCommandBuilder.AppendLine("values");
                    insertCommandBuilder.AppendLine("(");
                    string insertParameterPrefix = "\t";
                    // Заполняем со всех полей для сохранения
                    foreach (FieldAttribute saveField in info.FieldsForSave)
                    {
                        if (!saveField.IsIdentity)
                        {
                            // Если для поля выполняется обработка в связанном объекте (Например: Header.Account.Id) data.Account.Header.Account_id = @_parameter1, то
                            // таким же параметром заполняем текущее поле Account_id = @_parameter1 (ссылка Header.Account.Id)
                            DbParameter parameter = this.CheckLinkKeyParameter(info, saveField, rM21Identities, r121Identity, r12MIdentity);
                            if (parameter == null)
                            {
                                parameter = this.CreateParameter(saveField.Type, saveField.Size, saveField.BinaryType, saveField.GetValue(item));
                                insertCommand.Parameters.Add(parameter);
                            }
                            else
                            {
                                // A linked key parameter is cloned rather than reused, because a
                                // DbParameter can belong to only one command's collection. The
                                // clone keeps the original name so the SQL text matches, and it is
                                // registered as linked to the output field so SaveItem can fill it
                                // once the generated value is known.
                                DbParameter oldparameter = parameter;
                                parameter = this.CreateParameter(oldparameter.DbType, oldparameter.Size, saveField.BinaryType, oldparameter.Value);
                                parameter.ParameterName = oldparameter.ParameterName;
                                insertCommand.Parameters.Add(parameter);
                                OutputField linkedfield = outfields.Find(p => p.Parameter == oldparameter);
                                if (linkedfield != null)
                                {
                                    linkedfield.LinkedParameters.Add(parameter);
                                }
                            }
                            insertCommandBuilder.AppendLine(XString.Values("{0}{1}", insertParameterPrefix, parameter.ParameterName));
                            insertParameterPrefix = "\t, ";
                        }
                    }
                    insertCommandBuilder.AppendLine(")");
                    insertCommand.CommandText = insertCommandBuilder.ToString();
                    result.Add(insertCommand);
                    // Если для приемника определено поле идентификатора, то добавляем параметр его вывода и команду выборки сгенерированного значения
                    if (info.IdentityField != null)
                    {
                        DbParameter outparameter = this.CreateParameter(info.IdentityField.Type, info.IdentityField.Size, BinaryTypes.None, null);
                        outIdentity = new OutputField(info.IdentityField, item, outparameter);
                        outfields.Add(outIdentity);
                        // Вторая команда: выбираем идентификатор
                        DbCommand outputCommand = new SqlCeCommand();
                        base.SetTimeoutSaveCommand(outputCommand);
                        outputCommand.CommandType = CommandType.Text;
                        // The identity is read by a separate command run right after the insert on
                        // the same connection and transaction; its result column is named after
                        // the output parameter without "@", because SaveItem looks the value up by
                        // that column name. The cast to int means identity fields wider than int
                        // are truncated or fail.
                        outputCommand.CommandText = XString.Values("select cast(@@identity as int) as {0}", this.GetDeformattedParameterName(outparameter.ParameterName));
                        outputCommand.Parameters.Add(outparameter);
                        result.Add(outputCommand);
                    }
                    break;
                case ItemStates.Modified:
                    DbCommand updateCommand = new SqlCeCommand();
                    base.SetTimeoutSaveCommand(updateCommand);
                    updateCommand.CommandType = CommandType.Text;
                    // Определяем список заданных полей с ручной загрузкой: из полей с ручной загрузкой сохраняются только они.
                    List<string> manualsave = new List<string>(item.ManualFieldsState.Split(';'));
                    StringBuilder updateCommandBuilder = new StringBuilder();
                    updateCommandBuilder.AppendLine(XString.Values("update {0}", target.DbObject));
                    updateCommandBuilder.AppendLine("set");
                    string updateFieldPrefix = "\t";
                    // Заполняем со всех полей для сохранения
                    foreach (FieldAttribute saveField in info.FieldsForSave)
                    {
                        // Key fields are never updated; they form the where clause below.
                        if (!saveField.IsKey && (!saveField.IsManualLoad || manualsave.Contains(saveField.Name)))
                        {
                            DbParameter parameter = this.CheckLinkKeyParameter(info, saveField, rM21Identities, r121Identity, r12MIdentity);
                            if (parameter == null)
                            {
                                parameter = this.CreateParameter(saveField.Type, saveField.Size, saveField.BinaryType, saveField.GetValue(item));
                                updateCommand.Parameters.Add(parameter);
                            }
                            else
                            {
                                // Same cloning as for inserts.
                                DbParameter oldparameter = parameter;
                                parameter = this.CreateParameter(oldparameter.DbType, oldparameter.Size, saveField.BinaryType, oldparameter.Value);
                                parameter.ParameterName = oldparameter.ParameterName;
                                updateCommand.Parameters.Add(parameter);
                                OutputField linkedfield = outfields.Find(p => p.Parameter == oldparameter);
                                if (linkedfield != null)
                                {
                                    linkedfield.LinkedParameters.Add(parameter);
                                }
                            }
                            updateCommandBuilder.AppendLine(XString.Values("{0}{1} = {2}", updateFieldPrefix, saveField.SaveAlias, parameter.ParameterName));
                            updateFieldPrefix = "\t, ";
                        }
                    }
                    updateCommandBuilder.AppendLine("where");
                    string updateKeyPrefix = "\t";
                    foreach (FieldAttribute key in info.KeyFields)
                    {
                        DbParameter parameter = this.CreateParameter(key.Type, key.Size, key.BinaryType, key.GetValue(item));
                        updateCommand.Parameters.Add(parameter);
                        updateCommandBuilder.AppendLine(XString.Values("{0}{1} = {2}", updateKeyPrefix, key.SaveAlias, parameter.ParameterName));
                        updateKeyPrefix = "\tand ";
                        // Добавляем выходной параметр идентификатора записи
                        if (key.IsIdentity)
                        {
                            outIdentity = new OutputField(key, item, parameter);
                        }
                    }
                    updateCommand.CommandText = updateCommandBuilder.ToString();
                    result.Add(updateCommand);
                    break;
                case ItemStates.Deleted:
                    DbCommand deleteCommand = new SqlCeCommand();
                    base.SetTimeoutSaveCommand(deleteCommand);
                    deleteCommand.CommandType = CommandType.Text;
                    StringBuilder deleteCommandBuilder = new StringBuilder();
                    deleteCommandBuilder.AppendLine(XString.Values("delete from {0}", target.DbObject));
                    deleteCommandBuilder.AppendLine("where");
                    string deleteKeyPrefix = "\t";
                    foreach (FieldAttribute key in info.KeyFields)
                    {
                        DbParameter parameter = this.CreateParameter(key.Type, key.Size, key.BinaryType, key.GetValue(item));
                        deleteCommand.Parameters.Add(parameter);
                        deleteCommandBuilder.AppendLine(XString.Values("{0}{1} = {2}", deleteKeyPrefix, key.SaveAlias, parameter.ParameterName));
                        deleteKeyPrefix = "\tand ";
                    }
                    deleteCommand.CommandText = deleteCommandBuilder.ToString();
                    result.Add(deleteCommand);
                    break;
                // Unchanged items produce no table command, which also suppresses the archive
                // command in GetSaveCommand.
                case ItemStates.Actual:
                    break;
                default:
                    throw new CoreException(XString.Values("Провайдер '{0}' не поддерживает состояние объекта '{1}'.", this.GetType().FullName, item.State));
            }
            return result;
        }

        /// <summary>
        /// Возвращает объект команды для сохранения архивной версии указанного объекта данных.
        /// </summary>
        /// <param name="item">Целевой объект данных.</param>
        /// <param name="outfields">Список выходных параметров.</param>
        /// <param name="outIdentity">Описание выходного поля для получения значения, созданного приемником данных.</param>
        /// <param name="rM21Identities">Список значений выходных параметров приемника данных для сохраняемых подчиненных объектов со связью типа "один ко многим".</param>
        /// <param name="r121Identity">Значение выходного параметра сохраняемого объекта данных со связью типа "один к одному", который используетего владелец.</param>
        /// <param name="r12MIdentity">Значение выходного параметра сохраняемого объекта данных со связью типа "один ко многим", который используетего владелец.</param>
        /// <returns>Объект команды для сохранения архивной версии указанного объекта данных.</returns>
        /// <exception cref="CoreException">Указанный тип механизма архивирования отсутствует в целевой модели данных. Тип объекта БД для архивации не поддерживается.</exception>
        private DbCommand GetSaveArchiveCommand(BaseItem item, ref List<OutputField> outfields, OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity)
        {
            // Результат
            DbCommand result;
            // Мета-описатель объектов данных
            ArchiveAttribute archive = ((IInternalBaseItem)item).Owner.Info.Archive;
            // A missing archive mechanism is an error rather than a skipped archive.
            ArchiveTypeAttribute archiveType = ((IInternalBaseItem)item).Owner.Model.Info.GetArchiveType(archive.Type);
            if (archiveType == null)
            {
                throw new CoreException(XString.Values("В модели данных '{0}' не описан тип механизма архивирования с именем '{1}'.", ((IInternalBaseItem)item).Owner.Model.GetType().FullName, archive.Type));
            }
            switch (archive.DbObjectType)
            {
                case ArchiveTargetTypes.Table:
                    result = this.GetSaveArchiveToTableCommand(item, archive, archiveType, ref outfields, outIdentity, rM21Identities, r121Identity, r12MIdentity);
                    break;
                case ArchiveTargetTypes.Procedure:
                    throw NotSupportException(this.GetType(), "Сохранение архивной записи через процедуру не поддерживается");
                default:
                    throw new CoreException(XString.Values("Провайдер '{0}' не поддерживает тип объекта БД для архивации '{1}'.", this.GetType().FullName, archive.DbObjectType));
            }
            return result;
        }

        /// <summary>
        /// Возвращает объект команды для сохранения архивной версии указанного объекта данных в таблицу.
        /// </summary>
        /// <param name="item">Целевой объект данных.</param>
        /// <param name="archive">Атрибут обозначения архивной версии объектов данных.</param>
        /// <param name="type">Атрибут обозначения типа механизма архивирования для архивации объектов данных.</param>
        /// <param name="outfields">Список выходных параметров.</param>
        /// <param name="outIdentity">Описание выходного поля для получения значения, созданного приемником данных.</param>
        /// <param name="rM21Identities">Список значений выходных параметров приемника данных для сохраняемых подчиненных объектов со связью типа "один ко многим".</param>
        /// <param name="r121Identity">Значение выходного параметра сохраняемого объекта данных со связью типа "один к одному", который используетего владелец.</param>
        /// <param name="r12MIdentity">Значение выходного параметра сохраняемого объекта данных со связью типа "один ко многим", который используетего владелец.</param>
        /// <returns>Объект команды для сохранения архивной версии указанного объекта данных в таблицу.</returns>
        /// <exception cref="CoreException">Состояние объекта данных не поддерживается.</exception>
        private DbCommand GetSaveArchiveToTableCommand(BaseItem item, ArchiveAttribute archive, ArchiveTypeAttribute type, ref List<OutputField> outfields, OutputField outIdentity, List<OutputIdentity> rM21Identities, OutputIdentity r121Identity, OutputIdentity r12MIdentity)
        {
            DbCommand result;
            // Мета-описатель объектов данных
            ItemInfo info = ((IInternalBaseItem)item).Owner.Info;
            switch (item.State)
            {
                case ItemStates.Actual:
                    result = null;
                    break;
                case ItemStates.New:
                case ItemStates.Modified:
                case ItemStates.Deleted:
                    result = new SqlCeCommand();
                    base.SetTimeoutSaveCommand(result);
                    result.CommandType = CommandType.Text;
                    StringBuilder builder = new StringBuilder();
                    builder.AppendLine(XString.Values("insert into {0}", archive.DbObject));
                    builder.AppendLine("(");
                    string fieldprefix = "\t";
                    foreach (FieldAttribute field in info.ArchiveFields)
                    {
                        builder.AppendLine(XString.Values("{0}{1}", fieldprefix, field.SaveAlias));
                        fieldprefix = "\t, ";
                    }
                    builder.AppendLine(XString.Values("{0}{1}", fieldprefix, type.ActionField));
                    fieldprefix = "\t, ";
                    builder.AppendLine(XString.Values("{0}{1}", fieldprefix, type.UserField));
                    fieldprefix = "\t, ";
                    builder.AppendLine(XString.Values("{0}{1}", fieldprefix, type.TimeField));
                    fieldprefix = "\t, ";
                    builder.AppendLine(")");
                    builder.AppendLine("values");
                    builder.AppendLine("(");
                    string parameterprefix = "\t";
                    // Заполняем со всех полей для сохранения
                    foreach (FieldAttribute field in info.ArchiveFields)
                    {
                        // Если для поля выполняется обработка в связанном объекте (Например: Header.Account.Id) data.Account.Header.Account_id = @_parameter1, то
                        // таким же параметром заполняем текущее поле Account_id = @_parameter1 (ссылка Header.Account.Id)
                        DbParameter parameter;
                        if (field.IsIdentity && item.State == ItemStates.New)
                        {
                            // For a new item the archive row takes the identity value from the
                            // output parameter of the preceding identity select. This assumes
                            // outIdentity is set, which happens only when the target has an
                            // identity field.
                            parameter = outIdentity.Parameter;
                        }
                        else
                        {
                            parameter = this.CheckLinkKeyParameter(info, field, rM21Identities, r121Identity, r12MIdentity);
                        }
                        if (parameter == null)
                        {
                            parameter = this.CreateParameter(field.Type, field.Size, field.BinaryType, field.GetValue(item));
                            result.Parameters.Add(parameter);
                        }
                        else
                        {
                            // Same cloning as for inserts: the archive row takes the shared
                            // parameter name and is filled from the output field at execution
                            // time.
                            DbParameter oldparameter = parameter;
                            parameter = this.CreateParameter(oldparameter.DbType, oldparameter.Size, field.BinaryType, oldparameter.Value);
                            parameter.ParameterName = oldparameter.ParameterName;
                            result.Parameters.Add(parameter);
                            OutputField linkedfield = outfields.Find(p => p.Parameter == oldparameter);
                            if (linkedfield != null)
                            {
                                linkedfield.LinkedParameters.Add(parameter);
                            }
                        }
                        builder.AppendLine(XString.Values("{0}{1}", parameterprefix, parameter.ParameterName));
                        parameterprefix = "\t, ";
                    }
                    DbParameter actionParameter = this.CreateParameter(DbType.String, -1, BinaryTypes.None, type.GetActionValue(item));
                    result.Parameters.Add(actionParameter);
                    builder.AppendLine(XString.Values("{0}{1}", parameterprefix, actionParameter.ParameterName));
                    parameterprefix = "\t, ";
                    // Тип получения значения заказчиком передаваемого в модель данных, тогда создаем параметр, если иначе, параметр создает провайдер целевой модели
                    if (!type.IsDbUserGet)
                    {
                        DbParameter userParameter = this.CreateParameter(DbType.String, -1, BinaryTypes.None, type.GetUserModelValue(item));
                        result.Parameters.Add(userParameter);
                        builder.AppendLine(XString.Values("{0}{1}", parameterprefix, userParameter.ParameterName));
                    }
                    else
                    {
                        DbParameter userParameter = this.CreateParameter(DbType.String, -1, BinaryTypes.None, String.Empty);
                        result.Parameters.Add(userParameter);
                        builder.AppendLine(XString.Values("{0}{1}", parameterprefix, userParameter.ParameterName));
                    }
                    parameterprefix = "\t, ";
                    // The timestamp is local time at command build time, not at execution.
                    DbParameter timeParameter = this.CreateParameter(DbType.DateTime, -1, BinaryTypes.None, DateTime.Now);
                    result.Parameters.Add(timeParameter);
                    builder.AppendLine(XString.Values("{0}{1}", parameterprefix, timeParameter.ParameterName));
                    parameterprefix = "\t, ";
                    builder.AppendLine(")");
                    result.CommandText = builder.ToString();
                    break;
                default:
                    throw new CoreException(XString.Values("Провайдер '{0}' не поддерживает состояние объекта '{1}'.", this.GetType().FullName, item.State));
            }
            return result;
        }

        /// <summary>
        /// Создает новый объект DbCommand. Для указанного объекта подключения к БД, текста выражения и списка параметров.
        /// </summary>
        /// <param name="connection">Объект подключения к модели данных, с помощью которого производится работа с данными.</param>
        /// <param name="text">Текст выражения SQL для записи или выборки данных.</param>
        /// <param name="parameters">Список параметров для выполнения выражения SQL в БД.</param>
        /// <returns>Новый объект команды подключения.</returns>
        internal override DbCommand CreateCommand(DbConnection connection, string text, List<DbParameter> parameters)
        {
            DbCommand result = new SqlCeCommand();
            // Generic commands use the save timeout even when they only read.
            base.SetTimeoutSaveCommand(result);
            result.CommandType = CommandType.Text;
            result.Connection = connection;
            result.CommandText = text;
            // parameters must not be null.
            result.Parameters.AddRange(parameters.ToArray());
            return result;
        }
    }
}
