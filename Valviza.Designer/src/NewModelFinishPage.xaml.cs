/*
 * Acts as the last page of the new-model wizard. On its first Loaded it shows the summary text of
 * the shared wizard data and asks the host to re-validate. When Next is pressed, unless an empty
 * model was requested, it reads database schema information for each chosen item and procedure and
 * adds them to the model. The page is always valid and does nothing when the user goes back.
 */
using System;

using System.Windows;

using pelterel.Valviza;

namespace pelterel.Valviza.Design {
    public partial class NewModelFinishPage : System.Windows.Controls.UserControl, IModelMasterPage {
        private bool _isloaded = false;
        private IModelMasterPage _backPage;
        private ModelMasterData _data;
        private System.Windows.Controls.TextBlock _descriptionTextBlock;
        public NewModelFinishPage() {
            try {
                InitializeComponent();
            } catch (Exception ex) { Helper.ShowError("NewModelFinishPage.ctor", ex); }
        }
        /// <summary>
        /// Shows the data's summary and then notifies the host, so the host's buttons update once
        /// the page is visible.
        /// </summary>
        private void Reload() {
            try {
                _descriptionTextBlock.Text = this._data.ToString(); RaiseValidate();
            } catch (Exception ex) { Helper.ShowError("NewModelFinishPage.Reload", ex); }
        }
        /// <summary>
        /// Validate is the host's callback. Without one, nothing is notified.
        /// </summary>
        private void RaiseValidate() {
            try {
                if (_data.Validate != null) _data.Validate();
            } catch (Exception ex) { Helper.ShowError("NewModelFinishPage.RaiseValidate", ex); }
        }
        #region IModelMasterPage's Members
        /// <summary>
        /// Not read or set by this page.
        /// </summary>
        System.EventHandler IModelMasterPage.SkipPage { get; set; }
        IModelMasterPage IModelMasterPage.BackPage {
            get { return _backPage; }
            set { _backPage = value; }
        }
        ModelMasterData IModelMasterPage.Data {
            get { return _data; }
            set { _data = value; }
        }
        /// <summary>
        /// The finish page needs no input, so Next is always allowed here.
        /// </summary>
        bool IModelMasterPage.IsValid {
            get { return true; }
        }
        /// <summary>
        /// Never sets result to false. A failure inside, including an unsupported source type, is
        /// reported by ShowError and the method still returns true. Items and procedures added
        /// before the failure stay in the model.
        /// </summary>
        bool IModelMasterPage.BeforeNext() {
            bool result = true;
            try {
                if (!_data.EmptyModel) {
                    // The schema helper and the connection string come from the model's design
                    // settings and are shared by every lookup below.
                    BaseProviderSchema schema = BaseProviderSchema.GetDbSchemaScripts(_data.Model.Design.DbProvider);
                    string connectionstring = schema.GetConnectionString(_data.Model.Design.Server, _data.Model.Design.Database, _data.Model.Design.IntegratedSecurity, _data.Model.Design.User, _data.Model.Design.Password);
                    foreach (Item aItem in _data.AddedItems) {
                        aItem.CheckDesign();
                        // Items are placed in a cascade by their position in the list: the first
                        // at 24,24, the second at 48,48, the third at 72,72. CheckDesign runs
                        // before Design is touched and again after the fields are added.
                        aItem.Design.Left = aItem.Design.Top = (_data.AddedItems.IndexOf(aItem) + 1) * 24;
                        // Only the item's first source decides which schema calls are made.
                        switch (aItem.Sources[0].Type) {
                            case SourceTypes.Table:
                            foreach (var aField in schema.GetTableItemFields(connectionstring, aItem.Sources[0].DbObject)) {
                                aItem.AddField(aField);
                            }
                            break;
                            case SourceTypes.View:
                            foreach (var aField in schema.GetViewItemFields(connectionstring, aItem.Sources[0].DbObject)) {
                                aItem.AddField(aField);
                            }
                            break;
                            case SourceTypes.Function:
                            foreach (var aField in schema.GetFunctionItemFields(connectionstring, aItem.Sources[0].DbObject)) {
                                aItem.AddField(aField);
                            }
                            foreach (var aParameter in schema.GetFunctionItemParameters(connectionstring, aItem.Sources[0].DbObject)) {
                                aItem.Sources[0].AddParameter(aParameter);
                            }
                            break;
                            // Parameters are added before the fields are read, because the field
                            // lookup receives the source's parameter list.
                            case SourceTypes.Procedure:
                            foreach (var aParameter in schema.GetProcedureItemParameters(connectionstring, aItem.Sources[0].DbObject)) {
                                aItem.Sources[0].AddParameter(aParameter);
                            }
                            foreach (var aField in schema.GetProcedureItemFields(connectionstring, aItem.Sources[0].DbObject, aItem.Sources[0].Parameters.ToList())) {
                                aItem.AddField(aField);
                            }
                            break;
                            // The throw leaves the loop at the outer catch, so later items and all
                            // procedures are skipped.
                            default: throw new CoreException(XString.Values("Тип источника данных '{0}' не поддерживается ({1}).", aItem.Sources[0].Type, aItem.Name));
                        }
                        aItem.CheckDesign();
                        _data.Model.Items.Add(aItem);
                    }
                    // Each procedure gets its parameters from the schema before it is added to the
                    // model.
                    foreach (Procedure aProcedure in _data.AddedProcedures) {
                        foreach (var aParameter in schema.GetLogicProcedureParameters(connectionstring, aProcedure.DbObject)) {
                            aProcedure.AddParameter(aParameter);
                        }
                        _data.Model.AddProcedure(aProcedure);
                    }
                }
            } catch (Exception ex) { Helper.ShowError("NewModelFinishPage.BeforeNext", ex); }
            return result;
        }
        /// <summary>
        /// Nothing is undone when going back, so items already added by an earlier Next stay in the
        /// model.
        /// </summary>
        void IModelMasterPage.BeforeBack() {
        }
        #endregion
        /// <summary>
        /// Runs once. It looks up the summary block by its Uid before Reload writes to it.
        /// </summary>
        private void this_Loaded(object sender, RoutedEventArgs e) {
            try {
                if (!_isloaded) {
                    _descriptionTextBlock = Helper.GetByUid(this, "descriptionTextBlock") as System.Windows.Controls.TextBlock;
                    Reload();
                    _isloaded = true;
                }
            } catch (Exception ex) { Helper.ShowError("NewModelFinishPage.Loaded", ex); }
        }
    }
}
