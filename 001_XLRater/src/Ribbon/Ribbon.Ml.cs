/*
 * Ribbon callbacks for the data tool box, AI tools, column helpers, dashboard window and licence
 * button. Every handler except OnLicence goes through Run and so through the licence check. Jobs
 * open a modal dialog, a modeless window or a task pane, or apply a column helper to the active
 * sheet. The column helpers work out the column from the active cell and pass its header text,
 * looked up in the sheet's used range, to the helper.
 */
using System;
using System.Windows.Forms;
using XLRater.Cleaning;
using XLRater.Common;
using XLRater.ML;
using XLRater.ML.Helpers;
using XLRater.TaskPanes;
using XLRaterUI.ChartBuilders;
using XLRaterUI.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace XLRater
{
    /// <summary>The ML Tool Box, AI, column helper, XL++ dashboard and licence buttons.</summary>
    public partial class Ribbon
    {
        /// <summary>
        /// Each handler ignores its control and hands its job to Run.
        /// </summary>
        public void OnChartGallery(Office.IRibbonControl control) => Run(ChartGallery);
        public void OnDataProfile(Office.IRibbonControl control) => Run(DataProfile);
        public void OnDataCleaner(Office.IRibbonControl control) => Run(DataCleaner);
        public void OnRemoveDuplicates(Office.IRibbonControl control) => Run(RemoveDuplicates);
        public void OnFuzzyDuplicates(Office.IRibbonControl control) => Run(FuzzyDuplicates);
        public void OnPivotBuilder(Office.IRibbonControl control) => Run(PivotBuilder);
        public void OnAdvancedSql(Office.IRibbonControl control) => Run(AdvancedSql);
        public void OnChartBuilder(Office.IRibbonControl control) => Run(ChartBuilder);
        public void OnAiDeckAgent(Office.IRibbonControl control) => Run(AiDeckAgent);
        public void OnAiPptExport(Office.IRibbonControl control) => Run(AiPptExport);
        public void OnAiAssistant(Office.IRibbonControl control) => Run(AiAssistant);
        public void OnAiSettings(Office.IRibbonControl control) => Run(AiSettings);
        public void OnOfflineAiSetup(Office.IRibbonControl control) => Run(OfflineAiSetup);
        public void OnBinaryEncode(Office.IRibbonControl control) => Run(BinaryEncode);
        public void OnCleanText(Office.IRibbonControl control) => Run(CleanText);
        public void OnFillMissing(Office.IRibbonControl control) => Run(FillMissing);
        public void OnXlDashboard(Office.IRibbonControl control) => Run(XlDashboard);

        /// <summary>The licence button is the activation itself, so it is not behind the guard.</summary>
        public void OnLicence(Office.IRibbonControl control) => Licence();

        internal void ChartGallery()
        {
            var app = Globals.ThisAddIn.Application;
            // Address[false, false] gives a relative address without dollar signs, such as "C7".
            // ShowDialog keeps the window modal.
            new ChartBuilderWindow(app, app.ActiveCell.Address[false, false]).ShowDialog();
        }

        internal void DataProfile() => TaskPaneManager.ShowDataProfilePane();

        /// <summary>As the AI assistant's "open data cleaner": pick the range, profile it, open the cleaner.</summary>
        internal void DataCleaner()
        {
            var app = Globals.ThisAddIn.Application;
            // InputBox with Type 8 lets the user select a range. On Cancel it returns false rather
            // than a Range, so the cast gives null and the job ends.
            var range = app.InputBox("Select the data range to clean", "XL++ Data Cleaner", Type: 8) as Excel.Range;
            if (range == null) return;
            // The address is built with its sheet, for example "'Data'!$A$1:$D$20".
            var rangeAddress = $"'{range.Worksheet.Name}'!{range.get_Address(ReferenceStyle: Excel.XlReferenceStyle.xlA1)}";
            TaskPaneManager.ShowDataProfileAndOpenCleaner(app, rangeAddress);
        }

        internal void RemoveDuplicates() => TaskPaneManager.ShowDeduplicatePane();

        /// <summary>
        /// Show, unlike ShowDialog, opens the window modeless and returns at once.
        /// </summary>
        internal void FuzzyDuplicates() => new FuzzyDuplicatesWindow(Globals.ThisAddIn.Application).Show();

        internal void PivotBuilder() => TaskPaneManager.ShowPivotBuilderForm();

        internal void AdvancedSql() => DuckDbQueryPaneHost.Show();

        internal void ChartBuilder() => TaskPaneManager.ShowChartBuilderForm();

        /// <summary>
        /// An ExcelWindow owner keeps the modeless form tied to Excel's main window.
        /// </summary>
        internal void AiDeckAgent() =>
            new AiDeckAgentForm(Globals.ThisAddIn.Application).Show(new ExcelWindow());

        internal void AiPptExport()
        {
            // The using block disposes the form once its modal dialog closes.
            using (var f = new AiPptExportForm(Globals.ThisAddIn.Application)) { f.ShowDialog(); }
        }

        internal void AiAssistant() => TaskPaneManager.ShowAgentForm();

        internal void AiSettings()
        {
            // Modal dialog, disposed on close.
            using (var f = new AiSettingsForm()) { f.ShowDialog(); }
        }

        internal void OfflineAiSetup()
        {
            // Modal dialog, disposed on close.
            using (var f = new OllamaSetupForm()) { f.ShowDialog(); }
        }

        /// <summary>Checks the licence afresh; CheckExpiry shows the activation dialogs where it needs them.</summary>
        internal void Licence()
        {
            CheckExpiry.InvalidateCache();
            CheckExpiry.Expired();
        }

        // column helpers: the column of the active cell, named by its header in the sheet's used range
        internal void BinaryEncode()
        {
            // Initialise must run before SelectedColumnName, which reads ActiveWks for the used
            // range.
            Globals.ThisAddIn.Initialise();
            BinaryEncoder.Apply(Globals.ThisAddIn.ActiveWks, SelectedColumnName(), false, true);
        }

        internal void CleanText()
        {
            Globals.ThisAddIn.Initialise();
            // Same order as BinaryEncode: refresh the cached sheet, then resolve the header.
            TextCleaner.Apply(Globals.ThisAddIn.ActiveWks, SelectedColumnName(), null, false, true);
        }

        internal void FillMissing()
        {
            Globals.ThisAddIn.Initialise();
            // Same order: refresh the cached sheet, then resolve the header.
            MissingFiller.Apply(Globals.ThisAddIn.ActiveWks, SelectedColumnName(), false, true);
        }

        /// <summary>
        /// Opens the dashboard window modeless.
        /// </summary>
        internal void XlDashboard() => new DashboardWindow().Show();

        private static string SelectedColumnName()
        {
            Excel.Range used = Globals.ThisAddIn.ActiveWks.UsedRange;
            Excel.Range cell = Globals.ThisAddIn.Application.ActiveCell;
            // The index is relative to the used range. If the used range starts in column C (3)
            // and the active cell is in E (5), 5 - 3 + 1 = 3 picks E's header in the used range's
            // first row. An empty header gives "", because Convert.ToString turns null into an
            // empty string.
            return Convert.ToString(((Excel.Range)used.Cells[1, cell.Column - used.Column + 1]).Value2);
        }

        /// <summary>Excel's main window as the owner of a modeless form.</summary>
        private sealed class ExcelWindow : IWin32Window
        {
            /// <summary>
            /// The add-in runs inside Excel's process, so this is Excel's main window handle.
            /// </summary>
            public IntPtr Handle => System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
        }
    }
}
