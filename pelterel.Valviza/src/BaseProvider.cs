using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace pelterel.Valviza
{
    /// <summary>
    /// Предоставляет общие функции работы с данными для поставщиков данных системы Valviza.
    /// </summary>
    /// <remarks>
    /// Провайдер данных - это набор классов, инкапсулирующих логику доступа к данным. В каждом провайдере как
    /// правило реализуются три обобщённых паттерна доступа: "Command", "Connection" и "DataReader".
    /// </remarks>
    public abstract class BaseProvider
    {
        #region Implementation
        /// <summary>
        /// Загружает элементы из указанного источника.
        /// </summary>
        /// <typeparam name="TItem">Тип элементов.</typeparam>
        /// <param name="itemsource">Источник элементов.</param>
        /// <param name="source">Источник данных, элементы из которых будут загружены.</param>
        /// <param name="values">Значения параметров.</param>
        /// <param name="condition">Условие отбора.</param>
        /// <param name="withManualFields">Признак включения в загрузку ручных полей.</param>
        /// <param name="session">Значение признака загрузки вложенных сессий.</param>
        /// <returns>Загруженная коллекция элементов.</returns>
        internal abstract List<TItem> LoadList<TItem>(IInternalItemSource itemsource, string source, List<NValue> values, Condition condition, bool withManualFields, SelectSessions session) where TItem : BaseItem, new();

        /// <summary>
        /// Возвращает новый объект потокового чтения.
        /// </summary>
        /// <typeparam name="TItem">Тип элемента.</typeparam>
        /// <param name="itemsource">Источник элементов.</param>
        /// <param name="length">Длина страницы.</param>
        /// <param name="source">Источник данных.</param>
        /// <param name="values">Значения параметров.</param>
        /// <param name="condition">Условие отбора.</param>
        /// <param name="withManualFields">Признак включения в загрузку ручных полей.</param>
        /// <returns>Новый объект.</returns>
        internal abstract ItemPageReader<TItem> NewPageReader<TItem>(IInternalItemSource itemsource, int length, string source, List<NValue> values, Condition condition, bool withManualFields) where TItem : BaseItem, new();

        /// <summary>
        /// Возвращает новый объект подключения.
        /// </summary>
        /// <returns>Объект подключения.</returns>
        internal abstract DbConnection GetConnection();

        /// <summary>
        /// Сохраняет объект в источнике данных с учетом режима редактирования объекта.
        /// </summary>
        /// <param name="item">Элемент, который необходимо разместить на источнике данных.</param>
        /// <param name="outfields">Выходные поля объекта.</param>
        /// <param name="items">Сохраненные в одно действие элементы в зависимости от режима.</param>
        /// <param name="conflicts">Информация о конфликтах с данными, сохраненными ранее.</param>
        internal abstract void SaveItem(BaseItem item, out List<OutputField> outfields, out List<BaseItem> items, out List<SaveConflict> conflicts);

        /// <summary>
        /// Выполняет процедуру источника данных.
        /// </summary>
        /// <param name="model">Модель.</param>
        /// <param name="itemType">Тип имен для поиска процедуры.</param>
        /// <param name="procedure">Информация о процедуре.</param>
        /// <param name="values">Значения параметров.</param>
        /// <returns>Результат выполнения процедуры.</returns>
        internal abstract int ExecuteProcedure(BaseModel model, Type itemType, ProcedureAttribute procedure, List<NValue> values);

        /// <summary>
        /// Создает параметр для использования в командах поставшика данных.
        /// </summary>
        /// <param name="type">Тип вводимых данных.</param>
        /// <param name="size">Размер вводимых данных.</param>
        /// <param name="binaryType">Признак типа бинарных данных.</param>
        /// <param name="value">Значение параметра.</param>
        /// <returns>Новый параметр команды.</returns>
        internal abstract DbParameter CreateParameter(DbType type, int size, BinaryTypes binaryType, object value);

        /// <summary>
        /// Создает новый объект команды поставщика данных.
        /// </summary>
        /// <param name="connection">Подключение к источнику данных.</param>
        /// <param name="text">Значение CommandText.</param>
        /// <param name="parameters">Параметры.</param>
        /// <returns>Новый объект команды.</returns>
        internal abstract DbCommand CreateCommand(DbConnection connection, string text, List<DbParameter> parameters);

        /// <summary>
        /// Получает или задает строку подключения к источнику данных.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Получает или задает время ожидания выполнения сохранения.
        /// </summary>
        public int SaveTimeout { get; set; }

        /// <summary>
        /// Получает или задает время ожидания выполнения выборки.
        /// </summary>
        public int SelectTimeout { get; set; }

        /// <summary>
        /// Получает или задает время ожидания выполнения логической процедуры.
        /// </summary>
        public int LogicalProcedureTimeout { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Инициализирует новый экземпляр поставщика данных.
        /// </summary>
        public BaseProvider()
        {
        }

        /// <summary>
        /// Инициализирует новый экземпляр поставщика данных с указанной строкой подключения.
        /// </summary>
        /// <param name="connection">Строка подключения к источнику данных.</param>
        public BaseProvider(string connection)
        {
            this.ConnectionString = connection;
        }
        #endregion

        #region Testing
        /// <summary>
        /// Возвращает значение, указывающее, работоспособно ли подключение.
        /// </summary>
        /// <param name="exception">Исключение, если возникло при проверке.</param>
        /// <returns>true, если исключение не возникло.</returns>
        public bool Test(out Exception exception)
        {
            // Test never throws: any failure from creating, opening or closing the connection is
            // caught and handed back through exception, and the result stays false.
            bool success = false;

            try
            {
                // exception must be assigned on every path before return, so it is cleared first;
                // on success it stays null.
                exception = null;
                // The connection is disposed on every path, also when Open throws.
                using (var connection = this.GetConnection())
                {
                    connection.Open();
                    connection.Close();
                }
                // Set only after Open and Close both return, so a failure in Close also counts as
                // a failed test.
                success = true;
            }
            catch (Exception x)
            {
                exception = x;
            }

            return success;
        }

        /// <summary>
        /// Возвращает значение, указывающее, работоспособно ли подключение.
        /// </summary>
        /// <returns>true, если исключение не возникло.</returns>
        public bool Test()
        {
            // The exception details are discarded; callers that need the reason use the overload
            // with the out parameter.
            Exception excp;
            var result = this.Test(out excp);
            return result;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Возвращает исключение с сообщением о неподдерживаемой возможности.
        /// </summary>
        /// <param name="provider">Поставщик данных.</param>
        /// <param name="feature">Имя проверяемой возможности.</param>
        /// <returns>Исключение.</returns>
        internal static CoreException NotSupportException(Type provider, string feature)
        {
            // The message names the provider type by its full name, so provider.FullName requires
            // provider to be non-null.
            return new CoreException(XString.Values(
                "Provider '{0}' does not support this feature: {1}", provider.FullName, feature));
        }

        /// <summary>
        /// Обрабатывает атрибуты элемента с учетом модели и возвращает поля для сохранения по запросу.
        /// </summary>
        /// <param name="item">Элемент.</param>
        /// <param name="conflicts">Конфликты.</param>
        /// <returns>Поля запроса.</returns>
        protected List<FieldAttribute> GetConcurentSavingFields(BaseItem item, List<SaveConflict> conflicts)
        {
            List<FieldAttribute> fields;

            // Only the None and Concurrent editing modes produce a field list; every other mode,
            // including values added to the enum later, ends in a CoreException.
            switch (item.EditingType)
            {
                case EditingTypes.None:
                    // In None mode all modified-for-save fields from the owner's model are
                    // returned, regardless of which properties were edited.
                    fields = ((IInternalBaseItem)item).Owner.Info.FieldsForSaveModified;
                    break;
                case EditingTypes.Concurrent:
                    // In Concurrent mode the list holds only the edited properties that are also
                    // save fields, so a null or empty EditedProperties gives an empty list rather
                    // than an error.
                    fields = new List<FieldAttribute>();
                    if (item.EditedProperties != null) foreach (var p in item.EditedProperties)
                        {
                            var all = ((IInternalBaseItem)item).Owner.Info.FieldsForSaveModified;
                            // Matching is by exact, case-sensitive name; an edited property with
                            // no save field of that name is skipped silently. Two edited entries
                            // with the same name would add the same field twice.
                            var f = all.Find(it => it.Name == p.Name);
                            if (f != null) fields.Add(f);
                        }
                    break;
                case EditingTypes.CheckConflicts:
                    throw new CoreException(XString.Values("Сохранение в режиме редактирования '{0}' не поддерживается.", item.EditingType));
                case EditingTypes.Exclusive:
                    throw new CoreException(XString.Values("Сохранение в режиме редактирования '{0}' не поддерживается.", item.EditingType));
                default:
                    throw new CoreException(XString.Values("Сохранение в режиме редактирования '{0}' не поддерживается.", item.EditingType));
            }

            // The conflicts argument is not read or filled in this method.
            return fields;
        }
        #endregion

        #region Options
        /// <summary>
        /// Задает таймаут выполнения сохранения.
        /// </summary>
        /// <param name="command">Команда.</param>
        protected void SetTimeoutSaveCommand(DbCommand command)
        {
            // A timeout of zero or below leaves the command's own default in place instead of
            // being written to CommandTimeout. For example, SaveTimeout 0 keeps the default and 30
            // sets 30 seconds.
            if (this.SaveTimeout > 0) command.CommandTimeout = this.SaveTimeout;
        }

        /// <summary>
        /// Задает таймаут выполнения выборки.
        /// </summary>
        /// <param name="command">Команда.</param>
        protected void SetTimeoutSelectCommand(DbCommand command)
        {
            // Same rule as for saving: only a positive SelectTimeout overrides the command
            // default.
            if (this.SelectTimeout > 0) command.CommandTimeout = this.SelectTimeout;
        }

        /// <summary>
        /// Задает таймаут выполнения логических процедур.
        /// </summary>
        /// <param name="command">Команда.</param>
        protected void SetTimeoutLogicalProcedureCommand(DbCommand command)
        {
            // Same rule: a LogicalProcedureTimeout of zero or below keeps the command default.
            if (this.LogicalProcedureTimeout > 0) command.CommandTimeout = this.LogicalProcedureTimeout;
        }
        #endregion
    }
}
