/*
 * Guesses a column's type by sampling its leading cells through Excel interop; each check counts
 * matching cells among the first 31 and reports true at three or more, returning false on any
 * exception.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.ML.Helpers
{
    public static class DataTypeDetector
    {
        // Sample about this many cells when detecting column type
        private const int Sample = 30;

        public static bool IsDateColumn(Excel.Range column)
        {
            try
            {
                int hits = 0, checked_ = 0;
                foreach (Excel.Range cell in column.Cells)
                {
                    // The post-increment compares the count before this cell, so cells 0 through
                    // 30 are examined, 31 in all, header included.
                    if (checked_++ > Sample) break;
                    if (cell.Value2 is double d)
                    {
                        string numFmt = cell.NumberFormatLocal?.ToString() ?? "";
                        // Lowercasing makes formats like "DD/MM/YYYY" match; a cell counts only
                        // when its value is stored as a double.
                        if (numFmt.ToLower().Contains("yy") ||
                            numFmt.ToLower().Contains("dd") ||
                            numFmt.ToLower().Contains("mm"))
                            hits++;
                    }
                }
                return hits >= 3;
            }
            catch { return false; }
        }

        public static bool IsNumeric(Excel.Range column)
        {
            try
            {
                int hits = 0, checked_ = 0;
                foreach (Excel.Range cell in column.Cells)
                {
                    if (checked_++ > Sample) break;
                    // Text cells and blank cells don't count.
                    if (cell.Value2 is double || cell.Value2 is int) hits++;
                }
                return hits >= 3;
            }
            catch { return false; }
        }
    }
}
