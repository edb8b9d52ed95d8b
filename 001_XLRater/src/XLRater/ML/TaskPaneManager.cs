/*
 * Opens and tracks the add-in's modeless windows over Excel: data profiler, data cleaner,
 * remove-duplicates, pivot builder, chart builder and an agent launcher. Most Show methods keep
 * one live form in a static field and bring it forward if it is still open. Otherwise they build
 * the form, wire callback delegates and show it owned by Excel's main window through
 * WindowWrapper. The callbacks read ranges through Excel interop, run DuckDB, AI or Python work
 * through orchestrators and write results back. Static state links the callbacks: the cleaner's
 * active sheet and range, and the pivot builder's join definition and saved-pivot cursor. Sheet
 * data is read on the calling thread, loaded into DuckDB on a background task, and UI updates go
 * back through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Office.Tools;
using XLRater.Orchestrators;
using XLRaterContracts.Models.Profiler;
using XLRaterCore.Stores;
using XLRaterUI;

namespace XLRater.ML
{
    using Process = System.Diagnostics.Process;

    public static partial class TaskPaneManager
    {
        /// <summary>
        /// The profile form instance. Its Closed handler sets this back to null, so a non-null
        /// value means the form can be reactivated instead of built again.
        /// </summary>
        private static DataProfile _profileForm;
        /// <summary>
        /// A1 address of the range the cleaner reads and writes back. It may carry a quoted sheet
        /// prefix such as 'Sheet1'!, which every reader strips at the '!' before passing it to
        /// Worksheet.Range.
        /// </summary>
        private static string _activeRangeAddress;
        /// <summary>
        /// Sheet that _activeRangeAddress belongs to. It is looked up by name in the active
        /// workbook when cleaning results are written back, so both fields must be set together.
        /// </summary>
        private static string _activeSheetName;
        private static XLRaterUI.Forms.DeduplicateForm _deduplicateForm;
        private static XLRaterUI.Forms.PivotBuilderForm _pivotForm;
        private static XLRaterUI.Forms.DataCleanerForm _cleanerForm;
        private static XLRaterUI.Forms.AgentForm _agentForm;
        private static XLRaterUI.Forms.ChartBuilderForm _chartForm;

        // join state — stored so Save can include it
        private static string _joinTable1;
        /// <summary>
        /// Second table of the current join. Like the other join fields, it is written by the join
        /// dialog, the XL_Pivot preload and NavigateTo, and Save reads it only when the selected
        /// table is "__joined__".
        /// </summary>
        private static string _joinTable2;
        private static string _joinType;
        private static string _joinKey1;
        private static string _joinKey2;
        /// <summary>
        /// SQL of the current join. It holds either the SQL returned by ExecuteJoin or a saved
        /// JoinSql replayed through ExecuteJoinSql, so reopening a saved join can reuse the exact
        /// statement.
        /// </summary>
        private static string _joinSql;

        // pivot navigation state
        private static int _currentPivotIndex = -1;
        /// <summary>
        /// Saved pivots read from the workbook when the pivot form opens. _currentPivotIndex points
        /// into this list, or is -1 when the list is empty. Both are reset when the form closes, so
        /// prev/next do nothing until the next open reloads the list.
        /// </summary>
        private static List<XLRaterContracts.Models.Pivot.SavedPivot> _allSavedPivots;

        // ---------------------------------------------------------------
        // Data Profiler Pane
        // ---------------------------------------------------------------
        public static void ShowDataProfilePane()
        {
            // Only a null check is needed here because the Closed handler below clears the field.
            // A second call therefore activates the existing window rather than stacking another
            // one.
            if (_profileForm != null)
            {
                _profileForm.Activate();
                return;
            }

            var app = Globals.ThisAddIn.Application;

            // The form gets three callbacks: pick a range, profile it asynchronously, and hand the
            // last profile to the cleaner. All three capture the same Excel Application object.
            var form = new DataProfile
            {
                RequestRangeSelection = () =>
                {
                    try
                    {
                        // InputBox Type 8 asks Excel for a range reference. Cancelling gives a
                        // non-Range value, so the "as" cast yields null and the callback returns
                        // null. The address is built with a quoted sheet name, e.g. 'Sales
                        // Data'!$A$1:$D$20, so sheet names with spaces stay valid.
                        var range = app.InputBox(
                            "Select the data range to profile",
                            "XL++ Data Profiler",
                            Type: 8) as Microsoft.Office.Interop.Excel.Range;

                        return range != null
                            ? $"'{range.Worksheet.Name}'!{range.get_Address(ReferenceStyle: Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1)}"
                            : null;
                    }
                    catch { return null; }
                },
                RunProfileRequested = async (rangeAddress) =>
                    await DataProfileExecutionOrchestrator.RunDataProfile(app, rangeAddress),

                OpenCleanerRequested = () =>
                {
                    // Uses the profile last stored in the session, rereads the cells it came from
                    // and updates the active sheet and range only when rows came back. That way a
                    // later write-back targets the same cells that were profiled.
                    var currentProfile = SessionStore<DataProfileResult>.Current.Get();
                    var rows = DataProfileExecutionOrchestrator.ReadProfiledRange(app, currentProfile, out var sheetName, out var rangeAddress);
                    if (rows != null) { _activeSheetName = sheetName; _activeRangeAddress = rangeAddress; }
                    ShowDataCleanerPane(currentProfile, rows);
                }
            };

            form.Closed += (s, e) => _profileForm = null;
            _profileForm = form;
            form.Show();
        }

        /// <summary>
        /// Binds only when there is a profile and at least one row. With a null profile or no rows,
        /// the form opens with whatever it showed before. A hidden form is shown owned by Excel's
        /// main window; a visible one is brought to the front.
        /// </summary>
        public static void ShowDataCleanerPane(DataProfileResult profile, List<Dictionary<string, object>> rows)
        {
            EnsureCleanerFormCreated();

            if (profile != null && rows != null && rows.Count > 0)
                _cleanerForm.BindProfile(profile, rows);

            if (!_cleanerForm.Visible)
                _cleanerForm.Show(new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle));
            else
                _cleanerForm.BringToFront();
        }

        /// <summary>
        /// Shows the cleaner at once, then profiles the range in the background, reads its rows on
        /// the form's UI thread and binds them. For example, "'Sheet1'!$A$1:$C$10" yields cellAddr
        /// "$A$1:$C$10" for the Range lookup.
        /// </summary>
        public static void ShowDataProfileAndOpenCleaner(
            Microsoft.Office.Interop.Excel.Application app,
            string rangeAddress)
        {
            _activeRangeAddress = rangeAddress;
            // The sheet name comes from the active sheet, not from the address prefix, so the
            // range is expected to lie on the sheet that is active when this is called.
            _activeSheetName = ((Microsoft.Office.Interop.Excel.Worksheet)app.ActiveSheet).Name;
            string cellAddr = rangeAddress;
            int bang1 = cellAddr.IndexOf('!');
            if (bang1 >= 0) cellAddr = cellAddr.Substring(bang1 + 1);

            EnsureCleanerFormCreated();

            if (!_cleanerForm.Visible)
                _cleanerForm.Show(new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle));
            _cleanerForm.BringToFront();

            // Copied into a local so the background task looks up the sheet that was active at
            // call time, even if the static field changes while profiling runs.
            var sheetName = _activeSheetName;

            // RunDataProfile is waited on synchronously inside the task, so its failures surface
            // as an AggregateException and reach the catch block below.
            Task.Run(() =>
            {
                try
                {
                    DataProfileExecutionOrchestrator.RunDataProfile(app, rangeAddress).Wait();

                    var profile = SessionStore<DataProfileResult>.Current.Get();
                    List<Dictionary<string, object>> rows = null;
                    // Excel interop and the range conversion run inside Invoke on the form's
                    // thread. Any failure is swallowed and leaves rows null, which makes the
                    // binding step below do nothing.
                    _cleanerForm.Invoke((Action)(() =>
                    {
                        try
                        {
                            var wb = app.ActiveWorkbook;
                            var ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[sheetName];
                            var range = ws.Range[cellAddr];
                            rows = XLRaterCore.Analytics.ExcelRangeConverter.ToRows(range);
                        }
                        catch { }
                    }));

                    // Invoke blocks until the delegate finishes, so rows assigned in the previous
                    // Invoke is already set when this check runs.
                    _cleanerForm.Invoke((Action)(() =>
                    {
                        if (profile != null && rows != null && rows.Count > 0)
                            _cleanerForm.BindProfile(profile, rows);
                    }));
                }
                catch (Exception ex)
                {
                    // Flatten unwraps nested aggregates so the message shown is the first real
                    // error, for example the COM message of a failed range read. The aggregate's
                    // own message is used only when there is no inner exception.
                    var msg = ex is AggregateException agg
                        ? agg.Flatten().InnerException?.Message ?? agg.Message
                        : ex.Message;
                    _cleanerForm.Invoke((Action)(() =>
                        System.Windows.Forms.MessageBox.Show(
                            $"Cleaner error: {msg}\n\n{ex.ToString()}",
                            "XL++ Data Cleaner")));
                }
            });
        }

        /// <summary>
        /// Builds and wires the cleaner form once, or again after it has been disposed. The
        /// handlers read _activeSheetName and _activeRangeAddress when they run rather than when
        /// they are wired, so a later range change takes effect without rewiring.
        /// </summary>
        private static void EnsureCleanerFormCreated()
        {
            if (_cleanerForm != null && !_cleanerForm.IsDisposed) return;

            _cleanerForm = new XLRaterUI.Forms.DataCleanerForm();
            // Locates the Python executable and scripts folder each time a runner is requested.
            // Any lookup failure returns null instead of throwing, so the form receives null when
            // Python cannot be found.
            _cleanerForm.GetPythonRunner = () =>
            {
                try
                {
                    var exe = PythonLocator.FindPythonExe();
                    var scr = PythonLocator.FindScriptsDir();
                    return new XLRaterCore.Python.PythonRunner(exe, scr);
                }
                catch { return null; }
            };

            _cleanerForm.ApplyRequested = (XLRaterContracts.Models.Cleaning.CleaningResult result) =>
            {
                // Marshals the write-back onto the form's thread so Excel interop and the message
                // boxes run there, whichever thread raised ApplyRequested.
                _cleanerForm.Invoke((Action)(() =>
                {
                    try
                    {
                        var app = Globals.ThisAddIn.Application;
                        // The sheet is found by name in the currently active workbook. If it
                        // cannot be found there, the lookup throws and the user sees it as a
                        // write-back error.
                        var ws = (Microsoft.Office.Interop.Excel.Worksheet)app.ActiveWorkbook.Worksheets[_activeSheetName];
                        var cellAddr = _activeRangeAddress;
                        int bang = cellAddr.IndexOf('!');
                        if (bang >= 0) cellAddr = cellAddr.Substring(bang + 1);
                        var leftRange = ws.Range[cellAddr];
                        XLRater.Orchestrators.CleaningExecutionOrchestrator.WriteBackDirect(
                            leftRange, ws, result, app);
                        // The percentages are formatted with one decimal, e.g. 12.345 shows as
                        // "12.3%". When Metrics is null the null-conditional yields null and the
                        // placeholders render empty.
                        System.Windows.Forms.MessageBox.Show(
                            $"Cleaning applied.\nMissing before: {result.Metrics?.MissingBefore:F1}%\nMissing after:  {result.Metrics?.MissingAfter:F1}%",
                            "XL++ Data Cleaner");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            $"Write-back error: {ex.Message}",
                            "XL++ Data Cleaner");
                    }
                }));
            };

            // Profiles the stored active range again and returns the task from RunDataProfile, so
            // the form can await the refreshed profile.
            _cleanerForm.ReloadProfileRequested = () =>
                DataProfileExecutionOrchestrator.RunDataProfile(
                    Globals.ThisAddIn.Application, _activeRangeAddress);
        }

        // ---------------------------------------------------------------
        // Remove Duplicates
        //   The picked range is registered under its sheet name and the
        //   dedupe itself is handed to DuckDbDeduplicateOrchestrator.
        // ---------------------------------------------------------------
        public static void ShowDeduplicatePane()
        {
            // Unlike the other panes, this does not return early when the form is open. Each call
            // asks for a new range, rebuilds the column list and rebinds it to the existing form.
            var app = Globals.ThisAddIn.Application;

            // --- Range pick ----------------------------------------
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = app.InputBox(
                    "Select the range to remove duplicates from",
                    "XL++ Remove Duplicates",
                    Type: 8) as Microsoft.Office.Interop.Excel.Range;
            }
            catch { return; }

            if (range == null) return;
            // The first row is taken as headers, so a one-row selection has no data to deduplicate
            // and is rejected.
            if (range.Rows.Count < 2)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Select a range with a header row and at least one data row.",
                    "XL++ Remove Duplicates",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var ws = range.Worksheet;

            // --- Build column VMs from the range header row --------
            var columnVMs = new System.Collections.Generic.List<XLRaterUI.ViewModels.DeduplicateColumnVM>();
            // Excel's Cells and Columns collections are 1-based, so col runs from 1 to the column
            // count inclusive.
            for (int col = 1; col <= range.Columns.Count; col++)
            {
                // Excel returns numeric headers as doubles in Value2;
                // ResolveHeader turns them into clean column names.
                object raw = range.Cells[1, col].Value2;
                // A date header also arrives in Value2 as a double, so Value is checked to tell
                // the two apart. A plain number such as 2016 becomes the string "2016" here. A
                // date such as 1 Jan 2020 stays the double 43831, and ResolveHeader turns it into
                // "2020".
                if (raw is double && !(range.Cells[1, col].Value is DateTime)) raw = raw.ToString();   // a number, not a date
                string header = ResolveHeader(raw);
                // Blank header cells are skipped, so the column list can be shorter than the
                // range's width. Columns are then identified by header text only.
                if (string.IsNullOrWhiteSpace(header)) continue;

                var column = (Microsoft.Office.Interop.Excel.Range)range.Columns[col];
                // A column that looks like dates counts as non-numeric even though Excel stores
                // dates as numbers, so it gets only the text strategies.
                bool isNumeric = !XLRater.ML.Helpers.DataTypeDetector.IsDateColumn(column) &&
                                 XLRater.ML.Helpers.DataTypeDetector.IsNumeric(column);

                // Numeric columns can be aggregated; text and date columns can only keep the first
                // or last value or be counted. Every column defaults to Keep First, and the first
                // column that survives the header filter starts as the key.
                var vm = new XLRaterUI.ViewModels.DeduplicateColumnVM(header, isNumeric)
                {
                    StrategyOptions = isNumeric
                        ? new System.Collections.ObjectModel.ObservableCollection<string>
                              { "Keep First", "Keep Last", "SUM", "AVG", "MIN", "MAX", "COUNT" }
                        : new System.Collections.ObjectModel.ObservableCollection<string>
                              { "Keep First", "Keep Last", "COUNT" },
                    SelectedStrategy = "Keep First",
                    IsKey           = columnVMs.Count == 0
                };
                columnVMs.Add(vm);
            }

            // Reached when every header cell in the range is blank.
            if (columnVMs.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "No column headers found.",
                    "XL++ Remove Duplicates",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Register the picked range in DatasetRegistry under the sheet name.
            string sheetName    = ws.Name;
            // The same sheetName and rangeAddress are captured by the ExecuteDeduplicate delegate
            // below, so the registry entry and the orchestrator call describe one range. The
            // workbook is stored by its full path, taken from the sheet's parent.
            string rangeAddress = range.get_Address(ReferenceStyle: Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);

            DatasetRegistry.Register(sheetName, new SheetRangeRef
            {
                Workbook     = ((Microsoft.Office.Interop.Excel.Workbook)ws.Parent).FullName,
                Sheet        = sheetName,
                RangeAddress = rangeAddress
            });

            // --- ViewModel -----------------------------------------
            var panelVM = new XLRaterUI.ViewModels.DeduplicatePanelVM(columnVMs);

            // Hand the orchestrator over to the ViewModel.
            panelVM.ExecuteDeduplicate = (keys, aggregates, preview, apply, onPreviewResult) =>
                XLRater.Orchestrators.DuckDbDeduplicateOrchestrator.Run(
                    keys, aggregates, sheetName, rangeAddress, preview, apply, onPreviewResult);

            // --- Create + bind form --------------------------------
            if (_deduplicateForm == null || _deduplicateForm.IsDisposed)
                _deduplicateForm = new XLRaterUI.Forms.DeduplicateForm();

            // Binding replaces whatever view model the form held, so the delegate it calls always
            // refers to the range picked in this call.
            _deduplicateForm.BindViewModel(panelVM);

            if (!_deduplicateForm.Visible)
                _deduplicateForm.Show(new WindowWrapper(
                    Process.GetCurrentProcess().MainWindowHandle));
            else
                _deduplicateForm.BringToFront();
        }

        // ---------------------------------------------------------------
        // DisposeAll
        // ---------------------------------------------------------------
        public static void DisposeAll()
        {
            // The profile form is closed, which also runs its Closed handler, while the other
            // forms are disposed. Every field is set to null afterwards, so the next Show call
            // builds a fresh form.
            _profileForm?.Close();
            _profileForm = null;

            _cleanerForm?.Dispose();
            _cleanerForm = null;

            _deduplicateForm?.Dispose();
            _deduplicateForm = null;

            _pivotForm?.Dispose();
            _pivotForm = null;

            _chartForm?.Dispose();
            _chartForm = null;
        }

        // ---------------------------------------------------------------
        // ResolveHeader — turns a Value2 cell value into a clean column
        // name. Returns null for an empty header so the caller can
        // skip it. Year-shaped doubles are returned as plain ints.
        // ---------------------------------------------------------------
        private static string ResolveHeader(object raw)
        {
            // Worked cases: 1950.0 falls in the year band and returns "1950". 43831.0 is outside
            // the band; as an OLE date it is 1 Jan 2020 and returns "2020". 3.5 is 2 Jan 1900 at
            // noon and returns "1900-01-02".
            if (raw == null) return null;

            // Numbers come back as double — could be an actual number,
            // an integral header value (year), or a date serial.
            if (raw is double d)
            {
                // Year-shaped — exact doubles like 2016.0 become "2016".
                if (d >= 1900.0 && d <= 2100.0 && d == Math.Floor(d))
                    return ((int)d).ToString();

                // Could be a date serial. FromOADate throws for
                // out-of-range values; guard with try/catch.
                try
                {
                    // A date on the first of January is shown as its year alone; any other date is
                    // shown as yyyy-MM-dd.
                    var dt = DateTime.FromOADate(d);
                    return dt.Month == 1 && dt.Day == 1 ? dt.Year.ToString() : dt.ToString("yyyy-MM-dd");
                }
                catch { /* fall through to plain text */ }
                // Reached when FromOADate rejects the value, so the header is the number's default
                // text form.
                return d.ToString();
            }

            // Anything else — string, DateTime, bool, etc. — ToString
            // with surrounding whitespace trimmed.
            return raw.ToString().Trim();
        }

        // ---------------------------------------------------------------
        // Pivot Builder Pane
        // ---------------------------------------------------------------
        public static void ShowPivotBuilderForm()
        {

            // If the Form is already open, don't stack another one
            if (_pivotForm != null && !_pivotForm.IsDisposed)
            {
                // An existing, undisposed form is reused and keeps its loaded tables and fields.
                _pivotForm.BringToFront();
                return;
            }

            var app = Globals.ThisAddIn.Application;
            var executor = XLRaterCore.Runtime.DuckDbRuntime.Executor;

            // --- collect sheet data on MAIN thread ---
            var sheetData = new System.Collections.Generic.List<(string name, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows)>();
            // Every sheet's used range is read here on the calling thread, because Excel interop
            // is used on that thread. Sheets whose names start with "XL_", such as XL_Pivot and
            // the default XL_Pivot_1 output, are skipped so results are not loaded back in as
            // data.
            try
            {
                var wb = app.ActiveWorkbook;
                foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
                {
                    if (ws.Name.StartsWith("XL_")) continue;
                    // Any character other than a letter, digit or underscore becomes "_". "Sales
                    // 2024" becomes Sales_2024, and sheets named "A-B" and "A B" both map to the
                    // table name A_B.
                    string tableName = System.Text.RegularExpressions.Regex.Replace(ws.Name, "[^a-zA-Z0-9_]", "_");
                    try
                    {
                        var rows = XLRaterCore.Analytics.ExcelRangeConverter.ToRows(ws.UsedRange);
                        // Empty sheets are left out, and a sheet that fails to convert is skipped
                        // without stopping the others.
                        if (rows == null || rows.Count == 0) continue;
                        sheetData.Add((tableName, rows));
                    } catch { }
                }
            }
            catch { }

            // The form is not created at all when no sheet produced rows.
            if (sheetData.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("No data sheets found in the workbook.", "XL++ Pivot Builder",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var sheetNames = sheetData.Select(s => s.name).ToList();
            _pivotForm = new XLRaterUI.Forms.PivotBuilderForm(sheetNames, executor);

            // if opened while an XL_Pivot row is selected, pre-load that row and its join
            if ((app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet)?.Name == "XL_Pivot")
            {
                var preload = PivotOrchestrator.ReadFromActiveCursor(app);
                if (preload != null)
                {
                    if (preload.HasJoin)
                    {
                        try
                        {
                            // A stored join statement is replayed as is. Without one, the join is
                            // rebuilt from the saved tables, type and keys, and the SQL that
                            // ExecuteJoin returns is kept for later saves.
                            if (!string.IsNullOrWhiteSpace(preload.JoinSql))
                            {
                                XLRaterCore.Pivot.PivotJoinOrchestrator.ExecuteJoinSql(executor, preload.JoinSql);
                                _joinSql = preload.JoinSql;
                            }
                            else
                            {
                                var (count, sql) = XLRaterCore.Pivot.PivotJoinOrchestrator.ExecuteJoin(
                                    executor, preload.JoinTable1, preload.JoinTable2,
                                    preload.JoinType, preload.JoinKey1, preload.JoinKey2);
                                _joinSql = sql;
                            }
                            _joinTable1 = preload.JoinTable1;
                            _joinTable2 = preload.JoinTable2;
                            _joinType = preload.JoinType;
                            _joinKey1 = preload.JoinKey1;
                            _joinKey2 = preload.JoinKey2;
                            // "__joined__" is the table name the joined result is queried under;
                            // it is added to the table list only once.
                            if (!_pivotForm.ViewModel.AvailableTables.Contains("__joined__"))
                                _pivotForm.ViewModel.AvailableTables.Add("__joined__");
                        }
                        catch (Exception)
                        {
                            // Continue loading — the user can re-join manually if needed
                        }
                    }
                    // If the join fails it is skipped and the rest of the saved pivot still loads,
                    // with an empty exception handler.
                    _pivotForm.Preload(preload);
                    if (!string.IsNullOrWhiteSpace(preload.AiPrompt))
                        _pivotForm.ViewModel.AiPrompt = preload.AiPrompt;
                    // Records which XL_Pivot row these settings came from; Save writes it back and
                    // the history entry uses it in its PivotId.
                    _pivotForm.ViewModel.CurrentRowNumber = preload.RowNumber;
                }
            }

            // This exact text is checked when background loading ends, so the "Ready" message
            // replaces it only if nothing else has set a status in the meantime.
            _pivotForm.ViewModel.Status = "Loading sheets...";

            // --- AI handler ---
            _pivotForm.OnAiRequested = async (prompt) =>
            {
                // The form is captured so that replies and errors go to the form that asked, even
                // if _pivotForm changes while the AI call is pending. Blank prompts are ignored.
                var form = _pivotForm;
                if (string.IsNullOrWhiteSpace(prompt)) return;
                try
                {
                    var vm = _pivotForm.ViewModel;
                    var cols = XLRaterCore.Analytics.DuckDbPivotEngine.GetColumns(executor, vm.SelectedTable);
                    // At most 25 columns are described to the AI. With 40 columns, 25 are listed
                    // and the text ends "... and 15 more columns".
                    var colList = cols.Count > 25 ? cols.Take(25).ToList() : cols;
                    // Get column types per column from DuckDB information_schema
                    var colTypes = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                    // Types come from DuckDB's information_schema and are keyed
                    // case-insensitively. If the query fails, the dictionary stays empty and every
                    // column is described as TEXT.
                    try
                    {
                        executor.ExecuteStreaming(
                            $"SELECT column_name, data_type FROM information_schema.columns WHERE table_name = '{vm.SelectedTable.Replace("'", "''")}'",
                            reader => { colTypes[reader[0]?.ToString() ?? ""] = reader[1]?.ToString() ?? ""; });
                    }
                    catch { }

                    var colInfo = "Table: " + vm.SelectedTable + "\n" +
                        "Columns (name | type) — wrap names in double quotes in expressions:\n" +
                        string.Join("\n", colList.Select(c =>
                        {
                            // Columns with no known type default to VARCHAR. The prefixes map, for
                            // example, "TIMESTAMP WITH TIME ZONE" to DATE, "DECIMAL(18,2)" to
                            // NUMERIC and VARCHAR to TEXT. Types that match none of these
                            // prefixes, such as SMALLINT, are passed through unchanged.
                            string t = colTypes.ContainsKey(c) ? colTypes[c] : "VARCHAR";
                            // Simplify DuckDB type names for prompt
                            if (t.StartsWith("DATE") || t.StartsWith("TIMESTAMP")) t = "DATE";
                            else if (t.StartsWith("DOUBLE") || t.StartsWith("FLOAT") || t.StartsWith("DECIMAL") || t == "INTEGER" || t == "BIGINT" || t == "HUGEINT") t = "NUMERIC";
                            else if (t.StartsWith("VARCHAR") || t.StartsWith("TEXT")) t = "TEXT";
                            return "  - \"" + c + "\" (" + t + ")";
                        }))
                        + (cols.Count > 25 ? "\n  ... and " + (cols.Count - 25) + " more columns" : "");

                    // Handle special commands directly
                    string userInput = prompt.Replace("\"", "").Replace("'", "");
                    // Quotes are stripped from the prompt, and a lowercased, trimmed copy is
                    // compared with the shortcut phrases. " Show All " becomes "show all" and sets
                    // a SELECT * ... LIMIT 50 query without calling the AI. Double quotes in the
                    // table name are doubled so the identifier stays valid.
                    var normCmd = userInput.ToLowerInvariant().Trim();
                    if (normCmd == "get all data" || normCmd == "show all" || normCmd == "select all" || normCmd == "all data" || normCmd == "all" || normCmd == "show all data")
                    {
                        var selectAll = "SELECT * FROM \"" + vm.SelectedTable.Replace("\"", "\"\"") + "\" LIMIT 50";
                        _pivotForm.Invoke((Action)(() => { vm.GeneratedSql = selectAll; vm.Status = "SQL set to SELECT * — click Run to Sheet to execute."; }));
                        return;
                    }

                    // Detect numeric columns from the DuckDB schema types
                    // Numeric = DOUBLE/FLOAT/DECIMAL/INTEGER/BIGINT
                    var numCols = colList.Where(c =>
                        colTypes.ContainsKey(c) && (
                            colTypes[c].StartsWith("DOUBLE") || colTypes[c].StartsWith("FLOAT") || colTypes[c].StartsWith("DECIMAL") ||
                            colTypes[c] == "INTEGER" || colTypes[c] == "BIGINT") &&
                        !colTypes[c].StartsWith("DATE") && !colTypes[c].StartsWith("TIMESTAMP")).ToList();
                    // The first listed numeric column, or the literal "Amount" when there is none,
                    // is used only to build the example line in the prompt's rules.
                    var firstNum = numCols.Count > 0 ? numCols[0] : "Amount";

                    // The prompt fixes the line prefixes ROWS:, COLUMNS:, VALUES:, CALC:, FILTER:
                    // and ORDERBY:, which are exactly what ApplyPivotAiResponse looks for.
                    // Renaming a section here means changing the parser too.
                    var systemPrompt = "You have this table:\n" + colInfo + "\n\nUser request: " + userInput + "\n\n" +
                        "Respond in EXACTLY this format — no extra text, no markdown:\n" +
                        "ROWS: col1, col2\n" +
                        "COLUMNS: col3\n" +
                        "VALUES: calc_name SUM, col4 AVG\n" +
                        "CALC: name=expr, name2=expr2\n" +
                        "FILTER: duckdb_where_clause\n" +
                        "ORDERBY: field DESC\n\n" +
                        "CRITICAL RULES:\n" +
                        "1. ROWS: TEXT and DATE columns — dimension/categorical/time fields.\n" +
                        "2. COLUMNS: ONE TEXT column for pivot axis or blank.\n" +
                        "3. VALUES: NUMERIC columns only + aggregation (SUM/AVG/COUNT/MIN/MAX).\n" +
                        "   TEXT and DATE columns go in ROWS not VALUES.\n" +
                        "   If user defines calc fields, put those in VALUES.\n" +
                        "4. CALC: arithmetic only (+,-,*,/). NO SQL functions.\n" +
                        "   NUMERIC column names MUST be wrapped in double quotes.\n" +
                        "   Calc field names defined earlier are plain (no quotes).\n" +
                        "   Example: CALC: net=\"" + firstNum + "\"-\"" + firstNum + "\", total=net*2\n" +
                        "5. FILTER: blank unless user mentions a filter condition.\n" +
                        "6. ORDERBY: blank unless user mentions sorting.\n" +
                        "7. NEVER use function names like SUM(), COUNT(), SOLD() in CALC.\n" +
                        "8. Leave any section blank if not applicable — do not omit the line.";

                    // A fresh provider is created for each request, and CancellationToken.None
                    // means the call cannot be cancelled from the form.
                    var response = await XLRaterCore.AI.Providers.AiProviderFactory.CreateFresh()
                        .CompleteAsync(
                            "You are a DuckDB SQL expert generating pivot configurations. " +
                            "Follow the format EXACTLY. Column names in expressions must be in double quotes. " +
                            "Calc field names (defined in CALC:) are plain identifiers — no quotes. " +
                            "Never use SQL aggregate functions in CALC expressions.",
                            systemPrompt,
                            CancellationToken.None);

                    // The reply is applied on the form's thread, and SQL is then rebuilt from the
                    // fields it produced. A BuildSql failure is swallowed, so the fields still
                    // appear even when no SQL can be built.
                    form.Invoke((Action)(() =>
                    {
                        ApplyPivotAiResponse(form.ViewModel, response, cols);
                        // Always auto-generate SQL from applied AI fields
                        try
                        {
                            var reqSql = XLRaterCore.Analytics.DuckDbPivotEngine.BuildSql(form.ViewModel.BuildRequest());
                            form.ViewModel.SetGeneratedSqlInternal(reqSql);
                        }
                        catch { }
                    }));
                }
                catch (Exception ex)
                {
                    // Errors are shown only while the captured form is still open.
                    if (form != null && !form.IsDisposed)
                        form.Invoke((Action)(() =>
                            form.ViewModel.Status = $"AI error: {ex.Message}"));
                }
            };

            // --- run pivot ---
            _pivotForm.OnRunRequested = (req) =>
            {
                // The output sheet defaults to XL_Pivot_1, and the request's table is always
                // overwritten with the selected table. Two paths follow: hand-edited SQL is run
                // verbatim, otherwise the pivot is built from the fields. Only the field path
                // appends a history entry.
                var vm = _pivotForm.ViewModel;
                string outputSheet = string.IsNullOrWhiteSpace(vm.OutputSheet) ? "XL_Pivot_1" : vm.OutputSheet;
                req.TableName = vm.SelectedTable;

                try
                {
                    // If SQL was manually edited, execute the edited SQL directly
                    // instead of rebuilding from fields — preserves filters, CTEs etc
                    if (vm.SqlManuallyEdited && !string.IsNullOrWhiteSpace(vm.GeneratedSql))
                    {
                        // A failed DuckDB result is turned into an exception so that both paths
                        // report errors through the same catch block.
                        var edDuckResult = executor.Execute(vm.GeneratedSql);
                        if (!edDuckResult.IsSuccess)
                            throw new Exception(edDuckResult.Error);
                        PivotOrchestrator.WriteRawResult(edDuckResult.Table, outputSheet, app);
                        int rowCount = edDuckResult.Table.Rows.Count;
                        _pivotForm.Invoke((Action)(() =>
                        {
                            // The edited SQL is set again through the internal setter, so the
                            // status update leaves the user's SQL text in place.
                            vm.SetGeneratedSqlInternal(vm.GeneratedSql); // keep edited SQL
                            vm.Status = $"Done — {rowCount:N0} row(s) written to '{outputSheet}'.";
                        }));
                    }
                    else
                    {
                        var rows = PivotOrchestrator.RunAndWrite(executor, req, outputSheet, app);
                        // Regenerate SQL from the request fields
                        var reqSql = XLRaterCore.Analytics.DuckDbPivotEngine.BuildSql(req);
                        // The history entry stores the SQL rebuilt from the request together with
                        // the row count RunAndWrite reported. PivotId joins table and row, e.g.
                        // table Sales from row 5 gives "Sales_5".
                        XLRaterCore.Pivot.PivotHistoryStore.Append(new XLRaterCore.Pivot.PivotHistoryStore.PivotRunEntry
                        {
                            PivotId = $"{vm.SelectedTable}_{vm.CurrentRowNumber}",
                            Table = vm.SelectedTable,
                            AiPrompt = vm.AiPrompt ?? "",
                            Sql = reqSql,
                            RowCount = rows,
                            OutputSheet = outputSheet,
                            Status = "Success",
                            RanAt = DateTime.Now
                        });

                        _pivotForm.Invoke((Action)(() =>
                        {
                            vm.SetGeneratedSqlInternal(reqSql);
                            vm.Status = $"Done — {rows:N0} row(s) written to '{outputSheet}'.";
                        }));
                    }
                }
                catch (Exception ex)
                {
                    _pivotForm.Invoke((Action)(() =>
                        vm.Status = $"Run error: {ex.Message}"));
                }
            };

            // --- save ---
            _pivotForm.OnSaveRequested = () =>
            {
                // The join fields are filled only when the selected table is "__joined__" and are
                // empty otherwise, so a pivot over a plain table is not saved with the last join.
                var vm = _pivotForm.ViewModel;
                var saveObj = new XLRaterContracts.Models.Pivot.SavedPivot
                {
                    Table = vm.SelectedTable,
                    Rows = vm.SerialiseRows(),
                    Columns = vm.SerialiseColumns(),
                    Values = vm.SerialiseValues(),
                    Filters = vm.SerialiseFilters(),
                    OutputSheet = vm.OutputSheet,
                    AiPrompt = vm.AiPrompt ?? "",
                    RowNumber = vm.CurrentRowNumber,
                    JoinTable1 = vm.SelectedTable == "__joined__" ? _joinTable1 : "",
                    JoinTable2 = vm.SelectedTable == "__joined__" ? _joinTable2 : "",
                    JoinType = vm.SelectedTable == "__joined__" ? _joinType : "",
                    JoinKey1 = vm.SelectedTable == "__joined__" ? _joinKey1 : "",
                    JoinKey2 = vm.SelectedTable == "__joined__" ? _joinKey2 : "",
                    JoinSql = vm.SelectedTable == "__joined__" ? _joinSql : ""
                };
                // The row count comes from the last preview, with 0 when there is none. For 12
                // preview rows the status reads "SUCCESS - 12 row(s). Saved " followed by a
                // dd/MM/yyyy HH:mm timestamp; with no rows it is just the "Saved" timestamp.
                int rows = vm.PreviewResult?.Rows.Count ?? 0;
                string status = rows > 0
                    ? $"SUCCESS - {rows} row(s). Saved {DateTime.Now:dd/MM/yyyy HH:mm}"
                    : $"Saved {DateTime.Now:dd/MM/yyyy HH:mm}";
                // EnsureSheet runs before SavePivot so the XL_Pivot sheet exists before a row is
                // written to it.
                PivotOrchestrator.EnsureSheet(app);
                PivotOrchestrator.SavePivot(app, saveObj, rows, status);
                _pivotForm.Invoke((Action)(() => vm.Status = "Saved to XL_Pivot."));
            };

            // --- select range ---
            _pivotForm.OnSelectRange = () =>
            {
                // The picked range is loaded under the sanitised name of its sheet, and any table
                // of that name is dropped first. Picking part of a sheet therefore replaces the
                // whole-sheet table loaded when the form opened. Cancelling the InputBox leaves
                // range null and nothing changes.
                Microsoft.Office.Interop.Excel.Range range = null;
                try
                {
                    range = app.InputBox(
                        "Select a range to use as a pivot source",
                        "XL++ Pivot Builder",
                        Type: 8) as Microsoft.Office.Interop.Excel.Range;
                }
                catch { return; }
                if (range == null) return;  // user cancelled

                string name = System.Text.RegularExpressions.Regex.Replace(
                    range.Worksheet.Name, "[^a-zA-Z0-9_]", "_");
                var rangeRows = XLRaterCore.Analytics.ExcelRangeConverter.ToRows(range);
                executor.InvalidateTable(name);
                executor.LoadRows(name, rangeRows);

                _pivotForm.Invoke((Action)(() =>
                {
                    var vm = _pivotForm.ViewModel;
                    if (!vm.AvailableTables.Contains(name))
                        vm.AvailableTables.Add(name);
                    vm.SelectedTable = name;
                }));
            };

            // --- Save Template ---
            _pivotForm.OnSaveTemplate = (templateName) =>
            {
                // Blank names are ignored. Unlike a saved pivot, a template also stores the
                // generated SQL and no join definition, and the template list is refreshed after
                // each save.
                if (string.IsNullOrWhiteSpace(templateName)) return;
                var vm = _pivotForm.ViewModel;
                XLRaterCore.Pivot.PivotTemplateStore.Save(new XLRaterCore.Pivot.PivotTemplateStore.PivotTemplate
                {
                    Name        = templateName,
                    Table       = vm.SelectedTable,
                    Rows        = vm.SerialiseRows(),
                    Columns     = vm.SerialiseColumns(),
                    Values      = vm.SerialiseValues(),
                    Filters     = vm.SerialiseFilters(),
                    AiPrompt    = vm.AiPrompt ?? "",
                    OutputSheet = vm.OutputSheet,
                    GeneratedSql = vm.GeneratedSql ?? ""
                });
                _pivotForm.Invoke((Action)(() =>
                {
                    vm.Status = $"Template '{templateName}' saved.";
                    _pivotForm.RefreshTemplates(XLRaterCore.Pivot.PivotTemplateStore.LoadAll());
                }));
            };

            _pivotForm.OnLoadTemplate = (template) =>
            {
                // The template is turned into a SavedPivot with RowNumber 0 so LoadFromSaved can
                // be reused. Stored SQL is applied after the fields so it overrides SQL derived
                // from them, but only when it is not blank.
                if (template == null) return;
                var vm = _pivotForm.ViewModel;
                var sp = new XLRaterContracts.Models.Pivot.SavedPivot
                {
                    Table = template.Table,
                    Rows = template.Rows,
                    Columns = template.Columns,
                    Values = template.Values,
                    Filters = template.Filters,
                    AiPrompt = template.AiPrompt,
                    OutputSheet = template.OutputSheet,
                    RowNumber = 0
                };
                _pivotForm.Invoke((Action)(() =>
                {
                    vm.LoadFromSaved(sp);
                    if (!string.IsNullOrWhiteSpace(template.GeneratedSql))
                        vm.SetGeneratedSqlInternal(template.GeneratedSql);
                    vm.Status = $"Template '{template.Name}' loaded.";
                }));
            };

            _pivotForm.OnDeleteTemplate = (name) =>
            {
                // The template list is reloaded from the store after the delete, so the form shows
                // what is actually stored.
                XLRaterCore.Pivot.PivotTemplateStore.Delete(name);
                _pivotForm.Invoke((Action)(() =>
                    _pivotForm.RefreshTemplates(XLRaterCore.Pivot.PivotTemplateStore.LoadAll())));
            };

            // --- Show History ---
            _pivotForm.OnShowHistory = () =>
            {
                // History is read before the Invoke, and only the panel update runs on the form's
                // thread.
                var history = XLRaterCore.Pivot.PivotHistoryStore.LoadAll();
                _pivotForm.Invoke((Action)(() =>
                    _pivotForm.ShowHistoryPanel(history)));
            };


            // --- pivot navigation ---
            _pivotForm.OnPrevPivot = () =>
            {
                if (_allSavedPivots == null || _allSavedPivots.Count == 0) return;
                // Adding Count before the modulo keeps the index non-negative, because C# % keeps
                // the sign of its left operand. With 4 saved pivots, Prev from index 0 goes to (0
                // - 1 + 4) % 4 = 3.
                _currentPivotIndex = (_currentPivotIndex - 1 + _allSavedPivots.Count) % _allSavedPivots.Count;
                NavigateTo(_allSavedPivots[_currentPivotIndex], executor, app);
            };

            _pivotForm.OnNextPivot = () =>
            {
                if (_allSavedPivots == null || _allSavedPivots.Count == 0) return;
                // Next wraps around: with 4 saved pivots, index 3 goes to (3 + 1) % 4 = 0.
                _currentPivotIndex = (_currentPivotIndex + 1) % _allSavedPivots.Count;
                NavigateTo(_allSavedPivots[_currentPivotIndex], executor, app);
            };

            _pivotForm.OnJoinTables = () =>
            {
                // The whole join runs on the form's thread because the modal dialog and the
                // view-model updates must run there.
                _pivotForm.Invoke((Action)(() =>
                {
                    try
                    {
                        var vm = _pivotForm.ViewModel;
                        var dlg = new XLRaterUI.Forms.PivotJoinDialog(
                            vm.AvailableTables.ToList(),
                            executor);
                        // If no WPF Application object exists, Current is null and the dialog
                        // opens without an owner.
                        dlg.Owner = System.Windows.Application.Current?.MainWindow;

                        // Anything other than true, whether Cancel or closing the dialog, leaves
                        // the current table and the join state unchanged.
                        if (dlg.ShowDialog() != true) return;

                        vm.Status = "Joining tables...";
                        // ExecuteJoin returns the joined row count and the SQL it ran; the SQL is
                        // kept so a later Save can replay it exactly.
                        var (joinedRows, joinSql) = XLRaterCore.Pivot.PivotJoinOrchestrator.ExecuteJoin(
                            executor, dlg.SelectedTable1, dlg.SelectedTable2,
                            dlg.SelectedJoinType, dlg.SelectedKey1, dlg.SelectedKey2);

                        // persist join definition for Save
                        _joinTable1 = dlg.SelectedTable1;
                        _joinTable2 = dlg.SelectedTable2;
                        _joinType = dlg.SelectedJoinType;
                        _joinKey1 = dlg.SelectedKey1;
                        _joinKey2 = dlg.SelectedKey2;
                        _joinSql = joinSql;

                        if (!vm.AvailableTables.Contains("__joined__"))
                            vm.AvailableTables.Add("__joined__");

                        // switch table selector to joined table
                        vm.SelectedTable = "__joined__";

                        // Force field refresh from DuckDB columns of joined table
                        try
                        {
                            // Fields are read again from DuckDB's columns for "__joined__", with
                            // surrounding quotes trimmed, so "\"Region\"" is listed as Region. If
                            // reading fails, the field list stays cleared.
                            var jColumns = XLRaterCore.Analytics.DuckDbPivotEngine.GetColumns(executor, "__joined__");
                            vm.AvailableFields.Clear();
                            foreach (var col in jColumns)
                            {
                                // strip surrounding quotes from column names
                                var clean = col.Trim('"');
                                if (!string.IsNullOrWhiteSpace(clean))
                                    vm.AvailableFields.Add(clean);
                            }
                        }
                        catch { }

                        // Clear existing fields from the previous table
                        vm.RowFields.Clear();
                        // The filter, ordering and generated SQL are reset together with the field
                        // lists, so nothing left over from the previous table ends up in the
                        // joined pivot's SQL.
                        vm.ColFields.Clear();
                        vm.Values.Clear();
                        vm.CalcFields.Clear();
                        vm.FilterExpression = "";
                        vm.OrderByExpression = "";
                        vm.SetGeneratedSqlInternal("");

                        vm.Status = $"Joined — {joinedRows:N0} row(s) available. Add fields to ROWS/VALUES then Preview.";
                    }
                    catch (Exception ex)
                    {
                        _pivotForm.ViewModel.Status = $"Join error: {ex.Message}";
                    }
                }));
            };

            // load all saved pivots for pagination
            _allSavedPivots = PivotOrchestrator.ReadAll(app);
            // The cursor starts at the first saved pivot, or -1 when there are none, even when a
            // row was preloaded above. The label is 1-based: with 3 saved pivots it reads 1 of 3,
            // and with none it reads 0 of 0.
            _currentPivotIndex = _allSavedPivots.Count > 0 ? 0 : -1;
            _pivotForm.UpdateNavPosition(_allSavedPivots.Count > 0 ? _currentPivotIndex + 1 : 0, _allSavedPivots.Count);
            _pivotForm.RefreshTemplates(XLRaterCore.Pivot.PivotTemplateStore.LoadAll());

            // Clearing the form, the list and the index makes Prev/Next inert after close and
            // forces the next open to read the saved pivots again.
            _pivotForm.FormClosed += (s, e) =>
            {
                _pivotForm = null;
                _allSavedPivots = null;
                _currentPivotIndex = -1;
            };
            _pivotForm.Show(new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle));

            // load sheets into DuckDB off main thread, then update status
            var capturedForm = _pivotForm;
            // Each sheet's table is dropped and reloaded off the UI thread, and a sheet that fails
            // to load is skipped. The form is then told to refresh the fields of its selected
            // table, and the status changes only if it still shows the loading text.
            Task.Run(() =>
            {
                foreach (var (name, rows) in sheetData)
                {
                    try
                    {
                        executor.InvalidateTable(name);
                        executor.LoadRows(name, rows);
                    }
                    catch { }
                }

                // update status on form thread
                if (capturedForm != null && !capturedForm.IsDisposed)
                    capturedForm.Invoke((Action)(() =>
                    {
                        capturedForm.ViewModel.TableChanged(capturedForm.ViewModel.SelectedTable);
                        if (capturedForm.ViewModel.Status == "Loading sheets...")
                            capturedForm.ViewModel.Status = $"Ready — {sheetData.Count} sheet(s) loaded.";
                    }));
            });
        }

        static void NavigateTo(XLRaterContracts.Models.Pivot.SavedPivot saved,
            XLRaterCore.Analytics.NativeDuckDbExecutor executor,
            Microsoft.Office.Interop.Excel.Application app)
        {
            // Does nothing once the form has closed. Otherwise the saved join is rebuilt and the
            // saved settings are applied on the form's thread, in the same order as the preload in
            // ShowPivotBuilderForm. The status then reads, for example, "Loaded pivot 2 of 5:
            // Sales".
            if (saved == null || _pivotForm == null) return;

            _pivotForm.Invoke((Action)(() =>
            {
                try
                {
                    if (saved.HasJoin)
                    {
                        if (!string.IsNullOrWhiteSpace(saved.JoinSql))
                        {
                            XLRaterCore.Pivot.PivotJoinOrchestrator.ExecuteJoinSql(executor, saved.JoinSql);
                            _joinSql = saved.JoinSql;
                        }
                        else
                        {
                            var (count, sql) = XLRaterCore.Pivot.PivotJoinOrchestrator.ExecuteJoin(
                                executor, saved.JoinTable1, saved.JoinTable2,
                                saved.JoinType, saved.JoinKey1, saved.JoinKey2);
                            _joinSql = sql;
                        }
                        _joinTable1 = saved.JoinTable1;
                        _joinTable2 = saved.JoinTable2;
                        _joinType = saved.JoinType;
                        _joinKey1 = saved.JoinKey1;
                        _joinKey2 = saved.JoinKey2;
                        if (!_pivotForm.ViewModel.AvailableTables.Contains("__joined__"))
                            _pivotForm.ViewModel.AvailableTables.Add("__joined__");
                    }

                    _pivotForm.Preload(saved);
                    if (!string.IsNullOrWhiteSpace(saved.AiPrompt))
                        _pivotForm.ViewModel.AiPrompt = saved.AiPrompt;
                    _pivotForm.ViewModel.CurrentRowNumber = saved.RowNumber;
                    _pivotForm.UpdateNavPosition(_currentPivotIndex + 1, _allSavedPivots.Count);
                    _pivotForm.ViewModel.Status = $"Loaded pivot {_currentPivotIndex + 1} of {_allSavedPivots.Count}: {saved.Table}";
                }
                catch (Exception ex)
                {
                    _pivotForm.ViewModel.Status = "Navigation error: " + ex.Message;
                }
            }));
        }

        private static void ApplyPivotAiResponse(
            XLRaterUI.ViewModels.PivotBuilderVM vm,
            string response,
            System.Collections.Generic.List<string> validCols)
        {
            // All four field lists are cleared first, so the reply replaces them completely. The
            // filter and ordering are changed only when their lines have a value. Each line is
            // matched by its prefix, and lines that match no prefix are ignored.
            vm.RowFields.Clear();
            vm.ColFields.Clear();
            vm.Values.Clear();
            vm.CalcFields.Clear();

            foreach (var line in response.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("ROWS:"))
                {
                    // Each comma-separated name is matched against the real columns. Blank entries
                    // are dropped, and a name that matches no column is kept as the AI wrote it,
                    // because FuzzyMatch returns its input.
                    foreach (var f in trimmed.Substring(5).Split(','))
                    {
                        var clean = f.Trim().Trim('"');
                        // Try exact match first, then fuzzy against actual columns
                        var matched = FuzzyMatch(clean, validCols);
                        if (!string.IsNullOrWhiteSpace(matched))
                            vm.RowFields.Add(matched);
                    }
                }
                else if (trimmed.StartsWith("COLUMNS:"))
                {
                    // The whole remainder is treated as one column, so "COLUMNS: Region" adds
                    // Region. Only quotes at the two ends are trimmed.
                    var clean = trimmed.Substring(8).Trim().Trim('"');
                    var matched = FuzzyMatch(clean, validCols);
                    if (!string.IsNullOrWhiteSpace(matched))
                        vm.ColFields.Add(matched);
                }
                else if (trimmed.StartsWith("VALUES:"))
                {
                    // The scan runs over the real columns, not over the reply's tokens, so only
                    // names in validCols can become value fields. Each column found in the line is
                    // added once. Its aggregation is the word after its first occurrence,
                    // defaulting to SUM: "\"Sales\" AVG, Qty MAX" gives Sales AVG and Qty MAX.
                    var validAggs = new HashSet<string>(
                        new[] { "SUM", "AVG", "COUNT", "MIN", "MAX" },
                        StringComparer.OrdinalIgnoreCase);
                    string valuesLine = trimmed.Substring(7);
                    foreach (var col in validCols)
                    {
                        string quoted = "\"" + col + "\"";
                        if (valuesLine.IndexOf(quoted, StringComparison.OrdinalIgnoreCase) >= 0
                            || valuesLine.IndexOf(col, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string agg = "SUM";
                            int idx = valuesLine.IndexOf(quoted, StringComparison.OrdinalIgnoreCase);
                            // When the quoted form was found, its full length including the quotes
                            // is skipped before looking for the aggregation word; otherwise the
                            // bare name is located and skipped.
                            int skip = idx >= 0 ? quoted.Length : col.Length;
                            if (idx < 0)
                                idx = valuesLine.IndexOf(col, StringComparison.OrdinalIgnoreCase);
                            if (idx >= 0)
                            {
                                var after = valuesLine.Substring(idx + skip).TrimStart(' ');
                                foreach (var a in validAggs)
                                {
                                    if (after.StartsWith(a, StringComparison.OrdinalIgnoreCase))
                                    { agg = a; break; }
                                }
                            }
                            vm.Values.Add(new XLRaterUI.ViewModels.PivotValueFieldVM { Field = col, Aggregation = agg });
                        }
                    }
                }
                else if (trimmed.StartsWith("CALC:"))
                {
                    var newCalcNames = new System.Collections.Generic.List<string>();
                    // Entries are split on commas as name=expr, and those without '=' or with a
                    // blank side are skipped. Names defined earlier in the same line are passed on
                    // unquoted. "net=Sales-Cost, total=net*2" gives net = "Sales"-"Cost" and total
                    // = net*2.
                    foreach (var calc in trimmed.Substring(5).Split(','))
                    {
                        int eq = calc.IndexOf('=');
                        if (eq < 0) continue;
                        var calcName = calc.Substring(0, eq).Trim().Trim('"');
                        var expr = calc.Substring(eq + 1).Trim();
                        if (string.IsNullOrWhiteSpace(calcName) || string.IsNullOrWhiteSpace(expr)) continue;

                        // Fix expression: quote bare column names
                        expr = FixCalcExpression(expr, validCols, newCalcNames);

                        vm.CalcFields.Add(new XLRaterUI.ViewModels.CalcFieldVM
                        {
                            Name = calcName,
                            Expression = expr
                        });
                        newCalcNames.Add(calcName);
                    }
                }
                else if (trimmed.StartsWith("FILTER:"))
                {
                    // Column names are quoted first, then the arguments of year, month and day are
                    // cast to dates. year("OrderDate") = 2024 becomes year(TRY_CAST("OrderDate" AS
                    // DATE)) = 2024. Arguments that already start with CAST are left alone.
                    var filterVal = trimmed.Substring(7).Trim();
                    if (!string.IsNullOrWhiteSpace(filterVal))
                    {
                        // fix quoting of column names
                        filterVal = FixCalcExpression(filterVal, validCols, null);
                        // wrap year(), month(), day() arguments with TRY_CAST if not already wrapped
                        filterVal = System.Text.RegularExpressions.Regex.Replace(
                            filterVal,
                            @"(year|month|day)\((?!CAST)([^)]+)\)",
                            m => $"{m.Groups[1].Value}(TRY_CAST({m.Groups[2].Value} AS DATE))",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        vm.FilterExpression = filterVal;
                    }
                }
                else if (trimmed.StartsWith("ORDERBY:"))
                {
                    // The first word is matched against the columns and the last word is taken as
                    // the direction; any direction other than ASC or DESC becomes ASC. "total
                    // desc" with a calc field named total gives total DESC, while "Sales" gives
                    // "Sales" ASC.
                    var orderVal = trimmed.Substring(8).Trim();
                    if (!string.IsNullOrWhiteSpace(orderVal))
                    {
                        // Parse "col_or_calc DIRECTION" — quote column part if needed
                        var parts = orderVal.Split(' ');
                        var colPart = FuzzyMatch(parts[0].Trim().Trim('"'), validCols);
                        var dirPart = parts.Length > 1 ? parts[parts.Length - 1].ToUpperInvariant() : "ASC";
                        if (dirPart != "ASC" && dirPart != "DESC") dirPart = "ASC";

                        // Check if it's a calc field name — don't quote those
                        bool isCalcField = vm.CalcFields.Any(c =>
                            c.Name.Equals(colPart, StringComparison.OrdinalIgnoreCase));

                        vm.OrderByExpression = isCalcField
                            ? colPart + " " + dirPart
                            : "\"" + colPart + "\" " + dirPart;
                    }
                }
            }

            // Add calc field names to available fields so they can also go in VALUES/ROWS
            foreach (var calc in vm.CalcFields)
                if (!vm.AvailableFields.Contains(calc.Name))
                    vm.AvailableFields.Add(calc.Name);

            // Calc field names were added to the available fields just above, so they can be
            // dragged into VALUES or ROWS like real columns.
            vm.Status = "AI pivot generated — adjust fields if needed, then Preview or Run.";
        }

        // ---------------------------------------------------------------
        // ShowChartBuilderForm
        // ---------------------------------------------------------------
        public static void ShowChartBuilderForm()
        {
            // Follows the same steps as the pivot builder: reuse an open form, read non-"XL_"
            // sheets on this thread, and stop with a message when none has rows.
            if (_chartForm != null && !_chartForm.IsDisposed)
            {
                _chartForm.BringToFront();
                return;
            }

            var app = Globals.ThisAddIn.Application;
            var executor = XLRaterCore.Runtime.DuckDbRuntime.Executor;

            // Collect sheet data on main thread
            var sheetData = new System.Collections.Generic.List<(string name, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows)>();
            try
            {
                var wb = app.ActiveWorkbook;
                foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
                {
                    if (ws.Name.StartsWith("XL_")) continue;
                    string tableName = System.Text.RegularExpressions.Regex.Replace(ws.Name, "[^a-zA-Z0-9_]", "_");
                    try
                    {
                        var rows = XLRaterCore.Analytics.ExcelRangeConverter.ToRows(ws.UsedRange);
                        if (rows == null || rows.Count == 0) continue;
                        sheetData.Add((tableName, rows));
                    }
                    catch { }
                }
            }
            catch { }

            if (sheetData.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("No data sheets found.", "XL++ Chart Builder");
                return;
            }

            var sheetNames = sheetData.Select(s => s.name).ToList();

            // The chart form also receives the Excel Application, and the FormClosed handler
            // clears the field so the next call builds a new form.
            _chartForm = new XLRaterUI.Forms.ChartBuilderForm(sheetNames, executor, app);
            _chartForm.FormClosed += (s, e) => _chartForm = null;
            _chartForm.Show(new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle));

            // Load data into DuckDB off main thread
            var capturedForm = _chartForm;
            // LongRunning gives the table loading its own thread. Once every sheet has been tried,
            // RefreshColumns runs on the form's thread, but only if the form has not been disposed
            // meanwhile.
            Task.Factory.StartNew(() =>
            {
                foreach (var (name, rows) in sheetData)
                {
                    try { executor.InvalidateTable(name); executor.LoadRows(name, rows); }
                    catch { }
                }
                if (!capturedForm.IsDisposed) capturedForm.Invoke((Action)capturedForm.RefreshColumns);
            }, System.Threading.CancellationToken.None,
               TaskCreationOptions.LongRunning,
               TaskScheduler.Default);
        }



/// <summary>
/// Normalises a name: lowercase, trimmed, spaces/hyphens replaced with underscore.
/// </summary>
internal static string NormaliseName(string s)
{
    // Runs of whitespace and hyphens collapse to one underscore: " Unit-Price " and "Unit  Price"
    // both become "unit_price".
    return System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant().Trim(), @"[\s\-]+", "_");
}

/// <summary>
/// Maps a name returned by the AI to the closest actual column name.
/// Handles: exact match, case-insensitive match, underscore/space normalisation.
/// </summary>
private static string FuzzyMatch(string aiName, System.Collections.Generic.List<string> actualCols)
{
    // Blank input is returned unchanged. For columns ["Unit_Price"], "UNIT_PRICE" matches in the
    // first step, and "unit price" matches in the second because both normalise to "unit_price".
    if (string.IsNullOrWhiteSpace(aiName)) return aiName;

    // 1. Exact match
    var exact = actualCols.FirstOrDefault(c => c.Equals(aiName, StringComparison.OrdinalIgnoreCase));
    if (exact != null) return exact;

    // 2. Normalised match — both sides: lowercase + replace spaces/hyphens with underscore
    string normAi = NormaliseName(aiName);
    var normMatch = actualCols.FirstOrDefault(c => NormaliseName(c) == normAi);
    if (normMatch != null) return normMatch;

    // 3. Not found — return as-is and let user fix in grid
    return aiName;
}

/// <summary>
/// Fixes calc field expressions from AI:
/// column names (from actualCols) not wrapped in quotes get quotes added — prevents DuckDB binding error
/// </summary>
private static string FixCalcExpression(
    string expr,
    System.Collections.Generic.List<string> actualCols,
    System.Collections.Generic.List<string> calcFieldNames)
{
    // Longer column names are handled first, so "Unit Price" is quoted before "Price" could match
    // inside it. A column is skipped if its quoted form already appears. Otherwise the first
    // spelling variant that matches replaces all its whole-word occurrences with the quoted real
    // name. With columns "Unit Price" and "Qty", "unit_price*Qty" becomes "\"Unit
    // Price\"*\"Qty\"".
    if (string.IsNullOrWhiteSpace(expr)) return expr;

    // quote bare column names
    var sortedCols = actualCols.OrderByDescending(c => c.Length).ToList();
    string result = expr;
    foreach (var col in sortedCols)
    {
        string quoted = "\"" + col.Replace("\"", "\"\"") + "\"";
        if (result.Contains("\"" + col + "\"")) continue;

        // Forms to look for
        var candidates = new System.Collections.Generic.List<string>
        {
            col,
            col.Replace(" ", "_"),
            col.Replace("-", "_"),
            col.ToLowerInvariant(),
            col.ToLowerInvariant().Replace(" ", "_"),
            col.ToLowerInvariant().Replace("-", "_")
        }
        .Where(f => !string.IsNullOrWhiteSpace(f))
        .Distinct()
        .ToList();

        foreach (var form in candidates.OrderByDescending(f => f.Length))
        {
            // Don't replace calc field names
            if (calcFieldNames != null && calcFieldNames.Any(cn => cn.Equals(form, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The lookarounds require that the match is not touching a letter, digit, underscore
            // or double quote on either side. This stops "Qty" from matching inside "Qty2" and
            // stops a name that is already quoted from being quoted again.
            string pattern = @"(?<!\"")(?<![a-zA-Z0-9_])" +
                             System.Text.RegularExpressions.Regex.Escape(form) +
                             @"(?![a-zA-Z0-9_])(?!\"")";
            string replaced = System.Text.RegularExpressions.Regex.Replace(
                result, pattern, quoted, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (replaced != result) { result = replaced; break; }
        }
    }

    return result;
}

        /// <summary>
        /// The agent form is a launcher whose callbacks open the other windows. Its data-cleaner
        /// entry asks for a range first and passes a sheet-qualified address to
        /// ShowDataProfileAndOpenCleaner. The AI deck opens as a new form each time, and the
        /// settings and Ollama dialogs are modal and disposed when they close.
        /// </summary>
        public static void ShowAgentForm()
{
    // Toggle: if already open, bring to front
    if (_agentForm != null && !_agentForm.IsDisposed)
    {
        _agentForm.BringToFront();
        return;
    }

    var app = Globals.ThisAddIn.Application;

    _agentForm = new XLRaterUI.Forms.AgentForm
    {
        OnOpenDataProfiler = () => ShowDataProfilePane(),
        OnOpenDataCleaner = () =>
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = app.InputBox(
                    "Select the data range to clean",
                    "XL++ Data Cleaner",
                    Type: 8) as Microsoft.Office.Interop.Excel.Range;
            }
            catch { return; }
            if (range == null) return;
            // The quoted sheet prefix gives an address such as 'Sheet1'!$A$1:$D$50;
            // ShowDataProfileAndOpenCleaner strips it back off at the '!'.
            var rangeAddress = $"'{range.Worksheet.Name}'!{range.get_Address(ReferenceStyle: Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1)}";
            ShowDataProfileAndOpenCleaner(app, rangeAddress);
        },
        OnOpenPivotBuilder = () => ShowPivotBuilderForm(),
        OnOpenAdvancedSql = () => XLRater.TaskPanes.DuckDbQueryPaneHost.Show(),
        OnOpenChartBuilder = () => ShowChartBuilderForm(),
        OnOpenAiDeck = () => new XLRaterUI.Forms.AiDeckAgentForm(app).Show(),
        OnOpenRemoveDupes = () => ShowDeduplicatePane(),
        OnOpenAiSettings = () => { using (var f = new XLRaterUI.Forms.AiSettingsForm()) { f.ShowDialog(); } },
        OnOpenOllamaSetup = () => { using (var f = new XLRaterUI.Forms.OllamaSetupForm()) { f.ShowDialog(); } }
    };

    _agentForm.FormClosed += (s, e) => _agentForm = null;
    _agentForm.Show(new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle));
}
        /// <summary>
        /// Injects contextual text into the AI agent's context pool.
        /// Call this when any panel opens so the agent can mention it.
        /// Safe to call from any thread.
        /// </summary>
        public static void NotifyAgent(string message)
{
    // Does nothing when the agent form is not open. After sending the message it also sets the
    // form topmost, and any failure from either call is swallowed.
    try
    {
        _agentForm?.SendContextMessage(message);
        // Raise agent above panels when it receives a notification
        _agentForm?.SetTopMost(true);
    }
    catch { }
}

public static void HideAgentForm()
{
    // The flag records whether this call actually hid a visible form, so RestoreAgentForm shows it
    // again only in that case. The two calls are meant to be used as a pair, Hide before Restore.
    if (_agentForm == null || _agentForm.IsDisposed) return;
    if (_agentForm.Visible)
    {
        _agentWasVisible = true;
        _agentForm.Hide();
    }
}

public static void RestoreAgentForm()
{
    if (_agentForm == null || _agentForm.IsDisposed) return;
    if (_agentWasVisible)
    {
        // The flag is cleared before showing, so a second Restore without a Hide in between does
        // nothing.
        _agentWasVisible = false;
        _agentForm.Show(new WindowWrapper(
            Process.GetCurrentProcess().MainWindowHandle));
    }
}

public static void SetAgentTopMost(bool value)
{
    // Failures are swallowed, so calling this before the agent form exists, or after it has
    // closed, has no effect.
    try { _agentForm?.SetTopMost(value); } catch { }
}

/// <summary>
/// Wraps any WPF FrameworkElement into a Custom Task Pane.
/// </summary>
private static CustomTaskPane MakePane(
    System.Windows.FrameworkElement panel,
    string title,
    int width)
{
    // CustomTaskPanes.Add takes a WinForms UserControl, so the WPF panel is hosted through an
    // ElementHost that fills the control. The pane is docked on the right at the given width, and
    // its visibility is left to the caller.
    var host = new ElementHost { Child = panel, Dock = DockStyle.Fill };
    var ucHost = new System.Windows.Forms.UserControl();
    ucHost.Controls.Add(host);

    var pane = Globals.ThisAddIn.CustomTaskPanes.Add(ucHost, title);
    pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
    pane.Width = width;
    return pane;
}

// ---------------------------------------------------------------
// Win32 window handle wrapper
// ---------------------------------------------------------------
private sealed class WindowWrapper : IWin32Window
{
    /// <summary>
    /// Adapts a raw window handle to IWin32Window so Form.Show(owner) can make a form owned by
    /// Excel's main window. The handle comes from the current process because the add-in runs
    /// inside Excel.
    /// </summary>
    private readonly IntPtr _handle;
    public WindowWrapper(IntPtr handle) { _handle = handle; }
    public IntPtr Handle => _handle;
}
/// <summary>
/// Set only by HideAgentForm when it hides a visible agent form, and cleared by RestoreAgentForm
/// when it shows the form again.
/// </summary>
private static bool _agentWasVisible = false;
    }
}
