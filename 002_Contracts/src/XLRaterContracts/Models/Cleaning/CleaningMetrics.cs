/*
 * Before-and-after counts for a cleaning run under snake_case JSON keys; the missing values are
 * doubles, so they can be fractional, while the outlier counts are whole integers.
 */
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Cleaning
{
    public class CleaningMetrics
    {
        [JsonProperty("missing_before")]
        public double MissingBefore { get; set; }

        [JsonProperty("missing_after")]
        public double MissingAfter { get; set; }

        [JsonProperty("outliers_before")]
        public int OutliersBefore { get; set; }

        [JsonProperty("outliers_after")]
        public int OutliersAfter { get; set; }
    }
}
