/*
 * Enumerations for the source type of an analytics table and the options for handling a duplicate
 * pair A and B.
 */
namespace XLRaterCore.Analytics
{
    public enum TableSourceType
    {
        Excel,
        Csv,
        Parquet,
        PdfText,
        PdfTable,
        DuckDbTable
    }

    public enum DuplicateAction
    {
        None,
        DeleteA,
        DeleteB,
        MoveAToSheet,
        MoveBToSheet,
        Ignore
    }
}
