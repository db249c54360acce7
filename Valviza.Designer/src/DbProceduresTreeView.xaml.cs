using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
  /// <summary>
  /// Дерево выбора хранимых объектов доступных на сервере.
  /// </summary>
  public partial class DbProceduresTreeView : UserControl
  {
    #region Properties
    /// <summary>
    /// Источник данных.
    /// </summary>
    internal ObservableCollection<ProcedureTreeNode> ItemsSource
    {
      get {return (ObservableCollection<ProcedureTreeNode>)treeView.ItemsSource;}
      set
      {
        // Detaches from the old tree before the swap and attaches to the new one. The getter
        // casts, so ItemsSource must be an ObservableCollection of nodes or null.
        RemoveNodeEventHandlers(ItemsSource);
        treeView.ItemsSource = value;
        AddNodeEventHandlers(ItemsSource);
      }
    }
    #region CheckedChanges
    /// <summary>
    /// Вызывается при изменении статуса выбора объекта.
    /// </summary>
    internal event EventHandler<CheckedChangesEventArgs> CheckedChanges;
    /// <summary>
    /// Класс содержит информацию события CheckedChanges.
    /// </summary>
    internal class CheckedChangesEventArgs : EventArgs
    {
      /// <summary>
      /// Изменивший статус объект.
      /// </summary>
      internal ProcedureTreeNode Node{get;private set;}
      internal CheckedChangesEventArgs(ProcedureTreeNode node) 
      {
        Node = node;
      }
    }
    #endregion
    #endregion
    #region Public & Private Methods
    /// <summary>
    /// Конструктор.
    /// </summary>
    public DbProceduresTreeView()
    {
      try
      {
        InitializeComponent();
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.ctor", exc);
      }
    }
    /// <summary>
    /// Вызвать событие CheckedChanges.
    /// </summary>
    /// <param name="node">Объект, который изменен.</param>
    private void RaiseCheckedChanges(ProcedureTreeNode node)
    {
      try
      {
        if (this.CheckedChanges!=null)
        {
          CheckedChanges(this, new CheckedChangesEventArgs(node));
        }
      }
      catch (System.Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.RaiseCheckedChanges", exc);
      }
    }
    /// <summary>
    /// Удалить обработчики событий PropertyChanged у всех объектов списка.
    /// </summary>
    /// <param name="list">Список объектов.</param>
    private void RemoveNodeEventHandlers(System.Collections.IList list)
    {
      try
      {
        if (list!=null)
        {
          foreach (ProcedureTreeNode node in list)
          {
            // A new delegate for the same method and target removes the earlier one, because
            // delegates compare by target and method.
            node.PropertyChanged -= new PropertyChangedEventHandler(Node_PropertyChanged);
            RemoveNodeEventHandlers(node.Children);
          }
        }
      }
      catch (Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.RemoveNodeEventHandlers", exc);
      }
    }
    /// <summary>
    /// Добавить обработчики событий PropertyChanged для всех объектов списка.
    /// </summary>
    /// <param name="list">Список объектов.</param>
    private void AddNodeEventHandlers(System.Collections.IList list)
    {
      try
      {
        if (list!=null)
        {
          foreach (ProcedureTreeNode node in list)
          {
            node.PropertyChanged += new PropertyChangedEventHandler(Node_PropertyChanged);
            AddNodeEventHandlers(node.Children);
          }
        }
      }
      catch (Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.AddNodeEventHandlers", exc);
      }
    }
    /// <summary>
    /// Проверить объект выбора и подчиненные объекты на наличие дополнительных отметок.
    /// </summary>
    /// <param name="node">Объект дерева.</param>
    private void CheckNode(ProcedureTreeNode node)
    {
      try
      {
        // Children are set first so that the parent recount below sees their new states.
        CheckChildrenNodes(node);
        CheckParentNodes(node.Parent);
      }
      catch(Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.CheckNode", exc);
      }
    }
    /// <summary>
    /// Проверить родительские объекты на наличие требуемых отметок.
    /// </summary>
    /// <param name="parent">Родительский объект.</param>
    private void CheckParentNodes(ProcedureTreeNode parent)
    {
      try
      {
        if (parent!=null)
        {
          int checkcnt, notcheckcnt;
          CalcCheckedNodes(parent.Children, out checkcnt, out notcheckcnt);
          // Counts cover all descendants of parent, not only its direct children. Example: two
          // checked and one unchecked give null (partial); none checked gives false; none
          // unchecked gives true.
          if (checkcnt==0)
          {
            parent.IsChecked = false;
          }
          else if (notcheckcnt==0)
          {
            parent.IsChecked = true;
          }
          else
          {
            parent.IsChecked = null;
          }
          CheckParentNodes(parent.Parent);
        }
      }
      catch(Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.CheckParentNodes", exc);
      }
    }
    /// <summary>
    /// Подсчитать количество выбранных и не выбранных объектов на указанном уровне.
    /// </summary>
    /// <param name="children">Список дочерних объектов.</param>
    /// <param name="check">Количество выбранных объектов.</param>
    /// <param name="uncheck">Количество не выбранных объектов.</param>
    private void CalcCheckedNodes(ObservableCollection<ProcedureTreeNode> children, out int check, out int uncheck)
    {
      // The outputs are zeroed before the try so they are assigned even if counting fails.
      check = 0;
      uncheck = 0;
      try
      {
        int lvlcheck, lvluncheck;
        foreach (ProcedureTreeNode child in children)
        {
          // A child whose state is null is counted neither way, but its own descendants are still
          // counted.
          if (child.IsChecked??false)
          {
            check++;
          }
          else if (!(child.IsChecked??true))
          {
            uncheck++;
          }
          CalcCheckedNodes(child.Children, out lvlcheck, out lvluncheck);
          check += lvlcheck;
          uncheck += lvluncheck;
        }
      }
      catch(Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.CalcCheckedNodes", exc);
      }
    }
    /// <summary>
    /// Проверить подчиненные объекты.
    /// </summary>
    /// <param name="parent">Родительский объект.</param>
    private void CheckChildrenNodes(ProcedureTreeNode parent)
    {
      try
      {
        foreach (ProcedureTreeNode child in parent.Children)
        {
          // Each descendant copies the parent's state, null included.
          child.IsChecked = parent.IsChecked;
          CheckChildrenNodes(child);
        }
      }
      catch(Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.CheckChildrenNodes", exc);
      }
    }
    #endregion
    #region Events Handlers
    /// <summary>
    /// Свойство объекта изменилось.
    /// </summary>
    /// <param name="sender">Отправитель.</param>
    /// <param name="e">Параметры события.</param>
    private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      try
      {
        ProcedureTreeNode node = sender as ProcedureTreeNode;
        if (node!=null)
        {
          switch (e.PropertyName)
          {
            case "IsChecked":
              // Handlers are detached while CheckNode cascades IsChecked through children and
              // parents, so those assignments do not re-enter this handler. They are attached
              // again afterwards.
              RemoveNodeEventHandlers(ItemsSource);
              CheckNode(node);
              AddNodeEventHandlers(ItemsSource);
              break;
          }
        }
        // Raised for every property change, even when node is null. Cascaded IsChecked changes are
        // not reported, because the handlers are detached while they happen.
        RaiseCheckedChanges(node);
      }
      catch (Exception exc)
      {
        Helper.ShowError("DbProceduresTreeView.PropertyChangedNode", exc);
      }
    }
    #endregion
  }
}
