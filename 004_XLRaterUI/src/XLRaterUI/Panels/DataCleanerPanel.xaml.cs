/*
 * Shows per-column cleaning recommendations built from a data profile, lets the user tick which to
 * run, and sends the ticked ones through a CleaningOrchestrator in either Preview or Apply mode.
 * The host feeds the panel through BindProfile, which stores the profile and rows that every later
 * run reads. The host also supplies the delegates for reloading, applying and getting a Python
 * runner. Task continuations marshal back onto the UI thread with Dispatcher.BeginInvoke, and the
 * _running flag keeps a second run from starting while one is in flight.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using XLRaterCore.Cleaning;
using XLRaterCore.Python;
using XLRaterCore.Recommendations;
using XLRaterCore.Stores;
using XLRaterContracts.Models.Cleaning;
using XLRaterContracts.Models.Profiler;

namespace XLRaterUI.Panels;

public partial class DataCleanerPanel : UserControl
{
    /// <summary>
    /// The constructor binds this collection to RecommendationsGrid once, so BindProfile refills it
    /// in place instead of replacing it.
    /// </summary>
    private readonly ObservableCollection<ColumnCleaningRecommendation> _recommendations = new();
    /// <summary>
    /// Held by reference from BindProfile and swapped for the cleaned rows after each successful
    /// Apply.
    /// </summary>
    private List<Dictionary<string, object?>>? _rows;
    private DataProfileResult? _profile;
    /// <summary>
    /// Set when a run starts and cleared only inside that run's continuation.
    /// </summary>
    private bool _running;

    public Func<string>? RequestRangeSelection { get; set; }
    /// <summary>
    /// The Reload button awaits this and then reads the fresh profile from SessionStore instead of
    /// taking a return value.
    /// </summary>
    public Func<Task>? ReloadProfileRequested { get; set; }
    /// <summary>
    /// Receives the successful Apply result; the panel itself only updates its own rows and status.
    /// </summary>
    public Action<CleaningResult>? ApplyRequested { get; set; }
    /// <summary>
    /// Invoked for every run; a null runner is passed to the orchestrator unchanged.
    /// </summary>
    public Func<IPythonRunner?>? GetPythonRunner { get; set; }

    public DataCleanerPanel()
    {
        InitializeComponent();
        RecommendationsGrid.ItemsSource = _recommendations;
    }

    /// <summary>
    /// For example, if one column has MissingCount 2 and another HasOutliers, both start ticked and
    /// the summary reads "2 column(s) with issues detected".
    /// </summary>
    public void BindProfile(DataProfileResult profile, List<Dictionary<string, object?>> rows)
    {
        _profile = profile;
        _rows    = rows;

        // A null profile or dataset shows 0 rows and 0 cols instead of throwing.
        SourceLabel.Text = $"  {profile?.Dataset?.Source}  "
            + $"({profile?.Dataset?.Rows ?? 0} rows, {profile?.Dataset?.Columns ?? 0} cols)";

        var recs = CleaningRecommendationBuilder.Build(profile);

        // Auto-select recommendations (missing values, outliers)
        foreach (var r in recs)
            r.IsSelected = r.MissingCount > 0 || r.HasOutliers;

        _recommendations.Clear();
        foreach (var r in recs) _recommendations.Add(r);

        int issueCount = recs.Count(r => r.MissingCount > 0 || r.HasOutliers);
        SummaryText.Text = $"{issueCount} column(s) with issues detected. " +
                           "Select strategies and click Apply.";
        SetStatus("Profile loaded — review strategies then click Apply.");

        // Drops any preview left over from the previous profile.
        PreviewGrid.ItemsSource = null;
    }

    // ── Button handlers ───────────────────────────────────────────────────────

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var r in _recommendations) r.IsSelected = true;
        // Forces the grid to re-read IsSelected after the bulk change.
        RecommendationsGrid.Items.Refresh();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var r in _recommendations) r.IsSelected = false;
        RecommendationsGrid.Items.Refresh();
    }

    private void ReloadProfile_Click(object sender, RoutedEventArgs e)
    {
        if (ReloadProfileRequested == null) return;
        SetBusy(true);
        SetStatus("Reloading profile…");
        // ContinueWith runs off the UI thread, so all control updates are pushed through the
        // Dispatcher.
        ReloadProfileRequested.Invoke().ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            SetBusy(false);
            if (t.IsFaulted)
                SetStatus("Reload failed: " + (t.Exception?.InnerException?.Message ?? "unknown"));
            else
            {
                // Only the profile is refreshed; the existing _rows are reused.
                var freshProfile = XLRaterCore.Stores.SessionStore<XLRaterContracts.Models.Profiler.DataProfileResult>.Current.Get();
                // If either value is null, nothing rebinds and the status stays at "Reloading
                // profile…".
                if (freshProfile != null && _rows != null)
                    BindProfile(freshProfile, _rows);
            }
        }));
    }

    private void Preview_Click(object sender, RoutedEventArgs e) => RunCleaning(CleaningMode.Preview);

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Checked here so the confirmation dialog never appears for an empty selection;
        // RunCleaning checks again.
        var selected = _recommendations.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("No columns selected. Tick Apply for at least one column.",
                "XL++ Data Cleaner");
            return;
        }

        var confirm = MessageBox.Show(
            $"Apply cleaning to {selected.Count} column(s)?\n\n" +
            "This will modify the data on your sheet.",
            "XL++ Data Cleaner",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;
        RunCleaning(CleaningMode.Apply);
    }

    // ── Core runner ───────────────────────────────────────────────────────────

    private void RunCleaning(CleaningMode mode)
    {
        if (_running) return;
        if (_rows == null || _rows.Count == 0)
        {
            SetStatus("No data loaded. Run Data Profile first.");
            return;
        }

        var selected = _recommendations.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0) { SetStatus("No columns selected."); return; }

        _running = true;
        SetBusy(true);
        SetStatus(mode == CleaningMode.Preview ? "Generating preview…" : "Applying cleaning…");

        // Locals pin the inputs for this run, even if BindProfile replaces the fields before it
        // finishes.
        var profile = _profile;
        var rows = _rows;
        var orchestrator = new CleaningOrchestrator(GetPythonRunner?.Invoke());
        orchestrator
            .RunAsync(rows, selected, profile, mode)
            .ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                _running = false;
                SetBusy(false);

                // The task's exception is an AggregateException, so its inner message is shown.
                if (t.IsFaulted)
                {
                    SetStatus("Error: " + (t.Exception?.InnerException?.Message ?? "unknown"));
                    return;
                }

                var result = t.Result;
                if (result.IsError)
                {
                    SetStatus("Error: " + result.Error);
                    return;
                }

                if (mode == CleaningMode.Preview)
                {
                    ShowPreview(result);
                    SetStatus(
                        $"Preview: {result.Preview?.RowsChanged ?? 0} row(s) " +
                        $"would change across {result.Preview?.ColumnsChanged?.Count ?? 0} column(s).");
                }
                else
                {
                    ApplyRequested?.Invoke(result);
                    // the applied result becomes the rows a later Apply starts from
                    _rows = CleaningOrchestrator.ToRows(result.CleanedData) ?? new();
                    SetStatus("Cleaning applied successfully.");
                    PreviewGrid.ItemsSource = null;
                }
            }));
    }

    // ── Preview grid ──────────────────────────────────────────────────────────

    private void ShowPreview(CleaningResult result)
    {
        var samples = result.Preview?.Samples;
        if (samples == null || samples.Count == 0)
        {
            PreviewGrid.ItemsSource = null;
            return;
        }

        var dt = new DataTable();
        dt.Columns.Add("Row", typeof(int));

        // Columns are the sorted union of changed names across all samples, e.g. changes in "City"
        // and "Age" give Row, Age (before), Age (after), City (before), City (after).
        var allCols = samples.SelectMany(s => s.Changes.Keys).Distinct()
                             .OrderBy(c => c).ToList();
        foreach (var col in allCols)
        {
            dt.Columns.Add($"{col} (before)");
            dt.Columns.Add($"{col} (after)");
        }

        // Only the first 100 samples become rows, but the column set still comes from every
        // sample.
        foreach (var s in samples.Take(100))
        {
            var dr = dt.NewRow();
            dr["Row"] = s.Row;
            foreach (var col in allCols)
            {
                if (s.Changes.ContainsKey(col))
                {
                    // Null values are written as empty strings so each cell holds a value.
                    dr[$"{col} (before)"] = (object?)s.Changes[col].Before ?? "";
                    dr[$"{col} (after)"]  = (object?)s.Changes[col].After  ?? "";
                }
                else
                {
                    // A sample that did not change this column leaves both of its cells blank.
                    dr[$"{col} (before)"] = "";
                    dr[$"{col} (after)"]  = "";
                }
            }
            dt.Rows.Add(dr);
        }

        PreviewGrid.ItemsSource = dt.DefaultView;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void SetBusy(bool busy)
    {
        // Only Preview and Apply are disabled; Reload and the selection buttons stay usable.
        BtnPreview.IsEnabled = !busy;
        BtnApply.IsEnabled   = !busy;
        ProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetStatus(string msg) => StatusText.Text = msg;
}
