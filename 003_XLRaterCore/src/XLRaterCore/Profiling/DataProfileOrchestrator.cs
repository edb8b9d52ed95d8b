/*
 * Profiles a list of row dictionaries in several steps. It loads the rows into an in-memory DuckDB
 * table, profiles every column and counts duplicate rows in SQL, then builds a quality summary
 * with a 0–100 score. The finished result is stored in the session store before it is returned.
 * The constructor opens one connection, and the executor and each per-run column profiler share
 * it. Every run uses the same fixed table name on that connection. Dispose releases the executor
 * before the connection it was built on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;
using XLRaterContracts.Models.Profiler;
using XLRaterCore.Analytics;
using XLRaterCore.Stores;

namespace XLRaterCore.Profiling
{
    /// <summary>
    /// Orchestrates end-to-end data profiling:
    /// 1. Loads rows into DuckDB via NativeDuckDbExecutor
    /// 2. Calls DuckDbColumnProfiler
    /// 3. Assembles DataProfileResult
    /// 4. Stores result in SessionStore for reuse across the session
    /// </summary>
    public sealed class DataProfileOrchestrator : IDisposable
    {
        /// <summary>
        /// Fixed table name reused by every RunAsync call on this instance's single connection; the
        /// loader and both profiler calls must all name the same table.
        /// </summary>
        private const string ProfileTable = "__profile__";

        private readonly DuckDBConnection _connection;
        private readonly NativeDuckDbExecutor _executor;

        public DataProfileOrchestrator()
        {
            // An in-memory database lives only inside this process, so everything loaded here is
            // gone once the connection is disposed.
            _connection = new DuckDBConnection("DataSource=:memory:");
            _connection.Open();
            _executor = new NativeDuckDbExecutor(_connection);
        }

        /// <summary>
        /// Profile a dataset asynchronously.
        /// </summary>
        /// <param name="rows">Each row is a Dictionary of column name → value.</param>
        /// <param name="sourceName">Display name shown in the result (e.g. file name).</param>
        /// <param name="cancellationToken">Optional cancellation.</param>
        public async Task<DataProfileResult> RunAsync(
            List<Dictionary<string, object>> rows,
            string sourceName,
            CancellationToken cancellationToken = default)
        {
            // Empty input is rejected before any DuckDB work, so the profiler never runs against a
            // table with no rows.
            if (rows == null || rows.Count == 0)
                throw new ArgumentException("No data rows supplied.", nameof(rows));

            // Task.Run only honours the token before its delegate starts, so these explicit checks
            // between steps are what stop a cancelled run from moving on to the next stage.
            cancellationToken.ThrowIfCancellationRequested();

            // ---- Step 1: Load data into DuckDB ----
            await Task.Run(() => _executor.LoadRows(ProfileTable, rows), cancellationToken)
                      .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // ---- Step 2: Profile each column in SQL ----
            var profiler = new DuckDbColumnProfiler(_connection);
            // The profiler is given the same connection the executor loaded into; a separate
            // connection to ":memory:" would not see the table.
            var columns = await Task.Run(() => profiler.ProfileTable(ProfileTable), cancellationToken)
                                    .ConfigureAwait(false);

            // Duplicate rows are counted by a separate query because they are a property of the
            // whole table, not of any single column.
            int dupeRows = await Task.Run(() => profiler.CountDuplicateRows(ProfileTable), cancellationToken)
                                     .ConfigureAwait(false);

            // ---- Step 3: Assemble result ----
            var quality = BuildQuality(columns, rows.Count, dupeRows);

            // The dataset row count comes from the input list, not from the table, while the
            // column count comes from the profiler's output.
            var result = new DataProfileResult
            {
                Version = "2.0",
                Dataset = new DatasetInfo
                {
                    Source  = sourceName,
                    Rows    = rows.Count,
                    Columns = columns.Count
                },
                Quality = quality,
                Columns = columns
            };

            // ---- Step 4: Cache in SessionStore ----
            SessionStore<DataProfileResult>.Current.Set(result);

            return result;
        }

        /// <summary>
        /// Folds the per-column profiles into dataset-level metrics, issue messages and a
        /// penalty-based score; totalRows is only used to scale the duplicate penalty.
        /// </summary>
        private static DatasetQuality BuildQuality(
            List<ColumnProfile> columns, int totalRows, int dupeRows)
        {
            var quality = new DatasetQuality
            {
                DuplicateRows = dupeRows
            };

            int emptyCols = 0;
            double missingPctSum = 0;

            foreach (var col in columns)
            {
                // Every column weighs the same in the average, whatever its row count, so the
                // result is a mean of percentages rather than a share of all cells.
                missingPctSum += col.MissingPct;

                // A column counts as empty only when it has no non-null value at all.
                if (col.NonNulls == 0)
                    emptyCols++;

                // The threshold is strictly above 50, so a column exactly half missing raises no
                // issue.
                if (col.MissingPct > 50)
                    quality.Issues.Add($"{col.Name}: {col.MissingPct:F1}% missing");

                // Null means no IQR figure was produced (typically a non-numeric column), so only
                // a positive count is reported.
                if (col.OutliersIQR.HasValue && col.OutliersIQR.Value > 0)
                    quality.Issues.Add($"{col.Name}: {col.OutliersIQR} outliers (IQR)");
            }

            quality.EmptyColumns = emptyCols;
            // With zero columns the average is defined as 0 rather than dividing by zero.
            quality.MissingPct   = columns.Count > 0 ? missingPctSum / columns.Count : 0;

            if (dupeRows > 0)
                quality.Issues.Add($"{dupeRows} duplicate rows detected");

            // Score calculation
            int score = 100;
            // Casting truncates toward zero, so 12.7% average missing costs 12 points, and the
            // missing penalty is capped at 40.
            score -= Math.Min(40, (int)quality.MissingPct);
            // The duplicate penalty scales to the share of duplicate rows, e.g. 10 of 200 rows
            // gives 20*10/200 = 1 point, with a cap of 20; Math.Max guards the divisor even though
            // RunAsync never passes zero rows.
            score -= Math.Min(20, dupeRows > 0 ? (int)(20.0 * dupeRows / Math.Max(1, totalRows)) : 0);
            // Each empty column costs 5 points with no cap; with 12.7% missing, 10 duplicates in
            // 200 rows and 2 empty columns the score is 100-12-1-10 = 77.
            score -= emptyCols * 5;
            // The uncapped empty-column penalty can push the score below zero, so it is floored at
            // 0.
            quality.QualityScore = Math.Max(0, score);

            return quality;
        }

        public void Dispose()
        {
            // The executor wraps the connection, so it is released first.
            _executor?.Dispose();
            _connection?.Dispose();
        }
    }
}
