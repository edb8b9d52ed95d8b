/*
 * Hosts the WPF ChartBuilderPanel in an ElementHost that fills the form and gives it the DuckDB
 * executor. The panel's table-selection and save events are passed on to this form's settable
 * callbacks. Charts the panel pushes are written to Excel through ExcelChartWriter, and any
 * exception there is shown as a warning instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using XLRaterCore.Analytics;
using XLRaterUI.Panels;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Chart builder over DuckDB: hosts the WPF ChartBuilderPanel and pushes its chart to Excel.
    /// </summary>
    public sealed class ChartBuilderForm : Form
    {
        private readonly ChartBuilderPanel _panel;

        public Action<string> OnTableSelected { get; set; }
        public Action OnSaveChart { get; set; }

        public ChartBuilderForm(List<string> availableTables, NativeDuckDbExecutor executor, Excel.Application excel)
        {
            Text = "XL++ Chart Builder";
            Size = new System.Drawing.Size(1100, 800);
            MinimumSize = new System.Drawing.Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;

            _panel = new ChartBuilderPanel();
            _panel.SetExecutor(executor);

            // Wire callbacks
            _panel.OnTableSelected = table => OnTableSelected?.Invoke(table);
            _panel.OnSaveChart = () => OnSaveChart?.Invoke();
            _panel.OnPushToExcel = config =>
            {
                // The same Excel application and executor given to the constructor are used for
                // every push.
                try { ExcelChartWriter.Write(excel, executor, config); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "XL++ Chart Builder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };

            _panel.SetTables(availableTables);

            var host = new ElementHost { Child = _panel, Dock = DockStyle.Fill };
            Controls.Add(host);
        }

        /// <summary>
        /// Callers use this to have the panel reload its column lists.
        /// </summary>
        public void RefreshColumns() => _panel.RefreshColumns();
    }
}
