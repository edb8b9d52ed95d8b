/*
 * Runs a fuzzy duplicate search over a selected Excel range and lets the user act on the matches.
 * The user first picks a range, which fills the key-column list from its header row. Find copies
 * the cell values on the UI thread, then runs FuzzyDuplicateEngine.FindInData on the thread pool
 * with progress reported back through the Dispatcher. The pairs it finds are wrapped in
 * DuplicatePairViewModel rows, whose Action setter writes through to each pair. Apply then hands
 * the stored result and the same range to FuzzyDuplicateEngine.ApplyActions. _selectedRange,
 * _result and _cts carry state between these steps, so Apply only works after a successful Find on
 * an Excel range.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using XLRaterCore.Analytics;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Fuzzy Duplicate Finder window.
    /// Accepts a live Excel Application reference.
    /// </summary>
    public partial class FuzzyDuplicatesWindow : Window
    {
        /// <summary>
        /// Live Excel application, used for the range InputBox; cell reads and writes go through
        /// ranges obtained from it.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _xlApp;
        /// <summary>
        /// Query callback supplied by the second constructor; whether it is null decides if the
        /// DuckDB source option is enabled.
        /// </summary>
        private readonly Func<string, System.Data.DataTable> _runQuery;
        /// <summary>
        /// Set only by BtnSelectRange_Click and cleared when the source switches back to Excel;
        /// Find and Apply both refuse to run on the Excel path while it is null.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range _selectedRange;
        /// <summary>
        /// Bound once as the grid's ItemsSource, so it is cleared and refilled in place rather than
        /// replaced.
        /// </summary>
        private readonly ObservableCollection<DuplicatePairViewModel> _items = new ObservableCollection<DuplicatePairViewModel>();
        /// <summary>
        /// Result of the last successful search, kept for Apply and reset to null after actions are
        /// applied.
        /// </summary>
        private FuzzyDuplicateResult _result;
        /// <summary>
        /// Replaced on every Find; Cancel signals whichever search is current.
        /// </summary>
        private CancellationTokenSource _cts;

        // ------------------------------------------------------------------
        // Constructor
        // ------------------------------------------------------------------

        public FuzzyDuplicatesWindow(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            InitializeComponent();
            _xlApp = xlApp;
            GridResults.ItemsSource = _items;
            // This constructor gets no query callback, so the DuckDB source can never be chosen.
            RbDuckDb.IsEnabled      = false;   // no DuckDB without a query callback
            LblStats.Text = "Select a range and key columns, then click Find Duplicates.";
        }

        public FuzzyDuplicatesWindow(Microsoft.Office.Interop.Excel.Application xlApp,
                                     Func<string, System.Data.DataTable> runQuery)
        {
            InitializeComponent();
            _xlApp    = xlApp;
            _runQuery = runQuery;
            GridResults.ItemsSource = _items;
            // Unlike the first constructor, this one leaves LblStats with its XAML text.
            RbDuckDb.IsEnabled = (runQuery != null);
        }

        // ------------------------------------------------------------------
        // Source selection
        // ------------------------------------------------------------------

        private void Source_Changed(object sender, RoutedEventArgs e)
        {
            // Checked handlers can fire while InitializeComponent is still building the window,
            // before this label exists.
            if (LblRangeOrTable == null) return;

            if (RbExcel.IsChecked == true)
            {
                LblRangeOrTable.Text           = "DATA RANGE";
                BtnSelectRange.IsEnabled       = true;
                // Switching to Excel forgets the previous range, so a new one must be picked
                // before Find.
                TextBoxRange.Clear();
                _selectedRange                 = null;
            }
            else
            {
                LblRangeOrTable.Text           = "DUCKDB TABLE";
                BtnSelectRange.IsEnabled       = false;
                TextBoxRange.Text              = "Run a query in Advanced SQL first";
            }
            // Headers always belong to the previous source, so they are dropped on every switch.
            ListKeyColumns.Items.Clear();
        }

        private void BtnSelectRange_Click(object sender, RoutedEventArgs e)
        {
			try
			{
				// Minimizing lets the user click cells in the workbook while the InputBox is open.
				WindowState = WindowState.Minimized;

				// Type 8 asks Excel for a cell reference; on Cancel Excel returns false rather
				// than a Range, so the cast yields null.
				var range = _xlApp.InputBox(
					"Select the data range (include header row)",
					"XL++ Fuzzy Duplicate Finder",
					Type: 8) as Microsoft.Office.Interop.Excel.Range;

				WindowState = WindowState.Normal;
				Activate();

				if (range == null) return; // user cancelled — do nothing

				_selectedRange = range;
				// Produces a quoted absolute address such as 'Sheet1'!$A$1:$D$200 for display.
				TextBoxRange.Text = "'" + range.Worksheet.Name + "'!" +
									range.get_Address(
										RowAbsolute: true,
										ColumnAbsolute: true,
										ReferenceStyle: Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
										External: false);

				ListKeyColumns.Items.Clear();
				// Value2 of a multi-cell range is a 1-based two-dimensional array, so row 1 holds
				// the headers.
				object[,] vals = range.Value2;
				if (vals == null) return;

				int cols = range.Columns.Count;
				for (int c = 1; c <= cols; c++)
				{
					// The header for column c lands at list index c-1, so later list positions are
					// zero-based column offsets; empty header cells get a "Column c" placeholder.
					string hdr = vals[1, c]?.ToString() ?? $"Column {c}";
					ListKeyColumns.Items.Add(hdr);
				}

				// Preselecting the first column means Find can run without any further choice.
				if (ListKeyColumns.Items.Count > 0)
					ListKeyColumns.SelectedIndex = 0;
			}
			catch
			{
                // anything else — restore window
                WindowState = WindowState.Normal;
			}
		}

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label can be null while the slider's initial value is applied during
            // InitializeComponent.
            if (LblThreshold != null)
                LblThreshold.Text = string.Format(" {0}%", (int)SliderThreshold.Value);
        }

        // ------------------------------------------------------------------
        // Find Duplicates
        // ------------------------------------------------------------------

        private async void BtnFind_Click(object sender, RoutedEventArgs e)
        {
            // Only the Excel source needs a picked range; otherwise the check falls through to key
            // columns.
            if (RbExcel.IsChecked == true && _selectedRange == null)
            { ShowStatus("Please select a data range first."); return; }

            if (ListKeyColumns.SelectedItems.Count == 0)
            { ShowStatus("Please select at least one key column."); return; }

            // Maps each selected header back to its list position, which is its zero-based column
            // index in the range.
            var keyIndices = ListKeyColumns.SelectedItems.Cast<string>()
                .Select(h => ListKeyColumns.Items.IndexOf(h))
                .ToList();
            // Converts the slider percentage to a fraction, e.g. 85 becomes 0.85.
            double threshold = SliderThreshold.Value / 100.0;

            // Apply stays disabled until a new search succeeds, including after a cancel or an
            // error.
            BtnFind.IsEnabled              = false;
            BtnApply.IsEnabled             = false;
            BtnCancel.Visibility           = System.Windows.Visibility.Visible;
            ProgressBar.Visibility         = System.Windows.Visibility.Visible;
            ProgressBar.IsIndeterminate    = true;
            _items.Clear();

            // A fresh source per search, so cancelling an earlier run has no effect on this one.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Snapshot data on the STA/UI thread before going async
            object[,]        rangeValues = null;
            // The values are read here because Excel COM objects are called from the UI thread,
            // and only the plain array crosses to the pool thread.
            var useExcel = RbExcel.IsChecked == true;

            if (useExcel)
            {
                try
                {
                    Microsoft.Office.Interop.Excel.Worksheet sheet = _selectedRange.Worksheet;
                    // Re-resolves the stored range by its absolute address on its worksheet before
                    // reading the current values.
                    var rng   = sheet.Range[
                        _selectedRange.get_Address(true, true,
                            Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, false)];
                    rangeValues = rng.Value2;
                }
                catch (Exception ex)
                {
                    ShowStatus("Error reading range: " + ex.Message);
                    // This early exit happens before the finally block below exists, so the
                    // controls are restored by hand here.
                    BtnFind.IsEnabled            = true;
                    BtnCancel.Visibility         = System.Windows.Visibility.Collapsed;
                    ProgressBar.Visibility       = System.Windows.Visibility.Collapsed;
                    return;
                }
            }

            FuzzyDuplicateResult result = null;
            try
            {
                // The event is reached through the engine type, so the handler is attached only
                // for the duration of this search and removed in finally.
                FuzzyDuplicateEngine.ProgressChanged += OnProgress;

                // Run on ThreadPool
                result = await Task.Run(() =>
                {
                    // On the DuckDB path no values were read, so the task returns an empty result
                    // without calling the engine.
                    if (rangeValues == null)
                        return new FuzzyDuplicateResult();
                    return FuzzyDuplicateEngine.FindInData(
                        rangeValues, keyIndices, threshold, token);
                }, token);
            }
            catch (OperationCanceledException)
            {
                // Raised either by Task.Run when the token is already cancelled or by the engine
                // observing the token; both paths leave _result unchanged.
                ShowStatus("Search cancelled.");
                return;
            }
            catch (Exception ex)
            {
                ShowStatus("Error: " + ex.Message);
                return;
            }
            finally
            {
                // Runs on success, cancel and error alike, so the Find button and progress UI are
                // always restored.
                FuzzyDuplicateEngine.ProgressChanged -= OnProgress;
                Dispatcher.Invoke(() =>
                {
                    BtnFind.IsEnabled            = true;
                    BtnCancel.Visibility         = System.Windows.Visibility.Collapsed;
                    ProgressBar.Visibility       = System.Windows.Visibility.Collapsed;
                });
            }

            _result = result;
            PopulateGrid(result);
            BtnApply.IsEnabled = result.Pairs.Count > 0;
        }

        private void OnProgress(int current, int total)
        {
            // Safe to call Dispatcher here — this runs on the ThreadPool
            // while the UI thread is idle waiting for Task.Run to complete.
            this.Dispatcher.Invoke(() =>
            {
                // The bar stays indeterminate until the first report with a positive total; e.g.
                // total 1000 and current 250 then show a quarter-filled bar.
                if (ProgressBar.IsIndeterminate && total > 0)
                {
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Maximum         = total;
                }
                ProgressBar.Value = current;
                ShowStatus($"Scanning row {current:N0} of {total:N0}…");
            });
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Null before the first Find, hence the conditional call.
            _cts?.Cancel();
        }

        // ------------------------------------------------------------------
        // Populate grid
        // ------------------------------------------------------------------

        private void PopulateGrid(FuzzyDuplicateResult result)
        {
            // Rebuilds the rows from scratch, so no action chosen for a previous result survives.
            _items.Clear();

            for (int i = 0; i < result.Pairs.Count; i++)
            {
                var p = result.Pairs[i];
                // Source is set before Action because the Action setter writes to Source.Action;
                // each pair's action is reset to None here.
                var vm = new DuplicatePairViewModel
                {
                    PairIndex    = i + 1,
                    ScoreDisplay = $"{p.Score.Composite:P0}",
                    Level        = p.Score.Label,
                    LevDisplay   = $"{p.Score.Levenshtein:P0}",
                    JwDisplay    = $"{p.Score.JaroWinkler:P0}",
                    SdxDisplay   = $"{p.Score.Soundex:P0}",
                    TokDisplay   = $"{p.Score.TokenSort:P0}",
                    RowADisplay  = string.Join(" | ", p.ValuesA.Take(6)),
                    RowBDisplay  = string.Join(" | ", p.ValuesB.Take(6)),
                    ColourHex    = p.Score.ColourHex,
                    Source       = p,
                    Action       = DuplicateAction.None
                };
                _items.Add(vm);
            }

            // Sub-second runs show milliseconds, e.g. 0.45 s as "450ms"; longer ones show seconds,
            // e.g. 2.34 s as "2.3s".
            string dur = result.Duration.TotalSeconds < 1
                ? $"{result.Duration.TotalMilliseconds:F0}ms"
                : $"{result.Duration.TotalSeconds:F1}s";

            ShowStatus(
                $"Found {result.Pairs.Count} potential duplicate pair(s) " +
                $"across {result.TotalRows:N0} rows in {dur}. " +
                $"Review and assign actions below, then click Apply.");
        }

        /// <summary>
        /// LoadingRow also fires when the grid reuses a row, so each load sets the background for
        /// the pair it now shows.
        /// </summary>
        private void GridResults_LoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            if (!(e.Row.DataContext is DuplicatePairViewModel vm)) return;
            try
            {
                // ColourHex is stored without the leading #; any value that fails to parse leaves
                // the default background.
                var color = (System.Windows.Media.Color)
                    System.Windows.Media.ColorConverter.ConvertFromString("#" + vm.ColourHex);
                e.Row.Background = new System.Windows.Media.SolidColorBrush(color);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Bulk action buttons
        // ------------------------------------------------------------------

        private void BtnSelectAllDeleteA_Click(object sender, RoutedEventArgs e)
        { foreach (var vm in _items) vm.Action = DuplicateAction.DeleteA; }

        /// <summary>
        /// Like the other bulk buttons, this writes through the Action property, so each underlying
        /// pair changes too and the grid is notified.
        /// </summary>
        private void BtnSelectAllDeleteB_Click(object sender, RoutedEventArgs e)
        { foreach (var vm in _items) vm.Action = DuplicateAction.DeleteB; }

        private void BtnSelectAllMoveA_Click(object sender, RoutedEventArgs e)
        { foreach (var vm in _items) vm.Action = DuplicateAction.MoveAToSheet; }

        private void BtnIgnoreAll_Click(object sender, RoutedEventArgs e)
        { foreach (var vm in _items) vm.Action = DuplicateAction.Ignore; }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Apply needs both a stored result and an Excel range; the DuckDB path never sets a
            // range.
            if (_result == null || _selectedRange == null) return;

            // Counts on the engine pairs, which mirror the grid choices through the view-model
            // setter; None and Ignore count as no action.
            int actionCount = _result.Pairs.Count(p =>
                p.Action != DuplicateAction.None &&
                p.Action != DuplicateAction.Ignore);

            if (actionCount == 0)
            {
                System.Windows.MessageBox.Show(
                    "No actions assigned. Use the Action column to choose Delete or Move for each pair, then click Apply.",
                    "XL++ Fuzzy Duplicates",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // A blank sheet name falls back to "FuzzyDuplicates".
            string sheetName = TextBoxMoveSheet.Text?.Trim();
            if (string.IsNullOrWhiteSpace(sheetName))
                sheetName = "FuzzyDuplicates";

            var confirm = System.Windows.MessageBox.Show(
                $"This will apply {actionCount} action(s) to your data.\n\n" +
                $"Rows marked Delete will be permanently removed.\n" +
                $"Rows marked Move will be copied to sheet '{sheetName}'.\n\n" +
                "This cannot be undone. Continue?",
                "XL++ Fuzzy Duplicates — Confirm",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                Microsoft.Office.Interop.Excel.Worksheet targetSheet = _selectedRange
                    .Worksheet;
                // Resolves the same absolute address on the range's worksheet to get the range the
                // engine acts on.
                var targetRange = targetSheet
                    .Range[_selectedRange.get_Address(true, true,
                        Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, false)];

                FuzzyDuplicateEngine.ApplyActions(_result, targetRange, sheetName);

                System.Windows.MessageBox.Show(
                    "Actions applied successfully.",
                    "XL++ Fuzzy Duplicates",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                // Clearing the result and disabling Apply stops the same actions being applied
                // twice to rows that have already changed.
                _items.Clear();
                _result          = null;
                BtnApply.IsEnabled = false;
                ShowStatus("Done. Re-run Find Duplicates to check again.");
            }
            catch (Exception ex)
            {
                // On failure the result and grid stay as they were, so the user can adjust actions
                // and try again.
                System.Windows.MessageBox.Show(
                    "Error applying actions: " + ex.Message,
                    "XL++ Fuzzy Duplicates",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private void ShowStatus(string msg) => LblStats.Text = msg;
    }
}
