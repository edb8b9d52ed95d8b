/*
 * Turns a string grid and its headers into a plain-text statistical digest, and supplies a fixed
 * system prompt asking for a JSON deck plan. BuildRichSummary first classifies columns as numeric
 * or categorical from a sample of rows. It then writes, in order: numeric statistics, categorical
 * frequencies, up to three category-by-number group sums, a monthly trend for the first date-like
 * column, and five sample rows. The private helpers parse and print numbers for every section, so
 * changing how a cell parses or a number prints changes all of them. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace XLRaterCore.AI
{
    // Builds a statistically-rich summary of DataTable data for the AI prompt.
    // Pre-computes Min/Max/Sum/Avg/Distribution for numeric cols,
    // Value-Counts for categorical cols, and group sums across column pairs.
    public static class AiDeckAnalytics
    {
        /// <summary>
        /// Rows are the first dimension of data and columns the second, and headers[c] labels
        /// column c.
        /// </summary>
        public static string BuildRichSummary(string[,] data, string[] headers)
        {
            // A null grid, null headers or zero rows short-circuits to "(no data)". Otherwise the
            // sample-rows section is always written, and the other sections are omitted when they
            // have nothing to show.
            if (data == null || headers == null || data.GetLength(0) == 0)
                return "(no data)";

            int rowCount = data.GetLength(0);
            // Taking the smaller of the header count and the column count keeps every headers[c]
            // and data[r, c] access in range when the two disagree. Any extra columns or headers
            // are ignored.
            int colCount = Math.Min(headers.Length, data.GetLength(1));
            var sb = new StringBuilder();

            sb.AppendLine($"DATASET: {rowCount:N0} rows × {colCount} columns");
            sb.AppendLine();

            // ── Detect column types by scanning up to 50 rows ──
            var numCols = new List<int>();
            var catCols = new List<int>();

            // Only the first 50 rows, or all rows if fewer, are sampled. A column is numeric when
            // more than 60% of them parse: with 50 rows that takes 31, with 5 rows it takes 4. An
            // all-blank column therefore counts as categorical.
            for (int c = 0; c < colCount; c++)
            {
                int numCount = 0;
                for (int r = 0; r < Math.Min(rowCount, 50); r++)
                {
                    // A null cell becomes an empty string, which TryParseNumber rejects.
                    if (TryParseNumber(data[r, c]?.ToString() ?? "", out _))
                        numCount++;
                }
                // If more than 60% of sampled cells are numeric → numeric column
                if (numCount > Math.Min(rowCount, 50) * 0.6) numCols.Add(c);
                else catCols.Add(c);
            }

            // ── Numeric column stats ──
            if (numCols.Count > 0)
            {
                sb.AppendLine("NUMERIC COLUMNS (pre-computed statistics):");
                foreach (int c in numCols)
                {
                    var vals = new List<double>();
                    for (int r = 0; r < rowCount; r++)
                    {
                        // Statistics use every row, not just the sample. Cells that don't parse
                        // are skipped and reported as Missing.
                        if (TryParseNumber(data[r, c]?.ToString(), out double v))
                            vals.Add(v);
                    }
                    if (vals.Count == 0) continue;

                    // Sorting first lets min, max and the top and bottom lists be read by
                    // position, and Median depends on this order.
                    vals.Sort();
                    double sum    = vals.Sum();
                    double avg    = vals.Average();
                    double min    = vals.First();
                    double max    = vals.Last();
                    double median = Median(vals);
                    // This is the sample standard deviation, which is 0 when fewer than two values
                    // parse.
                    double std    = StdDev(vals, avg);
                    // Missing counts every row that was blank or non-numeric; for example, 100
                    // rows with 92 parsable values gives Missing=8.
                    int    nulls  = rowCount - vals.Count;

                    // Top 5 and bottom 5
                    var top5    = vals.Skip(Math.Max(0, vals.Count - 5)).Reverse().ToList();
                    // Top values are the last five sorted values reversed, largest first. Bottom
                    // values are the first five, smallest first. With five or fewer values, both
                    // lists hold the same numbers in opposite order.
                    var bottom5 = vals.Take(5).ToList();

                    sb.AppendLine($"  [{headers[c]}]");
                    sb.AppendLine($"    Sum={FormatNum(sum)}  Avg={FormatNum(avg)}  Min={FormatNum(min)}  Max={FormatNum(max)}  Median={FormatNum(median)}  StdDev={FormatNum(std)}");
                    sb.AppendLine($"    Count={vals.Count:N0}  Missing={nulls}");
                    // Each list is printed only when it holds at least two values.
                    if (top5.Count > 1) sb.AppendLine($"    Top values: {string.Join(", ", top5.Select(FormatNum))}");
                    if (bottom5.Count > 1) sb.AppendLine($"    Bottom values: {string.Join(", ", bottom5.Select(FormatNum))}");

                    // Outlier detection: values > 3 std dev from mean
                    var outliers = vals.Where(v => Math.Abs(v - avg) > 3 * std).ToList();
                    // Values more than three standard deviations from the mean are printed only
                    // when there are one to ten of them. More than ten are left out entirely, not
                    // truncated.
                    if (outliers.Count > 0 && outliers.Count <= 10)
                        sb.AppendLine($"    OUTLIERS (>3σ): {string.Join(", ", outliers.Select(FormatNum))}");
                }
                sb.AppendLine();
            }

            // ── Categorical column stats ──
            if (catCols.Count > 0)
            {
                sb.AppendLine("CATEGORICAL COLUMNS (top values by frequency):");
                foreach (int c in catCols)
                {
                    // Counting is case-insensitive, so "north" and "North" share one entry, which
                    // keeps the spelling seen first.
                    var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int r = 0; r < rowCount; r++)
                    {
                        // Blank cells are not counted, but the percentages below still divide by
                        // the total row count. For example, 30 of 120 rows prints 25.0% even if 20
                        // of those rows were blank.
                        string val = data[r, c]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(val))
                            counts[val] = counts.ContainsKey(val) ? counts[val] + 1 : 1;
                    }

                    // Only the eight most frequent values are listed, while the distinct count
                    // covers every value.
                    var top8 = counts.OrderByDescending(x => x.Value).Take(8).ToList();
                    int distinctCount = counts.Count;

                    sb.AppendLine($"  [{headers[c]}] — {distinctCount} distinct values:");
                    foreach (var kv in top8)
                        sb.AppendLine($"    {kv.Key}: {kv.Value:N0} rows ({kv.Value * 100.0 / rowCount:F1}%)");
                }
                sb.AppendLine();
            }

            // ── Cross-column aggregation hints ──
            // (Sum of a numeric column grouped by a categorical column, for the first few pairs)
            int crossHints = 0;
            var hintBuilder = new StringBuilder();
            // At most three categorical and three numeric columns are paired, in column order.
            // Output stops after three pairs that each produced at least two groups; pairs with
            // fewer groups don't count toward that limit.
            foreach (int catCol in catCols.Take(3))
            {
                foreach (int numCol in numCols.Take(3))
                {
                    // Each group keeps a running sum and count of parsable numbers; rows whose
                    // number doesn't parse add nothing.
                    var groups = new Dictionary<string, (double sum, int count)>(StringComparer.OrdinalIgnoreCase);
                    for (int r = 0; r < rowCount; r++)
                    {
                        // Null categories fall under "(blank)", while whitespace-only cells trim
                        // to an empty key.
                        string key = data[r, catCol]?.ToString()?.Trim() ?? "(blank)";
                        if (TryParseNumber(data[r, numCol]?.ToString(), out double v))
                        {
                            if (!groups.ContainsKey(key)) groups[key] = (0, 0);
                            groups[key] = (groups[key].sum + v, groups[key].count + 1);
                        }
                    }

                    // A pair with fewer than two groups offers no comparison and is skipped.
                    if (groups.Count >= 2)
                    {
                        var top = groups.OrderByDescending(g => g.Value.sum).Take(8).ToList();
                        hintBuilder.AppendLine($"  {headers[numCol]} BY {headers[catCol]} (sum):");
                        foreach (var g in top)
                            hintBuilder.AppendLine($"    {g.Key}: {FormatNum(g.Value.sum)} (n={g.Value.count:N0})");

                        // Ratio between the highest and lowest listed group sums
                        if (top.Count >= 2)
                        {
                            // top is sorted by sum descending, so this compares the largest sum
                            // with the smallest of the listed groups, at most eight. For example,
                            // 500 and 100 print 5.0x. The ratio is omitted when that smallest sum
                            // is zero or negative.
                            double first = top.First().Value.sum, last = top.Last().Value.sum;
                            if (last > 0)
                                hintBuilder.AppendLine($"    → Top/Bottom ratio: {first / last:F1}x");
                        }
                        crossHints++;
                        if (crossHints >= 3) break;
                    }
                }
                // The inner break only leaves the numeric loop; this check ends the outer loop
                // once three hints exist.
                if (crossHints >= 3) break;
            }

            // The heading is written only when at least one pair produced output.
            if (hintBuilder.Length > 0)
            {
                sb.AppendLine("CROSS-COLUMN AGGREGATIONS:");
                sb.Append(hintBuilder);
                sb.AppendLine();
            }

            // ── Trend hint for any date-like columns ──
            int dateCol = -1;
            // The first column where more than half of the first 20 rows parse as dates is used,
            // and later date-like columns are ignored. DateTime.TryParse without a provider
            // follows the current culture.
            for (int c = 0; c < colCount; c++)
            {
                int dateCount = 0;
                for (int r = 0; r < Math.Min(rowCount, 20); r++)
                {
                    if (DateTime.TryParse(data[r, c]?.ToString(), out _)) dateCount++;
                }
                if (dateCount > Math.Min(rowCount, 20) * 0.5) { dateCol = c; break; }
            }

            if (dateCol >= 0 && numCols.Count > 0)
            {
                // The trend always sums the first numeric column.
                int numCol = numCols[0];
                var byPeriod = new Dictionary<string, double>();
                for (int r = 0; r < rowCount; r++)
                {
                    if (DateTime.TryParse(data[r, dateCol]?.ToString(), out DateTime dt) &&
                        TryParseNumber(data[r, numCol]?.ToString(), out double v))
                    {
                        // yyyy-MM keys with four-digit years sort alphabetically in date order,
                        // which the OrderBy below relies on. Rows in the same month are added
                        // together.
                        string period = dt.ToString("yyyy-MM");
                        byPeriod[period] = byPeriod.ContainsKey(period) ? byPeriod[period] + v : v;
                    }
                }
                if (byPeriod.Count >= 2)
                {
                    var ordered = byPeriod.OrderBy(x => x.Key).ToList();
                    sb.AppendLine($"TIME TREND — {headers[numCol]} by Month:");
                    // Only the latest 12 months are printed, but the month-over-month figure below
                    // uses the final two months of the full series.
                    foreach (var kv in ordered.Count > 12 ? ordered.Skip(ordered.Count - 12).ToList() : ordered)
                        sb.AppendLine($"  {kv.Key}: {FormatNum(kv.Value)}");

                    // Quick trend
                    if (ordered.Count >= 2)
                    {
                        var last = ordered.Last().Value;
                        var prev = ordered[ordered.Count - 2].Value;
                        // For example, 890 then 685 gives (685 - 890) / 890 × 100 = -23.0%. A
                        // previous month of zero or less reports 0. The format always shows a
                        // sign, so zero prints +0.0%.
                        double change = prev > 0 ? (last - prev) / prev * 100.0 : 0;
                        sb.AppendLine($"  Most recent month-over-month: {change:+0.0;-0.0}%");
                    }
                    sb.AppendLine();
                }
            }

            // ── Sample rows ──
            sb.AppendLine("SAMPLE DATA (first 5 rows):");
            // Header and cell lines use the same separator and column limit, so they line up
            // column by column. Cell text is written as-is.
            sb.AppendLine(string.Join(" | ", headers.Take(colCount)));
            for (int r = 0; r < Math.Min(5, rowCount); r++)
            {
                var cells = new List<string>();
                for (int c = 0; c < colCount; c++)
                    cells.Add(data[r, c]?.ToString() ?? "");
                sb.AppendLine(string.Join(" | ", cells));
            }

            return sb.ToString();
        }

        // ── AI system prompt — Master Prompt ─────────────────────────
        public static string GetSystemPrompt() =>
            "You are a senior data analyst and executive presentation designer. " +
            "You receive a pre-computed statistical summary of a dataset and a " +
            "user prompt. Your job is to produce a compelling, data-driven " +
            "PowerPoint deck plan as JSON." +
            "\n\n" +
            "CRITICAL QUALITY RULES:" +
            "\n1. Return ONLY valid JSON — no prose, no markdown fences." +
            "\n2. Every number you quote MUST come directly from the pre-computed statistics" +
            "    provided — never invent or estimate a value." +
            "\n3. DeckTitle must be a specific insight from the data (e.g. 'North Region Drives 62%" +
            "    of Revenue Despite 30% Fewer Accounts'), NOT generic (e.g. 'Sales Analysis')." +
            "\n4. KPI Values must be exact figures from the statistics —" +
            "    never write 'varies' or 'see data' as a KPI value." +
            "\n5. Insights must be specific and actionable — include the actual number," +
            "    the comparison, and what it means. Bad: 'Revenue is high'." +
            "    Good: 'Product A drives 43% of total revenue at $2.1M," +
            "    despite representing only 18% of transactions —" +
            "    suggest prioritising A in Q3 pipeline'." +
            "\n6. Insight Tone must accurately reflect the data:" +
            "    positive = above average / growing," +
            "    negative = declining / below target," +
            "    warning = anomaly / risk / outlier," +
            "    neutral = informational." +
            "\n7. Always include at least one Insights slide that calls out" +
            "    the top outlier, the fastest-growing segment," +
            "    and the most concentrated risk." +
            "\n8. If a time trend is available, include a Chart slide with ChartType:line" +
            "    showing the trend — never use a bar chart for time series." +
            "\n9. Include 6-8 slides: Title → ExecutiveSummary → KpiDashboard →" +
            "    Chart → Insights → [optional DataTable or Comparison] → Appendix." +
            "\n10. NEVER create a KpiDashboard with empty Kpis — use an Insights slide instead." +
            "\n\n" +
            "JSON SCHEMA:\n" +
            "{\"DeckTitle\":\"...\",\"DeckSubtitle\":\"...\",\"Slides\":[\n" +
            "  {\"Type\":\"Title\",\"Title\":\"...\",\"Subtitle\":\"...\"},\n" +
            "  {\"Type\":\"ExecutiveSummary\",\"Title\":\"...\",\n" +
            "   \"Insights\":[{\"Title\":\"...\",\"Detail\":\"...\",\"Tone\":\"positive\"}],\n" +
            "   \"Kpis\":[{\"Label\":\"...\",\"Value\":\"...\"}]},\n" +
            "  {\"Type\":\"KpiDashboard\",\"Title\":\"...\",\n" +
            "   \"Kpis\":[{\"Label\":\"...\",\"Value\":\"...\"}]},\n" +
            "  {\"Type\":\"Chart\",\"Title\":\"...\",\"ChartType\":\"bar|line|donut\",\n" +
            "   \"XColumn\":\"...\",\"YColumn\":\"...\",\n" +
            "   \"TableRows\":[[\"category\",\"value\"]]},\n" +
            "  {\"Type\":\"Insights\",\"Title\":\"...\",\n" +
            "   \"Insights\":[{\"Title\":\"...\",\"Detail\":\"...\",\"Tone\":\"positive\"}]},\n" +
            "  {\"Type\":\"DataTable\",\"Title\":\"...\",\n" +
            "   \"TableHeaders\":[\"...\"],\"TableRows\":[[\"...\"]]},\n" +
            "  {\"Type\":\"Appendix\",\"Title\":\"Appendix\",\n" +
            "   \"Subtitle\":\"Data sources and methodology\"}\n" +
            "]}";

        // ── Helpers ───────────────────────────────────────────────────

        private static double Median(List<double> sorted)
        {
            // Expects a sorted, non-empty list. An even count averages the two middle values, so
            // 1, 3, 5, 7 gives 4; an odd count returns the middle value.
            int n = sorted.Count;
            return n % 2 == 0
                ? (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0
                : sorted[n / 2];
        }

        private static double StdDev(List<double> vals, double mean)
        {
            // The variance divides by n − 1, which would be zero for a single value, so fewer than
            // two values return 0 instead.
            if (vals.Count < 2) return 0;
            double variance = vals.Sum(v => (v - mean) * (v - mean)) / (vals.Count - 1);
            return Math.Sqrt(variance);
        }

        /// <summary>
        /// Commas are removed, so "1,234" reads as 1234. Currency and percent symbols are dropped,
        /// so "12%" reads as 12 rather than 0.12.
        /// </summary>
        private static bool TryParseNumber(string s, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Strip currency symbols and commas
            s = s.Replace(",", "").Replace("$", "").Replace("%", "")
                 .Replace("£", "").Replace("€", "").Trim();
            // NumberStyles.Any with the invariant culture also accepts leading signs, exponents
            // and parenthesised negatives; for example, "(1200)" gives -1200.
            return double.TryParse(s, NumberStyles.Any,
                CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Shortens numbers by magnitude, including negatives. 1,234,567 gives 1.23M, 1,500 gives
        /// 1.5K, and 999.5 gives 999.50. The ToString calls use the current culture's decimal
        /// separator.
        /// </summary>
        private static string FormatNum(double v)
        {
            if (Math.Abs(v) >= 1_000_000) return (v / 1_000_000).ToString("F2") + "M";
            if (Math.Abs(v) >= 1_000)     return (v / 1_000).ToString("F1") + "K";
            return v.ToString("F2");
        }
    }
}
