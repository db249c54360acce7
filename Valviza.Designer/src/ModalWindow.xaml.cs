/*
 * Provides the frame shared by the overlay dialogs: a title and a minimum size as dependency
 * properties settable from markup, and a close image. Clicking the close image raises Closed. The
 * frame neither hides nor removes itself; the dialog that handles Closed decides what happens.
 */
using System;
using System.Windows;

namespace pelterel.Valviza.Design {
    public partial class ModalWindow {
        /// <summary>
        /// Minimum frame size, 300 by 200 unless the markup sets one; the frame grows to fit its content.
        /// </summary>
        internal static readonly DependencyProperty WindowWidthProperty =
            DependencyProperty.Register("WindowWidth",
            typeof(double),
            typeof(ModalWindow),
            new UIPropertyMetadata(300D));

        /// <summary>
        /// Default minimum height of the frame, as described for the width.
        /// </summary>
        internal static readonly DependencyProperty WindowHeightProperty =
            DependencyProperty.Register("WindowHeight",
            typeof(double),
            typeof(ModalWindow),
            new UIPropertyMetadata(200D));

        /// <summary>
        /// Default text shown in the frame's title when markup sets none.
        /// </summary>
        internal static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title",
            typeof(string),
            typeof(ModalWindow),
            new UIPropertyMetadata("Window by pelterel"));

        /// <summary>
        /// The CLR wrappers only forward to GetValue and SetValue. WPF markup and bindings set the
        /// dependency properties directly, so logic placed here would be skipped.
        /// </summary>
        [System.ComponentModel.Category("Window")]
        internal double WindowWidth {
            get { return (double)GetValue(WindowWidthProperty); }
            set { SetValue(WindowWidthProperty, value); }
        }

        [System.ComponentModel.Category("Window")]
        internal double WindowHeight {
            get { return (double)GetValue(WindowHeightProperty); }
            set { SetValue(WindowHeightProperty, value); }
        }

        [System.ComponentModel.Category("Window")]
        internal string Title {
            get { return ((string)(GetValue(TitleProperty))); }
            set { SetValue(TitleProperty, value); }
        }

        #region Конструкторы
        public ModalWindow() {
            try {
                InitializeComponent();
            } catch (Exception ex) { Helper.ShowError("ModalWindow.ctor", ex); }
        }
        #endregion Конструкторы
        #region Методы
        /// <summary>
        /// Adds nothing beyond the base call except reporting any template failure through
        /// ShowError.
        /// </summary>
        public override void OnApplyTemplate() {
            try {
                base.OnApplyTemplate();
            } catch (Exception ex) { Helper.ShowError("ModalWindow.OnApplyTemplate", ex); }
        }
        #endregion Методы
        #region Обработка событий
        /// <summary>
        /// Handlers run synchronously. The frame stays in the tree unless a handler removes its
        /// container.
        /// </summary>
        private void RaiseClosed() {
            try {
                if (Closed != null) Closed(this, EventArgs.Empty);
            } catch (Exception ex) { Helper.ShowError("ModalWindow.RaiseClosed", ex); }
        }
        /// <summary>
        /// A left click on the close image is the frame's only source of Closed.
        /// </summary>
        private void closeImage_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                this.RaiseClosed();
            } catch (Exception ex) { Helper.ShowError("ModalWindow.MouseLeftButtonDownCloseImage", ex); }
        }
        #endregion Обработка событий
        #region События
        internal event EventHandler Closed;
        #endregion
    }
}
