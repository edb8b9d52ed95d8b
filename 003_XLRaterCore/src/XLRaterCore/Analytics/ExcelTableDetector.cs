/*
 * Finds rectangular table regions on a worksheet and returns them as 1-based sheet coordinates.
 * Excel-defined tables (ListObjects) win: if the sheet has any, only those are returned. Otherwise
 * the used range's Value2 array is scanned cell by cell. A row segment counts as a header when at
 * least 60% of its contiguous non-empty cells are text or date-formatted numbers; it is then
 * expanded right along the header and down to the last row before two consecutive blank rows.
 * Regions under 2 columns or 3 rows are dropped, and accepted ones are marked visited so their
 * cells are not retried as headers.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Represents a rectangular table area within an Excel worksheet (1-based).
    /// </summary>
    public class ExcelTableArea
    {
        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
        
        /// <summary>
        /// Bounds are inclusive, so Top 3 and Bottom 7 give 5 rows.
        /// </summary>
        public int Rows => Bottom - Top + 1;
        public int Columns => Right - Left + 1;
    }

    /// <summary>
    /// Detects multiple disconnected tables inside an Excel worksheet using
    /// header-row heuristic + gap expansion.
    /// </summary>
    public static class ExcelTableDetector
    {
        /// <summary>
        /// MinRows counts the header row, so the smallest table kept is a header plus two data
        /// rows.
        /// </summary>
        private const int MinColumns = 2;
        private const int MinRows = 3;

        public static List<ExcelTableArea> DetectTables(Excel.Worksheet sheet)
        {
            var areas = new List<ExcelTableArea>();

            Excel.Range usedRange;
            object[,] data;

            try
            {
                foreach (Excel.ListObject lo in sheet.ListObjects)
                {
                    Excel.Range r = lo.Range;
                    // Bottom and Right are derived from the range's position and size, e.g. a
                    // range starting at row 2 with 4 rows gives Bottom 5.
                    areas.Add(new ExcelTableArea
                    {
                        Top = r.Row,
                        Left = r.Column,
                        Bottom = r.Row + r.Rows.Count - 1,
                        Right = r.Column + r.Columns.Count - 1
                    });
                }

                // Any ListObject skips the heuristic scan entirely, so loose data elsewhere on the
                // same sheet is not detected; an exception here falls through to the scan.
                if (areas.Count > 0) return areas;
            }
            catch { }

            usedRange = sheet.UsedRange;
            if (usedRange == null) return areas;

            data = usedRange.Value2 as object[,];
            if (data == null) return areas;

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            // Value2 indices are relative to the used range, so sheet row = baseRow + r - 1, e.g.
            // a used range starting at row 4 maps r = 1 to row 4.
            int baseRow = usedRange.Row;
            int baseCol = usedRange.Column;

            // Sized one larger in each dimension so the 1-based Value2 indices can be used
            // directly.
            bool[,] visited = new bool[rows + 1, cols + 1];

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    if (visited[r, c]) continue;
                    if (IsEmpty(data[r, c])) continue;

                    // Check whether this looks like a table header row
                    if (!LooksLikeHeader(sheet, data, r, c, cols, baseRow, baseCol))
                        continue;

                    // The width comes from the header row only, so a blank header cell ends the
                    // table at that column.
                    int right = ExpandRight(data, r, c, cols);
                    int bottom = ExpandDown(data, r, c, right, rows);

                    int width = right - c + 1;
                    int height = bottom - r + 1;

                    // Rejected candidates are not marked visited, so their cells can still start a
                    // later candidate.
                    if (width < MinColumns || height < MinRows)
                        continue;

                    // Mark visited
                    MarkVisited(visited, r, c, bottom, right);

                    areas.Add(new ExcelTableArea
                    {
                        Top = baseRow + r - 1,
                        Left = baseCol + c - 1,
                        Bottom = baseRow + bottom - 1,
                        Right = baseCol + right - 1
                    });
                }
            }

            return areas;
        }

        private static int ExpandRight(object[,] data, int row, int startCol, int maxCols)
        {
            int c = startCol;

            while (c <= maxCols && !IsEmpty(data[row, c]))
                c++;

            return c - 1;
        }

        private static int ExpandDown(
            object[,] data,
            int startRow,
            int left,
            int right,
            int maxRows)
        {
            // One blank row is tolerated; a second consecutive blank row stops the scan. lastRow
            // only moves on non-empty rows, e.g. data in rows 2, 3 and 5 with 4, 6 and 7 blank
            // gives 5.
            int r = startRow + 1;
            int lastRow = startRow;
            int gap = 0;

            while (r <= maxRows)
            {
                bool found = false;

                // A row counts as occupied if any cell within the header's columns is non-empty.
                for (int c = left; c <= right; c++)
                {
                    if (!IsEmpty(data[r, c]))
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    lastRow = r;
                    gap = 0;
                }
                else
                {
                    gap++;
                    if (gap > 1) break;
                }

                r++;
            }

            return lastRow;
        }

        private static bool LooksLikeHeader(
            Excel.Worksheet sheet,
            object[,] data,
            int row,
            int startCol,
            int maxCols,
            int baseRow,
            int baseCol)
        {
            int textCount = 0;
            int total = 0;

            for (int c = startCol; c <= maxCols; c++)
            {
                object v = data[row, c];

                if (IsEmpty(v))
                    break;

                total++;

                // Value2 returns dates as doubles, so numeric cells with a date format count as
                // text, e.g. month headers.
                if (v is string)
                    textCount++;
                else if (v is double && IsDateFormattedCell(sheet, baseRow + row - 1, baseCol + c - 1))
                    textCount++;
            }

            // For example 3 text cells out of 5 gives 0.6 and passes, while 2 out of 4 gives 0.5
            // and fails.
            return total >= MinColumns && textCount / (double)total >= 0.6;
        }

        private static bool IsDateFormattedCell(
            Excel.Worksheet sheet,
            int row,
            int col)
        {
            try
            {
                var cell = sheet.Cells[row, col] as Excel.Range;
                if (cell == null)
                    return false;

                var fmt = (cell.NumberFormat?.ToString() ?? "").ToLowerInvariant();

                // Any format containing both an m and a y, such as mmm-yy, is treated as a date.
                return fmt.Contains("m")
                    && fmt.Contains("y");
            }
            catch
            {
                return false;
            }
        }

        private static void MarkVisited(
            bool[,] visited,
            int top,
            int left,
            int bottom,
            int right)
        {
            for (int r = top; r <= bottom; r++)
            {
                for (int c = left; c <= right; c++)
                {
                    visited[r, c] = true;
                }
            }
        }

        /// <summary>
        /// Whitespace-only strings count as empty, both for header scanning and for row expansion.
        /// </summary>
        private static bool IsEmpty(object v)
            => v == null || string.IsNullOrWhiteSpace(v.ToString());
    }
}
