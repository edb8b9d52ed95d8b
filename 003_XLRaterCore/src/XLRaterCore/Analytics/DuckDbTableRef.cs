namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Describes one table to register: its name, how to load it and the source for that load.
    /// Nothing is checked here, and a Source of the wrong type reaches the orchestrator as null.
    /// </summary>
    public sealed class DuckDbTableRef
    {
        public string Name { get; }
        public TableSourceType SourceType { get; }
        /// <summary>
        /// For Excel: List&lt;Dictionary&lt;string,object&gt;&gt;
        /// For Csv/Parquet/PdfTable: file path (string)
        /// For PdfText: file path (string)
        /// </summary>
        public object Source { get; }

        public DuckDbTableRef(string name, TableSourceType sourceType, object source)
        {
            Name = name;
            SourceType = sourceType;
            Source = source;
        }
    }
}
