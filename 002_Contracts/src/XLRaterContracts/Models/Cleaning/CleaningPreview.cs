/*
 * Holds a changed-row count, the changed column names and per-row samples that map column names to
 * CellChange pairs. Samples and Changes start empty, while ColumnsChanged starts null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace XLRaterContracts.Models.Cleaning
{
    public class CleaningPreview
    {
        [JsonProperty("rows_changed")]
        public int RowsChanged { get; set; }

        [JsonProperty("columns_changed")]
        public List<string> ColumnsChanged { get; set; }

        [JsonProperty("samples")]
        public List<CleaningPreviewSample> Samples { get; set; } = new List<CleaningPreviewSample>();
    }

    /// <summary>
    /// It has no JsonProperty attributes, so its keys stay Row and Changes.
    /// </summary>
    public class CleaningPreviewSample
    {
        public int Row { get; set; }
        public Dictionary<string, CellChange> Changes { get; set; } = new Dictionary<string, CellChange>();
    }
}
