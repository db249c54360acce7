using System.Collections.Generic;
using System.Windows;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Элемент дерева: связка
  /// </summary>
  internal class ItemTreeNode : ItemFolderTreeNode
  {
    /// <summary>
    /// Список мастер-объектов для колонки targets
    /// </summary>
    List<string> _targetList;

    /// <summary>
    /// Список мастер-объектов для колонки targets
    /// </summary>
    Dictionary<string, TargetTypes> _targetTypes;

    #region Публичные свойства

    /// <summary>
    /// Получить атрибут, отображать ветвь или нет
    /// </summary>
    public Visibility Visible
    { get { return this.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed; } }

    /// <summary>
    /// Получить/задать сущность данных
    /// </summary>
    public Item Item { get; set; }

    /// <summary>
    /// Получить/задать имя связки
    /// </summary>
    public string Name
    {
      // Name and Target read through Item, so Item must be set before binding or they throw
      // NullReferenceException.
      get { return this.Item.Name; }
      set
      {
        this.Item.Name = value;
        RaisePropertyChanged("Name");
      }
    }

    /// <summary>
    /// Получить/задать источник связки
    /// </summary>
    public string Target
    {
      // A missing target reads as an empty string, and writing an empty or whitespace string
      // clears it, so the two directions match.
      get { return this.Item.Target == null ? string.Empty : this.Item.Target.DbObject; }
      set
      {
        if (string.IsNullOrWhiteSpace(value))
        {
          this.Item.Target = null;
        }
        else
        {
          // A new Target object is made on every write, so changes made to the old instance are
          // lost.
          this.Item.Target = new Target();
          this.Item.Target.DbObject = value;
          this.Item.Target.Owner = this.Item;
          // The name must be a key in TargetTypes; an unknown name throws KeyNotFoundException
          // after Target has already been replaced.
          this.Item.Target.Type = _targetTypes[value];
        };

        RaisePropertyChanged("Target");
      }
    }

    /// <summary>
    /// Получить/задать список мастер-объектов для колонки targets
    /// </summary>
    public List<string> TargetList
    {
      get { return _targetList; }
      set
      {
        // Replacing the list raises a notification; changes inside the existing list do not.
        _targetList = value;
        RaisePropertyChanged("TargetList");
      }
    }

    /// <summary>
    /// Получить/задать список мастер-объектов для колонки targets
    /// </summary>
    public Dictionary<string, TargetTypes> TargetTypes
    {
      get { return _targetTypes; }
      set
      {
        _targetTypes = value;
        RaisePropertyChanged("TargetTypes");
      }
    }

    #endregion
  }
}
