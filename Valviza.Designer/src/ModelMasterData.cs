using System.Collections.Generic;
using System.Text;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Обработчик события проверки данных страниц мастера
  /// </summary>
  internal delegate void ValidateEventHandler();

  /// <summary>
  /// Класс, являющиеся контейнером для передачи данных между страницами мастера создания новой модели
  /// </summary>
  internal class ModelMasterData
  {
    /// <summary>
    /// Проект
    /// </summary>
    public VSProject Project { get; set; }

    /// <summary>
    /// Модель
    /// </summary>
    public Model Model { get; set; }

    /// <summary>
    /// Добавленные элементы
    /// </summary>
    public List<Item> AddedItems { get; set; }

    /// <summary>
    /// Добавленные элементы
    /// </summary>
    public List<Procedure> AddedProcedures { get; set; }

    /// <summary>
    /// Испльзовать пустую модель
    /// </summary>
    public bool EmptyModel { get; set; }

    /// <summary>
    /// Событие проверки данных
    /// </summary>
    public ValidateEventHandler Validate { get; set; }

    /// <summary>
    /// Конструктор
    /// </summary>
    public ModelMasterData()
    {
      // The lists start empty so the pages can add to them without null checks.
      AddedItems = new List<Item>();
      AddedProcedures = new List<Procedure>();
    }

    /// <summary>
    /// Выполнить представление объекта в строковом типе
    /// </summary>
    /// <returns>Строковое представление объекта</returns>
    public override string ToString()
    {
      string result = string.Empty;
      try
      {
        StringBuilder sb = new StringBuilder();
        // Project and Model must be set; a null one throws here and ToString returns an empty
        // string after showing the error.
        sb.AppendLine(XString.Values("Проект: {0}", Project.Name));
        sb.AppendLine(XString.Values("Имя модели: {0}", Model.Name));
        sb.AppendLine(XString.Values("Пространство имен: {0}", Model.Namespace));

        if (AddedItems.Count > 0)
        {
          sb.AppendLine(XString.Values("Новые сущности данных ({0}):", AddedItems.Count));
          foreach (Item item in this.AddedItems)
          {
            // Each item must have at least one source, or Sources[0] throws.
            sb.AppendLine(XString.Values("    {0}, source '{1}' by '{2}', target {3}.",
              item.Name, item.Sources[0].DbObject, item.Sources[0].Type,
              item.Target != null ? XString.Values("'{0}' by '{1}'", item.Target.DbObject, item.Target.Type) : "none"));
          };
        };

        if (AddedProcedures.Count > 0)
        {
          sb.AppendLine(XString.Values("Новые логические процедуры ({0}):", AddedProcedures.Count));
          foreach (Procedure p in this.AddedProcedures)
          {
            sb.AppendLine(XString.Values("    {0} by '{1}'.", p.Name, p.DbObject));
          };
        };

        result = sb.ToString();
      }
      catch (System.Exception ex)
      {
        Helper.ShowError("ModelMasterData.ToString", ex);
      };

      return result;
    }
  }
}
