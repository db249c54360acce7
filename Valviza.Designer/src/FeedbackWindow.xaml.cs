/*
 * Collects user feedback in an overlay, for either an error report or a suggestion. The two public
 * Show entry points preset the error, subject and type, then add the control to the owner panel.
 * On the first Loaded the code finds the input controls, hooks their change events and copies the
 * stored fields into them. After that, each edit copies the control's value back into its field
 * and re-runs Validate, which enables Send. Send closes with result true and the frame's close
 * closes with null. The caller reads the public properties in its Closed callback.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using pelterel.Valviza;

namespace pelterel.Valviza.Design {
    public partial class FeedbackWindow {
        /// <summary>
        /// Set once the controls have been found and filled, so a repeated Loaded does not hook the
        /// handlers a second time.
        /// </summary>
        private bool _isloaded = false;
        /// <summary>
        /// Only set by Show and exposed through Error. Nothing in this class displays it.
        /// </summary>
        private Exception _error;
        private TextBox _nameTextBox;
        private TextBox _emailTextBox;
        private ComboBox _typeComboBox;
        private TextBox _subjectTextBox;
        private TextBox _textBox;
        private RadioButton _externalMailRadioButton;
        private RadioButton _internalMailRadioButton;
        private Button _sendButton;
        #region Properties
        internal Nullable<Boolean> DialogResult { get { return _dialogResult; } }
        public Exception Error { get { return _error; } }
        public string UserName { get { return _userName; } }
        public string Email { get { return _email; } }
        public string FeedType { get { return _feedType; } }
        public string Subject { get { return _subject; } }
        public string FeedText { get { return _feedText; } }
        public SendTypes SendType { get { return _sendType; } }
        #endregion
        #region Declarations
        Nullable<Boolean> _dialogResult = null;
        string _userName = String.Empty;
        string _email = String.Empty;
        string _feedType = String.Empty;
        string _subject = String.Empty;
        string _feedText = String.Empty;
        /// <summary>
        /// Defaults to InternalMail as the enum's first value. ViewInfo therefore checks the
        /// internal radio button and Validate requires an email unless the user switches.
        /// </summary>
        SendTypes _sendType;
        #endregion
        #region Event
        internal event EventHandler Closed;
        #endregion
        public FeedbackWindow() {
            try { InitializeComponent(); }
            catch (Exception ex) { Helper.ShowError("FeedbackWindow.ctor", ex); }
        }
        #region Methods
        /// <summary>
        /// Opens the form preset to the error type, with the given exception and subject.
        /// </summary>
        public static void ErrorShow(Exception error, String subject, System.Windows.Controls.Panel owner, EventHandler callback) {
            try {
                Show(error, subject, ErrorItemText, owner, callback);
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.ErrorShow", ex); }
        }
        /// <summary>
        /// Opens the form preset to the suggestion type, with no exception and an empty subject, so
        /// Send stays disabled until a subject is typed.
        /// </summary>
        public static void FutureShow(System.Windows.Controls.Panel owner, EventHandler callback) {
            try {
                Show(null, String.Empty, FutureItemText, owner, callback);
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.FutureShow", ex); }
        }
        /// <summary>
        /// The fields are written directly before the window is added to the panel, so they are in
        /// place when Loaded runs ViewInfo.
        /// </summary>
        private static void Show(Exception error, String subject, String feedtype, System.Windows.Controls.Panel owner, EventHandler callback) {
            try {
                FeedbackWindow window = new FeedbackWindow();
                window.Closed += callback;
                window._error = error;
                window._feedType = feedtype;
                window._subject = subject;
                // A very large Z-index keeps the form above the owner's other children.
                window.SetValue(Panel.ZIndexProperty, 1000000);
                owner.Children.Add(window);
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.Show", ex); }
        }
        /// <summary>
        /// The result is stored before the removal and the event, so the callback sees it. A parent
        /// that is not a Panel makes the removal throw; the error is reported and Closed is not
        /// raised.
        /// </summary>
        private void RaiseClosed(Nullable<Boolean> dialogresult) {
            try {
                _dialogResult = dialogresult;
                (this.Parent as System.Windows.Controls.Panel).Children.Remove(this);
                if (Closed != null) Closed(this, EventArgs.Empty);
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.RaiseClosed", ex); }
        }
        /// <summary>
        /// Checks run in order, and once one fails the rest are skipped. Example: name "A", subject
        /// "B", text "C", internal mail and an empty email gives false and disables Send; choosing
        /// external mail makes it true. The feed type is never checked.
        /// </summary>
        private bool Validate() {
            bool result = true;
            try {
                if (result && String.IsNullOrWhiteSpace(_userName)) result = false;
                if (result && String.IsNullOrWhiteSpace(_subject)) result = false;
                if (result && String.IsNullOrWhiteSpace(_feedText)) result = false;
                if (result && _sendType == SendTypes.InternalMail && String.IsNullOrWhiteSpace(_email)) result = false;
                // If _sendButton is still null, for example when called before Loaded found it,
                // the assignment throws and is reported. The method then returns the computed
                // value.
                _sendButton.IsEnabled = result;
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.Validate", ex); }
            return result;
        }
        /// <summary>
        /// The change handlers are already attached when this runs, so setting each control fires
        /// its handler. That handler writes the same value back to the field and re-runs Validate.
        /// </summary>
        private void ViewInfo() {
            try {
                _nameTextBox.Text = _userName;
                _subjectTextBox.Text = _subject;
                _emailTextBox.Text = _email;
                // The list is rebuilt with the error item first, and the item matching _feedType
                // is selected as soon as it is added. If _feedType matches neither text, nothing
                // is selected.
                _typeComboBox.Items.Clear();
                _typeComboBox.Items.Add(ErrorItemText);
                if (_feedType == ErrorItemText) _typeComboBox.SelectedItem = ErrorItemText;
                _typeComboBox.Items.Add(FutureItemText);
                if (_feedType == FutureItemText) _typeComboBox.SelectedItem = FutureItemText;
                _textBox.Text = _feedText;
                // Only the radio button for the current send type is checked. Its Checked handler
                // writes the same value back.
                if (_sendType == SendTypes.ExternalMail) {
                    _externalMailRadioButton.IsChecked = true;
                } else if (_sendType == SendTypes.InternalMail) {
                    _internalMailRadioButton.IsChecked = true;
                }
                // Runs last so the Send button reflects all the fields filled above.
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.ViewInfo", ex); }
        }
        #endregion Methods
        #region Event Handling
        /// <summary>
        /// Closing through the frame discards the input and closes with a null result.
        /// </summary>
        private void modalWindowControl_Closed(object sender, EventArgs e) {
            try {
                this.RaiseClosed(null);
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.Closed", ex); }
        }
        #endregion
        /// <summary>
        /// Every control is looked up by its Uid and hooked before ViewInfo fills it, so the
        /// initial values pass through the same handlers and Validate.
        /// </summary>
        private void this_Loaded(System.Object sender, System.Windows.RoutedEventArgs e) {
            try {
                if (!_isloaded) {
                    _nameTextBox = Helper.GetByUid(this, "nameTextBox") as System.Windows.Controls.TextBox;
                    _nameTextBox.TextChanged += nameTextBox_TextChanged;
                    _emailTextBox = Helper.GetByUid(this, "emailTextBox") as System.Windows.Controls.TextBox;
                    _emailTextBox.TextChanged += emailTextBox_TextChanged;
                    _typeComboBox = Helper.GetByUid(this, "typeComboBox") as System.Windows.Controls.ComboBox;
                    _typeComboBox.SelectionChanged += typeComboBox_SelectionChanged;
                    _subjectTextBox = Helper.GetByUid(this, "subjectTextBox") as System.Windows.Controls.TextBox;
                    _subjectTextBox.TextChanged += subjectTextBox_TextChanged;
                    _textBox = Helper.GetByUid(this, "textBox") as System.Windows.Controls.TextBox;
                    _textBox.TextChanged += textBox_TextChanged;
                    _internalMailRadioButton = Helper.GetByUid(this, "internalMailRadioButton") as System.Windows.Controls.RadioButton;
                    _internalMailRadioButton.Checked += internalMailRadioButton_Checked;
                    _externalMailRadioButton = Helper.GetByUid(this, "externalMailRadioButton") as System.Windows.Controls.RadioButton;
                    _externalMailRadioButton.Checked += externalMailRadioButton_Checked;
                    _sendButton = Helper.GetByUid(this, "sendButton") as System.Windows.Controls.Button;
                    _sendButton.Click += sendButton_Click;
                    ViewInfo();
                    _isloaded = true;
                }
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.Loaded", ex); }
        }
        /// <summary>
        /// Changing the send type can toggle whether email is required, so validation runs again.
        /// </summary>
        private void internalMailRadioButton_Checked(object sender, RoutedEventArgs e) {
            try {
                _sendType = SendTypes.InternalMail;
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.CheckedInternalMailRadioButton", ex); }
        }
        private void externalMailRadioButton_Checked(object sender, RoutedEventArgs e) {
            try {
                _sendType = SendTypes.ExternalMail;
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.CheckedExternalMailRadioButton", ex); }
        }
        private void nameTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                _userName = _nameTextBox.Text;
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.TextChangedNameTextBox", ex); }
        }
        private void emailTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                _email = _emailTextBox.Text;
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.TextChangedEmailTextBox", ex); }
        }
        private void typeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                // SelectedItem is null while the list is cleared or nothing is selected, and the
                // cast then stores null.
                _feedType = (String)_typeComboBox.SelectedItem;
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.SelectionChangedTypeComboBox", ex); }
        }
        private void subjectTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                _subject = _subjectTextBox.Text;
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.TextChangedSubjectTextBox", ex); }
        }
        private void textBox_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                _feedText = _textBox.Text;
                Validate();
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.TextChangedTextBox", ex); }
        }
        /// <summary>
        /// Send is only enabled after Validate passes, so it closes with true and no further
        /// checks.
        /// </summary>
        private void sendButton_Click(object sender, RoutedEventArgs e) {
            try {
                RaiseClosed(true);
            } catch (Exception ex) { Helper.ShowError("FeedbackWindow.ClickSendButton", ex); }
        }

        /// <summary>
        /// InternalMail is the default value of an unset field, because it comes first.
        /// </summary>
        public enum SendTypes{ InternalMail, ExternalMail }
        /// <summary>
        /// These strings are both the combo box items and the values compared against _feedType, so
        /// the two uses must stay the same.
        /// </summary>
        private static String ErrorItemText = "Ошибка";
        private static String FutureItemText = "Предложение";
    }
}
