/*
 * A wizard page that lists the database's tables, views, functions and procedures as a checkable
 * tree, so the user can pick objects to add to the model. Reload reads the schema through the
 * provider chosen in the model's design settings and builds one folder per kind. It marks objects
 * already in the model and restores earlier picks from ModelMasterData.AddedItems.
 * SaveSelectedItems writes the checked nodes back into AddedItems on both Next and Back, so the
 * selection survives leaving and returning. When the tree comes out empty, the page asks the host
 * to skip it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace pelterel.Valviza.Design {
	public partial class DbItemsPage : UserControl, IModelMasterPage {
		bool _isloaded;
		IModelMasterPage _backPage;
		ModelMasterData _data;
		DbItemsTreeView _treeView;

		public DbItemsPage() {
			try {
				this.InitializeComponent();
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.ctor", ex);
			}
		}

		/// <summary>
		/// The skip request passes this page as sender and null event arguments.
		/// </summary>
		void RaiseSkipPage() {
			try {
				if ((this as IModelMasterPage).SkipPage != null)
					(this as IModelMasterPage).SkipPage(this, null);
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.RaiseSkipPage", ex);
			}
		}

		/// <summary>
		/// The folders are built in a fixed order: tables, views, functions, procedures. A folder
		/// is added only if it has children, so all four empty leaves an empty ItemsSource, which
		/// triggers the skip in Loaded.
		/// </summary>
		void Reload() {
			try {
				BaseProviderSchema provider = BaseProviderSchema.GetDbSchemaScripts(_data.Model.Design.DbProvider);
				string connectionString = provider.GetConnectionString(_data.Model.Design.Server, _data.Model.Design.Database, _data.Model.Design.IntegratedSecurity, _data.Model.Design.User, _data.Model.Design.Password);
				// Only table and procedure names are collected into these. The same list and
				// dictionary instances are later handed to every node. A name that occurs twice
				// makes Dictionary.Add throw, which aborts the whole build into the message box
				// below.
				List<string> targetList = new List<string>();
				Dictionary<string, TargetTypes> targetTypes = new Dictionary<string, TargetTypes>();
				System.Collections.ObjectModel.ObservableCollection<ItemFolderTreeNode> itemsSource = new System.Collections.ObjectModel.ObservableCollection<ItemFolderTreeNode>();
				ItemFolderTreeNode nodeTables = new ItemFolderTreeNode();
				nodeTables.Text = "Таблицы";
				nodeTables.Tag = "tables";
				foreach (Item item in provider.GetTableItems(connectionString)) {
					targetList.Add(item.Name);
					targetTypes.Add(item.Name, TargetTypes.Table);
					ItemTreeNode node = new ItemTreeNode();
					node.Text = item.Name;
					node.Item = item;
					// An object already in the model shows as indeterminate (null). It matches
					// when its first source DbObject equals any source of an existing model item,
					// or its target DbObject equals an existing target, ignoring case:
					// "dbo.Orders" matches "DBO.ORDERS".
					if (item.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, item.Sources[0].DbObject, true) == 0)))
						node.IsChecked = null;
					else if (item.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, item.Target.DbObject, true) == 0))
						node.IsChecked = null;
					nodeTables.Add(node);
				}
				if (nodeTables.Children.Count > 0)
					itemsSource.Add(nodeTables);
				ItemFolderTreeNode nodeViews = new ItemFolderTreeNode();
				nodeViews.Text = "Представления";
				nodeViews.Tag = "views";
				foreach (Item item in provider.GetViewItems(connectionString)) {
					ItemTreeNode node = new ItemTreeNode();
					node.Text = item.Name;
					node.Item = item;
					if (item.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, item.Sources[0].DbObject, true) == 0)))
						node.IsChecked = null;
					else if (item.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, item.Target.DbObject, true) == 0))
						node.IsChecked = null;
					nodeViews.Add(node);
				}
				if (nodeViews.Children.Count > 0)
					itemsSource.Add(nodeViews);
				ItemFolderTreeNode nodeFunctions = new ItemFolderTreeNode();
				nodeFunctions.Text = "Функции";
				nodeFunctions.Tag = "functions";
				foreach (Item item in provider.GetFunctionItems(connectionString)) {
					ItemTreeNode node = new ItemTreeNode();
					node.Text = item.Name;
					node.Item = item;
					if (item.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, item.Sources[0].DbObject, true) == 0)))
						node.IsChecked = null;
					else if (item.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, item.Target.DbObject, true) == 0))
						node.IsChecked = null;
					nodeFunctions.Add(node);
				}
				if (nodeFunctions.Children.Count > 0)
					itemsSource.Add(nodeFunctions);
				ItemFolderTreeNode nodeProcedures = new ItemFolderTreeNode();
				nodeProcedures.Text = "Процедуры";
				nodeProcedures.Tag = "procedures";
				foreach (Item item in provider.GetProcedureItems(connectionString)) {
					targetList.Add(item.Name);
					targetTypes.Add(item.Name, TargetTypes.Procedure);
					ItemTreeNode node = new ItemTreeNode();
					node.Text = item.Name;
					node.Item = item;
					if (item.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, item.Sources[0].DbObject, true) == 0)))
						node.IsChecked = null;
					else if (item.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, item.Target.DbObject, true) == 0))
						node.IsChecked = null;
					nodeProcedures.Add(node);
				}
				if (nodeProcedures.Children.Count > 0)
					itemsSource.Add(nodeProcedures);
				// This second pass runs after ItemsSource is set. It gives each node the shared
				// target data and restores picks saved on an earlier visit, found by first source
				// DbObject. A restored node gets true, overriding any null, and takes the saved
				// Item object in place of the one just read. A folder is expanded only if it holds
				// a restored pick.
				_treeView.ItemsSource = itemsSource;
				foreach (ItemFolderTreeNode root in _treeView.ItemsSource) {
					bool expand = false;
					foreach (ItemTreeNode node in root.Children) {
						node.TargetList = targetList;
						node.TargetTypes = targetTypes;
						Item item = _data.AddedItems.Find((it) => string.Compare(it.Sources[0].DbObject, node.Item.Sources[0].DbObject, true) == 0);
						if (item != null) {
							node.IsChecked = true;
							node.Item = item;
							expand = true;
						}
					}
					root.IsExpanded = expand;
				}
			} catch (Exception ex) {
				// Shows the full exception text. ItemsSource may stay unassigned or partly filled,
				// and validation below still runs because it sits outside the try.
				MessageBox.Show(XString.Values("DbItemsPage.При формировании дерева объектов БД произошла ошибка: {0}", ex.ToString()));
			}
			RaiseValidate();
		}

		void RaiseValidate() {
			try {
				if (_data.Validate != null)
					_data.Validate();
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.RaiseValidate", ex);
			}
		}

		/// <summary>
		/// Rebuilds AddedItems from scratch. Only nodes checked true are kept, so indeterminate
		/// nodes for objects already in the model are never added. If ItemsSource is null, the list
		/// ends up empty.
		/// </summary>
		void SaveSelectedItems() {
			try {
				_data.AddedItems.Clear();
				if (_treeView.ItemsSource != null) {
					foreach (ItemFolderTreeNode root in _treeView.ItemsSource) {
						foreach (ItemTreeNode node in root.Children) {
							if (node.IsChecked == true) {
								_data.AddedItems.Add(node.Item);
							}
						}
					}
				}
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.SaveSelectedItems", ex);
			}
		}


		#region IModelMasterPage Members

		EventHandler IModelMasterPage.SkipPage { get; set; }

		IModelMasterPage IModelMasterPage.BackPage {
			get {
				return _backPage;
			}
			set {
				_backPage = value;
			}
		}

		ModelMasterData IModelMasterPage.Data {
			get {
				return _data;
			}
			set {
				_data = value;
			}
		}

		/// <summary>
		/// The page always allows navigation.
		/// </summary>
		bool IModelMasterPage.IsValid { get { return true; } }

		/// <summary>
		/// Returns true even if saving fails.
		/// </summary>
		bool IModelMasterPage.BeforeNext() {
			bool result = true;
			try {
				SaveSelectedItems();
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.BeforeNext", ex);
			}
			return result;
		}

		/// <summary>
		/// Saving on Back too means Reload can re-check these picks when the user returns.
		/// </summary>
		void IModelMasterPage.BeforeBack() {
			try {
				SaveSelectedItems();
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.BeforeBack", ex);
			}
		}

		#endregion

		/// <summary>
		/// The skip check runs on every Loaded, not just the first, so an empty page is skipped
		/// again on each visit. A null ItemsSource, left by a failed build, does not skip.
		/// </summary>
		void this_Loaded(object sender, RoutedEventArgs e) {
			try {
				if (!_isloaded) {
					_treeView = (DbItemsTreeView)Helper.GetByUid(this, "treeView");
					_treeView.CheckedChanges += new EventHandler<DbItemsTreeView.CheckedChangesEventArgs>(treeView_CheckedChanges);
					Reload();
					_isloaded = true;
				}
				if (_treeView.ItemsSource != null && _treeView.ItemsSource.Count == 0) {
					RaiseSkipPage();
				}
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.Loaded", ex);
			}
		}

		/// <summary>
		/// Each change to a check box reruns the shared validation callback, so the host can update
		/// its navigation state.
		/// </summary>
		void treeView_CheckedChanges(object sender, DbItemsTreeView.CheckedChangesEventArgs e) {
			try {
				RaiseValidate();
			} catch (Exception ex) {
				Helper.ShowError("DbItemsPage.CheckedChangedTreeView", ex);
			}
		}
	}
}
