/*
 * Profiles a dataset given as headers plus a grid before slide planning. Each column is classified
 * as date, numeric or categorical from its first 50 rows, and a column is flagged as a possible
 * target when its header contains a keyword. The first date column is scanned for its span, and a
 * slide count and primary chart type are chosen from the row count and whether any dates exist.
 * Everything goes into a DataProfile, whose ProfileSummary is an instruction text block built from
 * those results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace XLRaterCore.AI
{
    public static class DeckDataProfiler
    {
        /// <summary>
        /// Keywords are matched as substrings of the lowercased header, so "Planned Units" matches
        /// "plan".
        /// </summary>
        static readonly string[] TargetKeywords = new[]
        {
            "target", "budget", "forecast", "goal", "plan", "expected", "benchmark"
        };

        public class DataProfile
        {
            public int RowCount { get; set; }
            public int ColCount { get; set; }
            public int TargetSlideCount { get; set; }
            public string DateRange { get; set; }
            public string SuggestedChartType { get; set; }
            public string ProfileSummary { get; set; }
            public List<string> NumericColumns { get; set; } = new List<string>();
            public List<string> CategoricalColumns { get; set; } = new List<string>();
            public List<string> DateColumns { get; set; } = new List<string>();
            public List<string> PotentialTargetColumns { get; set; } = new List<string>();
        }

        public static DataProfile Profile(string[,] data, string[] headers)
        {
            var profile = new DataProfile();
            if (data == null || headers == null) return profile;

            profile.RowCount = data.GetLength(0);
            // Only columns that have both a header and data are profiled; surplus headers or
            // surplus data columns are ignored.
            profile.ColCount = Math.Min(headers.Length, data.GetLength(1));

            for (int c = 0; c < profile.ColCount; c++)
            {
                string header = headers[c];
                int numCount = 0;
                int dateCount = 0;
                // Classification samples at most the first 50 rows, so a column that changes type
                // further down is classified by its head alone.
                for (int r = 0; r < Math.Min(profile.RowCount, 50); r++)
                {
                    string cell = data[r, c]?.ToString() ?? "";
                    DateTime dt;
                    // A cell that parses as a number is never tested as a date, so numeric-looking
                    // date values count toward the numeric tally.
                    if (TryNum(cell)) numCount++;
                    else if (DateTime.TryParse(cell, out dt)) dateCount++;
                }

                // Date wins when more than 40% of sampled cells are dates, otherwise numeric when
                // more than 60% are numbers, tested in integer arithmetic. With 50 sampled rows a
                // column needs 21 dates or 31 numbers, and blank cells count against both. With
                // zero rows both tests are 0 > 0, so every column becomes categorical.
                if (dateCount * 5 > Math.Min(profile.RowCount, 50) * 2) profile.DateColumns.Add(header);
                else if (numCount * 5 > Math.Min(profile.RowCount, 50) * 3) profile.NumericColumns.Add(header);
                else profile.CategoricalColumns.Add(header);

                if (TargetKeywords.Any(k => header.ToLowerInvariant().Contains(k)))
                    profile.PotentialTargetColumns.Add(header);
            }

            if (profile.DateColumns.Count > 0)
            {
                // Array.IndexOf finds the first header equal to the name, and the loop below scans
                // every row rather than the 50-row sample.
                int dateIdx = Array.IndexOf(headers, profile.DateColumns[0]);
                if (dateIdx >= 0)
                {
                    var dates = new List<DateTime>();
                    for (int r = 0; r < profile.RowCount; r++)
                    {
                        DateTime dt;
                        if (DateTime.TryParse(data[r, dateIdx]?.ToString(), out dt))
                            dates.Add(dt);
                    }
                    // The range is left null when no cell parses; month names come from the
                    // current culture's "MMM yyyy" formatting.
                    if (dates.Count > 0)
                        profile.DateRange = dates.Min().ToString("MMM yyyy") + " – " + dates.Max().ToString("MMM yyyy");
                }
            }

            // Strictly-greater thresholds: 5,000 rows gives 8 slides, while exactly 1,000 rows
            // still gives 6.
            profile.TargetSlideCount = profile.RowCount > 50000 ? 12 :
                                       profile.RowCount > 10000 ? 10 :
                                       profile.RowCount > 1000 ? 8 : 6;
            profile.SuggestedChartType = profile.DateColumns.Count > 0 ? "line" : "bar";

            var sb = new StringBuilder();
            sb.AppendLine("DATA PROFILE (pre-computed — use this to guide your queries):");
            sb.AppendLine($"  Rows: {profile.RowCount:N0}  |  Columns: {profile.ColCount}");
            if (profile.NumericColumns.Count > 0)
                sb.AppendLine("  Numeric columns: " + string.Join(", ", profile.NumericColumns));
            if (profile.CategoricalColumns.Count > 0)
                sb.AppendLine("  Categorical columns: " + string.Join(", ", profile.CategoricalColumns));
            if (profile.DateColumns.Count > 0)
                sb.AppendLine("  Date columns: " + string.Join(", ", profile.DateColumns) + "  |  Range: " + profile.DateRange);
            if (profile.PotentialTargetColumns.Count > 0)
                sb.AppendLine("  ⚠ Target/Budget columns detected: " + string.Join(", ", profile.PotentialTargetColumns));
            sb.AppendLine($"  Recommended slides: {profile.TargetSlideCount}");
            sb.AppendLine("  Recommended primary chart type: " + profile.SuggestedChartType);
            if (profile.PotentialTargetColumns.Count > 0)
                sb.AppendLine("  ⚠ Include at least one Comparison slide (Actual vs Target/Budget).");
            if (profile.DateColumns.Count > 0)
                sb.AppendLine("  ⚠ Include at least one line Chart slide showing the time trend.");
            profile.ProfileSummary = sb.ToString();
            return profile;
        }

        /// <summary>
        /// Strips thousands separators and currency and percent signs before an invariant-culture
        /// parse, so "$1,234" and "12%" count as numeric and a comma is never read as a decimal
        /// point.
        /// </summary>
        static bool TryNum(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Replace(",", "").Replace("$", "").Replace("%", "").Replace("£", "").Replace("€", "").Trim();
            double num;
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out num);
        }
    }
}
