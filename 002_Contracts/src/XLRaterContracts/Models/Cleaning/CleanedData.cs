/*
 * Column names plus rows of untyped cell values, serialized under the keys columns and rows.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Cleaning
{
    public class CleanedData
    {
        [JsonProperty("columns")]
        public List<string> Columns { get; set; }

        [JsonProperty("rows")]
        public List<List<object>> Rows { get; set; }
    }
}
