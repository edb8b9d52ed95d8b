/*
 * Maps saved dashboard JSON onto properties through Newtonsoft JsonProperty names, which differ
 * from the C# names. Renaming a property keeps existing JSON readable, but editing an attribute
 * string does not.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterUI.Configs
{
    public class DashboardConfig
    {
        [JsonProperty("destinationAddress")]  public string DestinationAddress { get; set; }
        [JsonProperty("refRange")]             public string RefRange { get; set; }
        [JsonProperty("txtBoxTop")]            public string Top { get; set; }
        [JsonProperty("ListBoxFields")]        public List<string> Fields { get; set; }
        [JsonProperty("ListBoxSelectedColumn")] public List<string> SelectedColumns { get; set; }
        [JsonProperty("ListBoxOrderBy")]       public List<string> OrderBy { get; set; }
        [JsonProperty("ListBoxGroupBy")]       public List<string> GroupBy { get; set; }
        [JsonProperty("txtBoxWhere")]          public string Where { get; set; }
        /// <summary>
        /// A JSON key that is absent leaves Transpose and IsQuery false and the list properties
        /// null, because nothing here initialises them.
        /// </summary>
        [JsonProperty("chkBoxTranspose")]      public bool Transpose { get; set; }
        [JsonProperty("IsQuery")]              public bool IsQuery { get; set; }
        [JsonProperty("Query")]                public string Query { get; set; }
        [JsonProperty("Slicer")]               public string Slicers { get; set; }

        public DashboardConfig() { }
    }
}
