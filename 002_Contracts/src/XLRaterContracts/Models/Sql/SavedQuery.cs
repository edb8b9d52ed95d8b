namespace XLRaterContracts.Models.Sql
{
    /// <summary>
    /// Stored SQL queries - saved for later reloading.
    /// </summary>
    public class SavedQuery
    {
        /// <summary>
        /// DataPaths and Datasets are single strings holding comma-separated lists, so callers
        /// split and join them. Question is the only field declared nullable.
        /// </summary>
        public int Id { get; set; }
        /// <summary>Datasets paths (comma-separated) e.g. Titanic.parquet,Aircraft.parquet</summary>
        public string DataPaths { get; set; }
        /// <summary>Dataset names (comma-separated display names)</summary>
        public string Datasets { get; set; }
        /// <summary>Optional original user question</summary>
        public string? Question { get; set; }
        /// <summary>SQL that was executed</summary>
        public string Sql { get; set; }
        /// <summary>Output worksheet name for results</summary>
        public string OutputSheet { get; set; }
        /// <summary>Row number where results were placed</summary>
        public int RowNumber { get; set; }
    }
}
