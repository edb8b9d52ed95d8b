/*
 * Contract that takes a CSV, Parquet or PDF table file path and returns a string.
 */
namespace XLRaterCore.Analytics
{
    public interface IPythonIngestionPreprocessor
    {
        string PreprocessCsv(string csvPath);
        string PreprocessParquet(string parquetPath);
        string PreprocessPdfTable(string pdfPath);
    }
}
