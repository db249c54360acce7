/*
 * A Visual Studio tool window that hosts a ModelDesigner control and publishes itself and the
 * shell's selection tracking service through Helper.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;

namespace pelterel.Valviza.Design
{
    [Guid("F0E1E9A1-9860-484d-AD5D-367D79AABF55")]
    class ValvizaDesignerPane : ToolWindowPane
    {
        ModelDesigner control;
        public ValvizaDesignerPane() :
            base(null)
        {
            // Every exception that reaches the process-wide unhandled handler is shown in a
            // ThreadExceptionDialog.
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            this.BitmapResourceID = 100;
            this.BitmapIndex = 1;

            Helper.DesignerPane = this;

            control = new ModelDesigner();
            this.Content = control;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            using (var td = new System.Windows.Forms.ThreadExceptionDialog((Exception)args.ExceptionObject))
            {
                td.ShowDialog();
            }
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();

            // The selection service is fetched once the tool window has been created, and then the
            // caption is refreshed with a null argument.
            Helper.TrackSelection = (Microsoft.VisualStudio.Shell.Interop.ITrackSelection)GetService(typeof(Microsoft.VisualStudio.Shell.Interop.STrackSelection));

            Helper.RefreshDesignerPaneCaption(null);
        }
    }
}
