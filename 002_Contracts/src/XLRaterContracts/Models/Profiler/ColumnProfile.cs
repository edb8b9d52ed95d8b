using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Profiler
{
    /// <summary>
    /// Per-column profile. Numeric stats are nullable so JSON nulls
    /// (from DuckDB NaN/Infinity on non-numeric columns) deserialize cleanly.
    ///
    /// Field naming follows the XL++ contract:
    ///   dtype, role, nulls, non_nulls, missing_pct, distinct, row_count,
    ///   mean, std, skew, kurtosis, min, max, mode, top_values,
    ///   outliers_iqr, outliers_z
    /// </summary>
    public class ColumnProfile
    {
        /// <summary>
        /// The JSON key is "column", not "name".
        /// </summary>
        [JsonProperty("column")]
        public string Name { get; set; }

        [JsonProperty("dtype")]
        public string DType { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        /// <summary>
        /// Unlike the statistics below, these counts are non-nullable, so the producer must always
        /// send a number here.
        /// </summary>
        [JsonProperty("nulls")]
        public int Nulls { get; set; }

        [JsonProperty("non_nulls")]
        public int NonNulls { get; set; }

        [JsonProperty("missing_pct")]
        public double MissingPct { get; set; }

        [JsonProperty("distinct")]
        public int DistinctCount { get; set; }

        [JsonProperty("row_count")]
        public int RowCount { get; set; }

        /// <summary>
        /// These are null when the column is non-numeric or the statistic came back as NaN or
        /// Infinity.
        /// </summary>
        [JsonProperty("mean")]
        public double? Mean { get; set; }

        [JsonProperty("std")]
        public double? Std { get; set; }

        [JsonProperty("skew")]
        public double? Skew { get; set; }

        [JsonProperty("kurtosis")]
        public double? Kurtosis { get; set; }

        // min/max for any dtype (numeric, varchar, date).
        // JSON-string representation; the consumer casts based on dtype.
        [JsonProperty("min")]
        public string Min { get; set; }

        /// <summary>
        /// Both bounds are strings, so comparing them directly is lexicographic: "10" sorts before
        /// "9". Cast by dtype first.
        /// </summary>
        [JsonProperty("max")]
        public string Max { get; set; }

        [JsonProperty("outliers_iqr")]
        public int? OutliersIQR { get; set; }

        [JsonProperty("outliers_z")]
        public int? OutliersZ { get; set; }

        // Most frequent value and the top distinct values.
        [JsonProperty("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// An absent key keeps the empty list, while an explicit JSON null replaces it with null.
        /// </summary>
        [JsonProperty("top_values")]
        public List<string> TopValues { get; set; } = new List<string>();
    }
}
