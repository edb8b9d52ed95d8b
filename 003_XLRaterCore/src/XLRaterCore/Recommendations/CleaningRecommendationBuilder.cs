/*
 * Turns a data profile into one cleaning recommendation per column. Each carries a recommended
 * missing-value strategy, the allowed alternatives, an outlier strategy for numeric columns with
 * IQR outliers, a reason, and a default selection flag. Column types are tested in a fixed order:
 * numeric, then low-cardinality categorical, other categorical, date, and a fallback. The
 * recommendation objects resolve an effective strategy by preferring the user's selection over the
 * recommendation. OutlierStrategyList supplies the full outlier menu and a public Recommend using
 * the same rule as the private RecommendOutlier.
 */
using System;
using System.Collections.Generic;
using XLRaterContracts.Models.Cleaning;
using XLRaterContracts.Extensions;
using XLRaterContracts.Models.Profiler;

namespace XLRaterCore.Recommendations
{
    public static class CleaningRecommendationBuilder
    {
        /// <summary>
        /// Build recommendation list for every column in the profile.
        /// </summary>
        public static List<ColumnCleaningRecommendation> Build(DataProfileResult profile)
        {
            var results = new List<ColumnCleaningRecommendation>();
            // A null profile or null column list yields an empty list rather than an exception.
            if (profile?.Columns == null) return results;

            foreach (var col in profile.Columns)
            {
                // OutlierCount falls back to 0 when there is no IQR figure, and HasOutliers is
                // true only for a positive count.
                var rec = new ColumnCleaningRecommendation
                {
                    ColumnName = col.Name,
                    DType      = col.DType,
                    Role       = col.Role,
                    MissingCount = col.Nulls,
                    MissingPct   = col.MissingPct,
                    HasOutliers  = col.OutliersIQR.HasValue && col.OutliersIQR.Value > 0,
                    OutlierCount = col.OutliersIQR ?? 0,
                };

                // Skip columns with no issues — no recommendation needed
                if (col.Nulls <= 0 && !rec.HasOutliers)
                {
                    // Columns with no nulls and no outliers are still returned, with empty choice
                    // lists, no strategies and IsSelected left false, so the output has one entry
                    // per profiled column.
                    rec.RecommendedStrategy        = null;
                    rec.RecommendedOutlierStrategy = null;
                    rec.AvailableStrategies        = new List<CleaningStrategy>();
                    rec.AvailableOutlierStrategies = new List<CleaningStrategy>();
                    rec.Reason = "No issues detected";
                    results.Add(rec);
                    continue;
                }

                // Numeric is tested first, so a column that also passes IsCategorical is treated
                // as numeric; only this branch ever sets an outlier strategy.
                if (col.IsNumeric())
                {
                    // The numeric recommendation depends on skew, outlier rate and missing
                    // percentage; see RecommendNumeric for the order of those tests.
                    rec.RecommendedStrategy = RecommendNumeric(col);
                    rec.AvailableStrategies = new List<CleaningStrategy>
                    {
                        CleaningStrategy.Median,
                        CleaningStrategy.Mode,
                        CleaningStrategy.ForwardFill,
                        CleaningStrategy.BackwardFill,
                        CleaningStrategy.Mean,
                        CleaningStrategy.Constant,
                        CleaningStrategy.IterativeImputation,
                        CleaningStrategy.LinearInterpolation,
                        CleaningStrategy.KnnImputation
                    };
                    rec.Reason = BuildNumericReason(col);

                    // A fresh full list is taken from OutlierStrategyList for each column, so
                    // edits to one column's choices do not leak into another.
                    if (rec.HasOutliers)
                    {
                        rec.RecommendedOutlierStrategy = RecommendOutlier(col);
                        rec.AvailableOutlierStrategies = OutlierStrategyList.All();
                    }
                }
                else if (col.IsCategorical() && IsLowCardinality(col))
                {
                    // Reached only for categorical columns that pass IsLowCardinality; those
                    // columns additionally offer TextClean.
                    rec.RecommendedStrategy = CleaningStrategy.Mode;
                    rec.AvailableStrategies = new List<CleaningStrategy>
                    {
                        CleaningStrategy.Mode,
                        CleaningStrategy.Constant,
                        CleaningStrategy.ForwardFill,
                        CleaningStrategy.BackwardFill,
                        CleaningStrategy.TextClean
                    };
                    rec.Reason = $"Categorical ({col.DistinctCount} categories) — mode fill recommended";
                }
                else if (col.IsCategorical())
                {
                    // Higher-cardinality categorical columns get the same mode default but without
                    // TextClean.
                    rec.RecommendedStrategy = CleaningStrategy.Mode;
                    rec.AvailableStrategies = new List<CleaningStrategy>
                    {
                        CleaningStrategy.Mode,
                        CleaningStrategy.Constant,
                        CleaningStrategy.ForwardFill,
                        CleaningStrategy.BackwardFill
                    };
                    rec.Reason = "Text column — mode fill recommended";
                }
                else if (col.IsDate())
                {
                    // Dates default to forward fill and do not offer mode or mean.
                    rec.RecommendedStrategy = CleaningStrategy.ForwardFill;
                    rec.AvailableStrategies = new List<CleaningStrategy>
                    {
                        CleaningStrategy.ForwardFill,
                        CleaningStrategy.BackwardFill,
                        CleaningStrategy.Constant
                    };
                    rec.Reason = "Date column — forward fill recommended";
                }
                else
                {
                    // Any column that matches none of the type checks falls back to mode.
                    rec.RecommendedStrategy = CleaningStrategy.Mode;
                    rec.AvailableStrategies = new List<CleaningStrategy>
                    {
                        CleaningStrategy.Mode,
                        CleaningStrategy.Constant,
                        CleaningStrategy.ForwardFill,
                        CleaningStrategy.BackwardFill
                    };
                    rec.Reason = "Unknown type — mode fill recommended";
                }

                // Default selection: checked when there are actual issues
                rec.IsSelected = rec.MissingCount > 0 || rec.HasOutliers;

                // Every column is added exactly once, whichever branch it took.
                results.Add(rec);
            }

            return results;
        }

        /// <summary>
        /// Returns the first rule that matches, in this order: |skew| &gt; 1, outlier rate &gt; 5%,
        /// missing &lt; 5%, missing &lt; 30%, else iterative imputation. For example, skew 0.3 with
        /// 12 outliers in 200 rows gives a rate of 0.06 and so Median; skew 0.3 with no outliers
        /// and 12% missing gives KnnImputation.
        /// </summary>
        private static CleaningStrategy RecommendNumeric(ColumnProfile col)
        {
            // High skew (|skew| > 1) → median is safer than mean
            if (col.Skew.HasValue && Math.Abs(col.Skew.Value) > 1.0)
                return CleaningStrategy.Median;

            // High outlier rate (>5% of rows) → median is safer than mean
            if (col.OutliersIQR.HasValue && col.RowCount > 0)
            {
                // The rate uses RowCount as the denominator; the RowCount > 0 guard avoids
                // dividing by zero.
                double outlierRate = (double)col.OutliersIQR.Value / col.RowCount;
                if (outlierRate > 0.05)
                    return CleaningStrategy.Median;
            }

            // Low missing rate (<5%) → the mean of an unskewed column is safe
            if (col.MissingPct < 5.0)
                return CleaningStrategy.Mean;

            // Moderate–high missing → impute from the nearest rows
            if (col.MissingPct < 30.0)
                return CleaningStrategy.KnnImputation;

            // Very high missing → ML impute is the best option
            return CleaningStrategy.IterativeImputation;
        }

        /// <summary>
        /// Returns IqrReplaceMedian when |skew| &gt; 2, Winsorize when the outlier rate exceeds
        /// 10%, else IqrClip. For example, 150 outliers in 1000 rows gives 0.15 and so Winsorize,
        /// while 50 in 1000 gives 0.05 and so IqrClip.
        /// </summary>
        private static CleaningStrategy RecommendOutlier(ColumnProfile col)
        {
            // Very skewed distribution → log transform to reduce skew
            if (col.Skew.HasValue && Math.Abs(col.Skew.Value) > 2.0)
                return CleaningStrategy.IqrReplaceMedian;

            // High outlier rate → winsorize
            if (col.OutliersIQR.HasValue && col.RowCount > 0)
            {
                // The comparison is strict, so a rate of exactly 10% falls through to IqrClip.
                double rate = (double)col.OutliersIQR.Value / col.RowCount;
                if (rate > 0.10) return CleaningStrategy.Winsorize;
            }

            // Default: clamp
            return CleaningStrategy.IqrClip;
        }

        /// <summary>
        /// Joins the reasons that apply, e.g. "12 missing (6.0%), skew=1.85 → median preferred, 40
        /// IQR outliers". The skew part uses the same &gt; 1 threshold as RecommendNumeric, but the
        /// outlier-rate rule there has no matching text here.
        /// </summary>
        private static string BuildNumericReason(ColumnProfile col)
        {
            var parts = new List<string>();
            if (col.Nulls > 0)
                parts.Add($"{col.Nulls} missing ({col.MissingPct:F1}%)");
            if (col.Skew.HasValue && Math.Abs(col.Skew.Value) > 1.0)
                parts.Add($"skew={col.Skew.Value:F2} → median preferred");
            if (col.OutliersIQR.HasValue && col.OutliersIQR.Value > 0)
                parts.Add($"{col.OutliersIQR} IQR outliers");
            return parts.Count > 0 ? string.Join(", ", parts) : "Numeric column";
        }

        /// <summary>
        /// Both conditions must hold: under 10% distinct-to-row ratio and at most 20 distinct
        /// values. 12 distinct in 500 rows qualifies (0.024), while 15 in 100 rows does not (0.15);
        /// zero rows is never low cardinality.
        /// </summary>
        private static bool IsLowCardinality(ColumnProfile col)
        {
            return col.RowCount > 0 &&
                   (double)col.DistinctCount / col.RowCount < 0.10 &&
                   col.DistinctCount <= 20;
        }
    }

    /// <summary>
    /// All display-ready info for one column's cleaning decision.
    /// </summary>
    public class ColumnCleaningRecommendation
    {
        public string ColumnName { get; set; }
        public string DType      { get; set; }
        public string Role       { get; set; }
        /// <summary>
        /// Copied from the profile's null count, and it also drives the default IsSelected flag.
        /// </summary>
        public int    MissingCount { get; set; }
        public double MissingPct   { get; set; }
        public bool   HasOutliers  { get; set; }
        /// <summary>
        /// Zero both when the profile had no IQR figure and when it counted none.
        /// </summary>
        public int    OutlierCount { get; set; }

        /// <summary>Recommended missing-value strategy.</summary>
        public CleaningStrategy? RecommendedStrategy { get; set; }

        /// <summary>User's selected missing-value strategy.</summary>
        public CleaningStrategy? SelectedStrategy { get; set; }

        /// <summary>Recommended outlier strategy.</summary>
        public CleaningStrategy? RecommendedOutlierStrategy { get; set; }

        /// <summary>User's selected outlier strategy.</summary>
        public CleaningStrategy? SelectedOutlierStrategy { get; set; }

        /// <summary>Constant fill value, only relevant when SelectedStrategy == ConstantFill.</summary>
        public string ConstantValue { get; set; }

        /// <summary>Plain-English rationale for the recommendation.</summary>
        public string Reason { get; set; }

        /// <summary>Whether this column is selected for cleaning.</summary>
        public bool IsSelected { get; set; }

        /// <summary>Whether the effective strategy is ConstantFill.</summary>
        public bool IsConstantStrategy =>
            EffectiveStrategy == CleaningStrategy.Constant;

        /// <summary>Effective strategy — SelectedStrategy if set, else RecommendedStrategy.</summary>
        public CleaningStrategy? EffectiveStrategy =>
            SelectedStrategy ?? RecommendedStrategy;

        /// <summary>Effective outlier strategy.</summary>
        public CleaningStrategy? EffectiveOutlierStrategy =>
            SelectedOutlierStrategy ?? RecommendedOutlierStrategy;

        /// <summary>All strategies valid for this column.</summary>
        public List<CleaningStrategy> AvailableStrategies { get; set; } = new();

        /// <summary>All outlier strategies.</summary>
        public List<CleaningStrategy> AvailableOutlierStrategies { get; set; } = new();
    }

    /// <summary>
    /// Shared outlier-strategy menu and default rule, usable outside the recommendation builder.
    /// </summary>
    public static class OutlierStrategyList
    {
        /// <summary>
        /// Builds a new list on each call, so callers may modify the result freely.
        /// </summary>
        public static List<CleaningStrategy> All() => new()
        {
            CleaningStrategy.IqrRemove,
            CleaningStrategy.Winsorize,
            CleaningStrategy.ZScoreClip,
            CleaningStrategy.ZScoreReplaceMedian,
            CleaningStrategy.IsolationForestClip,
            CleaningStrategy.IqrClip,
            CleaningStrategy.LofClip,
            CleaningStrategy.IqrReplaceMedian,
            CleaningStrategy.IqrReplaceMean,
            CleaningStrategy.IqrReplaceMode,
            CleaningStrategy.ZScoreReplaceMean,
            CleaningStrategy.ZScoreReplaceMode,
            CleaningStrategy.IqrReplaceForwardFill,
            CleaningStrategy.IqrReplaceBackwardFill,
            CleaningStrategy.IsolationForestReplaceMedian,
            CleaningStrategy.IsolationForestReplaceMean,
            CleaningStrategy.IsolationForestReplaceMode,
            CleaningStrategy.LofReplaceMedian,
            CleaningStrategy.LofReplaceMean,
            CleaningStrategy.LofReplaceMode
        };

        /// <summary>
        /// Uses the same thresholds and order as the builder's private RecommendOutlier: |skew|
        /// &gt; 2, then outlier rate &gt; 10%, else IqrClip.
        /// </summary>
        public static CleaningStrategy Recommend(ColumnProfile col)
        {
            if (col.Skew.HasValue && Math.Abs(col.Skew.Value) > 2.0)
                return CleaningStrategy.IqrReplaceMedian;
            if (col.OutliersIQR.HasValue && col.RowCount > 0)
            {
                double rate = (double)col.OutliersIQR.Value / col.RowCount;
                if (rate > 0.10) return CleaningStrategy.Winsorize;
            }
            return CleaningStrategy.IqrClip;
        }
    }
}
