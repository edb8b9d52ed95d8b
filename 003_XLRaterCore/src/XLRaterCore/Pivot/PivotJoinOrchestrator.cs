/*
 * Builds and runs DuckDB SQL that materialises a join of two tables into a fixed result table,
 * then reports its row count. ExecuteJoin checks its arguments, normalises the join type against a
 * fixed allow-list and reads the right table's columns. It prefixes each of those columns with
 * "t2_" and returns the generated SQL with the count. ExecuteJoinSql takes such saved SQL, drops
 * any existing table or view of the result name and reruns it. Both methods call InvalidateTable
 * on the executor after a successful run, and both report zero rows when the count query fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XLRaterCore.Analytics;

namespace XLRaterCore.Pivot
{
    /// <summary>
    /// Executes a DuckDB SQL JOIN between two registered tables and
    /// stores the result as the "__joined__" table.
    /// </summary>
    public static class PivotJoinOrchestrator
    {
        /// <summary>
        /// Written into SQL without escaping; it contains no double quote, so it stays valid inside
        /// a quoted identifier.
        /// </summary>
        public const string JoinedTableName = "__joined__";

        /// <summary>
        /// Compared after normalisation below, so the case-insensitive comparer is a second guard
        /// rather than the only one.
        /// </summary>
        private static readonly HashSet<string> AllowedJoinTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "JOIN", "INNER JOIN",
                "LEFT JOIN", "LEFT OUTER JOIN",
                "RIGHT JOIN", "RIGHT OUTER JOIN",
                "FULL JOIN", "FULL OUTER JOIN",
                "SEMI JOIN", "ANTI JOIN"
            };

        /// <summary>
        /// Executes the join into the joined table.
        /// Returns (rowCount, joinSql).
        /// </summary>
        public static (int RowCount, string JoinSql) ExecuteJoin(
            NativeDuckDbExecutor executor,
            string table1, string table2,
            string joinType,
            string table1Key, string table2Key)
        {
            // The two tables and two key columns are required; only the join type has a default.
            if (string.IsNullOrWhiteSpace(table1))
                throw new ArgumentException("table1 required");
            if (string.IsNullOrWhiteSpace(table2))
                throw new ArgumentException("table2 required");
            if (string.IsNullOrWhiteSpace(table1Key))
                throw new ArgumentException("table1Key required");
            if (string.IsNullOrWhiteSpace(table2Key))
                throw new ArgumentException("table2Key required");
            // A blank join type falls back to a left join, keeping every row of the first table.
            if (string.IsNullOrWhiteSpace(joinType))
                joinType = "LEFT JOIN";

            // Splitting with an empty separator array splits on any whitespace, so "left   outer
            // join" becomes "LEFT OUTER JOIN" before the lookup.
            joinType = string.Join(" ", joinType.Split(
                new char[0], StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
            // The join type is pasted into the SQL verbatim, so only listed keywords are let
            // through.
            if (!AllowedJoinTypes.Contains(joinType))
                throw new ArgumentException("Unsupported join type.");

            // Build the SQL join
            // t2 columns are aliased as t2_<colname> to avoid ambiguity
            var t2Cols = DuckDbPivotEngine.GetColumns(executor, table2);

            // Build select list: all of t1, t2 cols aliased
            var selectCols = new List<string> { "t1.*" };

            // Every right-side column is aliased, giving for example column "amt" as "t2_amt" next
            // to t1.* without clashing with a left column of the same name.
            foreach (var col in t2Cols)
            {
                // Semi and anti joins expose only left-side columns
                if (joinType == "SEMI JOIN" || joinType == "ANTI JOIN")
                    break;

                // Skip the right-side key column if it's the same as left
                if (col.Equals(table2Key, StringComparison.OrdinalIgnoreCase) &&
                    table1Key.Equals(table2Key, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Doubling embedded quotes keeps a name such as a"b inside one quoted identifier.
                string safe = col.Replace("\"", "\"\"");
                selectCols.Add($"t2.\"{safe}\" AS \"t2_{safe}\"");
            }

            string t1Safe = table1.Replace("\"", "\"\"");
            string t2Safe = table2.Replace("\"", "\"\"");
            string k1Safe = table1Key.Replace("\"", "\"\"");
            string k2Safe = table2Key.Replace("\"", "\"\"");

            // For tables A and B keyed on id this yields CREATE OR REPLACE TABLE "__joined__" AS
            // SELECT t1.*, t2."x" AS "t2_x" FROM "A" t1 LEFT JOIN "B" t2 ON t1."id" = t2."id".
            string sql =
                $"CREATE OR REPLACE TABLE \"{JoinedTableName}\" AS\n" +
                $"SELECT {string.Join(", ", selectCols)}\n" +
                $"FROM \"{t1Safe}\" t1\n" +
                $"{joinType} \"{t2Safe}\" t2\n" +
                $"  ON t1.\"{k1Safe}\" = t2.\"{k2Safe}\"";

            var result = executor.Execute(sql);

            // The executor's error text is carried in the exception so callers can show why the
            // join failed.
            if (!result.IsSuccess)
                throw new Exception($"Join failed: {result.Error}");

            // Runs only after a successful create; a failed join throws before the executor is
            // told the result table changed.
            executor.InvalidateTable(JoinedTableName);

            // Count rows
            var countResult = executor.Execute(
                $"SELECT COUNT(*) FROM \"{JoinedTableName}\"");

            // A failed or empty count query yields 0 instead of throwing, so the join itself still
            // counts as successful.
            int rowCount = countResult.IsSuccess && countResult.Table.Rows.Count > 0
                ? Convert.ToInt32(countResult.Table.Rows[0][0])
                : 0;

            // The SQL is returned so it can be stored and replayed later through ExecuteJoinSql.
            return (rowCount, sql);
        }

        /// <summary>
        /// Re-executes a stored join SQL against the current registered tables.
        /// </summary>
        public static int ExecuteJoinSql(
            NativeDuckDbExecutor executor,
            string joinSql)
        {
            // Only emptiness is checked; the text is otherwise run as given.
            if (string.IsNullOrWhiteSpace(joinSql))
                throw new ArgumentException("JoinSql cannot be empty.");

            // Drop existing joined table first
            executor.Execute($"DROP TABLE IF EXISTS \"{JoinedTableName}\"");
            // Both drops run, and their results are not checked, so whichever kind of object holds
            // the name is removed before the replay creates it again.
            executor.Execute($"DROP VIEW  IF EXISTS \"{JoinedTableName}\"");

            // Replays the stored statement, which recreates the joined table from the current
            // contents of the source tables.
            var result = executor.Execute(joinSql);

            if (!result.IsSuccess)
                throw new Exception($"Join replay failed: {result.Error}");

            executor.InvalidateTable(JoinedTableName);

            var countResult = executor.Execute(
                $"SELECT COUNT(*) FROM \"{JoinedTableName}\"");

            // Same counting rule as ExecuteJoin: 0 when the count query fails or returns no row.
            return countResult.IsSuccess && countResult.Table.Rows.Count > 0
                ? Convert.ToInt32(countResult.Table.Rows[0][0])
                : 0;
        }
    }
}
