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
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.ctor", diagE);
			}
		}

		void RaiseSkipPage() {
			try {
				if ((this as IModelMasterPage).SkipPage != null)
					(this as IModelMasterPage).SkipPage(this, null);
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.RaiseSkipPage", diagE);
			}
		}

		/// <summary>
		/// Builds one folder for each kind of object (tables, views, functions, procedures), and
		/// adds a folder only when it has at least one object.
		/// </summary>
		void Reload() {
			try {
				BaseProviderSchema diagProvider = BaseProviderSchema.GetDbSchemaScripts(_data.Model.Design.DbProvider);
				string diagConnectionString = diagProvider.GetConnectionString(_data.Model.Design.Server, _data.Model.Design.Database, _data.Model.Design.IntegratedSecurity, _data.Model.Design.User, _data.Model.Design.Password);
				List<string> diagTargetList = new List<string>();
				// Only tables and procedures go into the target list. Dictionary.Add throws on a
				// duplicate name, which sends the whole load into the outer catch.
				Dictionary<string, TargetTypes> diagTargetTypes = new Dictionary<string, TargetTypes>();
				System.Collections.ObjectModel.ObservableCollection<ItemFolderTreeNode> diagItemsSource = new System.Collections.ObjectModel.ObservableCollection<ItemFolderTreeNode>();
				ItemFolderTreeNode diagNodeTables = new ItemFolderTreeNode();
				diagNodeTables.Text = "Таблицы";
				diagNodeTables.Tag = "tables";
				foreach (Item diagItem in diagProvider.GetTableItems(diagConnectionString)) {
					diagTargetList.Add(diagItem.Name);
					diagTargetTypes.Add(diagItem.Name, TargetTypes.Table);
					ItemTreeNode diagNode = new ItemTreeNode();
					diagNode.Text = diagItem.Name;
					diagNode.Item = diagItem;
					// An object the model already uses, matched by source or target with case
					// ignored, gets an indeterminate check (null), so it appears as already
					// present rather than selected.
					if (diagItem.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, diagItem.Sources[0].DbObject, true) == 0)))
						diagNode.IsChecked = null;
					else if (diagItem.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, diagItem.Target.DbObject, true) == 0))
						diagNode.IsChecked = null;
					diagNodeTables.Add(diagNode);
				}
				if (diagNodeTables.Children.Count > 0)
					diagItemsSource.Add(diagNodeTables);
				ItemFolderTreeNode diagNodeViews = new ItemFolderTreeNode();
				diagNodeViews.Text = "Представления";
				diagNodeViews.Tag = "views";
				foreach (Item diagItem in diagProvider.GetViewItems(diagConnectionString)) {
					ItemTreeNode diagNode = new ItemTreeNode();
					diagNode.Text = diagItem.Name;
					diagNode.Item = diagItem;
					if (diagItem.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, diagItem.Sources[0].DbObject, true) == 0)))
						diagNode.IsChecked = null;
					else if (diagItem.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, diagItem.Target.DbObject, true) == 0))
						diagNode.IsChecked = null;
					diagNodeViews.Add(diagNode);
				}
				if (diagNodeViews.Children.Count > 0)
					diagItemsSource.Add(diagNodeViews);
				ItemFolderTreeNode diagNodeFunctions = new ItemFolderTreeNode();
				diagNodeFunctions.Text = "Функции";
				diagNodeFunctions.Tag = "functions";
				foreach (Item diagItem in diagProvider.GetFunctionItems(diagConnectionString)) {
					ItemTreeNode diagNode = new ItemTreeNode();
					diagNode.Text = diagItem.Name;
					diagNode.Item = diagItem;
					if (diagItem.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, diagItem.Sources[0].DbObject, true) == 0)))
						diagNode.IsChecked = null;
					else if (diagItem.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, diagItem.Target.DbObject, true) == 0))
						diagNode.IsChecked = null;
					diagNodeFunctions.Add(diagNode);
				}
				if (diagNodeFunctions.Children.Count > 0)
					diagItemsSource.Add(diagNodeFunctions);
				ItemFolderTreeNode diagNodeProcedures = new ItemFolderTreeNode();
				diagNodeProcedures.Text = "Процедуры";
				diagNodeProcedures.Tag = "procedures";
				foreach (Item diagItem in diagProvider.GetProcedureItems(diagConnectionString)) {
					diagTargetList.Add(diagItem.Name);
					diagTargetTypes.Add(diagItem.Name, TargetTypes.Procedure);
					ItemTreeNode diagNode = new ItemTreeNode();
					diagNode.Text = diagItem.Name;
					diagNode.Item = diagItem;
					if (diagItem.Sources.Count > 0 && _data.Model.Items.Exists((it) => it.Sources.Exists((iit) => string.Compare(iit.DbObject, diagItem.Sources[0].DbObject, true) == 0)))
						diagNode.IsChecked = null;
					else if (diagItem.Target != null && _data.Model.Items.Exists((it) => it.Target != null && string.Compare(it.Target.DbObject, diagItem.Target.DbObject, true) == 0))
						diagNode.IsChecked = null;
					diagNodeProcedures.Add(diagNode);
				}
				if (diagNodeProcedures.Children.Count > 0)
					diagItemsSource.Add(diagNodeProcedures);
				// The selections saved earlier are applied again after the tree is bound, so going
				// Back and then Next keeps what the user checked.
				_treeView.ItemsSource = diagItemsSource;
				foreach (ItemFolderTreeNode diagRoot in _treeView.ItemsSource) {
					bool diagExpand = false;
					foreach (ItemTreeNode diagNode in diagRoot.Children) {
						diagNode.TargetList = diagTargetList;
						diagNode.TargetTypes = diagTargetTypes;
						// Matched on the first source with case ignored; this assumes every added
						// item and every node item has at least one source.
						Item diagItem = _data.AddedItems.Find((it) => string.Compare(it.Sources[0].DbObject, diagNode.Item.Sources[0].DbObject, true) == 0);
						if (diagItem != null) {
							diagNode.IsChecked = true;
							diagNode.Item = diagItem;
							diagExpand = true;
						}
					}
					// A folder starts expanded only when one of its objects was already selected.
					diagRoot.IsExpanded = diagExpand;
				}
			} catch (Exception diagE) {
				MessageBox.Show(XString.Values("DbItemsPage.При формировании дерева объектов БД произошла ошибка: {0}", diagE.ToString()));
			}
			// Called outside the try block, so the wizard checks itself again even when the tree
			// failed to load.
			RaiseValidate();
		}

		void RaiseValidate() {
			try {
				if (_data.Validate != null)
					_data.Validate();
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.RaiseValidate", diagE);
			}
		}

		/// <summary>
		/// Rebuilds the list from scratch and keeps only nodes checked true; nodes in the
		/// indeterminate state are left out.
		/// </summary>
		void SaveSelectedItems() {
			try {
				_data.AddedItems.Clear();
				if (_treeView.ItemsSource != null) {
					foreach (ItemFolderTreeNode diagRoot in _treeView.ItemsSource) {
						foreach (ItemTreeNode diagNode in diagRoot.Children) {
							if (diagNode.IsChecked == true) {
								_data.AddedItems.Add(diagNode.Item);
							}
						}
					}
				}
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.SaveSelectedItems", diagE);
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

		bool IModelMasterPage.IsValid { get { return true; } }

		/// <summary>
		/// Always allows moving on; a failure while saving is only reported.
		/// </summary>
		bool IModelMasterPage.BeforeNext() {
			bool diagResult = true;
			try {
				SaveSelectedItems();
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.BeforeNext", diagE);
			}
			return diagResult;
		}

		void IModelMasterPage.BeforeBack() {
			try {
				SaveSelectedItems();
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.BeforeBack", diagE);
			}
		}

		#endregion

		void this_Loaded(object sender, RoutedEventArgs e) {
			try {
				if (!_isloaded) {
					_treeView = (DbItemsTreeView)Helper.GetByUid(this, "treeView");
					_treeView.CheckedChanges += new EventHandler<DbItemsTreeView.CheckedChangesEventArgs>(treeView_CheckedChanges);
					Reload();
					_isloaded = true;
				}
				// A tree that loaded but is empty means there is nothing to choose, so the page
				// asks to be skipped. A null source (a failed load) does not skip.
				if (_treeView.ItemsSource != null && _treeView.ItemsSource.Count == 0) {
					RaiseSkipPage();
				}
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.Loaded", diagE);
			}
		}

		void treeView_CheckedChanges(object sender, DbItemsTreeView.CheckedChangesEventArgs e) {
			try {
				RaiseValidate();
			} catch (Exception diagE) {
				Helper.ShowError("DbItemsPage.CheckedChangedTreeView", diagE);
			}
		}
	}
}
