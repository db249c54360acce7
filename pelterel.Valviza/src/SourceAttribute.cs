using System;
using System.Collections.Generic;

namespace pelterel.Valviza
{
  /// <summary>
  /// Атрибут для описания источника сущностей данных.
  /// </summary>
  /// <remarks>
  /// <p>
  /// Между типом и источником должна существовать связь 1:M.
  /// </p>
  /// </remarks>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class SourceAttribute: Attribute
  {
    string _name = string.Empty;
    string _dbObject = string.Empty;
    List<SourceParameterAttribute> _parameters
      = new List<SourceParameterAttribute>();

    /// <summary>
    /// Тип источника.
    /// </summary>
    public SourceTypes Type { get; set; }

    /// <summary>
    /// Имя источника. По умолчанию - источник по умолчанию.
    /// </summary>
    public string Name
    {
      get
      {
        return _name;
      }
      set
      {
        // Null becomes an empty string and spaces are trimmed, so an empty name marks the default
        // source.
        _name = (value ?? string.Empty).Trim();
      }
    }

    /// <summary>
    /// Имя источника для отображения.
    /// </summary>
    internal string DisplayName
    {
      get
      {
        // The default source has an empty name, so it is shown with a fixed label instead.
        return _name == string.Empty ? "по умолчанию" : _name;
      }
    }

    /// <summary>
    /// Имя объекта в БД.
    /// Если не указано, сущности данных недоступны в объектной модели доступа к БД.
    /// </summary>
    public string DbObject
    {
      get
      {
        return _dbObject;
      }
      set
      {
        // Null and spaces become empty, which per the summary leaves entities outside the database
        // access model.
        _dbObject = (value ?? string.Empty).Trim();
      }
    }

    /// <summary>
    /// Параметры источника.
    /// </summary>
    internal List<SourceParameterAttribute> Parameters
    {
      get
      {
        // Returns the live list; callers changing it change the attribute itself.
        return _parameters;
      }
    }

    /// <summary>
    /// Является ли источник так называемым лояльным.
    /// </summary>
    /// <remarks>
    /// <p>
    /// Источники данных можно рассчитывать на то, что справочники,
    /// вынесенные в датабинд, будут обновляться только по их загрузкам.
    /// </p>
    /// <p>
    /// Лояльными не могут быть источники с параметрами из модели.
    /// </p>
    /// </remarks>
    public bool IsLoyalty { get; set; }

    /// <summary>
    /// Игнорировать ссылки коллекций.
    /// </summary>
    public bool WithoutLinks { get; set; }

    /// <summary>
    /// Тип поставщика для источника данных.
    /// </summary>
    public Type Provider { get; set; }
  }
}
