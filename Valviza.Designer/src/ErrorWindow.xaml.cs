/*
 * An error dialog shown as an overlay inside a host Panel. Show builds it, hooks the caller's
 * callback to Closed, stores the exception and subject, and adds it above the panel's other
 * children. When loaded, it finds its text box and buttons by Uid, wires the button clicks and
 * shows the exception message. Each way out goes through RaiseClosed, and the feedback button
 * first opens a FeedbackWindow in the same panel.
 */
using System;
using System.Windows.Controls;

namespace pelterel.Valviza.Design
{
    public partial class ErrorWindow : UserControl
    {
        #region internal fields

        private bool _isloaded;
        private Exception _error;
        private TextBox _textBox;
        private Button _feedbackButton;
        private Button _closeButton;
        /// <summary>
        /// True after the close or feedback button, and null when the modal window control closes
        /// the dialog. Read it from the Closed handler.
        /// </summary>
        internal System.Nullable<Boolean> DialogResult
        {
            get
            {
                return _dialogResult;
            }
        }
        internal event EventHandler Closed;
        private Nullable<Boolean> _dialogResult = null;

        /// <summary>
        /// Passed on to the feedback window and shown in the title.
        /// </summary>
        private string _subject = string.Empty;

        #endregion

        #region constructor/destructors

        public ErrorWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.ctor", exception);
            }
        }

        /// <summary>
        /// owner becomes the Parent that RaiseClosed and the feedback button later cast to Panel.
        /// </summary>
        public static void Show(Exception error, string subject, Panel owner, EventHandler callback)
        {
            try
            {
                ErrorWindow wnd = new ErrorWindow();

                wnd.Closed += callback;
                wnd._error = error;
                wnd._subject = subject;
                // For example, the subject Save adds ": Save" to the existing title, and a null or
                // blank subject adds ": null".
                wnd.modalWindowControl.Title = wnd.modalWindowControl.Title + ": " + (string.IsNullOrWhiteSpace(subject) ? "null" : subject);
                // The large ZIndex draws the overlay above the other children of owner.
                wnd.SetValue(Panel.ZIndexProperty, 1000000);
                owner.Children.Add(wnd);
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.Show", exception);
            }
        }

        #endregion

        #region event methods

        /// <summary>
        /// Stores the result before removing the view and raising Closed, so handlers can read
        /// DialogResult. The parent must be a Panel, as set up by Show.
        /// </summary>
        private void RaiseClosed(Nullable<Boolean> dialogresult)
        {
            try
            {
                _dialogResult = dialogresult;
                ((Panel)this.Parent).Children.Remove(this);
                if (Closed != null) Closed(this, System.EventArgs.Empty);
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.RaiseClosed", exception);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Enables both buttons unconditionally, since isValid never becomes false here.
        /// </summary>
        private bool Validate()
        {
            bool isValid = true;

            try
            {
                _closeButton.IsEnabled = isValid;
                _feedbackButton.IsEnabled = isValid;
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.Validate", exception);
            }

            return isValid;
        }

        private void ViewInfo()
        {
            try
            {
                // Only the exception's Message is shown. A null error shows the text null.
                _textBox.Text = _error != null ? _error.Message : "null";
                Validate();
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.ViewInfo", exception);
            }
        }

        #endregion

        #region events handler

        private void modalWindowControl_Closed(object sender, System.EventArgs e)
        {
            try
            {
                RaiseClosed(null);
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.Closed", exception);
            }
        }

        private void this_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Loaded can fire again when the control re-enters the visual tree. The flag keeps
                // the Click handlers from being attached twice.
                if (!_isloaded)
                {
                    _textBox = (TextBox)Helper.GetByUid(this, "textBox");

                    _feedbackButton = (Button)Helper.GetByUid(this, "feedbackButton");
                    _feedbackButton.Click += new System.Windows.RoutedEventHandler(feedbackButton_Click);

                    _closeButton = (Button)Helper.GetByUid(this, "closeButton");
                    _closeButton.Click += new System.Windows.RoutedEventHandler(closeButton_Click);

                    ViewInfo();

                    _isloaded = true;
                }
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.Loaded", exception);
            }
        }

        private void feedbackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Parent is read before RaiseClosed, because RaiseClosed removes this control from
                // the panel.
                FeedbackWindow.ErrorShow(_error, _subject, (Panel)this.Parent, Helper.FeedbackWindow_Closed);
                RaiseClosed(true);
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.ClickFeedbackButton", exception);
            }
        }

        private void closeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                RaiseClosed(true);
            }
            catch (Exception exception)
            {
                Helper.ShowError("ErrorWindow.ClickCloseButton", exception);
            }
        }

        #endregion
    }
}
