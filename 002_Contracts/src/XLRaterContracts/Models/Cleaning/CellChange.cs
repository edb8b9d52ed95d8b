/*
 * A cell's before and after values, serialized as untyped objects under the keys before and after.
 */
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Cleaning
{
    public class CellChange
    {
        [JsonProperty("before")]
        public object Before { get; set; }

        [JsonProperty("after")]
        public object After { get; set; }
    }
}
