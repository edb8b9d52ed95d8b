/*
 * Fills missing cells in one header-named column of a worksheet's used range with that column's
 * most frequent value, and can shade the blanks light yellow. Apply finds the column, reads it as
 * one array, counts values below the header, then writes the array back in one call.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace XLRater.Cleaning
{
    public static class MissingFiller
    {
        public static void Apply(Worksheet sheet, string columnName, bool preview, bool apply)
        {
            Range used = sheet.UsedRange;
            // The header match is case-insensitive against the used range's first row, and -1
            // means no header matched, so nothing is read or changed.
            int col = FindColumnIndex(used, columnName);
            if (col <= 0) return;

            int nrows = used.Rows.Count;
            object[,] data =
                (used.Columns[col] as Range).Resize[nrows, 1].Value2 as object[,];

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            object sample = null;

            for (int r = 2; r <= nrows; r++)
            {
                object raw = data[r, 1];
                if (raw == null) continue;

                string txt = Convert.ToString(raw)?.Trim();
                if (string.IsNullOrEmpty(txt)) continue;

                if (sample == null) sample = raw;
                // Counting trims and ignores case, so "Red", " red" and "RED" add up under the
                // first spelling seen, and that spelling is what gets written.
                counts[txt] = counts.TryGetValue(txt, out int n) ? n + 1 : 1;
            }
            if (counts.Count == 0) return;

            object modeValue = ConvertToSameType(
                                    counts.OrderByDescending(x => x.Value).First().Key,
                                    sample);

            bool changed = false;

            for (int r = 2; r <= nrows; r++)
            {
                object cur = data[r, 1];
                // Null or whitespace-only cells count as missing.
                if (cur == null || string.IsNullOrWhiteSpace(Convert.ToString(cur)))
                {
                    if (apply) { data[r, 1] = modeValue; changed = true; }
                }
            }

            if (apply && changed)
                (used.Columns[col] as Range).Resize[nrows, 1].Value2 = data;

            if (preview)
            {
                // Shading runs after the write, so blanks already filled are not marked, and
                // whitespace-only cells are not blank to Excel either.
                try
                {
                    (used.Cells[2, col] as Range)
                           .Resize[nrows - 1, 1]
                           .SpecialCells(XlCellType.xlCellTypeBlanks)
                           .Interior.Color = System.Drawing.ColorTranslator.ToOle(Color.LightYellow);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // no blank cells to highlight
                }
            }
        }
        private static object ConvertToSameType(string modeText, object sample)
        {
            if (sample == null) return modeText;
            // Numeric columns get the mode back as a double, e.g. counted text "3" becomes 3.0,
            // judged by the first non-blank cell only.
            if (sample is double && double.TryParse(modeText, out double dbl)) return dbl;
            return modeText;
        }
         
        private static int FindColumnIndex(Range used, string colName)
        {
            int cols = used.Columns.Count;
            object top = used.Rows[1].Resize[1, cols].Value2;
            object[,] first = top as object[,];
            for (int c = 1; c <= cols; c++)
            {
                // A one-column range returns a scalar from Value2 rather than an array, so top
                // itself is compared.
                object v = first != null ? first[1, c] : top;
                if (v != null && string.Equals(v.ToString(), colName, StringComparison.OrdinalIgnoreCase))
                    return c;
            }
            return -1;
        }
    }
}
