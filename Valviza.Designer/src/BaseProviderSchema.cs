using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Data.SqlTypes;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Класс с описанием операций для запроса информации по метаданным СУБД
  /// </summary>
  internal abstract class BaseProviderSchema
  {
    /// <summary>
    /// Получить строку подключения
    /// </summary>
    /// <returns>Значение</returns>
    public abstract string GetConnectionString(string server, string database, bool integrated, string user, string password);

    /// <summary>
    /// Получить список сущностей, доступных в таблице
    /// </summary>
    public abstract List<Item> GetTableItems(string connectionString);

    /// <summary>
    /// Получить список полей сущностей
    /// </summary>
    /// <param name="connectionString">Строка подключения</param>
    /// <param name="name">Имя сущности</param>
    /// <returns>Список полей</returns>
    public abstract List<Field> GetTableItemFields(string connectionString, string name);

    /// <summary>
    /// Получить список сущностей, доступных в представлениях
    /// </summary>
    public abstract List<Item> GetViewItems(string connectionString);

    /// <summary>
    /// Получить список полей сущностей
    /// </summary>
    public abstract List<Field> GetViewItemFields(string connectionString, string name);

    /// <summary>
    /// Получить список сущностей, доступных для вызова
    /// </summary>
    public abstract List<Item> GetFunctionItems(string connectionString);

    /// <summary>
    /// Получить список полей сущности функции
    /// </summary>
    public abstract List<Field> GetFunctionItemFields(string connectionString, string name);

    /// <summary>
    /// Получить список полей сущности функции
    /// </summary>
    public abstract List<SourceParameter> GetFunctionItemParameters(string connectionString, string name);

    /// <summary>
    /// Получить список сущностей, доступных для вызова
    /// </summary>
    public abstract List<Item> GetProcedureItems(string connectionString);

    /// <summary>
    /// Получить список полей сущности процедуры
    /// </summary>
    public abstract List<Field> GetProcedureItemFields(string connectionString, string name, List<SourceParameter> parameters);

    /// <summary>
    /// Получить список полей сущности функции
    /// </summary>
    public abstract List<SourceParameter> GetProcedureItemParameters(string connectionString, string name);

    /// <summary>
    /// Получить список процедур доступных для вызова
    /// </summary>
    /// <param name="connectionString">Строка подключения к СУБД</param>
    /// <returns>Список процедур</returns>
    public abstract List<Procedure> GetLogicProcedures(string connectionString);

    /// <summary>
    /// Получить список параметров процедуры
    /// </summary>
    /// <param name="connectionString">Строка подключения к СУБД</param>
    /// <param name="name">Имя процедуры</param>
    /// <returns>Список параметров</returns>
    public abstract List<ProcedureParameter> GetLogicProcedureParameters(string connectionString, string name);

    /// <summary>
    /// Обработать случай, когда данных нет
    /// </summary>
    /// <typeparam name="TType">Тип данных</typeparam>
    /// <param name="value">Значение</param>
    /// <param name="nullvalue">Обход, если пусто</param>
    /// <returns>Вернуть значение</returns>
    public static TType IsDbNull<TType>(object value, TType nullvalue = default(TType))
    {
      // DBNull gives nullvalue; any other value is cast directly, so a value of a different boxed
      // type throws InvalidCastException.
      return (value == System.DBNull.Value) ? nullvalue : (TType)value;
    }

    /// <summary>
    /// Получить класс-поставщик интерфейса
    /// </summary>
    /// <param name="provider">Провайдер</param>
    /// <returns>Поставщик</returns>
    public static BaseProviderSchema GetDbSchemaScripts(DbProviders provider)
    {
      // Only these two providers have schema scripts; any other value throws.
      switch (provider)
      {
        case DbProviders.MS_SQL_Server_2008:
          return new MS_SQL_Server_2008_Schema();
        case DbProviders.MS_SQL_Server_Ce:
          return new MS_SQL_Server_Ce_Schema();
        default: throw new CoreException(XString.Values("Для провайдера СУБД '{0}' не определены скрипты получения информации о содержимом БД.", provider));
      }
    }
  }
}
