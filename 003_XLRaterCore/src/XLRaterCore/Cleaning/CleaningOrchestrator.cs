/*
 * Cleans a table of row dictionaries in two passes: the DuckDB engine runs first, and then the
 * Python service takes its output. A preview and a real run follow the same path, and both passes
 * always run in Apply mode. In a preview, each row carries a "__row__" marker holding its original
 * index. After the DuckDB pass, the markers are read into a list of places and removed from the
 * rows. The final rows are then either compared with the input to build a preview or returned as
 * cleaned data with missing-value metrics. The only shared state is the Python runner given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XLRaterContracts.Models.Cleaning;
using XLRaterContracts.Models.Profiler;
using XLRaterCore.Python;
using XLRaterCore.Recommendations;

namespace XLRaterCore.Cleaning
{
    /// <summary>
    /// Runs the selected cleaning actions: DuckDB strategies first (DuckDbCleaningEngine),
    /// then Python strategies (PythonCleaningService) on DuckDB's output, as routed by
    /// CleaningStrategyRouter. Returns one result: a preview of the changes or the cleaned data.
    /// </summary>
    public sealed class CleaningOrchestrator
    {
        /// <summary>
        /// May be null; Run needs it only when a selected action uses a Python strategy.
        /// </summary>
        private readonly IPythonRunner _runner;

        public CleaningOrchestrator(IPythonRunner runner)
        {
            _runner = runner;
        }

        public Task<CleaningResult> RunAsync(
            List<Dictionary<string, object>> rows,
            List<ColumnCleaningRecommendation> actions,
            DataProfileResult profile,
            CleaningMode mode)
        {
            // Run works on a thread-pool thread. The checks it makes come back as a CleaningResult
            // with Status "error", not as exceptions.
            return Task.Run(() => Run(rows, actions, profile, mode));
        }

        private CleaningResult Run(
            List<Dictionary<string, object>> rows,
            List<ColumnCleaningRecommendation> actions,
            DataProfileResult profile,
            CleaningMode mode)
        {
            // A null or empty row list stops here, before the actions list is read.
            if (rows == null || rows.Count == 0) return Error("No data rows supplied.");

            // A selected column whose main and outlier strategies are both Python strategies
            // yields two entries in pythonActions: its own entry, and a copy that carries the
            // outlier strategy as its SelectedStrategy.
            var selected = actions.Where(a => a.IsSelected).ToList();
            // a Python outlier strategy (Isolation Forest, LOF) goes to the imputer as that column's strategy
            var pythonActions = selected.Where(a => IsPython(a.EffectiveStrategy))
                .Concat(selected.Where(a => IsPython(a.EffectiveOutlierStrategy)).Select(a => new ColumnCleaningRecommendation
                    { ColumnName = a.ColumnName, IsSelected = true, SelectedStrategy = a.EffectiveOutlierStrategy }))
                .ToList();
            bool needsPython = pythonActions.Count > 0;
            if (needsPython && _runner == null)
                return Error("A selected strategy needs Python, but no Python runtime is available.");

            // in a preview each row carries its place through the DuckDB phase, which may remove rows
            var current = mode == CleaningMode.Preview ? rows.Select((r, i) => new Dictionary<string, object>(r) { ["__row__"] = (double)i }).ToList() : rows;

            // DuckDB phase (fill, encoding, IQR, Z-Score, Winsorize)
            using (var engine = new DuckDbCleaningEngine())
            {
                // Apply mode is passed even for a preview, so the engine returns the changed rows;
                // the preview itself is built from them at the end.
                var duck = engine.Execute(current, selected, CleaningMode.Apply);
                if (duck.IsError) return duck;
                // ToRows gives null when the stage had no output, and then the rows from before
                // the stage are kept.
                current = ToRows(duck.CleanedData) ?? current;
            }
            // In a preview, the marker gives each surviving row's original index. For example, if
            // five rows go in and the engine drops row 1, places is [0, 2, 3, 4]. Without markers,
            // a row's place is just its position.
            var places = current.Select((r, i) => r.TryGetValue("__row__", out var place) ? Convert.ToInt32(place) : i).ToList();
            // Removes the marker so that the Python pass and the returned data never see it.
            current.ForEach(r => r.Remove("__row__"));

            // Python phase (AI imputation, Isolation Forest, LOF)
            if (needsPython)
            {
                var py = new PythonCleaningService(_runner).Execute(current, pythonActions, profile, CleaningMode.Apply);
                if (py.IsError) return py;
                current = ToRows(py.CleanedData) ?? current;
            }

            // Only the selected columns are compared with the original rows.
            if (mode == CleaningMode.Preview)
                return new CleaningResult { Status = "ok", Preview = BuildPreview(rows, current, selected.Select(a => a.ColumnName).ToList(), places) };

            // Columns come from the first row's keys, and each row's values are listed in that
            // row's own key order. So the columns line up only while every row holds the same keys
            // in the same order.
            return new CleaningResult
            {
                Status = "ok",
                CleanedData = new CleanedData
                {
                    Columns = current[0].Keys.ToList(),
                    Rows = current.Select(r => r.Values.ToList()).ToList()
                },
                Metrics = new CleaningMetrics
                {
                    MissingBefore = MissingPct(rows),
                    MissingAfter = MissingPct(current)
                }
            };
        }

        // Rows of a stage's output, or null when the stage had nothing to do.
        public static List<Dictionary<string, object>> ToRows(CleanedData data)
        {
            if (data?.Columns == null || data.Columns.Count == 0 || data.Rows == null || data.Rows.Count == 0)
                return null;
            return data.Rows.Select(r =>
            {
                var d = new Dictionary<string, object>();
                // Columns without a value get null, and values past the last column are dropped.
                // For example, columns [a, b, c] and row [1, 2] give {a: 1, b: 2, c: null}.
                for (int i = 0; i < data.Columns.Count; i++)
                    d[data.Columns[i]] = i < r.Count ? r[i] : null;
                return d;
            }).ToList();
        }

        private static CleaningPreview BuildPreview(
            List<Dictionary<string, object>> before,
            List<Dictionary<string, object>> after,
            List<string> columns,
            List<int> places)
        {
            var preview = new CleaningPreview { ColumnsChanged = new List<string>() };
            for (int r = 0; r < after.Count; r++)
            {
                // The reported row is the original zero-based index plus 2, so original row 0 is
                // reported as 2.
                var sample = new CleaningPreviewSample { Row = places[r] + 2 };
                foreach (var kv in after[r].Where(kv => columns.Contains(kv.Key)))
                {
                    before[places[r]].TryGetValue(kv.Key, out var old);
                    // Values are compared as text, so the double 1.5 and the string "1.5" count as
                    // equal, and so do null and "".
                    if (Text(old) == Text(kv.Value)) continue;
                    sample.Changes[kv.Key] = new CellChange { Before = old, After = kv.Value };
                    if (!preview.ColumnsChanged.Contains(kv.Key)) preview.ColumnsChanged.Add(kv.Key);
                }
                // A row counts only if at least one cell changed. Rows removed earlier are never
                // visited, because the loop runs over the output rows.
                if (sample.Changes.Count > 0) { preview.Samples.Add(sample); preview.RowsChanged++; }
            }
            return preview;
        }

        private static string Text(object v) =>
            v is double d ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        private static double MissingPct(List<Dictionary<string, object>> rows)
        {
            int total = 0, missing = 0;
            foreach (var row in rows)
                foreach (var v in row.Values)
                { total++; if (v == null || string.IsNullOrWhiteSpace(v.ToString())) missing++; }
            // The percentage of all cells that are null or whitespace. For example, 2 such cells
            // out of 8 give 25.0, and no cells at all give 0.
            return total > 0 ? 100.0 * missing / total : 0;
        }

        /// <summary>
        /// A column with no strategy set never counts as Python.
        /// </summary>
        private static bool IsPython(CleaningStrategy? s) => s.HasValue && CleaningStrategyRouter.IsPythonStrategy(s.Value);

        private static CleaningResult Error(string msg) => new CleaningResult { Status = "error", Error = msg };
    }
}
