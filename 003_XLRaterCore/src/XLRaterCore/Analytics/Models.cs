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

    public struct ExcelTableArea
    {
        public int Top;
        public int Left;
        public int Bottom;
        public int Right;
    }
}
