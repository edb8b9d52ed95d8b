/*
 * Fills the deck's appendix with methodology text. SummariseQueries maps each executed SQL string
 * to a one-line description by keyword. Apply writes a fixed title, plus text built from those
 * descriptions and the DataProfile, into the subtitle of the first Appendix slide. Nothing changes
 * when the plan has no Appendix slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XLRaterCore.AI
{
    public static class SmartAppendixBuilder
    {
        public static void Apply(AiDeckPlan plan,
            List<string> querySummaries,
            DeckDataProfiler.DataProfile profile)
        {
            if (plan?.Slides == null) return;
            var appendix = plan.Slides.FirstOrDefault(s => s.Type == SlideType.Appendix);
            if (appendix == null) return;

            // Any title and subtitle already on the appendix are overwritten.
            appendix.Title = "Appendix — Data & Methodology";
            appendix.Subtitle = BuildMethodologyText(querySummaries, profile);
        }

        static string BuildMethodologyText(List<string> queries, DeckDataProfiler.DataProfile profile)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("DATA SOURCES");
            // A null profile gives 0 rows and an empty numeric column list instead of an
            // exception.
            sb.AppendLine($"  Rows analysed: {profile?.RowCount ?? 0:N0}");
            if (!string.IsNullOrEmpty(profile?.DateRange))
                sb.AppendLine($"  Date range: {profile.DateRange}");
            sb.AppendLine($"  Numeric columns: {string.Join(", ", profile?.NumericColumns ?? new List<string>())}");
            sb.AppendLine();
            if (queries != null && queries.Count > 0)
            {
                sb.AppendLine("ANALYSIS PERFORMED");
                // At most the first eight descriptions are listed, numbered from 1.
                for (int i = 0; i < Math.Min(queries.Count, 8); i++)
                    sb.AppendLine($"  {i+1}. {queries[i]}");
                sb.AppendLine();
            }
            sb.AppendLine("NOTES");
            sb.AppendLine("  • Analysis performed using DuckDB in-memory SQL engine via XL++");
            sb.AppendLine("  • Charts show aggregated values from selected tables");
            // Uses the local clock at build time, so the text differs from run to run.
            sb.AppendLine($"  • Report generated: {DateTime.Now:dd MMM yyyy HH:mm}");
            sb.AppendLine("  • All figures based on data available at time of generation");
            return sb.ToString();
        }

        /// <summary>
        /// Converts raw SQL query list into human-readable descriptions.
        /// </summary>
        public static List<string> SummariseQueries(List<string> sqlList)
        {
            var result = new List<string>();
            if (sqlList == null) return result;
            foreach (var sql in sqlList)
            {
                // Null or blank entries are skipped, so the result can be shorter than the input
                // and its positions need not line up with it.
                string s = sql?.Trim() ?? "";
                if (s.Length == 0) continue;
                // Matching runs on a lowercased copy, so keywords are found in any letter case.
                string upper = s.ToLowerInvariant();
                string desc;
                // Rules are tested in order and the first hit wins. A grouped trend query is
                // labelled as a trend, and "month" anywhere in the text, even in a column name,
                // picks the trend label.
                if (upper.Contains("stddev") || upper.Contains("z_score"))
                    desc = "Outlier / anomaly detection using standard deviation";
                else if (upper.Contains("lag(") || upper.Contains("mom") || upper.Contains("month"))
                    desc = "Month-over-month trend analysis";
                else if (upper.Contains("join"))
                    desc = "Cross-table join analysis";
                else if (upper.Contains("group by") && upper.Contains("having"))
                    desc = "Filtered aggregation with threshold";
                else if (upper.Contains("group by"))
                    desc = "Grouped aggregation — " + ExtractGroupByColumn(s);
                else if (upper.Contains("count(*)") || upper.Contains("sum("))
                    desc = "Totals and key metrics overview";
                else
                    desc = "Custom SQL analysis";
                result.Add(desc);
            }
            return result;
        }

        static string ExtractGroupByColumn(string sql)
        {
            int idx = sql.ToLowerInvariant().IndexOf("group by");
            if (idx < 0) return "";
            // The offset 8 is the length of "group by". The text after it is cut at the first
            // comma or "order" found past position 0, or at 40 characters, and quotes are removed.
            // For example, "GROUP BY \"Region\" ORDER BY 2" gives "Region".
            string rest = sql.Substring(idx + 8).Trim();
            int end = rest.IndexOf(',');
            int end2 = rest.ToLowerInvariant().IndexOf("order");
            int cut = new[] { end, end2 }.Where(x => x > 0).DefaultIfEmpty(40).Min();
            return rest.Substring(0, Math.Min(cut, rest.Length)).Trim().Replace("\"", "");
        }
    }
}
