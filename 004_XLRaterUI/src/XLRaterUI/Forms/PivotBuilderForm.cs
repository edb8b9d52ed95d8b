/*
 * Wraps a WPF PivotBuilderPanel in a WinForms dialog through ElementHost and wires it to a
 * PivotBuilderVM and a NativeDuckDbExecutor. The constructor fills the view model's table list,
 * loads column names for the selected table and installs the view-model callbacks. Previews run
 * here through DuckDbPivotEngine or the executor, while run, save, range selection, AI, template,
 * history and navigation requests are relayed to public Action properties the caller sets. The
 * caller drives the dialog further through Preload, UpdateNavPosition, RefreshTemplates and
 * ShowHistoryPanel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using XLRaterCore.Analytics;
using XLRaterCore.Pivot;
using XLRaterContracts.Models.Pivot;
using XLRaterUI.Panels;
using XLRaterUI.ViewModels;

namespace XLRaterUI.Forms
{
    public sealed class PivotBuilderForm : Form
    {
        private readonly PivotBuilderPanel _panel;
        private readonly PivotBuilderVM _vm;
        private readonly NativeDuckDbExecutor _executor;

        /// <summary>
        /// Each relay reads its property through ?. at the moment of the event, so these can be
        /// assigned after construction, and an unset one makes its action do nothing.
        /// </summary>
        public Action<PivotBuilderVM> OnTableSelected { get; set; }
        public Action<string> OnAiRequested { get; set; }
        public Action<DuckDbPivotEngine.PivotRequest> OnRunRequested { get; set; }
        public Action OnSaveRequested { get; set; }
        public Action OnSelectRange { get; set; }
        public Action<string> OnSaveTemplate { get; set; }
        public Action<PivotTemplateStore.PivotTemplate> OnLoadTemplate { get; set; }
        public Action<string> OnDeleteTemplate { get; set; }
        public Action OnShowHistory { get; set; }
        public Action OnJoinTables { get; set; }
        public Action OnPrevPivot { get; set; }
        public Action OnNextPivot { get; set; }

        public PivotBuilderForm(List<string> availableTables, NativeDuckDbExecutor executor)
        {
            Text = "XL++ Pivot Builder";
            Size = new System.Drawing.Size(1100, 920);
            MinimumSize = new System.Drawing.Size(900, 750);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;

            _vm       = new PivotBuilderVM();
            _panel    = new PivotBuilderPanel();
            _executor = executor;

            // Bind view model to XAML panel
            _panel.BindViewModel(_vm, this);

            // Wire template and history callbacks
            _panel.OnSaveTemplateClicked = name => OnSaveTemplate?.Invoke(name);
            _panel.OnLoadTemplateClicked = tmpl => OnLoadTemplate?.Invoke(tmpl);
            _panel.OnDeleteTemplateClicked = name => OnDeleteTemplate?.Invoke(name);
            _panel.OnShowHistoryClicked = () => OnShowHistory?.Invoke();
            _panel.OnJoinTablesClicked = () => OnJoinTables?.Invoke();
            _panel.OnPrevPivot = () => OnPrevPivot?.Invoke();
            _panel.OnNextPivot = () => OnNextPivot?.Invoke();

            // Populate table list
            foreach (var t in availableTables)
                _vm.AvailableTables.Add(t);

            // The first table is selected by default; with an empty list SelectedTable stays unset
            // and no columns are loaded.
            if (_vm.AvailableTables.Count > 0)
                _vm.SelectedTable = _vm.AvailableTables[0];

            // Wire callbacks
            _vm.TableChanged = tableName =>
            {
                // Loads column names for the chosen table into AvailableFields and ignores blank
                // names. A failure inside GetColumns happens before Clear runs and is swallowed,
                // so the existing field list stays as it was.
                if (string.IsNullOrWhiteSpace(tableName)) return;
                try
                {
                    List<string> cols = DuckDbPivotEngine.GetColumns(executor, tableName);
                    _vm.AvailableFields.Clear();
                    foreach (string c in cols) _vm.AvailableFields.Add(c);
                }
                catch { }
            };

            // Populate fields for initial table
            if (!string.IsNullOrWhiteSpace(_vm.SelectedTable))
                _vm.TableChanged(_vm.SelectedTable);

            // Previews either the user's hand-edited SQL as written or a query built from the
            // current field choices. Hand-edited SQL is used only when SqlManuallyEdited is set
            // and the SQL text is not blank. Otherwise the built request runs with the value 50,
            // and the generated SQL is written back through SetGeneratedSqlInternal and checked
            // with ValidateSql. Every failure is reported in Status instead of escaping.
            _vm.PreviewRequested = () =>
            {
                try
                {
                    // If user has edited the SQL manually, run it directly
                    if (_vm.SqlManuallyEdited && !string.IsNullOrWhiteSpace(_vm.GeneratedSql))
                    {
                        var manualResult = executor.Execute(_vm.GeneratedSql);
                        if (!manualResult.IsSuccess) { _vm.Status = "Preview error: " + manualResult.Error; return; }
                        _vm.PreviewResult = manualResult.Table;
                        _vm.Status = string.Format("Preview: {0} row(s) shown (custom SQL).", manualResult.Table.Rows.Count);
                        return;
                    }

                    var req    = _vm.BuildRequest();
                    var result = DuckDbPivotEngine.Execute(executor, req, 50);
                    if (!result.IsSuccess) { _vm.Status = "Preview error: " + result.Error; return; }
                    _vm.PreviewResult = result.Table;
                    _vm.SetGeneratedSqlInternal(result.Sql);
                    ValidateSql(result.Sql);
                    _vm.Status = string.Format("Preview: {0} row(s) shown.", result.Table.Rows.Count);
                }
                catch (Exception ex) { _vm.Status = "Preview error: " + ex.Message; }
            };

            // The run itself does not happen here: the built request goes to OnRunRequested, and
            // only errors while building it are reported in Status.
            _vm.RunRequested = () =>
            {
                try
                {
                    var req = _vm.BuildRequest();
                    OnRunRequested?.Invoke(req);
                }
                catch (Exception ex) { _vm.Status = "Run error: " + ex.Message; }
            };

            _vm.SaveRequested = () => OnSaveRequested?.Invoke();
            _vm.SelectRange   = () => OnSelectRange?.Invoke();
            _vm.AiRequested   = prompt => OnAiRequested?.Invoke(prompt);

            // The ElementHost fills the form, so the WPF panel resizes with it.
            var host = new ElementHost { Child = _panel, Dock = DockStyle.Fill };
            Controls.Add(host);
        }

        public PivotBuilderVM ViewModel => _vm;

        /// <summary>
        /// Checks SQL by prefixing EXPLAIN, so DuckDB plans the query instead of running it. A
        /// failure's error text becomes SqlValidationError, and blank SQL clears the error without
        /// running any query.
        /// </summary>
        public void ValidateSql(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) { _vm.SqlValidationError = null; return; }
            var r = _executor.Execute("EXPLAIN " + sql);
            _vm.SqlValidationError = r.IsSuccess ? null : r.Error;
        }

        /// <summary>
        /// Loads a saved pivot into the view model, then reloads the column list for its table,
        /// since that table may differ from the one selected at construction.
        /// </summary>
        public void Preload(SavedPivot saved)
        {
            _vm.LoadFromSaved(saved);
            if (!string.IsNullOrWhiteSpace(_vm.SelectedTable))
                _vm.TableChanged(_vm.SelectedTable);
        }

        public void UpdateNavPosition(int current, int total)
        {
            _panel.UpdateNavPosition(current, total);
        }

        public void RefreshTemplates(List<PivotTemplateStore.PivotTemplate> templates)
        {
            _panel.RefreshTemplates(templates);
        }

        public void ShowHistoryPanel(List<PivotHistoryStore.PivotRunEntry> history)
        {
            // Shows the history modally over this form; the using block disposes the dialog once
            // it closes.
            using (var histForm = new PivotHistoryForm(history))
            {
                histForm.ShowDialog(this);
            }
        }
    }
}
