/*
 * Outcome of a cleaning job: status, optional preview, cleaned table, error and traceback text,
 * and metrics, with two status checks kept out of JSON.
 */
using System;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Cleaning
{
    public class CleaningResult
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("preview")]
        public CleaningPreview Preview { get; set; }

        [JsonProperty("cleaned_data")]
        public CleanedData CleanedData { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("traceback")]
        public string Traceback { get; set; }

        [JsonProperty("metrics")]
        public CleaningMetrics Metrics { get; set; }

        /// <summary>
        /// Status is compared ignoring case, so "OK" passes. A null or any other value leaves
        /// IsSuccess and IsError both false.
        /// </summary>
        [JsonIgnore]
        public bool IsSuccess =>
            string.Equals(Status, "ok", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsError =>
            string.Equals(Status, "error", StringComparison.OrdinalIgnoreCase);
    }
}
