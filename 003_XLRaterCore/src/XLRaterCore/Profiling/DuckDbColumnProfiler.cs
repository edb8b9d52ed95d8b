/*
 * Profiles every column of a DuckDB table through one open connection, starting from SUMMARIZE
 * output and adding targeted queries. ProfileTable runs SUMMARIZE and exact null counts, then
 * computes skew, kurtosis, IQR and z-score outliers for numeric columns. After that it fills top
 * values for all columns and the mode for VARCHAR columns, then assigns roles last. Each query
 * goes through Stream, which hands rows to a callback that writes into the shared ColumnProfile
 * objects. The enrichment steps catch their own errors and leave fields unset, while failures in
 * the SUMMARIZE stage propagate to the caller. CountDuplicateRows is a separate entry point.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DuckDB.NET.Data;
using XLRaterContracts.Models.Profiler;
using XLRaterContracts.Extensions;

namespace XLRaterCore.Profiling
{
    /// <summary>
    /// Enriches ColumnProfile objects with role, skew, outlier counts,
    /// and top values using DuckDB SUMMARIZE + targeted SQL.
    /// </summary>
    public sealed class DuckDbColumnProfiler
    {
        /// <summary>
        /// Shared by every query; the profiler neither opens nor disposes it.
        /// </summary>
        private readonly DuckDBConnection _connection;

        public DuckDbColumnProfiler(DuckDBConnection connection)
        {
            _connection = connection
                ?? throw new ArgumentNullException(nameof(connection));
        }

        // ── Public entry point ────────────────────────────────────────────────

        /// <summary>
        /// Profiles all columns of <paramref name="tableName"/> and returns
        /// enriched ColumnProfile objects.
        /// </summary>
        public List<ColumnProfile> ProfileTable(string tableName)
        {
            // Step 1 — native SUMMARIZE stats
            var profiles = RunSummarize(tableName);

            // Nothing to enrich when SUMMARIZE returned no columns.
            if (profiles.Count == 0) return profiles;

            // Step 2 — enrich numeric columns
            foreach (var col in profiles.Where(p => p.IsNumeric())
                                                .Select(p => p.Name)
                                                .ToList())
            {
                // These steps need Mean and Std from SUMMARIZE, so they must run after it; each
                // one looks its profile up again by name.
                EnrichSkewKurtosis(tableName, col, profiles);
                EnrichIqr(tableName, col, profiles);
                EnrichZScore(tableName, col, profiles);
            }

            // Step 3 — top values (mode + frequency) for all columns
            EnrichTopValues(tableName, profiles);

            // Step 4 — mode for text columns
            EnrichMode(tableName, profiles);

            // Step 5 — infer roles
            AssignRoles(profiles);

            return profiles;
        }

        // ── Duplicate rows ────────────────────────────────────────────────────

        public int CountDuplicateRows(string tableName)
        {
            try
            {
                // Duplicates are the total row count minus the distinct row count: 10 rows with 8
                // distinct gives 2.
                int total = 0, distinct = 0;

                Stream($"SELECT COUNT(*) FROM {Q(tableName)}", r =>
                    total = Convert.ToInt32(r[0]));

                Stream(
                    $"SELECT COUNT(*) FROM (SELECT DISTINCT * FROM {Q(tableName)})",
                    r => distinct = Convert.ToInt32(r[0]));

                // Any query failure returns 0, so callers cannot tell "no duplicates" from "could
                // not count".
                return Math.Max(0, total - distinct);
            }
            catch { return 0; }
        }

        // ── Private: SUMMARIZE ────────────────────────────────────────────────

        private List<ColumnProfile> RunSummarize(string tableName)
        {
            var profiles = new List<ColumnProfile>();

            // SUMMARIZE returns one row per column, so each callback builds one profile.
            Stream($"SUMMARIZE SELECT * FROM {Q(tableName)}", reader =>
            {
                var p = new ColumnProfile
                {
                    Name = Safe(reader, "column_name"),
                    DType = Safe(reader, "column_type")
                };

                // Counts are read as text and parsed; a value that does not fit an int leaves the
                // field at its default.
                if (int.TryParse(Safe(reader, "count"), out int cnt))
                    p.RowCount = cnt;

                if (int.TryParse(Safe(reader, "approx_unique"), out int uniq))
                    p.DistinctCount = uniq;

                // Invariant culture keeps the '.' decimal separator valid on machines whose locale
                // uses a comma.
                if (double.TryParse(Safe(reader, "null_percentage"),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out double np))
                    p.MissingPct = np;

                if (double.TryParse(Safe(reader, "avg"),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out double avg))
                    p.Mean = avg;

                if (double.TryParse(Safe(reader, "std"),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out double std))
                    p.Std = std;

                // Min and max stay as text because their type follows the column type, which may
                // be a date or string.
                p.Min = Safe(reader, "min");
                p.Max = Safe(reader, "max");

                profiles.Add(p);
            });

            // exact null counts: SUMMARIZE's null_percentage is rounded to 2 decimals
            foreach (var p in profiles)
                Stream($"SELECT COUNT(*) - COUNT({Q(p.Name)}) FROM {Q(tableName)}", r =>
                {
                    p.Nulls = Convert.ToInt32(r[0]);
                    p.NonNulls = p.RowCount - p.Nulls;
                });

            return profiles;
        }

        // ── Private: skewness & kurtosis ──────────────────────────────────────

        private void EnrichSkewKurtosis(
            string table, string col, List<ColumnProfile> profiles)
        {
            var p = Find(profiles, col);
            // Skipped without Mean or Std, which SUMMARIZE only supplies for some columns.
            if (p == null || p.Mean == null || p.Std == null) return;
            // A zero Std would divide by zero, and fewer than three rows is too few for these
            // moments.
            if (p.Std.Value == 0 || p.RowCount < 3) return;

            try
            {
                // Numbers are written into the SQL text, so they must use '.' whatever the current
                // culture.
                string mean = p.Mean.Value.ToString(CultureInfo.InvariantCulture);
                string stddev = p.Std.Value.ToString(CultureInfo.InvariantCulture);

                // Skew is the mean cubed deviation over Std cubed; kurtosis uses the fourth power
                // minus 3, so a normal distribution gives about 0.
                Stream($@"
                    SELECT
                        AVG(POWER(({Q(col)} - {mean}), 3)) / POWER({stddev}, 3) AS skew,
                        AVG(POWER(({Q(col)} - {mean}), 4)) / POWER({stddev}, 4) - 3 AS excess_kurt
                    FROM {Q(table)}
                    WHERE {Q(col)} IS NOT NULL",
                    reader =>
                    {
                        // Results are rounded to 4 decimals; a NULL result leaves the field unset.
                        if (double.TryParse(reader[0]?.ToString(),
                                NumberStyles.Any, CultureInfo.InvariantCulture, out double skew))
                            p.Skew = Math.Round(skew, 4);

                        if (double.TryParse(reader[1]?.ToString(),
                                NumberStyles.Any, CultureInfo.InvariantCulture, out double kurt))
                            p.Kurtosis = Math.Round(kurt, 4);
                    });
            }
            catch { /* skip on error */ }
        }

        // ── Private: IQR outliers ─────────────────────────────────────────────

        private void EnrichIqr(
            string table, string col, List<ColumnProfile> profiles)
        {
            var p = Find(profiles, col);
            if (p == null) return;

            try
            {
                // With q1 10 and q3 20, IQR is 10, the bounds are -5 and 35, and only values
                // outside them count; NULLs never match either comparison.
                Stream($@"
                    WITH stats AS (
                        SELECT
                            PERCENTILE_CONT(0.25) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q1,
                            PERCENTILE_CONT(0.75) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q3
                        FROM {Q(table)}
                    ),
                    bounds AS (
                        SELECT q1 - 1.5*(q3-q1) AS lo,
                               q3 + 1.5*(q3-q1) AS hi
                        FROM stats
                    )
                    SELECT COUNT(*) FROM {Q(table)}, bounds
                    WHERE {Q(col)} < lo OR {Q(col)} > hi",
                    reader =>
                    {
                        // The count comes back as a 64-bit value and is narrowed to int.
                        if (long.TryParse(reader[0]?.ToString(), out long cnt))
                            p.OutliersIQR = (int)cnt;
                    });
            }
            catch { }
        }

        // ── Private: Z-score outliers ─────────────────────────────────────────

        private void EnrichZScore(
            string table, string col, List<ColumnProfile> profiles)
        {
            var p = Find(profiles, col);
            if (p == null || p.Mean == null || p.Std == null) return;
            // A zero Std is rejected here, so the NULLIF in the query never triggers.
            if (p.Std.Value == 0) return;

            try
            {
                string mean = p.Mean.Value.ToString(CultureInfo.InvariantCulture);
                string stddev = p.Std.Value.ToString(CultureInfo.InvariantCulture);

                // With mean 50 and Std 10, values above 80 or below 20 are counted as outliers.
                Stream($@"
                    SELECT COUNT(*) FROM {Q(table)}
                    WHERE ABS(({Q(col)} - {mean}) / NULLIF({stddev}, 0)) > 3",
                    reader =>
                    {
                        if (long.TryParse(reader[0]?.ToString(), out long cnt))
                            p.OutliersZ = (int)cnt;
                    });
            }
            catch { }
        }

        // ── Private: top values ───────────────────────────────────────────────

        private void EnrichTopValues(
            string table, List<ColumnProfile> profiles)
        {
            // Each column is queried separately, so a failure on one leaves the others filled.
            foreach (var p in profiles)
            {
                try
                {
                    // Up to five most frequent non-null values, cast to text; the order among
                    // equal frequencies is left to DuckDB.
                    Stream($@"
                        SELECT CAST({Q(p.Name)} AS VARCHAR), COUNT(*) AS freq
                        FROM {Q(table)}
                        WHERE {Q(p.Name)} IS NOT NULL
                        GROUP BY {Q(p.Name)}
                        ORDER BY freq DESC
                        LIMIT 5",
                        reader =>
                        {
                            string? v = reader[0]?.ToString();
                            // Blank text values are dropped, so a column can end with fewer than
                            // five entries.
                            if (!string.IsNullOrWhiteSpace(v))
                                p.TopValues.Add(v);
                        });
                }
                catch { }
            }
        }

        // ── Private: mode for text columns ────────────────────────────────────

        private void EnrichMode(
            string table, List<ColumnProfile> profiles)
        {
            foreach (var p in profiles)
            {
                // Only columns whose reported type is exactly VARCHAR are handled; other text
                // types such as VARCHAR(n) are skipped.
                if (!p.DType.Equals("VARCHAR", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // Same grouping as the top-values query cut to one row, so Mode normally
                    // equals the first top value.
                    Stream($@"
                SELECT CAST({Q(p.Name)} AS VARCHAR)
                FROM {Q(table)}
                WHERE {Q(p.Name)} IS NOT NULL
                GROUP BY {Q(p.Name)}
                ORDER BY COUNT(*) DESC
                LIMIT 1",
                        reader =>
                        {
                            string? v = reader[0]?.ToString();
                            if (!string.IsNullOrWhiteSpace(v))
                                p.Mode = v;
                        });
                }
                catch { }
            }
        }

        // ── Private: role assignment ──────────────────────────────────────────

        private static void AssignRoles(List<ColumnProfile> profiles)
        {
            // The result overwrites any earlier role on each profile.
            foreach (var p in profiles)
                p.Role = XLRaterCore.AI.ColumnRoleDetector.DetectRole(p);
        }

        // ── Private helpers ───────────────────────────────────────────────────

        private void Stream(
            string sql, Action<IDataReader> onRow)
        {
            // A fresh command and reader per query; both are disposed when the method ends,
            // including when the callback throws.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) onRow(reader);
        }

        /// <summary>
        /// Case-insensitive lookup that returns the first match, or null when no name matches.
        /// </summary>
        private static ColumnProfile? Find(
            List<ColumnProfile> profiles, string name) =>
            profiles.FirstOrDefault(p =>
                p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns null when the column is absent from the result or its value is NULL, so the
        /// TryParse calls just fail.
        /// </summary>
        private static string? Safe(IDataReader r, string col)
        {
            try
            {
                int i = r.GetOrdinal(col);
                return r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();
            }
            catch { return null; }
        }

        // Single canonical identifier quoter.
        private static string Q(string id)
            => XLRaterCore.Analytics.NativeDuckDbExecutor.Q(id);
    }
}
