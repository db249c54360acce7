using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Элемент дерева: связка
  /// </summary>
  internal class ProcedureTreeNode : INotifyPropertyChanged
  {
    /// <summary>
    /// Родительская ветвь
    /// </summary>
    ProcedureTreeNode _parent;

    /// <summary>
    /// Список дочерних элементов
    /// </summary>
    readonly List<ProcedureTreeNode> _children = new List<ProcedureTreeNode>();

    /// <summary>
    /// Атрибут: выбран -истина, отменен -ложь, комбинированный выбор дочерних элементов - пусто
    /// </summary>
    System.Nullable<bool> _isChecked = false;

    /// <summary>
    /// Признак того, что ветвь раскрыта
    /// </summary>
    bool _isExpanded;

    /// <summary>
    /// Значение, отображаемое в дереве
    /// </summary>
    string _text;

    /// <summary>
    /// Событие обновления контейнера
    /// </summary>
    PropertyChangedEventHandler _propertyChanged;

    /// <summary>
    /// Создать ветку
    /// </summary>
    public ProcedureTreeNode()
    {
      // Создать идентификатор
      this.Id = Guid.NewGuid().ToString();
    }

    #region Публичные свойства

    /// <summary>
    /// Получить список дочерниз элементов, привязанных к UI
    /// </summary>
    public ObservableCollection<ProcedureTreeNode> Children
    { get { return new ObservableCollection<ProcedureTreeNode>(_children); } }

    /// <summary>
    /// Получить родителя данной ветви (для обратной иерархии)
    /// </summary>
    public ProcedureTreeNode Parent
    {
      get { return _parent; }
      private set
      {
        if (_parent != null && value != null)
          throw new CoreException("У ветки уже есть родительское дерево.");

        _parent = value;
        RaisePropertyChanged("Parent");
      }
    }

    /// <summary>
    /// Получить/задать маркер выбранности
    /// </summary>
    public System.Nullable<bool> IsChecked
    {
      get { return _isChecked; }
      set
      {
        _isChecked = value;
        RaisePropertyChanged("IsChecked");
        RaisePropertyChanged("Visible");
      }
    }

    /// <summary>
    /// Получить/задать признак того, разворачивать ветку или нет
    /// </summary>
    public bool IsExpanded
    {
      get { return _isExpanded; }
      set
      {
        _isExpanded = value;
        RaisePropertyChanged("IsExpanded");
      }
    }

    /// <summary>
    /// Получить идентификатор ветки
    /// </summary>
    public string Id { get; private set; }

    /// <summary>
    /// Получить/задать значение, отображаемое в дереве
    /// </summary>
    public string Text
    {
      get { return _text; }
      set
      {
        _text = value;
        RaisePropertyChanged("Text");
      }
    }

    /// <summary>
    /// Получить/задать связанный с ветвью объект
    /// </summary>
    public object Tag { get; set; }

    /// <summary>
    /// Получить/задать связанную процедуру
    /// </summary>
    public Procedure Procedure { get; set; }

    /// <summary>
    /// Получить атрибут, отображать ветвь или нет
    /// </summary>
    public Visibility Visible
    { get { return this.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed; } }

    /// <summary>
    /// Получить/задать имя связки
    /// </summary>
    public string Name
    {
      get { return this.Procedure.Name; }
      set
      {
        this.Procedure.Name = value;
        RaisePropertyChanged("Name");
      }
    }

    #endregion

    #region Методы

    /// <summary>
    /// Добавить дочерний узел
    /// </summary>
    /// <param name="node">Дочерняя ветвь</param>
    public void Add(ProcedureTreeNode node)
    {
      // Проверить на пустую ссылку
      CoreException.CheckEmpty("node", node);

      // Присвоить родителя
      node.Parent = this;

      // Добавить дочерний элемент
      this._children.Add(node);
      // Children gives a new copy, so a bound view reads it again.
      RaisePropertyChanged("Children");
    }

    /// <summary>
    /// Удалить дочерний узел
    /// </summary>
    /// <param name="node">Дочерняя ветвь</param>
    public void Remove(ProcedureTreeNode node)
    {
      // Проверить на пустую ссылку
      CoreException.CheckEmpty("node", node);

      // Удалить ссылку на родителя
      node.Parent = null;

      // Удалить дочерний элемент
      this._children.Remove(node);
      RaisePropertyChanged("Children");
    }

    /// <summary>
    /// Обновить контейнер
    /// </summary>
    /// <param name="propertyName">Имя измененного свойства</param>
    protected void RaisePropertyChanged(string propertyName)
    {
      if (_propertyChanged != null)
        _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Реализация интерфейса INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged
    {
      add { _propertyChanged += value; }
      remove { _propertyChanged -= value; }
    }
    #endregion
  }
}
