/*
 * Top-level profiler result: the "profile" JSON array maps to Columns, which starts as an empty
 * list, so it stays empty rather than null when that array is absent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Profiler
{
    public class DataProfileResult
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("dataset")]
        public DatasetInfo Dataset { get; set; }

        [JsonProperty("quality")]
        public DatasetQuality Quality { get; set; }

        [JsonProperty("profile")]
        public List<ColumnProfile> Columns { get; set; } = new List<ColumnProfile>();
    }

}
