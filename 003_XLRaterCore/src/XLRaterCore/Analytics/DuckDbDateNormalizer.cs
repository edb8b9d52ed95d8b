using System;
using System.Data;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Post-load normalizer that converts Excel date serial numbers stored as numeric text
    /// into ISO date strings. Runs after Excel data is loaded into DuckDB.
    /// Only converts columns where a meaningful fraction of values are date-like (1–60000 range).
    /// </summary>
    public sealed class DuckDbDateNormalizer
    {
        private readonly NativeDuckDbExecutor _executor;

        public DuckDbDateNormalizer(NativeDuckDbExecutor executor)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        }

        /// <summary>
        /// Scans all VARCHAR columns of the given table and converts those that look like
        /// Excel date serial numbers (within the date-like range) to ISO date strings.
        /// </summary>
        public void NormalizeDateColumns(string tableName)
        {
            // A blank table name is ignored without error.
            if (string.IsNullOrWhiteSpace(tableName)) return;
            try
            {
                // The table name goes in as a SQL string literal, so single quotes are doubled.
                // Only VARCHAR columns are candidates.
                DuckDbResult cols = _executor.Execute(
                    $"SELECT column_name FROM information_schema.columns " +
                    $"WHERE table_name = '{tableName.Replace("'", "''")}' AND data_type = 'VARCHAR'");

                // If the schema query fails, the table is left unchanged.
                if (!cols.IsSuccess) return;

                foreach (DataRow row in cols.Table.Rows)
                {
                    string col = row[0]?.ToString();
                    if (string.IsNullOrEmpty(col)) continue;
                    if (IsExcelDateColumn(tableName, col))
                        ConvertColumn(tableName, col);
                }
            }
            catch { /* non-fatal */ }
        }

        private bool IsExcelDateColumn(string table, string col)
        {
            try
            {
                string tQ = NativeDuckDbExecutor.Q(table);
                string cQ = NativeDuckDbExecutor.Q(col);
                DuckDbResult r = _executor.Execute(
                    $"SELECT COUNT(*) FILTER (WHERE {cQ} IS NOT NULL) AS total, " +
                    $"COUNT(*) FILTER (WHERE TRY_CAST({cQ} AS DOUBLE) BETWEEN 1 AND 60000) AS date_like " +
                    $"FROM {tQ}");

                if (!r.IsSuccess || r.Table.Rows.Count == 0) return false;

                long total    = Convert.ToInt64(r.Table.Rows[0]["total"]);
                long dateLike = Convert.ToInt64(r.Table.Rows[0]["date_like"]);
                // At least 60% of non-null values must be numbers from 1 to 60000. For example, 70
                // of 100 gives 0.7 and the column is converted, while 50 of 100 is not. A column
                // with no non-null values never qualifies, which also avoids dividing by zero.
                return total > 0 && (double)dateLike / total >= 0.6;
            }
            catch { return false; }
        }

        private void ConvertColumn(string table, string col)
        {
            try
            {
                string tQ     = NativeDuckDbExecutor.Q(table);
                string cQ     = NativeDuckDbExecutor.Q(col);
                string tmpQ   = NativeDuckDbExecutor.Q(col + "_xldate_tmp");
                // The new value is built in a temporary column, the original is dropped and the
                // temporary one takes its name. The column keeps its name but ends up last in
                // column order.
                _executor.ExecuteNonQuery($"ALTER TABLE {tQ} ADD COLUMN {tmpQ} VARCHAR");

                _executor.ExecuteNonQuery(
                    $"UPDATE {tQ} SET {tmpQ} = " +
                    $"CASE WHEN TRY_CAST({cQ} AS DOUBLE) BETWEEN 1 AND 60000 " +
                    $"THEN STRFTIME(DATE '1899-12-30' + INTERVAL (CAST({cQ} AS INTEGER)) DAY, '%Y-%m-%d') " +
                    $"ELSE {cQ} END");

                _executor.ExecuteNonQuery($"ALTER TABLE {tQ} DROP COLUMN {cQ}");
                _executor.ExecuteNonQuery($"ALTER TABLE {tQ} RENAME COLUMN {tmpQ} TO {cQ}");
            }
            catch { /* non-fatal */ }
        }
    }
}
