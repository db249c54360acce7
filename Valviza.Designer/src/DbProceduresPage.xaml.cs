/*
 * A wizard page that lists the database's logic procedures as a check tree and records which ones
 * the user picks. On first load it finds the tree by its Uid, subscribes to its check changes and
 * calls Reload. Reload asks the provider schema for procedures, using a connection string built
 * from the model's design settings. Procedures already referenced by the model or by earlier
 * wizard steps are shown as mixed, and procedures picked before are checked again. Leaving the
 * page in either direction copies the checked nodes into the shared AddedProcedures list, and
 * every check change runs the shared Validate callback.
 */
using System;
using System.Windows.Controls;

namespace pelterel.Valviza.Design
{
    public partial class DbProceduresPage : UserControl, IModelMasterPage
    {
        #region internal fields

        /// <summary>
        /// Set once the one-time setup in this_Loaded has run.
        /// </summary>
        private bool _isloaded;
        private IModelMasterPage _backPage;
        private ModelMasterData _data;
        private DbProceduresTreeView _treeView;

        #endregion

        #region constructor/destructors

        public DbProceduresPage()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.ctor", exception);
            }
        }

        #endregion

        #region private methods

        private void RaiseSkipPage()
        {
            try
            {
                if (((IModelMasterPage)this).SkipPage != null)
                    ((IModelMasterPage)this).SkipPage(this, null);
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.RaiseSkipPage", exception);
            }
        }

        private void Reload()
        {
            try
            {
                BaseProviderSchema schema;
                // The schema object is chosen by the design's DbProvider. For some providers
                // GetLogicProcedures returns an empty list, and this_Loaded then skips the page.
                schema = BaseProviderSchema.GetDbSchemaScripts(_data.Model.Design.DbProvider);

                var connectionString = schema.GetConnectionString(_data.Model.Design.Server, _data.Model.Design.Database, _data.Model.Design.IntegratedSecurity,
                    _data.Model.Design.User, _data.Model.Design.Password);

                var func = schema.GetLogicProcedures(connectionString);

                var source = new System.Collections.ObjectModel.ObservableCollection<ProcedureTreeNode>();
                ProcedureTreeNode node;
                foreach (var dbObject in func)
                {
                    node = new ProcedureTreeNode();
                    node.Text = dbObject.Name;
                    node.Procedure = dbObject;

                    // string.Compare with true ignores case, so 0 means the names match. A
                    // procedure named as a source or target of a model item or an earlier added
                    // item, or among the model's procedures, is set to null (mixed).
                    if (_data.Model.Items.Exists(it => it.Sources.Count > 0 && it.Sources.Exists(iit => string.Compare(iit.DbObject, dbObject.Name, true) == 0))
                        || _data.Model.Items.Exists(it => it.Target != null && string.Compare(it.Target.DbObject, dbObject.Name, true) == 0)
                        || _data.Model.Procedures.Exists(it => string.Compare(it.DbObject, dbObject.Name, true) == 0)
                        || _data.AddedItems.Exists(it => it.Sources.Count > 0 && it.Sources.Exists(iit => string.Compare(iit.DbObject, dbObject.Name, true) == 0))
                        || _data.AddedItems.Exists(it => it.Target != null && string.Compare(it.Target.DbObject, dbObject.Name, true) == 0))
                        node.IsChecked = null;

                    source.Add(node);
                }

                // The tree gets its nodes first, so the restore below walks the tree's own
                // collection.
                _treeView.ItemsSource = source;

                Procedure procedure;
                foreach (var child in _treeView.ItemsSource)
                {
                    // The match is on child.Procedure.DbObject, ignoring case. On a hit, the node
                    // is checked and takes the stored Procedure object in place of the one just
                    // read from the database.
                    procedure = _data.AddedProcedures.Find(it => string.Compare(it.DbObject, child.Procedure.DbObject, true) == 0);

                    if (procedure != null)
                    {
                        child.IsChecked = true;
                        child.Procedure = procedure;
                    }
                }

                // Validation runs after the reload so that the wizard reflects the restored picks.
                RaiseValidate();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.Reload", exception);
            }
        }

        private void RaiseValidate()
        {
            try
            {
                if (_data.Validate != null)
                    _data.Validate();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.RaiseValidate", exception);
            }
        }

        private void SaveSelectedItems()
        {
            try
            {
                // Rebuilds the list from scratch, visiting only the top-level nodes. Nodes whose
                // IsChecked is true are added; false and null nodes are left out.
                _data.AddedProcedures.Clear();
                foreach (var child in _treeView.ItemsSource)
                {
                    if (child.IsChecked ?? false) _data.AddedProcedures.Add(child.Procedure);
                }
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.SaveSelectedItems", exception);
            }
        }

        #endregion

        #region IModelMasterPage Members

        EventHandler IModelMasterPage.SkipPage { get; set; }

        IModelMasterPage IModelMasterPage.BackPage
        {
            get { return _backPage; }
            set { _backPage = value; }
        }

        ModelMasterData IModelMasterPage.Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        /// <summary>
        /// Always true, so the page sets no condition on moving on.
        /// </summary>
        bool IModelMasterPage.IsValid
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Always returns true, even when saving failed, because SaveSelectedItems reports its own
        /// errors.
        /// </summary>
        bool IModelMasterPage.BeforeNext()
        {
            bool isValid = true;
            try
            {
                SaveSelectedItems();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.BeforeNext", exception);
            }
            return isValid;
        }

        /// <summary>
        /// Saves the same way BeforeNext does, so the picks survive going back and returning.
        /// </summary>
        void IModelMasterPage.BeforeBack()
        {
            try
            {
                SaveSelectedItems();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.BeforeBack", exception);
            }
        }

        #endregion

        #region event handlers

        private void this_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (!_isloaded)
                {
                    _treeView = (DbProceduresTreeView)Helper.GetByUid(this, "treeView");
                    _treeView.CheckedChanges += new EventHandler<DbProceduresTreeView.CheckedChangesEventArgs>(treeView_CheckedChanges);

                    Reload();

                    _isloaded = true;
                }

                // This check runs on every load, not only the first. An empty procedure list
                // raises SkipPage so the host moves past the page.
                if (_treeView.ItemsSource.Count == 0)
                    RaiseSkipPage();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.Loaded", exception);
            }
        }

        /// <summary>
        /// Each check change reruns the shared validation, so the wizard's state follows the
        /// selection.
        /// </summary>
        void treeView_CheckedChanges(object sender, DbProceduresTreeView.CheckedChangesEventArgs e)
        {
            try
            {
                RaiseValidate();
            }
            catch (Exception exception)
            {
                Helper.ShowError("DbProceduresPage.CheckedChangedTreeView", exception);
            }
        }

        #endregion
    }
}
