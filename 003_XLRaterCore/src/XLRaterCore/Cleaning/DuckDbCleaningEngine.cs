/*
 * Applies selected column-cleaning recommendations to a batch of rows inside a private in-memory
 * DuckDB database. Execute loads the rows into one work table and runs the selected fill or
 * encoding actions. It then runs the selected outlier actions, each as SQL that either updates
 * that table in place or rebuilds it under a suffixed name and renames it back. The finished table
 * is read back in one of two forms. In apply mode it becomes cleaned data with missing-value
 * percentages; in preview mode it becomes per-row before/after samples compared against the input
 * rows. All SQL goes through one executor bound to the engine's single open connection, so the
 * engine must stay undisposed while it is used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DuckDB.NET.Data;
using XLRaterContracts.Models.Cleaning;
using XLRaterCore.Analytics;
using XLRaterCore.Recommendations;

namespace XLRaterCore.Cleaning
{
    public sealed class DuckDbCleaningEngine : IDisposable
    {
        /// <summary>
        /// The single table every step reads and writes. GetColumns repeats this name as a literal,
        /// so both must change together. Rebuild steps create sibling tables by appending _ff, _bf,
        /// _li, _ohe, _ws or _zs.
        /// </summary>
        private const string WorkTable = "__clean_work__";
        private readonly DuckDBConnection _connection;
        private readonly NativeDuckDbExecutor _executor;

        /// <summary>
        /// Opens a fresh in-memory database for each engine instance. The connection stays open
        /// until Dispose, and the executor wraps that same connection.
        /// </summary>
        public DuckDbCleaningEngine()
        {
            _connection = new DuckDBConnection("DataSource=:memory:");
            _connection.Open();
            _executor = new NativeDuckDbExecutor(_connection);
        }

        public CleaningResult Execute(
            List<Dictionary<string, object>> rows,
            List<ColumnCleaningRecommendation> actions,
            CleaningMode mode)
        {
            // An empty batch is reported as an error result, not as an empty success.
            if (rows == null || rows.Count == 0) return Error("No data rows supplied.");

            // Keeps only actions that are ticked and route to a DuckDB fill or outlier strategy;
            // all others are ignored here. When none remain, the caller gets an empty success, not
            // the input rows.
            var selected = actions.Where(a => a.IsSelected && (HasDuckFill(a) || HasDuckOutlier(a))).ToList();
            if (selected.Count == 0) return Empty();

            try
            {
                // All fill actions run before any outlier action, so outlier statistics see filled
                // values; within each phase, actions run in list order. Everything after loading
                // sits inside the try, so an exception from any SQL step comes back as an error
                // result carrying its message.
                _executor.LoadRows(WorkTable, rows);

                // Fill phase
                foreach (var action in selected)
                    if (HasDuckFill(action)) ApplyFill(action);

                // Outlier phase
                foreach (var action in selected)
                    if (HasDuckOutlier(action)) ApplyOutlier(action);

                // In preview mode the DuckDB rowid is prepended as __row__ so BuildPreview can
                // locate each cleaned row's source row. Apply mode returns only the table's own
                // columns.
                var result = _executor.Execute($"SELECT {(mode == CleaningMode.Preview ? "rowid AS __row__, " : "")}* FROM {Q(WorkTable)}");
                if (!result.IsSuccess) return Error(result.Error);

                var cleanedData = TableToCleanedData(result.Table);
                if (mode == CleaningMode.Preview)
                    return BuildPreview(rows, cleanedData, selected);

                return new CleaningResult
                {
                    Status = "ok",
                    CleanedData = cleanedData,
                    Metrics = BuildMetrics(rows, cleanedData)
                };
            }
            catch (Exception ex) { return Error(ex.Message); }
        }

        // ---- routing ------------------------------------------------

        private static bool HasDuckFill(ColumnCleaningRecommendation a) =>
            a.EffectiveStrategy.HasValue &&
            CleaningStrategyRouter.IsDuckDbStrategy(a.EffectiveStrategy.Value) &&
            CleaningStrategyRouter.IsFillStrategy(a.EffectiveStrategy.Value);

        /// <summary>
        /// The fill and outlier checks are independent, so one action can qualify for both phases
        /// and then runs once in each.
        /// </summary>
        private static bool HasDuckOutlier(ColumnCleaningRecommendation a) =>
            a.EffectiveOutlierStrategy.HasValue &&
            CleaningStrategyRouter.IsDuckDbStrategy(a.EffectiveOutlierStrategy.Value) &&
            CleaningStrategyRouter.IsOutlierStrategy(a.EffectiveOutlierStrategy.Value);

        // ---- fill ---------------------------------------------------

        private void ApplyFill(ColumnCleaningRecommendation action)
        {
            var col = action.ColumnName;
            // The null-forgiving access relies on HasDuckFill having confirmed a value exists. A
            // strategy with no case here leaves the table untouched.
            switch (action.EffectiveStrategy!.Value)
            {
                case CleaningStrategy.Mean: FillAggregate(col, "AVG"); break;
                case CleaningStrategy.Median: FillMedian(col); break;
                case CleaningStrategy.Mode: FillMode(col); break;
                case CleaningStrategy.ForwardFill: FillForward(col); break;
                case CleaningStrategy.BackwardFill: FillBackward(col); break;
                case CleaningStrategy.LinearInterpolation: FillLinear(col); break;
                case CleaningStrategy.Constant:
                    // A missing constant fills nulls with an empty string.
                    FillConstant(col, action.ConstantValue ?? ""); break;
                case CleaningStrategy.TextClean: CleanText(col); break;
                case CleaningStrategy.BinaryEncoding: EncodeBinary(col); break;
                case CleaningStrategy.OneHotEncoding: EncodeOneHot(col); break;
                case CleaningStrategy.LabelEncoding: EncodeLabel(col); break;
            }
        }

        // ---- outlier ------------------------------------------------

        private void ApplyOutlier(ColumnCleaningRecommendation action)
        {
            var col = action.ColumnName;
            // Replace variants null out the outliers, then reuse a fill helper. Clip, winsorize
            // and remove variants change values or rows directly.
            switch (action.EffectiveOutlierStrategy!.Value)
            {
                case CleaningStrategy.IqrReplaceMean: OutlierIqrReplace(col, "mean"); break;
                case CleaningStrategy.IqrReplaceMedian: OutlierIqrReplace(col, "median"); break;
                case CleaningStrategy.IqrReplaceMode: OutlierIqrReplace(col, "mode"); break;
                case CleaningStrategy.IqrReplaceForwardFill: OutlierIqrReplace(col, "ffill"); break;
                case CleaningStrategy.IqrReplaceBackwardFill: OutlierIqrReplace(col, "bfill"); break;
                case CleaningStrategy.IqrClip: OutlierIqrClip(col); break;
                case CleaningStrategy.IqrRemove: OutlierIqrRemove(col); break;
                case CleaningStrategy.ZScoreReplaceMean: OutlierZScoreReplace(col, "mean"); break;
                case CleaningStrategy.ZScoreReplaceMedian: OutlierZScoreReplace(col, "median"); break;
                case CleaningStrategy.ZScoreReplaceMode: OutlierZScoreReplace(col, "mode"); break;
                case CleaningStrategy.ZScoreClip: OutlierZScoreClip(col); break;
                case CleaningStrategy.Winsorize: OutlierWinsorize(col); break;
            }
        }

        /// <summary>
        /// Fences are q1 − 1.5·IQR and q3 + 1.5·IQR from interpolated quartiles: with q1 = 10 and
        /// q3 = 20, values below −5 or above 35 become NULL. The replacement fill then targets
        /// every NULL in the column, so cells that were already empty are filled too. Its mean,
        /// median or mode is computed without the removed outliers.
        /// </summary>
        private void OutlierIqrReplace(string col, string replaceWith)
        {
            // First null out the outlier values
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = NULL
                    WHERE {Q(col)} IS NOT NULL
                    AND (
                        {Q(col)} < (SELECT q1 - 1.5*(q3-q1) FROM (
                            SELECT PERCENTILE_CONT(0.25) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q1,
                                   PERCENTILE_CONT(0.75) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q3
                            FROM {Q(WorkTable)}))
                     OR {Q(col)} > (SELECT q3 + 1.5*(q3-q1) FROM (
                            SELECT PERCENTILE_CONT(0.25) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q1,
                                   PERCENTILE_CONT(0.75) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q3
                            FROM {Q(WorkTable)})))");

            // Then fill the nulled cells with the chosen strategy
            ApplyReplacement(col, replaceWith);
        }

        /// <summary>
        /// Flags values more than three standard deviations from the column mean: with mean 50 and
        /// deviation 10, anything below 20 or above 80 is nulled. NULLIF turns a zero deviation
        /// into NULL, so a constant column matches no rows instead of dividing by zero.
        /// </summary>
        private void OutlierZScoreReplace(string col, string replaceWith)
        {
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = NULL
                    WHERE {Q(col)} IS NOT NULL
                    AND ABS(({Q(col)} - (SELECT AVG({Q(col)}) FROM {Q(WorkTable)})) /
                        NULLIF((SELECT STDDEV({Q(col)}) FROM {Q(WorkTable)}), 0)) > 3");
            ApplyReplacement(col, replaceWith);
        }

        private void ApplyReplacement(string col, string replaceWith)
        {
            // The keys are the literals passed by ApplyOutlier; any other string leaves the nulled
            // cells empty.
            switch (replaceWith)
            {
                case "mean": FillAggregate(col, "AVG"); break;
                case "median": FillMedian(col); break;
                case "mode": FillMode(col); break;
                case "ffill": FillForward(col); break;
                case "bfill": FillBackward(col); break;
            }
        }

        // ---- fill helpers -------------------------------------------

        private void FillAggregate(string col, string func)
        {
            // TRY_CAST turns non-numeric text into NULL so the aggregate skips it. If no value
            // converts, the subquery yields NULL and the empty cells stay empty. The aggregate
            // reflects the table as earlier steps left it.
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = (
                        SELECT {func}(TRY_CAST({Q(col)} AS DOUBLE))
                        FROM {Q(WorkTable)}
                        WHERE {Q(col)} IS NOT NULL)
                    WHERE {Q(col)} IS NULL");
        }

        private void FillMedian(string col)
        {
            // PERCENTILE_CONT interpolates, so an even count yields a midpoint: values 1, 2, 3, 10
            // fill with 2.5.
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = (
                        SELECT PERCENTILE_CONT(0.5) WITHIN GROUP
                            (ORDER BY TRY_CAST({Q(col)} AS DOUBLE))
                        FROM {Q(WorkTable)}
                        WHERE {Q(col)} IS NOT NULL)
                    WHERE {Q(col)} IS NULL");
        }

        private void FillMode(string col)
        {
            // Fills with the most frequent non-null value, as text. Tied counts are not ordered
            // further, so which tied value wins is not fixed.
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = (
                        SELECT CAST({Q(col)} AS VARCHAR)
                        FROM {Q(WorkTable)}
                        WHERE {Q(col)} IS NOT NULL
                        GROUP BY {Q(col)}
                        ORDER BY COUNT(*) DESC
                        LIMIT 1)
                    WHERE {Q(col)} IS NULL");
        }

        /// <summary>
        /// The carried value comes from a window function, so the table is rebuilt. Each row takes
        /// the last non-null value at or before it, so 5, NULL, NULL, 8 becomes 5, 5, 5, 8, while
        /// nulls before the first value stay NULL. Order is whatever ROW_NUMBER assigns over the
        /// unordered scan.
        /// </summary>
        private void FillForward(string col)
        {
            Exec($@"CREATE OR REPLACE TABLE {Q($"{WorkTable}_ff")} AS
                    SELECT * REPLACE(
                        LAST_VALUE({Q(col)} IGNORE NULLS)
                            OVER (ORDER BY rowid
                                  ROWS BETWEEN UNBOUNDED PRECEDING
                                           AND CURRENT ROW)
                        AS {Q(col)})
                    FROM (SELECT *, ROW_NUMBER() OVER () AS rowid
                          FROM {Q(WorkTable)})");
            // The rebuilt copy takes over the original name, which later steps and GetColumns
            // depend on.
            Exec($"DROP TABLE {Q(WorkTable)}");
            Exec($"ALTER TABLE {Q($"{WorkTable}_ff")} RENAME TO {Q(WorkTable)}");
            // Drops the helper rowid column; a failure is swallowed so the fill still stands.
            try { Exec($"ALTER TABLE {Q(WorkTable)} DROP COLUMN rowid"); } catch { }
        }

        /// <summary>
        /// Mirror of FillForward: each row takes the first non-null value at or after it. NULL, 5,
        /// NULL, 8 becomes 5, 5, 8, 8, and trailing nulls stay NULL.
        /// </summary>
        private void FillBackward(string col)
        {
            Exec($@"CREATE OR REPLACE TABLE {Q($"{WorkTable}_bf")} AS
                    SELECT * REPLACE(
                        FIRST_VALUE({Q(col)} IGNORE NULLS)
                            OVER (ORDER BY rowid
                                  ROWS BETWEEN CURRENT ROW
                                           AND UNBOUNDED FOLLOWING)
                        AS {Q(col)})
                    FROM (SELECT *, ROW_NUMBER() OVER () AS rowid
                          FROM {Q(WorkTable)})");
            Exec($"DROP TABLE {Q(WorkTable)}");
            Exec($"ALTER TABLE {Q($"{WorkTable}_bf")} RENAME TO {Q(WorkTable)}");
            try { Exec($"ALTER TABLE {Q(WorkTable)} DROP COLUMN rowid"); } catch { }
        }

        private void FillLinear(string col)
        {
            // prev_rn and next_rn are the nearest non-null row numbers on each side; on a non-null
            // row both equal rn, and the first CASE branch returns the cell as is. Rows 1 to 4
            // holding 10, NULL, NULL, 16 give row 2 = 10 + 6·1/3 = 12 and row 3 = 14. End gaps
            // copy their single neighbour. A neighbour that fails TRY_CAST counts as having no
            // value. Filled cells are written as VARCHAR.
            Exec($@"CREATE OR REPLACE TABLE {Q($"{WorkTable}_li")} AS
                WITH numbered AS (
                    SELECT *, ROW_NUMBER() OVER () AS rn FROM {Q(WorkTable)}
                ),
                filled AS (
                    SELECT *,
                        MAX(CASE WHEN {Q(col)} IS NOT NULL THEN rn END)
                            OVER (ORDER BY rn ROWS BETWEEN UNBOUNDED PRECEDING
                                      AND CURRENT ROW) AS prev_rn,
                        MIN(CASE WHEN {Q(col)} IS NOT NULL THEN rn END)
                            OVER (ORDER BY rn ROWS BETWEEN CURRENT ROW
                                      AND UNBOUNDED FOLLOWING) AS next_rn
                    FROM numbered
                ),
                with_vals AS (
                    SELECT f.*,
                        (SELECT TRY_CAST({Q(col)} AS DOUBLE)
                         FROM numbered n WHERE n.rn = f.prev_rn) AS prev_val,
                        (SELECT TRY_CAST({Q(col)} AS DOUBLE)
                         FROM numbered n WHERE n.rn = f.next_rn) AS next_val
                    FROM filled f
                )
                SELECT * REPLACE(
                    CASE
                        WHEN {Q(col)} IS NOT NULL THEN {Q(col)}
                        WHEN prev_val IS NOT NULL AND next_val IS NOT NULL
                            THEN CAST(prev_val + (next_val - prev_val) *
                                 (rn - prev_rn)::DOUBLE /
                                 (next_rn - prev_rn) AS VARCHAR)
                        WHEN prev_val IS NOT NULL THEN CAST(prev_val AS VARCHAR)
                        WHEN next_val IS NOT NULL THEN CAST(next_val AS VARCHAR)
                        ELSE {Q(col)}
                    END AS {Q(col)})
                FROM with_vals");
            Exec($"DROP TABLE {Q(WorkTable)}");
            Exec($"ALTER TABLE {Q($"{WorkTable}_li")} RENAME TO {Q(WorkTable)}");
            // Removes the CTE helper columns that SELECT * carried through; each drop is tried
            // separately and its errors are swallowed.
            foreach (var c in new[] { "rn", "prev_rn", "next_rn", "prev_val", "next_val" })
                try { Exec($"ALTER TABLE {Q(WorkTable)} DROP COLUMN {Q(c)}"); } catch { }
        }

        private void FillConstant(string col, string value)
        {
            // Doubling single quotes keeps the value inside its SQL literal: it's is written as
            // 'it''s'.
            var escaped = value.Replace("'", "''");
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = '{escaped}'
                    WHERE {Q(col)} IS NULL");
        }

        private void CleanText(string col)
        {
            // Upper-cases the first character, lower-cases the rest, collapses whitespace runs to
            // one space, then trims: 'hELLO   wORLD' becomes 'Hello world'.
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = TRIM(REGEXP_REPLACE(
                        UPPER(SUBSTRING({Q(col)},1,1)) ||
                        LOWER(SUBSTRING({Q(col)},2)),
                        '\s+', ' ', 'g'))
                    WHERE {Q(col)} IS NOT NULL");
        }

        /// <summary>
        /// Maps the most frequent value to '1' and the second to '0'. The UPDATE has no WHERE, so
        /// every other value becomes NULL. With fewer than two distinct non-null values the column
        /// is left unchanged; tied counts give no fixed order.
        /// </summary>
        private void EncodeBinary(string col)
        {
            var vals = new List<string>();
            Stream($@"SELECT CAST({Q(col)} AS VARCHAR) AS val
                      FROM {Q(WorkTable)}
                      WHERE {Q(col)} IS NOT NULL
                      GROUP BY {Q(col)}
                      ORDER BY COUNT(*) DESC LIMIT 2", r => vals.Add(r[0]?.ToString()));
            if (vals.Count < 2) return;
            var v0 = vals[0].Replace("'", "''"); var v1 = vals[1].Replace("'", "''");
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = CASE
                        WHEN CAST({Q(col)} AS VARCHAR) = '{v0}' THEN '1'
                        WHEN CAST({Q(col)} AS VARCHAR) = '{v1}' THEN '0'
                        ELSE NULL END");
        }

        /// <summary>
        /// Replaces the column with one 0/1 column per distinct non-null value, sorted as text and
        /// named column_value with spaces turned into underscores. For example, Color holding Blue
        /// and Dark Red becomes Color_Blue and Color_Dark_Red. The other columns keep their order
        /// ahead of the new ones, and a NULL source cell gets 0 in each.
        /// </summary>
        private void EncodeOneHot(string col)
        {
            var cats = new List<string>();
            Stream($@"SELECT DISTINCT CAST({Q(col)} AS VARCHAR)
                      FROM {Q(WorkTable)} WHERE {Q(col)} IS NOT NULL
                      ORDER BY 1", r => cats.Add(r[0]?.ToString()));
            if (cats.Count == 0) return;
            var sel = GetColumns();
            var sb = new StringBuilder($"CREATE OR REPLACE TABLE {Q($"{WorkTable}_ohe")} AS SELECT ");
            foreach (var c in sel.Where(c => c != col)) sb.Append($"{Q(c)}, ");
            foreach (var cat in cats)
            {
                var escaped = cat.Replace("'", "''");
                var newCol = $"{col}_{cat}".Replace(" ", "_");
                sb.Append($"CASE WHEN CAST({Q(col)} AS VARCHAR) = '{escaped}' THEN 1 ELSE 0 END AS {Q(newCol)}, ");
            }
            // TrimEnd strips the trailing ', ' left by the last appended column.
            var sql = sb.ToString().TrimEnd(',', ' ') + $" FROM {Q(WorkTable)}";
            Exec(sql); Exec($"DROP TABLE {Q(WorkTable)}");
            Exec($"ALTER TABLE {Q($"{WorkTable}_ohe")} RENAME TO {Q(WorkTable)}");
        }

        /// <summary>
        /// Numbers distinct values from 0 in text sort order, so a, b, c become '0', '1', '2', and
        /// '10' sorts before '9'. NULL stays NULL through the ELSE branch.
        /// </summary>
        private void EncodeLabel(string col)
        {
            var cats = new List<string>();
            Stream($@"SELECT DISTINCT CAST({Q(col)} AS VARCHAR)
                      FROM {Q(WorkTable)} WHERE {Q(col)} IS NOT NULL ORDER BY 1", r => cats.Add(r[0]?.ToString()));
            if (cats.Count == 0) return;
            var sb = new StringBuilder($"UPDATE {Q(WorkTable)} SET {Q(col)} = CASE ");
            for (var i = 0; i < cats.Count; i++)
            {
                var escaped = cats[i].Replace("'", "''");
                sb.Append($"WHEN CAST({Q(col)} AS VARCHAR) = '{escaped}' THEN '{i}' ");
            }
            sb.Append("ELSE NULL END");
            Exec(sb.ToString());
        }

        // ---- outlier helpers ----------------------------------------

        private void OutlierIqrClip(string col)
        {
            // Touches only cells beyond the IQR fences, pulling each to the nearer fence. With
            // fences −5 and 35, 50 becomes 35 and −20 becomes −5; in-range cells keep their exact
            // value.
            Exec($@"UPDATE {Q(WorkTable)}
                    SET {Q(col)} = (
                        WITH s AS (
                            SELECT
                                PERCENTILE_CONT(0.25) WITHIN GROUP
                                    (ORDER BY {Q(col)}) AS q1,
                                PERCENTILE_CONT(0.75) WITHIN GROUP
                                    (ORDER BY {Q(col)}) AS q3
                            FROM {Q(WorkTable)}
                        )
                        SELECT GREATEST(q1 - 1.5*(q3-q1),
                                   LEAST(q3 + 1.5*(q3-q1), {Q(col)}))
                        FROM s
                    )
                    WHERE {Q(col)} IS NOT NULL
                    AND (
                        {Q(col)} < (SELECT q1 - 1.5*(q3-q1) FROM (
                            SELECT PERCENTILE_CONT(0.25) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q1,
                                   PERCENTILE_CONT(0.75) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q3
                            FROM {Q(WorkTable)}))
                     OR {Q(col)} > (SELECT q3 + 1.5*(q3-q1) FROM (
                            SELECT PERCENTILE_CONT(0.25) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q1,
                                   PERCENTILE_CONT(0.75) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q3
                            FROM {Q(WorkTable)}))
                    )");
        }

        /// <summary>
        /// Clamps every cell of the column to its interpolated 5th and 95th percentiles. The table
        /// is rebuilt by cross-joining against the one-row percentile CTE. GetColumns supplies the
        /// select list in ordinal order so column positions survive the rebuild.
        /// </summary>
        private void OutlierWinsorize(string col)
        {
            var allCols = GetColumns();
            var selectList = allCols.Select(c =>
                c == col
                ? $"GREATEST(p.p05, LEAST(p.p95, {Q(c)})) AS {Q(c)}"
                : Q(c)).ToList();

            Exec($@"CREATE OR REPLACE TABLE {Q($"{WorkTable}_ws")} AS
            WITH p AS (
                SELECT
                    PERCENTILE_CONT(0.05) WITHIN GROUP
                        (ORDER BY {Q(col)}) AS p05,
                    PERCENTILE_CONT(0.95) WITHIN GROUP
                        (ORDER BY {Q(col)}) AS p95
                FROM {Q(WorkTable)}
            )
            SELECT {string.Join(", ", selectList)}
            FROM {Q(WorkTable)}, p");

            Exec($"DROP TABLE {Q(WorkTable)}");
            Exec($"ALTER TABLE {Q($"{WorkTable}_ws")} RENAME TO {Q(WorkTable)}");
        }

        /// <summary>
        /// Same rebuild pattern as OutlierWinsorize, with bounds at the mean plus or minus three
        /// standard deviations: mean 50 and deviation 10 clamp values to 20 through 80.
        /// </summary>
        private void OutlierZScoreClip(string col)
        {
            var allCols = GetColumns();
            var selectList = allCols.Select(c =>
                c == col
                ? $"GREATEST(s.mu - 3*s.sigma, LEAST(s.mu + 3*s.sigma, {Q(c)})) AS {Q(c)}"
                : Q(c)).ToList();

            Exec($@"CREATE OR REPLACE TABLE {Q($"{WorkTable}_zs")} AS
            WITH s AS (
                SELECT AVG({Q(col)})    AS mu,
                       STDDEV({Q(col)}) AS sigma
                FROM {Q(WorkTable)}
            )
            SELECT {string.Join(", ", selectList)}
            FROM {Q(WorkTable)}, s");

            Exec($"DROP TABLE {Q(WorkTable)}");
            Exec($"ALTER TABLE {Q($"{WorkTable}_zs")} RENAME TO {Q(WorkTable)}");
        }
        /// <summary>
        /// Deletes whole rows whose value lies beyond the IQR fences, so the cleaned table can be
        /// shorter than the input. Those rows appear in neither the preview samples nor the
        /// changed-row count.
        /// </summary>
        private void OutlierIqrRemove(string col)
        {
            Exec($@"DELETE FROM {Q(WorkTable)}
                    WHERE {Q(col)} IS NOT NULL
                    AND (
                        {Q(col)} < (SELECT q1 - 1.5*(q3-q1) FROM (
                            SELECT PERCENTILE_CONT(0.25) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q1,
                                   PERCENTILE_CONT(0.75) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q3
                            FROM {Q(WorkTable)}))
                     OR {Q(col)} > (SELECT q3 + 1.5*(q3-q1) FROM (
                            SELECT PERCENTILE_CONT(0.25) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q1,
                                   PERCENTILE_CONT(0.75) WITHIN GROUP
                                (ORDER BY {Q(col)}) AS q3
                            FROM {Q(WorkTable)}))
                    )");
        }
        private List<string> GetColumns()
        {
            var cols = new List<string>();
            // Reads column names in ordinal order from the catalog. The table name here is a
            // literal that matches WorkTable.
            Stream(@"SELECT column_name FROM information_schema.columns WHERE table_name='__clean_work__' ORDER BY ordinal_position",
                r => cols.Add(r[0]?.ToString()));
            return cols;
        }

        // ---- helpers ------------------------------------------------

        private static CleanedData TableToCleanedData(DataTable table)
        {
            // DBNull cells become plain nulls; columns and values keep the DataTable's order.
            var data = new CleanedData
            {
                Columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList(),
                Rows = new List<List<object>>()
            };
            foreach (DataRow row in table.Rows)
            {
                var r = new List<object>();
                foreach (var val in row.ItemArray)
                    r.Add(val == DBNull.Value ? null : (object)val);
                data.Rows.Add(r);
            }
            return data;
        }

        private static CleaningResult BuildPreview(
            List<Dictionary<string, object>> original,
            CleanedData cleaned,
            List<ColumnCleaningRecommendation> actions)
        {
            // Lists every column named by a selected action, whether or not any cell changed. A
            // column that no longer exists, such as one replaced by one-hot encoding, is skipped
            // below.
            var columnsChanged = actions
                .Where(a => a.EffectiveStrategy.HasValue || a.EffectiveOutlierStrategy.HasValue)
                .Select(a => a.ColumnName).Distinct().ToList();

            var samples = new List<CleaningPreviewSample>();
            int rowsChanged = 0;
            var cols = cleaned.Columns.Select((c, i) => (c, i))
                .ToDictionary(x => x.c, x => x.i);

            for (var i = 0; i < cleaned.Rows.Count; i++)
            {
                var r = Convert.ToInt32(cleaned.Rows[i][cols["__row__"]]);   // the row's place before any row was removed
                // Row reports the source index plus two, so index 0 is shown as 2.
                var s = new CleaningPreviewSample { Row = r + 2, Changes = new() };
                var changed = false;
                foreach (var colName in columnsChanged)
                {
                    if (!cols.ContainsKey(colName)) continue;
                    var before = original[r].ContainsKey(colName) ? original[r][colName] : null;
                    var after = cleaned.Rows[i][cols[colName]];
                    // Compares text forms with null treated as empty, so values that differ only
                    // in type but print the same count as unchanged.
                    if ((before?.ToString() ?? "") != (after?.ToString() ?? ""))
                    {
                        s.Changes[colName] = new CellChange { Before = before, After = after };
                        changed = true;
                    }
                }
                // Only rows with at least one differing cell become samples, so rowsChanged always
                // equals the sample count.
                if (changed) { samples.Add(s); rowsChanged++; }
            }

            return new CleaningResult
            {
                Status = "ok",
                Preview = new CleaningPreview
                {
                    RowsChanged = rowsChanged,
                    ColumnsChanged = columnsChanged,
                    Samples = samples
                }
            };
        }

        private static CleaningMetrics BuildMetrics(
            List<Dictionary<string, object>> original, CleanedData cleaned)
        {
            // Both percentages divide by the input cell count, although encoding or row removal
            // can change the number of cells after cleaning. For example, 30 input cells with 3
            // missing give MissingBefore 10. Null or whitespace-only values count as missing, and
            // an empty input yields 0 for both.
            int missingBefore = 0, missingAfter = 0, total = 0;
            foreach (var row in original)
                foreach (var v in row.Values)
                { total++; if (v == null || string.IsNullOrWhiteSpace(v.ToString())) missingBefore++; }
            foreach (var row in cleaned.Rows)
                foreach (var v in row)
                    if (v == null || string.IsNullOrWhiteSpace(v?.ToString())) missingAfter++;

            return new CleaningMetrics
            {
                MissingBefore = total > 0 ? 100.0 * missingBefore / total : 0,
                MissingAfter = total > 0 ? 100.0 * missingAfter / total : 0
            };
        }

        private static CleaningResult Error(string msg) => new() { Status = "error", Error = msg };
        /// <summary>
        /// Returned when nothing is selected: a success with no columns and no rows, not the input
        /// echoed back.
        /// </summary>
        private static CleaningResult Empty() => new()
        {
            Status = "ok",
            CleanedData = new CleanedData { Columns = new(), Rows = new() }
        };

        private void Exec(string sql) => _executor.ExecuteNonQuery(sql);
        private void Stream(string sql, Action<IDataReader> onRow) => _executor.ExecuteStreaming(sql, onRow);
        /// <summary>
        /// Identifier quoting is delegated to the executor's Q and applied to every table and
        /// column name in the SQL here.
        /// </summary>
        private static string Q(string id) => NativeDuckDbExecutor.Q(id);

        /// <summary>
        /// Disposes the executor before the connection it wraps; the work table lives only in that
        /// connection's in-memory database.
        /// </summary>
        public void Dispose()
        {
            _executor?.Dispose();
            _connection?.Dispose();
        }
    }
}
