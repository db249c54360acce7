/*
 * Shows a three-step wizard as an overlay inside a host panel. Show fills the shared
 * ModelMasterData, attaches the caller's callback and adds the control on top of the owner's other
 * children. On the first Loaded it puts a DbConnectionPage into the page grid and binds the Back
 * and Next buttons. Next moves from connection to procedures to finish, and on the finish page
 * closes with result true. Pages call the shared data's Validate delegate, which points at
 * OnValidate, to refresh the two buttons.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using pelterel.Valviza;

namespace pelterel.Valviza.Design {
    public partial class AddExistingProceduresWindow {
        /// <summary>
        /// Guards this_Loaded so pages and click handlers are set up once, since WPF can raise
        /// Loaded again when the element re-enters the visual tree.
        /// </summary>
        private bool _isloaded = false;
        private Grid _pageGrid;
        private Button _backButton;
        private Button _nextButton; 
        #region Properties
        internal Nullable<bool> DialogResult { get { return _dialogResult; } }
        internal ModelMasterData Data { get { return _data; } }
        /// <summary>
        /// The visible page is the first child of the page grid. This is null when the grid is
        /// empty, when that child is not an IModelMasterPage, or before Loaded has found the grid;
        /// in that last case the failure goes to ShowError.
        /// </summary>
        private IModelMasterPage CurrentPage {
            get {
                IModelMasterPage result = null;
                try { result = _pageGrid.Children.Count > 0 ? _pageGrid.Children[0] as IModelMasterPage : null; }
                catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.GetCurrentPage", ex); }
                return result;
            }
        }
        #endregion
        #region Declarations
        /// <summary>
        /// Stays null until RaiseClosed runs. It is true only after Next on the finish page, and
        /// null when the frame's close event ends the wizard.
        /// </summary>
        Nullable<bool> _dialogResult = null;
        /// <summary>
        /// Every page reads and writes this same instance. Its Validate delegate is pointed at
        /// OnValidate during Loaded.
        /// </summary>
        ModelMasterData _data = new ModelMasterData();
        #endregion
        #region Event
        /// <summary>
        /// Raised after the control has left its parent panel, so handlers see the final
        /// DialogResult.
        /// </summary>
        internal event EventHandler Closed;
        #endregion
        public AddExistingProceduresWindow() {
            try {
                InitializeComponent();
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.ctor", ex); }
        }
        #region Methods
        /// <summary>
        /// Adds the overlay to the owner panel. The callback runs when the overlay closes; read
        /// DialogResult there to see whether it was completed.
        /// </summary>
        internal static void Show(VSModel model, System.Windows.Controls.Panel owner, EventHandler callback) {
            try {
                // If the model check throws, the error is reported and no overlay is added.
                CoreException.CheckEmpty("model", model);
                AddExistingProceduresWindow control = new AddExistingProceduresWindow();
                control.Data.Project = new VSProject(model.Project);
                control.Data.Model = model.Model;
                control.Closed += callback;
                // A very large Z-index draws the overlay above the owner's other children.
                control.SetValue(Panel.ZIndexProperty, 1000000);
                owner.Children.Add(control);
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.Show", ex); }
        }
        /// <summary>
        /// The result is stored before the control is removed and Closed is raised, so the callback
        /// can read DialogResult. The parent must be a Panel; otherwise the removal throws, the
        /// error is reported and Closed is never raised.
        /// </summary>
        private void RaiseClosed(Nullable<bool> dialogresult) {
            try {
                _dialogResult = dialogresult;
                (this.Parent as System.Windows.Controls.Panel).Children.Remove(this);
                if (Closed != null) Closed(this, EventArgs.Empty);
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.Closed", ex); }
        }
        /// <summary>
        /// Back is enabled only when the current page has a page to return to. Next follows the
        /// page's IsValid.
        /// </summary>
        private void OnValidate() {
            try {
                _backButton.IsEnabled = CurrentPage.BackPage != null;
                _nextButton.IsEnabled = CurrentPage.IsValid;
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.OnValidate", ex); }
        }
        #endregion Methods
        #region Event Handling
        /// <summary>
        /// Closing through the frame ends the wizard with a null result.
        /// </summary>
        private void modalWindow_Closed(object sender, EventArgs e) {
            try {
                this.RaiseClosed(null);
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.Closed", ex); }
        }
        #endregion
        /// <summary>
        /// The page grid and data must be ready before the first page is added, and the first page
        /// is given a null BackPage so Back starts disabled.
        /// </summary>
        private void this_Loaded(System.Object sender, System.Windows.RoutedEventArgs e) {
            try {
                if (!_isloaded) {
                    _pageGrid = Helper.GetByUid(this, "pageGrid") as System.Windows.Controls.Grid;
                    this._data.Validate = OnValidate;
                    DbConnectionPage connectionpage = new DbConnectionPage();
                    ((IModelMasterPage)connectionpage).Data = this._data;
                    ((IModelMasterPage)connectionpage).BackPage = null;
                    _pageGrid.Children.Add(connectionpage);
                    _backButton = Helper.GetByUid(this, "backButton") as System.Windows.Controls.Button;
                    _backButton.Click += backButton_Click;
                    _nextButton = Helper.GetByUid(this, "nextButton") as System.Windows.Controls.Button;
                    _nextButton.Click += nextButton_Click;
                    _isloaded = true;
                }
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.Loaded", ex); }
        }
        /// <summary>
        /// Leaving a page always means the finish page is not shown, so the Next caption goes back
        /// to its forward label. Validate then refreshes both buttons for the page now shown.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e) {
            try {
                CurrentPage.BeforeBack();
                Helper.MasterPageBack(_pageGrid, CurrentPage, null);
                _nextButton.Content = "Вперед";
                _data.Validate();
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.ClickBackButton", ex); }
        }
        /// <summary>
        /// If BeforeNext returns false, the current page stays. Otherwise the page type picks the
        /// next step: connection, then procedures, then finish, then close with true.
        /// </summary>
        private void nextButton_Click(object sender, RoutedEventArgs e) {
            try {
                if (CurrentPage.BeforeNext()) {
                    if (CurrentPage is DbConnectionPage) {
                        Helper.MasterPageNext(_pageGrid, CurrentPage, new DbProceduresPage(), null);
                    } else if (CurrentPage is DbProceduresPage) {
                        Helper.MasterPageNext(_pageGrid, CurrentPage, new AddExistingProceduresFinishPage(), null);
                        _nextButton.Content = "Завершить";
                    } else if (CurrentPage is AddExistingProceduresFinishPage) {
                        RaiseClosed(true);
                    }
                }
                // Runs in every case, including a refused BeforeNext, so the buttons match
                // whichever page is now first in the grid.
                _data.Validate();
            } catch (Exception ex) { Helper.ShowError("AddExistingProceduresWindow.ClickNext", ex); }
        }
    }
}
