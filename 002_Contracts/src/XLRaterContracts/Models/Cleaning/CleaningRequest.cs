/*
 * Describes a cleaning job: version, operation and dataset id strings, the table as column names
 * plus untyped rows, per-column actions and options. Every property starts null, and nothing here
 * fills in defaults.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Cleaning
{
    public class CleaningRequest
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("operation")]
        public string Operation { get; set; }

        [JsonProperty("dataset_id")]
        public string DatasetId { get; set; }

        [JsonProperty("columns")]
        public List<string> Columns { get; set; }

        [JsonProperty("rows")]
        public List<List<object>> Rows { get; set; }

        [JsonProperty("actions")]
        public List<CleaningAction> Actions { get; set; }

        [JsonProperty("options")]
        public CleaningOptions Options { get; set; }
    }
}
