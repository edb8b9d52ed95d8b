using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Cleaning
{
    // Action for a single column — e.g. fill missing with mean
    public class CleaningAction
    {
        [JsonProperty("column")]
        public string Column { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        /// <summary>
        /// This is free text, unlike the CleaningStrategy enum the router takes, so it has to be
        /// mapped before routing.
        /// </summary>
        [JsonProperty("strategy")]
        public string Strategy { get; set; }    // Mean, Median, Mode, ForwardFill, etc.

        [JsonProperty("params")]
        public Dictionary<string, object> Params { get; set; }  // optional extra params
    }
}
