/*
 * Renders a profile result as a plain-text report with three parts: a dataset header, a quality
 * block, and one block per column. Optional lines appear only when their value is present or
 * non-zero.
 */
using System;
using System.Text;
using XLRaterContracts.Models.Profiler;

namespace XLRaterCore.Profiling
{
    /// <summary>
    /// Converts a DataProfileResult into a human-readable text block.
    /// </summary>
    public static class DataProfileSummariser
    {
        public static string Summarise(DataProfileResult result)
        {
            // A null result yields null, not an empty string; Dataset, Quality and Columns are
            // then dereferenced without further null checks.
            if (result == null) return null;

            var sb = new StringBuilder();

            sb.AppendLine("=== DATA PROFILE SUMMARY ===");
            sb.AppendLine("Source  : " + result.Dataset.Source);
            // N0 adds group separators according to the current culture, so the text differs
            // between locales.
            sb.AppendLine($"Rows    : {result.Dataset.Rows:N0}");
            sb.AppendLine($"Columns : {result.Dataset.Columns}");
            sb.AppendLine();

            // Quality
            var q = result.Quality;
            sb.AppendLine($"Quality Score : {q.QualityScore}/100");
            sb.AppendLine($"Missing data  : {q.MissingPct:F1}% avg across columns");
            if (q.DuplicateRows > 0)
                sb.AppendLine($"Duplicate rows: {q.DuplicateRows}");
            if (q.EmptyColumns > 0)
                sb.AppendLine($"Empty columns : {q.EmptyColumns}");
            if (q.Issues != null && q.Issues.Count > 0)
            {
                sb.AppendLine("Issues:");
                foreach (var issue in q.Issues)
                    sb.AppendLine("  - " + issue);
            }

            sb.AppendLine();
            sb.AppendLine("=== COLUMN STATISTICS ===");

            foreach (var col in result.Columns)
            {
                sb.AppendLine($"[{col.Name}]  Type: {col.DType}  Role: {col.Role}");
                sb.AppendLine($"  Non-null: {col.NonNulls:N0}  " +
                              $"Missing: {col.MissingPct:F1}%  " +
                              $"Distinct: {col.DistinctCount:N0}");

                // Mean, StdDev, Skew and outliers are appended only inside this branch, so a
                // column with neither Min nor Max shows none of them even if they have values.
                if (!string.IsNullOrWhiteSpace(col.Min) || !string.IsNullOrWhiteSpace(col.Max))
                {
                    sb.Append($"  Min: {col.Min}  Max: {col.Max}");
                    if (col.Mean.HasValue)
                        sb.Append($"  Avg: {col.Mean.Value:N2}");
                    if (col.Std.HasValue)
                        sb.Append($"  StdDev: {col.Std.Value:N2}");
                    if (col.Skew.HasValue)
                        sb.Append($"  Skew: {col.Skew.Value:N2}");
                    if (col.OutliersIQR.HasValue && col.OutliersIQR.Value > 0)
                        sb.Append($"  Outliers(IQR): {col.OutliersIQR.Value}");
                    // All the optional statistics above were written with Append onto one line,
                    // which this call ends.
                    sb.AppendLine();
                }

                if (col.TopValues != null && col.TopValues.Count > 0)
                {
                    // Each top value is rendered through its own string conversion, so the output
                    // depends on the element type of TopValues.
                    string topList = string.Join(", ", col.TopValues);
                    sb.AppendLine($"  Top values: {topList}");
                }

                sb.AppendLine();
            }

            // Trimming drops the blank line left after the last column block.
            return sb.ToString().Trim();
        }
    }
}
