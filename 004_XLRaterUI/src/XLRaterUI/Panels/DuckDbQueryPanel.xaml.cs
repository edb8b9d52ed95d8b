/*
 * Builds a DuckDB query workspace inside Excel: the user gathers sources (worksheet ranges, CSV,
 * Parquet, PDF text), asks an AI for SQL or insights, previews results in a grid and writes full
 * results to a worksheet. Each source is recorded in `_registry` and shown through `_sources`.
 * Excel data is loaded into the in-memory connection at once, and CSV/Parquet files picked by the
 * user become DuckDB views. The AI, Preview and Run actions all call `PrimeIntoExecutor` before
 * touching the database. `_currentQuery` is the shared record that `Preload`, the AI, Run and Save
 * update. Navigation and saving are handed to the host through the callback properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DuckDB.NET.Data;
using Excel = Microsoft.Office.Interop.Excel;
using WF = System.Windows.Forms;
using XLRaterCore.AI;
using XLRaterCore.AI.Providers;
using XLRaterCore.Analytics;
using XLRaterCore.Forms;
using XLRaterContracts.Models.Sql;

namespace XLRaterUI.Panels
{
    /// <summary>
    /// DuckDB Query Workspace.
    /// Source: Excel / CSV / PDF text / Parquet → load into DuckDB
    /// </summary>
    public partial class DuckDbQueryPanel : UserControl
    {
        private readonly DuckDbQueryForm _form;
        private readonly Excel.Application _excel;
        /// <summary>
        /// Tracks every source added through this panel. `Tables` is enumerated to rebuild the
        /// query's dataset lists, and the registry is primed into `_executor` before each AI,
        /// Preview or Run action.
        /// </summary>
        private readonly DuckDbTableRegistry _registry = new DuckDbTableRegistry();
        /// <summary>
        /// Called by `OnSaveClicked` with the current query, the grid's row count and a summary
        /// line; nothing happens if the host leaves it null.
        /// </summary>
        public System.Action<XLRaterContracts.Models.Sql.SavedQuery, int, string> SaveRequested { get; set; }
        /// <summary>
        /// Host-supplied navigation hooks; when null, the Prev/Next buttons do nothing.
        /// </summary>
        public System.Action OnPrevQuery { get; set; }
        public System.Action OnNextQuery { get; set; }

        private void PrevQuery_Click(object sender, RoutedEventArgs e) => OnPrevQuery?.Invoke();
        private void NextQuery_Click(object sender, RoutedEventArgs e) => OnNextQuery?.Invoke();

        /// <summary>
        /// Shows the position as text, e.g. (3, 7) gives "3 / 7"; a total of zero or less clears
        /// the label.
        /// </summary>
        public void UpdateNavPosition(int current, int total)
        {
            if (TextNavPosition != null)
            {
                TextNavPosition.Text = total > 0 ? $"{current} / {total}" : "";
            }
        }
        /// <summary>
        /// Bound to `SourcesList` in the constructor, so adding or removing items here updates the
        /// on-screen list of sources.
        /// </summary>
        private readonly ObservableCollection<SourceItem> _sources = new ObservableCollection<SourceItem>();

        /// <summary>
        /// A persistent native connection to an in-memory DuckDB database.
        /// </summary>
        private readonly DuckDBConnection _conn;
        /// <summary>
        /// All SQL issued by this panel, from views to previews and runs, goes through this
        /// executor on `_conn`.
        /// </summary>
        private readonly NativeDuckDbExecutor _executor;
        /// <summary>
        /// Replaced on each AI request after cancelling the previous one, so only the latest
        /// request can finish normally.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the question, SQL, output sheet and dataset lists that `SaveRequested` hands to
        /// the host.
        /// </summary>
        private SavedQuery _currentQuery = new SavedQuery();

        public DuckDbQueryPanel(DuckDbQueryForm form, Excel.Application excel)
        {
            InitializeComponent();
            _form = form ?? throw new ArgumentNullException(nameof(form));
            _excel = excel ?? throw new ArgumentNullException(nameof(excel));

            // Tables and views created later exist only in this in-memory database for as long as
            // the connection is open.
            _conn = new DuckDBConnection("DataSource=:memory:");
            _conn.Open();
            _executor = new NativeDuckDbExecutor(_conn);

            SourcesList.ItemsSource = _sources;
            AiEngineCombo.SelectionChanged += OnAiEngineChanged;
        }

        /// <summary>
        /// Rebuilds the panel from a saved query. `Datasets` and `DataPaths` are read as parallel
        /// comma lists. For example, "Sheet1, orders" with ", orders.parquet" makes slot 0 an empty
        /// path, which loads Sheet1 from the workbook, and slot 1 registers orders.parquet if that
        /// file exists. Files are only registered here; no view is created.
        /// </summary>
        public void Preload(SavedQuery query)
        {
            if (query == null) return;
            _currentQuery = query;
            AiPromptTextBox.Text = query.Question ?? "";
            SqlEditor.Text = query.Sql ?? "";
            // When no output sheet was saved, the name is built from the query id, e.g. id 12
            // gives "XL_AdvSQL_12".
            SheetNameTextBox.Text = string.IsNullOrWhiteSpace(query.OutputSheet) ? "XL_AdvSQL_" + query.Id.ToString() : query.OutputSheet;

            _sources.Clear();
            var datasets = (query.Datasets ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty entries are kept here, unlike in `datasets`, so a blank slot for a sheet still
            // lines up with its name.
            var dataPaths = (query.DataPaths ?? "").Split(',');   // one slot per name, "" for a sheet

            for (int i = 0; i < datasets.Length; i++)
            {
                var name = datasets[i].Trim();
                var path = i < dataPaths.Length ? dataPaths[i].Trim() : "";
                var sanitized = Sanitize(name);

                // A blank path or a file that no longer exists both make the name be treated as a
                // worksheet name.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    // The extension check ignores case; any existing file that is not .parquet is
                    // registered as CSV.
                    if (Path.GetExtension(path).ToLowerInvariant() == ".parquet")
                        _registry.RegisterParquet(sanitized, path);
                    else
                        _registry.RegisterCsv(sanitized, path);

                    _sources.Add(new SourceItem { Name = sanitized, Label = path });
                }
                else
                {
                    TryLoadSheet(name);
                }
            }
        }

        /// <summary>
        /// Looks for the first sheet whose sanitized name matches case-insensitively, so "Q1 Sales"
        /// matches "q1_sales". The sheet's whole used range is loaded. Any failure leaves the
        /// source list unchanged.
        /// </summary>
        private void TryLoadSheet(string sheetName)
        {
            try
            {
                foreach (Excel.Worksheet ws in _excel.ActiveWorkbook.Worksheets)
                {
                    if (Sanitize(ws.Name).Equals(Sanitize(sheetName.Trim()), StringComparison.OrdinalIgnoreCase))
                    {
                        string tableName = Sanitize(ws.Name);
                        var rows = ExcelRangeConverter.ToRows(ws.UsedRange);
                        _registry.RegisterExcel(tableName, rows);
                        _executor.InvalidateTable(tableName);   // evict any stale DuckDB coercion cache
                        _executor.LoadRows(tableName, rows);
                        _sources.Add(new SourceItem { Name = tableName, Label = $"Sheet: {ws.Name}" });
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites `Datasets` and `DataPaths` from the registry in the same order, joined with ",
        /// ". `Preload` trims each entry, so this format reads back in.
        /// </summary>
        private void UpdateCurrentQueryDatasets()
        {
            var namesList = new List<string>();
            var pathsList = new List<string>();

            foreach (var table in _registry.Tables)
            {
                namesList.Add(table.Name);
                // Sources whose `Source` is not a string, such as loaded sheet rows, yield "".
                pathsList.Add(table.Source as string ?? "");   // "" for a sheet, so each path stays beside its name
            }

            _currentQuery.Datasets = string.Join(", ", namesList);
            _currentQuery.DataPaths = string.Join(", ", pathsList);
        }

        // ── Sources toolbar ──────────────────────────────────────────────────
        private void OnAiEngineChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the five listed tags change the provider; any other tag leaves the setting as
            // it was, but the factory still reloads.
            if (AiEngineCombo.SelectedItem is ComboBoxItem item)
            {
                string engine = item.Tag?.ToString();
                switch (engine)
                {
                    case "Claude": AiProviderSettings.SetProvider("Claude"); break;
                    case "OpenAI": AiProviderSettings.SetProvider("OpenAI"); break;
                    case "Gemini": AiProviderSettings.SetProvider("Gemini"); break;
                    case "AzureOpenAI": AiProviderSettings.SetProvider("AzureOpenAI"); break;
                    case "Offline": AiProviderSettings.SetProvider("Offline"); break;
                }
                // Reloads so that later AI calls pick up the provider just chosen.
                XLRaterCore.AI.Providers.AiProviderFactory.Reload();
            }
        }

        private void OnAddExcelSheet(object sender, RoutedEventArgs e)
        {
            try
            {
                // Type 8 makes Excel's InputBox return a Range; on Cancel it returns a non-Range
                // value, so `as` gives null and the method returns.
                var range = _excel.InputBox("Select a range to load as a table",
                    "XL++ SQL Workspace", Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, 8) as Excel.Range;
                if (range == null) return;

                // The table is named after the worksheet, not the range, so two ranges from the
                // same sheet get the same table name.
                string tableName = Sanitize(range.Worksheet.Name);
                var rows = ExcelRangeConverter.ToRows(range);
                _registry.RegisterExcel(tableName, rows);
                _executor.InvalidateTable(tableName);       // evict any stale DuckDB coercion cache
                _executor.LoadRows(tableName, rows);        // immediate DuckDB recognition
                _sources.Add(new SourceItem { Name = tableName, Label = $"Sheet: {range.Worksheet.Name}" });
                UpdateCurrentQueryDatasets();
            }
            catch (Exception ex) { Err(ex.Message); }
        }

        private void OnAddCsv(object sender, RoutedEventArgs e)
        {
            string path = PickFile("CSV files|*.csv");
            if (path == null) return;
            // The table name comes from the file name, e.g. "q1 sales.csv" becomes "q1_sales".
            string tableName = Sanitize(System.IO.Path.GetFileNameWithoutExtension(path));
            _registry.RegisterCsv(tableName, path);
            // Single quotes are doubled so the path stays one SQL string literal.
            string escaped = path.Replace("'", "''");
            // With these options the reader tolerates ragged rows, pads missing columns with NULL
            // and skips rows it cannot parse. OR REPLACE lets the same name be added again.
            _executor.ExecuteNonQuery($"CREATE OR REPLACE VIEW {NativeDuckDbExecutor.Q(tableName)} AS SELECT * FROM read_csv_auto('{escaped}', strict_mode=false, null_padding=true, ignore_errors=true)");
            _sources.Add(new SourceItem { Name = tableName, Label = path });
            UpdateCurrentQueryDatasets();
        }

        private void OnAddParquet(object sender, RoutedEventArgs e)
        {
            string path = PickFile("Parquet files|*.parquet");
            if (path == null) return;
            string tableName = Sanitize(System.IO.Path.GetFileNameWithoutExtension(path));
            _registry.RegisterParquet(tableName, path);
            string escaped = path.Replace("'", "''");
            // The view reads the Parquet file each time it is queried, so it sees the file's
            // current contents.
            _executor.ExecuteNonQuery($"CREATE OR REPLACE VIEW {NativeDuckDbExecutor.Q(tableName)} AS SELECT * FROM PARQUET_SCAN('{escaped}')");
            _sources.Add(new SourceItem { Name = tableName, Label = path });
            UpdateCurrentQueryDatasets();
        }

        private void OnAddPdf(object sender, RoutedEventArgs e)
        {
            string path = PickFile("PDF files|*.pdf");
            if (path == null) return;
            string tableName = Sanitize(System.IO.Path.GetFileNameWithoutExtension(path));
            // PDF text is only registered here; no view is created in this handler.
            _registry.RegisterPdfText(tableName, path);
            _sources.Add(new SourceItem { Name = tableName, Label = path });
            UpdateCurrentQueryDatasets();
        }

        private void OnRemoveSource(object sender, RoutedEventArgs e)
        {
            // The remove button's `DataContext` is its row's `SourceItem`, whose `Name` is the
            // registry key.
            if ((sender as FrameworkElement)?.DataContext is SourceItem item)
            {
                _sources.Remove(item);
                _registry.Remove(item.Name);
                UpdateCurrentQueryDatasets();
            }
        }

        // ── AI ───────────────────────────────────────────────────────────────
        private async void OnGenAiClicked(object sender, RoutedEventArgs e)
        {
            string prompt = AiPromptTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(prompt)) return;

            // Prime the native connection with all registered tables so the AI
            // (and later Preview/Run) can see column schemas and physical types.
            try { await Task.Run(() => _registry.PrimeIntoExecutor(_executor)); }
            catch (Exception ex) { Err(ex.Message); return; }

            // The previous request is cancelled before a new token is issued, so a late reply
            // cannot overwrite the newer one.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            // With no mode selected, the panel falls back to SQL generation.
            string mode = (InsightModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "GenerateSql";
            try
            {
                if (mode == "GenerateSql")
                {
                    var orch = new AiSqlOrchestrator((IAiProvider)null);
                    string sql = await orch.GenerateSqlAsync(_conn, prompt, _cts.Token);
                    SqlEditor.Text = sql;
                    // Kept on the query as well as in the editor, though `OnSaveClicked` rereads
                    // both text boxes anyway.
                    _currentQuery.Question = prompt;
                    _currentQuery.Sql = sql;
                }
                else
                {
                    var svc = new AiInsightsService((IAiProvider)null);
                    // Insights use only the rows already in the grid from the last preview (see
                    // `DataPreview`); the SQL is not run again here.
                    InsightsTextBlock.Text = await svc.GenerateInsightsAsync(DataPreview(), ParseMode(mode), _cts.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Err(ex.Message); }
        }

        // ── Preview ──────────────────────────────────────────────────────────
        private async void OnPreviewClicked(object sender, RoutedEventArgs e)
        {
            string sql = SqlEditor.Text?.Trim();
            if (string.IsNullOrEmpty(sql)) return;
            // Wraps the user's SQL as a subquery, e.g. "SELECT a FROM t" becomes "SELECT * FROM
            // (SELECT a FROM t) __preview__ LIMIT 50", so at most 50 rows come back.
            string previewSql = $"SELECT * FROM ({sql}) __preview__ LIMIT 50";
            SetBusy(true);
            try
            {
                // Priming and execution run on a worker thread; after the awaits, the code resumes
                // on the UI thread to update the grid.
                await Task.Run(() => _registry.PrimeIntoExecutor(_executor));
                var result = await Task.Run(() => _executor.Execute(previewSql));
                if (!result.IsSuccess) { Err(result.Error); return; }
                ResultsGrid.ItemsSource = result.Table.DefaultView;
                ResultsGrid.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { Err(ex.Message); }
            finally { SetBusy(false); }
        }

        // ── Run & Apply ──────────────────────────────────────────────────────
        private async void OnRunClicked(object sender, RoutedEventArgs e)
        {
            // Unlike Preview, Run executes the SQL unwrapped and writes every row to the sheet;
            // the grid is not updated.
            string sql = SqlEditor.Text?.Trim();
            string name = SheetNameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(sql)) return;
            // With a blank sheet name, results go to "XL_AdvSQL_Result".
            if (string.IsNullOrEmpty(name)) name = "XL_AdvSQL_Result";

            SetBusy(true);
            try
            {
                await Task.Run(() => _registry.PrimeIntoExecutor(_executor));
                var result = await Task.Run(() => _executor.Execute(sql));
                if (!result.IsSuccess) { Err(result.Error); return; }
                WriteToSheet(result.Table, name);
                _currentQuery.Sql = sql;
                _currentQuery.OutputSheet = name;
                MessageBox.Show($"Done — {result.Table.Rows.Count:N0} row(s) written to '{name}'.", "XL++ Advanced SQL");
            }
            catch (Exception ex) { Err(ex.Message); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Only the grid is disabled while work runs; the buttons stay active.
        /// </summary>
        private void SetBusy(bool busy)
        {
            ResultsGrid.IsEnabled = !busy;
        }

        private void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            _currentQuery.Question = AiPromptTextBox.Text?.Trim() ?? "";
            _currentQuery.Sql = SqlEditor.Text?.Trim() ?? "";
            _currentQuery.OutputSheet = SheetNameTextBox.Text?.Trim() ?? "";

            // The count is the grid's rows, which come from the last preview (at most 50), not
            // from Run. For example, 50 rows give "SUCCESS - 50 Row(s). Saved on dd/MM/yyyy
            // HH:mm".
            int count = (ResultsGrid.ItemsSource as DataView)?.Count ?? 0;
            string summary = count > 0 ? $"SUCCESS - {count} Row(s). Saved on {DateTime.Now:dd/MM/yyyy HH:mm}" : $"Saved on {DateTime.Now:dd/MM/yyyy HH:mm}";

            SaveRequested?.Invoke(_currentQuery, count, summary);
        }

        // ── Excel writer ─────────────────────────────────────────────────────
        private void WriteToSheet(DataTable table, string sheetName)
        {
            var wb = _excel.ActiveWorkbook;
            var app = _excel;
            Excel.Worksheet sheet = null;
            foreach (Excel.Worksheet ws in wb.Worksheets)
            { if (ws.Name == sheetName) { sheet = ws; break; } }
            if (sheet == null) { sheet = (Excel.Worksheet)wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]); sheet.Name = sheetName; }

            // The calculation mode is saved and restored in finally. Events and screen updating
            // are always set back to true, whatever they were before.
            var previousCalculation = app.Calculation;
            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.Calculation = Excel.XlCalculation.xlCalculationManual;
                sheet.Cells.Clear();

                int rows = table.Rows.Count, cols = table.Columns.Count;
                // Headers and then all data are written as single 2-D array assignments, one COM
                // call per block rather than one per cell.
                var headers = new object[1, cols];
                for (int c = 0; c < cols; c++) headers[0, c] = table.Columns[c].ColumnName;
                var hr = (Excel.Range)sheet.Cells[1, 1].Resize[1, cols];
                hr.Value2 = headers;
                hr.Font.Bold = true;
                // `ToOle` converts the RGB colour into the integer form that Excel's Color
                // property takes.
                hr.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(33, 115, 70));
                hr.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

                if (rows > 0)
                {
                    var data = new object[rows, cols];
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                            data[r, c] = table.Rows[r][c] == DBNull.Value ? null : table.Rows[r][c];
                    ((Excel.Range)sheet.Cells[2, 1].Resize[rows, cols]).Value2 = data;
                }
                sheet.Columns.AutoFit();
                sheet.Activate();
            }
            finally
            {
                app.Calculation = previousCalculation;
                app.EnableEvents = true;
                app.ScreenUpdating = true;
            }
        }

        private void OnCopyInsights(object sender, RoutedEventArgs e)
        {
            // Nothing is copied when there are no insights, so the clipboard keeps its old
            // contents.
            if (!string.IsNullOrEmpty(InsightsTextBlock.Text))
                Clipboard.SetText(InsightsTextBlock.Text);
        }

        // ── Helpers ──────────────────────────────────────────────────────────
        private static string PickFile(string filter)
        {
            // An "All files" choice is always appended to the filter; returns null when the dialog
            // is cancelled.
            using (var dlg = new WF.OpenFileDialog { Filter = filter + "|All files|*.*" })
                return dlg.ShowDialog() == WF.DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>
        /// Makes a tab-separated header line plus at most 20 rows, in the view's order, from the
        /// grid as the AI's sample; it returns "(no data)" when the grid is empty or unset.
        /// </summary>
        private string DataPreview()
        {
            var dv = ResultsGrid.ItemsSource as DataView;
            if (dv == null || dv.Count == 0) return "(no data)";
            var sb = new StringBuilder();
            int cols2 = dv.Table.Columns.Count;
            for (int c = 0; c < cols2; c++) sb.Append(dv.Table.Columns[c].ColumnName).Append('\t');
            sb.AppendLine();
            int cap = Math.Min(20, dv.Count);
            for (int r = 0; r < cap; r++)
            { for (int c = 0; c < cols2; c++) sb.Append(dv[r][c]).Append('\t'); sb.AppendLine(); }
            return sb.ToString();
        }

        /// <summary>
        /// Unknown tags fall back to `Summary`.
        /// </summary>
        private static InsightMode ParseMode(string tag) => tag switch
        {
            "Summary" => InsightMode.Summary,
            "AnomalyDetection" => InsightMode.AnomalyDetection,
            "CfoSummary" => InsightMode.CfoSummary,
            "VarianceExplanation" => InsightMode.VarianceExplanation,
            "WhyChange" => InsightMode.WhyChange,
            _ => InsightMode.Summary,
        };

        /// <summary>
        /// Replaces each character other than ASCII letters, digits and underscore, e.g. "Q1-Sales
        /// 2" becomes "Q1_Sales_2". Different names can therefore map to the same table name.
        /// </summary>
        private static string Sanitize(string s) =>
            Regex.Replace(s, @"[^a-zA-Z0-9_]", "_");

        private void Err(string msg) =>
            MessageBox.Show(msg, "XL++", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// `Name` is the table name used as the registry key on removal; `Label` is the text shown in
    /// the sources list.
    /// </summary>
    public class SourceItem
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }
}
