/*
 * Shows a tree of ItemFolderTreeNode items whose check boxes stay consistent in both directions.
 * Assigning ItemsSource moves PropertyChanged subscriptions from the old node tree to the new one
 * at every level. When a node's IsChecked changes, the handler detaches all subscriptions and
 * copies the new value down to every descendant. It then recomputes each ancestor from the counts
 * of checked and unchecked nodes below it, and reattaches the subscriptions. Listeners learn of
 * changes through CheckedChanges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;

namespace pelterel.Valviza.Design
{
    public partial class DbItemsTreeView : UserControl
    {
        /// <summary>
        /// The order in the setter matters. Handlers come off the current collection before it is
        /// replaced and are then attached to the new one, so nodes of a discarded tree stop calling
        /// back into this control. A null value is accepted, because both walks skip a null list.
        /// </summary>
        internal ObservableCollection<ItemFolderTreeNode> ItemsSource
        {
            get
            {
                return (ObservableCollection<ItemFolderTreeNode>)this.treeView.ItemsSource;
            }
            set
            {
                RemoveNodeEventHandlers(this.ItemsSource);
                this.treeView.ItemsSource = value;
                AddNodeEventHandlers(this.ItemsSource);
            }
        }
        #region internal fields

        /// <summary>
        /// Raised after every PropertyChanged from a subscribed node, not only after IsChecked
        /// changes. The args carry the sender node.
        /// </summary>
        internal event EventHandler<CheckedChangesEventArgs> CheckedChanges;

        #endregion

        #region constructor/destructors

        public DbItemsTreeView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.ctor", exception);
            }
        }

        #endregion

        #region private methods

        private void RaiseCheckedChanges(ItemFolderTreeNode node)
        {
            try
            {
                if (this.CheckedChanges != null)
                    this.CheckedChanges(this, new CheckedChangesEventArgs(node));
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.RaiseCheckedChanges", exception);
            }
        }

        /// <summary>
        /// Unsubscribes each node of the list and, recursively, each node of its Children.
        /// </summary>
        private void RemoveNodeEventHandlers(IList list)
        {
            try
            {
                if (list != null)
                {
                    foreach (ItemFolderTreeNode child in list)
                    {
                        child.PropertyChanged -= new PropertyChangedEventHandler(Node_PropertyChanged);
                        RemoveNodeEventHandlers(child.Children);
                    }
                }
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.RemoveNodeEventHandlers", exception);
            }
        }

        /// <summary>
        /// Subscriptions cover only the nodes present when this runs. Nodes added to a Children
        /// collection later are not reached until ItemsSource is assigned again.
        /// </summary>
        private void AddNodeEventHandlers(IList list)
        {
            try
            {
                if (list != null)
                {
                    foreach (ItemFolderTreeNode child in list)
                    {
                        child.PropertyChanged += new PropertyChangedEventHandler(Node_PropertyChanged);
                        AddNodeEventHandlers(child.Children);
                    }
                }
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.AddNodeEventHandlers", exception);
            }
        }

        /// <summary>
        /// Pushes the node's state down to its subtree first, then fixes its ancestors. The walk up
        /// starts at the direct parent and ends where Parent is null.
        /// </summary>
        private void CheckNode(ItemFolderTreeNode node)
        {
            try
            {
                CheckChildrenNodes(node);
                CheckParentNodes(node.Parent);
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.CheckNode", exception);
            }
        }

        private void CheckParentNodes(ItemFolderTreeNode parent)
        {
            try
            {
                if (parent != null)
                {
                    int check, uncheck;
                    // The counts span all descendants, not just direct children, and nodes whose
                    // IsChecked is null count in neither total. Example: child A checked and child
                    // B unchecked give check 1 and uncheck 1, so the parent becomes null.
                    CalcCheckedNodes(parent.Children, out check, out uncheck);

                    // With no checked descendant the parent becomes false, even if some
                    // descendants are null.
                    if (check == 0)
                    {
                        parent.IsChecked = false;
                    }
                    else if (uncheck == 0)
                    {
                        parent.IsChecked = true;
                    }
                    else
                    {
                        parent.IsChecked = null;
                    }

                    // The next ancestor recounts, and that count includes the value just set on
                    // this parent.
                    CheckParentNodes(parent.Parent);
                }
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.CheckParentNodes", exception);
            }
        }

        /// <summary>
        /// Both totals start at zero, so an empty collection yields 0 and 0.
        /// </summary>
        private void CalcCheckedNodes(ObservableCollection<ItemFolderTreeNode> children, out int check, out int uncheck)
        {
            check = 0;
            uncheck = 0;
            try
            {
                int chk, uchk;
                foreach (var child in children)
                {
                    if (child.IsChecked ?? false) check++;
                    else if (child.IsChecked != null) uncheck++;

                    CalcCheckedNodes(child.Children, out chk, out uchk);
                    check += chk;
                    uncheck += uchk;
                }
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.CalcCheckedNodes", exception);
            }
        }

        private void CheckChildrenNodes(ItemFolderTreeNode parent)
        {
            try
            {
                foreach (var child in parent.Children)
                {
                    // A null value is copied down as well, which makes the whole subtree null.
                    child.IsChecked = parent.IsChecked;
                    CheckChildrenNodes(child);
                }
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.CheckChildrenNodes", exception);
            }
        }

        #endregion

        #region events handlers

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var node = sender as ItemFolderTreeNode;

                // If the cast fails, node is null. Propagation runs only for a non-null node whose
                // IsChecked changed.
                if (node != null && e.PropertyName == "IsChecked")
                {
                    // Detaching first keeps the IsChecked writes made by CheckNode from firing
                    // this method again for each node it touches.
                    RemoveNodeEventHandlers(this.ItemsSource);
                    CheckNode(node);
                    AddNodeEventHandlers(this.ItemsSource);
                }

                // This runs for any property name, and also when node is null.
                RaiseCheckedChanges(node);
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbItemsTreeView.PropertyChangedNode", exception);
            }
        }

        #endregion

        #region internals

        internal class CheckedChangesEventArgs : EventArgs
        {
            internal ItemFolderTreeNode Node { get; private set; }

            public CheckedChangesEventArgs(ItemFolderTreeNode node)
            {
                Node = node;
            }
        }

        #endregion
    }
}
