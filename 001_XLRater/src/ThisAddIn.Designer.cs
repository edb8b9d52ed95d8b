// Written by hand in place of the part of ThisAddIn that Visual Studio's VSTO designer generates
// (ThisAddIn.Designer.cs, not in the repo): the host hands in Excel's Application, the add-in keeps
// its task panes, Globals.ThisAddIn points at it, and start-up / shut-down raise the events.
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater
{
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Excel.Application Application;

        public event System.EventHandler Startup;
        public event System.EventHandler Shutdown;

        public ThisAddIn(Excel.Application application)
        {
            this.Application = application;
            this.CustomTaskPanes = new Microsoft.Office.Tools.CustomTaskPaneCollection();
            Globals.ThisAddIn = this;
        }

        /// <summary>What VSTO does once the host has loaded the add-in.</summary>
        public void OnStartup()
        {
            this.InternalStartup();
            this.Startup?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>What VSTO does when the host unloads the add-in.</summary>
        public void OnShutdown()
        {
            this.Shutdown?.Invoke(this, System.EventArgs.Empty);
            this.CustomTaskPanes.Dispose();
        }
    }

    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
