/*
 * Basic dataset description under lowercase JSON keys: source, sheet and range strings plus
 * integer row and column counts. The strings start null and the counts start at zero.
 */
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Profiler
{
    public class DatasetInfo
    {
        [JsonProperty("source")]
        public string Source { get; set; }
        [JsonProperty("sheet")]
        public string Sheet { get; set; }
        [JsonProperty("range")]
        public string Range { get; set; }
        [JsonProperty("rows")]
        public int Rows { get; set; }
        [JsonProperty("columns")]
        public int Columns { get; set; }

        public DatasetInfo()
        {
        }
    }
}
