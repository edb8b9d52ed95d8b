/*
 * Stores a saved pivot definition as strings: source table, row, column, value and filter fields,
 * output sheet and prompt, a row number, and optional join settings.
 */
namespace XLRaterContracts.Models.Pivot
{
    public class SavedPivot
    {
        public int    Id           { get; set; }
        public string Table        { get; set; }
        public string Rows         { get; set; }
        public string Columns      { get; set; }
        public string Values       { get; set; }
        public string Filters      { get; set; }
        public string OutputSheet  { get; set; }
        public string AiPrompt     { get; set; }
        public int    RowNumber    { get; set; }

        // Optional join fields
        public string JoinTable1   { get; set; }
        public string JoinTable2   { get; set; }
        public string JoinType     { get; set; }
        public string JoinKey1     { get; set; }
        public string JoinKey2     { get; set; }
        public string JoinSql      { get; set; }

        /// <summary>
        /// True when JoinSql is non-blank, or when both join tables are non-blank; the keys and
        /// JoinType are not checked. JoinTable1 "A" with a blank JoinTable2 and no JoinSql gives
        /// false.
        /// </summary>
        public bool HasJoin => !string.IsNullOrWhiteSpace(JoinSql)
                            || (!string.IsNullOrWhiteSpace(JoinTable1)
                                && !string.IsNullOrWhiteSpace(JoinTable2));

        public SavedPivot() { }
    }
}
