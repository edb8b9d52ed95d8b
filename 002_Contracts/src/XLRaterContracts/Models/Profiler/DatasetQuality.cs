/*
 * Quality summary under snake_case keys: missing_pct as a double, integer duplicate-row,
 * empty-column and score values, and an issue list that starts empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Profiler
{
    public class DatasetQuality
    {
        [JsonProperty("missing_pct")]
        public double MissingPct { get; set; }
        [JsonProperty("duplicate_rows")]
        public int DuplicateRows { get; set; }
        [JsonProperty("empty_columns")]
        public int EmptyColumns { get; set; }
        [JsonProperty("quality_score")]
        public int QualityScore { get; set; }
        [JsonProperty("issues")]
        public List<string> Issues { get; set; } = new List<string>();

        public DatasetQuality()
        {
        }
    }
}
