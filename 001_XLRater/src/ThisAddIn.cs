/*
 * The add-in's entry point. Initialise caches the active workbook and worksheet in public fields
 * that the ribbon jobs read. The ribbon object and the COM automation service are handed to Excel.
 * Startup starts the licence watchdog and the DuckDB runtime, and Shutdown stops and disposes them
 * along with the task panes.
 */
using System;
using XLRater.Common;
using XLRater.ML;
using XLRater.Tasks;
using XLRater.TaskPanes;
using XLRaterCore.Runtime;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace XLRater
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// These fields change only in Initialise and stay as set between calls, even if the user
        /// switches workbook or sheet.
        /// </summary>
        public Excel.Workbook ActiveWbk;
        public Excel.Worksheet ActiveWks;

        public Excel.Application App => Application;

        /// <summary>Refreshes ActiveWbk and ActiveWks from Excel.</summary>
        public void Initialise()
        {
            ActiveWbk = GetActiveWorkbook();
            ActiveWks = GetActiveWorksheet();
        }

        public Excel.Workbook GetActiveWorkbook()
        {
            return Application.ActiveWorkbook;
        }

        public Excel.Worksheet GetActiveWorksheet()
        {
            // The "as" cast gives null when the active sheet is not a worksheet, for example a
            // chart sheet.
            return Application.ActiveSheet as Excel.Worksheet;
        }

        public void ReleaseExcelObject()
        {
            // Forces a collection and waits for finalizers, so wrappers for Excel COM objects that
            // are no longer referenced release their COM references.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private TaskRunner _taskRunner;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            LicenseWatchdog.Start();
            // The watchdog starts before the DuckDB runtime is initialised, and the shutdown
            // handler stops it first as well.
            DuckDbRuntime.Init(null);
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            LicenseWatchdog.Stop();
            // Disposes the runtime, then the query pane host, then all task panes.
            DuckDbRuntime.Dispose();
            DuckDbQueryPaneHost.Dispose();
            TaskPaneManager.DisposeAll();
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon();
        }

        // The scheduled task's workbook (RunTask.xlsm) reaches TaskRunner through COMAddIns("XLRater").Object
        protected override object RequestComAddInAutomationService()
        {
            // The runner is created on the first request, and the same instance is returned on
            // every later request.
            return _taskRunner ?? (_taskRunner = new TaskRunner());
        }

        #region VSTO generated code

        private void InternalStartup()
        {
            this.Startup += new EventHandler(ThisAddIn_Startup);
            this.Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
