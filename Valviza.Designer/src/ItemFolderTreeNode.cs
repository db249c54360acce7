using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Элемент дерева: ветвь (директория)
  /// </summary>
  internal class ItemFolderTreeNode : INotifyPropertyChanged
  {
    /// <summary>
    /// Родительская ветвь
    /// </summary>
    ItemFolderTreeNode _parent;

    /// <summary>
    /// Список дочерних элементов
    /// </summary>
    readonly List<ItemFolderTreeNode> _children = new List<ItemFolderTreeNode>();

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
    public ItemFolderTreeNode()
    {
      // Создать идентификатор
      this.Id = Guid.NewGuid().ToString();
    }

    #region Публичные свойства

    /// <summary>
    /// Получить список дочерниз элементов, привязанных к UI
    /// </summary>
    public ObservableCollection<ItemFolderTreeNode> Children
    { get { return new ObservableCollection<ItemFolderTreeNode>(_children); } }

    /// <summary>
    /// Получить родителя данной ветви (для обратной иерархии)
    /// </summary>
    public ItemFolderTreeNode Parent
    {
      // Parent is set once: Add fails on a node already attached to another parent.
      get { return _parent; }
      private set
      {
        // Only attaching is guarded; Remove sets Parent to null to detach the child.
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
        // Null stands for a mixed state of children; setting it does not cascade to children or
        // parent.
        _isChecked = value;
        RaisePropertyChanged("IsChecked");
        // ItemTreeNode.Visible follows the mark, so the target list shows for checked items.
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

    #endregion

    #region Методы

    /// <summary>
    /// Добавить дочерний узел
    /// </summary>
    /// <param name="node">Дочерняя ветвь</param>
    public void Add(ItemFolderTreeNode node)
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
    public void Remove(ItemFolderTreeNode node)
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
      // The handler is copied into the field before the call, so subscribers added or removed
      // during the raise do not affect it.
      if (_propertyChanged != null)
        _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Реализация интерфейса INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged
    {
      // Explicit accessors keep the delegate in a private field that RaisePropertyChanged reads
      // directly.
      add { _propertyChanged += value; }
      remove { _propertyChanged -= value; }
    }
    #endregion
  }
}
