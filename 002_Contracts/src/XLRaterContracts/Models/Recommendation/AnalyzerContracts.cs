/*
 * Defines the data passed to and returned from a recommendation engine. RecommendationInput
 * carries the dataset size and per-column statistics, and RecommendationOutput carries per-column
 * items plus summary counts. The output types with JsonProperty attributes map snake_case JSON
 * names. RecommendationItem and the types it nests have no attributes, so Newtonsoft matches their
 * property names without regard to case. Each item nests the detected issues, a chosen action, its
 * rationale and its alternatives.
 */
using System;
using System.Collections.Generic;

namespace XLRaterContracts.Models.Recommendation
{
    // ── INPUT: what you give the engine ──

    public class RecommendationInput
    {
        public string DatasetName { get; set; }
        public int RowCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add columns without a null check.
        /// </summary>
        public List<ColumnRecommendationInput> Columns { get; set; } = new List<ColumnRecommendationInput>();
    }

    public class ColumnRecommendationInput
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public bool IsNumeric { get; set; }
        public bool IsCategorical { get; set; }
        public double MissingRatio { get; set; }
        public int MissingCount { get; set; }
        public int UniqueCount { get; set; }
        public bool HasOutliers { get; set; }
        public int OutlierCount { get; set; }
        public double? Mean { get; set; }
        public double? StdDev { get; set; }
        public double? Skew { get; set; }
        public double? Kurtosis { get; set; }
    }

    // ── OUTPUT: what the engine gives back ──

    public class RecommendationOutput
    {
        [Newtonsoft.Json.JsonProperty("version")]
        public string Version { get; set; }

        [Newtonsoft.Json.JsonProperty("engine")]
        public string Engine { get; set; }

        [Newtonsoft.Json.JsonProperty("dataset_id")]
        public string DatasetId { get; set; }

        /// <summary>
        /// Has no initializer, unlike the lists in the input types and in RecommendedAction, so it
        /// is null when the JSON omits it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("recommendations")]
        public List<RecommendationItem> Recommendations { get; set; }

        [Newtonsoft.Json.JsonProperty("summary")]
        public RecommendationSummary Summary { get; set; }
    }

    public class RecommendationSummary
    {
        [Newtonsoft.Json.JsonProperty("total_issues")]
        public int TotalIssues { get; set; }

        [Newtonsoft.Json.JsonProperty("auto_fixable")]
        public int AutoFixable { get; set; }

        [Newtonsoft.Json.JsonProperty("manual_review")]
        public int ManualReview { get; set; }
    }

    /// <summary>
    /// One entry per column: Issue and Confidence give the top issue and Issues lists all of them.
    /// Issues has no initializer and can be null.
    /// </summary>
    public class RecommendationItem
    {
        public string Column { get; set; }

        // Backward-compat: top issue key
        public string Issue { get; set; }

        // All detected issues for this column
        public List<DetectedIssue> Issues { get; set; }

        // Confidence of the top issue
        public double Confidence { get; set; }

        public string Reason { get; set; }

        public RecommendedAction Action { get; set; }

        // ML Readiness Score
        // 100 = perfectly clean, 0 = badly broken
        public int MlSuitabilityScore { get; set; }
    }

    public class DetectedIssue
    {
        public string Issue { get; set; }           // e.g. "spikes", "missing", "skewed"
        public double Confidence { get; set; }
        public RecommendedAction Action { get; set; }
    }

    /// <summary>
    /// When Params is deserialized from JSON, its values arrive as long, double or string, or as
    /// JObject or JArray for nested data, so readers must convert them before use.
    /// </summary>
    public class RecommendedAction
    {
        public string Action { get; set; }

        // Which fix technique to apply
        // e.g. "median_imputation", "iqr_capping", "log_transform"
        public string Strategy { get; set; }

        // Strategy-specific values
        public Dictionary<string, object> Params { get; set; } = new Dictionary<string, object>();

        // Why the engine chose this
        public RecommendationRationale Rationale { get; set; }

        // Other strategies the user can choose from
        public List<StrategyAlternative> Alternatives { get; set; } = new List<StrategyAlternative>();
    }

    public class RecommendationRationale
    {
        public double MissingPct { get; set; }
        public double? Skew { get; set; }
        public int? Outliers { get; set; }
        public string Explanation { get; set; }
    }

    public class StrategyAlternative
    {
        public string Strategy { get; set; }
        public string Tradeoff { get; set; }
        public string NotRecommendedReason { get; set; }
    }
}
