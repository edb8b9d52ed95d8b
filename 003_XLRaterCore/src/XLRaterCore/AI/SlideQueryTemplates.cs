/*
 * Builds a text block of ready-made SQL queries from a DataProfile, adding one section for each
 * slide kind whose column needs the profile meets. The sections are a totals query, a monthly
 * trend with month-over-month change, an actual-versus-target comparison and a per-category
 * outlier query. Each section uses the first qualifying column of its kind, wraps table and column
 * names in double quotes and uses TRY_CAST so non-numeric cells become NULL. The SQL relies on
 * strftime, epoch_ms and window functions in DuckDB's dialect.
 */
using System.Linq;
using System.Text;

namespace XLRaterCore.AI
{
    public static class SlideQueryTemplates
    {
        /// <summary>
        /// profile must be non-null. When no section applies, the result holds only the heading and
        /// table lines.
        /// </summary>
        public static string GetMandatoryQueriesBlock(DeckDataProfiler.DataProfile profile, string tableName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("MANDATORY QUERIES FOR THIS DATASET:");
            sb.AppendLine("Primary table: " + tableName + "  |  alias: t");
            sb.AppendLine();

            if (profile.NumericColumns.Count > 0)
            {
                sb.AppendLine("For KpiDashboard — run this totals query:");
                // Only the first four numeric columns are summed, each aliased with a _total
                // suffix, next to a row count.
                var sums = profile.NumericColumns.Take(4)
                    .Select(col => "SUM(TRY_CAST(t.\"" + col + "\" AS DOUBLE)) AS \"" + col + "_total\"");
                sb.AppendLine("SELECT COUNT(*) AS record_count, " + string.Join(", ", sums));
                sb.AppendLine("FROM \"" + tableName + "\" t");
                sb.AppendLine();
            }

            if (profile.DateColumns.Count > 0 && profile.NumericColumns.Count > 0)
            {
                string dateCol = profile.DateColumns[0];
                string numCol = profile.NumericColumns[0];
                sb.AppendLine("For line Chart — run this time trend query:");
                sb.AppendLine("WITH monthly AS (");
                // The date column is converted arithmetically: a fixed offset is subtracted and
                // days are scaled to milliseconds (86,400,000 per day) for epoch_ms, then
                // formatted as year-month. The column therefore has to hold numeric day values
                // rather than date strings.
                sb.AppendLine("  SELECT strftime(epoch_ms(CAST((t.\"" + dateCol + "\" - 25569) * 86400000 AS BIGINT)), '%Y-%m') AS period,");
                sb.AppendLine("         SUM(TRY_CAST(t.\"" + numCol + "\" AS DOUBLE)) AS total");
                sb.AppendLine("  FROM \"" + tableName + "\" t GROUP BY 1)");
                sb.AppendLine("SELECT period, total,");
                // mom_pct is the percent change from the previous period, e.g. 100 then 120 gives
                // 20.0. The first period has no previous total and gets NULL, and NULLIF turns a
                // zero previous total into NULL instead of a division by zero.
                sb.AppendLine("       LAG(total) OVER (ORDER BY period) AS prev_total,");
                sb.AppendLine("       ROUND((total - LAG(total) OVER (ORDER BY period)) * 100.0 /");
                sb.AppendLine("         NULLIF(LAG(total) OVER (ORDER BY period), 0), 1) AS mom_pct");
                sb.AppendLine("FROM monthly ORDER BY period");
                sb.AppendLine();
            }

            if (profile.PotentialTargetColumns.Count > 0 && profile.NumericColumns.Count > 0)
            {
                // Actual is simply the first numeric column. vs_target_pct is (actual / target -
                // 1) × 100, so 110 against 100 gives 10.0.
                string actualCol = profile.NumericColumns[0];
                string targetCol = profile.PotentialTargetColumns[0];
                sb.AppendLine("For Comparison slide (Actual vs Target) — run this query:");
                sb.AppendLine("SELECT SUM(TRY_CAST(t.\"" + actualCol + "\" AS DOUBLE)) AS actual,");
                sb.AppendLine("       SUM(TRY_CAST(t.\"" + targetCol + "\" AS DOUBLE)) AS target,");
                sb.AppendLine("       ROUND((SUM(TRY_CAST(t.\"" + actualCol + "\" AS DOUBLE)) /");
                sb.AppendLine("         NULLIF(SUM(TRY_CAST(t.\"" + targetCol + "\" AS DOUBLE)), 0) - 1) * 100, 1) AS vs_target_pct");
                sb.AppendLine("FROM \"" + tableName + "\" t");
                sb.AppendLine();
            }

            if (profile.NumericColumns.Count > 0 && profile.CategoricalColumns.Count > 0)
            {
                string numCol = profile.NumericColumns[0];
                string catCol = profile.CategoricalColumns[0];
                sb.AppendLine("For Insights slide (anomaly detection) — run this outlier query:");
                // Compares each category's mean with the overall mean in standard deviations.
                // stats is a single row cross-joined onto every row, which is why its columns
                // appear in the GROUP BY. Only categories beyond 1.5 are kept: overall mean 100,
                // deviation 20 and category mean 140 give a z_score of 2.0.
                sb.AppendLine("WITH stats AS (");
                sb.AppendLine("  SELECT AVG(TRY_CAST(t.\"" + numCol + "\" AS DOUBLE)) AS avg_val,");
                sb.AppendLine("         STDDEV(TRY_CAST(t.\"" + numCol + "\" AS DOUBLE)) AS std_val");
                sb.AppendLine("  FROM \"" + tableName + "\" t)");
                sb.AppendLine("SELECT t.\"" + catCol + "\",");
                sb.AppendLine("       AVG(TRY_CAST(t.\"" + numCol + "\" AS DOUBLE)) AS cat_avg,");
                sb.AppendLine("       ROUND((AVG(TRY_CAST(t.\"" + numCol + "\" AS DOUBLE)) - s.avg_val) /");
                sb.AppendLine("         NULLIF(s.std_val, 0), 2) AS z_score");
                sb.AppendLine("FROM \"" + tableName + "\" t, stats s");
                sb.AppendLine("GROUP BY t.\"" + catCol + "\", s.avg_val, s.std_val");
                sb.AppendLine("HAVING ABS(z_score) > 1.5 ORDER BY ABS(z_score) DESC");
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
