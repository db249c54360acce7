/*
 * Enumerations for design-model settings. Several values carry System.ComponentModel Description
 * attributes with display text, mostly in Russian.
 */
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
  public enum DeclaringTypes
  {
    Internal,
    Public
  }
  public enum ArchiveTargetTypes
  {
    Table,
    Procedure
  }
  public enum CacheRegisterModes
  {
    [Description("Ручная регистрация")]
    Manual,
    [Description("Автоматическая регистрация")]
    Auto,
  }
  public enum LinkModes
  {
    [Description("Отложенная загрузка")]
    Lazy,
    [Description("Немедленная загрузка")]
    Immediately
  }
  public enum LinkRules
  {
    [Description("Не обновлять")]
    NoAction,
    [Description("Установить значение NULL")]
    SetNull,
    [Description("Установить значение по умолчанию")]
    SetDefault,
    [Description("Каскадное изменение")]
    Cascade
  }
  public enum LinkTypes
  {
    [Description("Многие к одному")]
    ManyToOne,
    [Description("Один к одному")]
    OneToOne,
    [Description("Один ко многим")]
    OneToMany,
  }
  public enum FieldTypes
  {
    Boolean,
    String,
    DateTime,
    Int32,
    Int16,
    Guid,
    Binary,
    Byte,
    Decimal,
    Single,
    Image,
    Xml,
    Int64,
    Double
  }
  /// <summary>
  /// Field shows BinaryType in the designer only when its Type is Binary or Image.
  /// </summary>
  public enum BinaryTypes
  {
    [Description("None")]
    None,
    [Description("Image")]
    Image
  }
  /// <summary>
  /// None is the only provider value without a Description.
  /// </summary>
  public enum DbProviders
  {
    None,
    [Description("Microsoft SQL Server")]
    MS_SQL_Server_2008,
    [Description("Microsoft SQL Server CE")]
    MS_SQL_Server_Ce
  }
  public enum SourceTypes
  {
    Table,
    View,
    Function,
    Procedure
  }
  /// <summary>
  /// A Procedures target is the one for which Field shows the separate aliases for new, modified
  /// and deleted saves.
  /// </summary>
  public enum TargetTypes
  {
    Table,
    Procedure,
    Procedures
  }
}
