/*
 * Contract that returns the text extracted from a PDF file given by path.
 */
namespace XLRaterCore.Analytics
{
    public interface IPythonPdfExtractor
    {
        string ExtractText(string pdfPath);
    }
}
