using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater
{
    public sealed partial class ThisAddIn
    {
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
            return Application.ActiveSheet as Excel.Worksheet;
        }

        public void ReleaseExcelObject()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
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
