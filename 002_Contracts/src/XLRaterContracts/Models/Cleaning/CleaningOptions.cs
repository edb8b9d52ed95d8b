/*
 * Mode serializes as its name string, Preview or Apply. The two boolean shortcuts are excluded
 * from JSON, and a missing mode leaves the default, Preview.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace XLRaterContracts.Models.Cleaning
{
    public class CleaningOptions
    {
        [JsonProperty("mode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleaningMode Mode { get; set; }

        [JsonIgnore]
        public bool Preview => Mode == CleaningMode.Preview;

        [JsonIgnore]
        public bool Apply => Mode == CleaningMode.Apply;
    }
}
