/*
 * Shows a read-only information panel as an overlay inside a host Panel instead of a separate
 * window. Show creates the control, subscribes the caller's callback to Closed and adds it to the
 * owner's children. On the first Loaded it finds its text box and OK button by Uid, wires the
 * button and fills the text. Both close paths go through RaiseClosed, which records the result,
 * detaches the control from its parent and raises Closed. Each method reports exceptions through
 * Helper.ShowError rather than letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace pelterel.Valviza.Design {
    public partial class AboutWindow : UserControl {
        /// <summary>
        /// Set only after the first Loaded succeeds, so lookups, handler wiring and text filling
        /// run once; if they throw, a later Loaded retries them.
        /// </summary>
        bool _isloaded;
        TextBox _textBox;
        Button _okButton;

        /// <summary>
        /// Stays null until RaiseClosed runs: true after OK, null after the other close path.
        /// </summary>
        internal Nullable<bool> DialogResult {
            get {
                return _dialogResult;
            }
        }
        Nullable<bool> _dialogResult = null;

        internal event EventHandler Closed;

        public AboutWindow() {
            try {
                this.InitializeComponent();
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.ctor", ex);
            }
        }

        /// <summary>
        /// The owner must be a Panel, because RaiseClosed later casts Parent back to Panel to
        /// remove the control. The ZIndex of 1000000 draws the overlay above any sibling with a
        /// lower ZIndex. Failures are shown, not thrown, so the caller gets no error and the
        /// callback never fires.
        /// </summary>
        public static void Show(Panel owner, EventHandler callback) {
            try {
                AboutWindow window = new AboutWindow();
                if (callback != null) {
                    window.Closed += callback;
                }
                window.SetValue(Panel.ZIndexProperty, 1000000);
                owner.Children.Add(window);
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.Show", ex);
            }
        }

         /// <summary>
         /// The result is stored before the Closed event is raised, so a handler that reads
         /// DialogResult sees the final value.
         /// </summary>
         void RaiseClosed(Nullable<bool> dialogresult) {
            try {
                _dialogResult = dialogresult;
                ((Panel)Parent).Children.Remove(this);
                // By now the control is already detached, so handlers see it removed. If Parent is
                // not a Panel, the cast throws, the error is shown and Closed is not raised.
                if (this.Closed != null) {
                    this.Closed(this, EventArgs.Empty);
                }
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.RaiseClosed", ex);
            }
        }

        /// <summary>
        /// The result starts as true and is not changed here, so the OK button ends up enabled.
        /// </summary>
        bool Validate() {
            bool result = true;
            try {
                _okButton.IsEnabled = result;
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.Validate", ex);
            }
            return result;
        }

        /// <summary>
        /// The inner try keeps the lines already appended when a later step throws, and adds a line
        /// with the exception message. The outer try covers writing to the text box.
        /// </summary>
        void ViewInfo() {
            try {
                StringBuilder texts = new StringBuilder();
                try {
                    texts.AppendLine("Valviza.NET by Example Software");
                    Model model = new Model();
                    texts.AppendLine(XString.Values("General version: {0}.{1}.{2}.{3}", model.MajorVersion, model.MinorVersion, model.BuildVersion, model.RevisionVersion));
                    texts.AppendLine("Released at " + ReleaseInfo.DateOfRelease);
                    texts.AppendLine("Official site: " + ReleaseInfo.OfficialSite);
                    texts.AppendLine("Official VKontakte: " + ReleaseInfo.OfficialVK);
                    texts.AppendLine("Feedback email: " + ReleaseInfo.FeedbackMail);
                    texts.AppendLine("Thanks: ");
                    texts.AppendLine("\tIvan Petrov - thanks for the support and assistance to the project.");
                    texts.AppendLine("\tMaria Ivanova (designer@mail.example) - thanks for the logo design.");
                    texts.AppendLine("\tSergey Smirnov - thanks for the help with Oracle.");
                    texts.AppendLine("Thank you all for the improvement project.");
                }
                catch (Exception ex) {
                    texts.AppendLine("Has error: " + ex.Message);
                }
                _textBox.Text = texts.ToString();
                // Runs even when the inner block failed, so the OK button still becomes usable and
                // the panel can be closed.
                Validate();
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.ViewInfo", ex);
            }
        }

        /// <summary>
        /// This path closes with a null result, which lets a Closed handler tell it apart from OK
        /// (true).
        /// </summary>
        private void modalWindowControl_Closed(object sender, EventArgs e) {
            try {
                RaiseClosed(null);
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.Closed", ex);
            }
        }

        /// <summary>
        /// If a lookup returns an element of another type, the cast throws. _isloaded then stays
        /// false and the next Loaded tries again.
        /// </summary>
        private void this_Loaded(object sender, RoutedEventArgs e) {
            try {
                if (!_isloaded) {
                    _textBox = (TextBox)Helper.GetByUid(this, "textBox");
                    _okButton = (Button)Helper.GetByUid(this, "okButton");
                    _okButton.Click += new RoutedEventHandler(okButton_Click);
                    ViewInfo();
                    _isloaded = true;
                }
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.Loaded", ex);
            }
        }

        /// <summary>
        /// Closes with a true result.
        /// </summary>
        void okButton_Click(object sender, RoutedEventArgs e) {
            try {
                RaiseClosed(true);
            }
            catch (Exception ex) {
                Helper.ShowError("AboutWindow.ClickOkButton", ex);
            }
        }
    }
}
