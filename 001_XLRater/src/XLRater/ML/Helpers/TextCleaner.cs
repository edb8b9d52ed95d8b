/*
 * Rewrites or highlights the text cells of one named column, below its header row. Apply finds the
 * column by header name and reads the whole column as one Value2 array. It runs each non-blank
 * value through Transform. When apply is set, it writes the array back in a single assignment;
 * when preview is set, it shades each changed cell light yellow.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using XLRater.ML.Helpers;

namespace XLRater.ML.Helpers
{
    public static class TextCleaner
    {
        /// <summary>
        /// Clean text values in a column. Values are written back only when apply=true;
        /// preview=true highlights the affected cells.
        /// Returns nothing — caller reads the worksheet after.
        /// </summary>
        public static void Apply(Worksheet sheet, string columnName, string strategy,
                                 bool preview, bool apply)
        {
            Range usedRange = sheet.UsedRange;
            int colIndex    = ExcelTableReader.FindColumnIndex(usedRange, columnName);
            // If no header matches the column name, nothing is read or changed.
            if (colIndex < 0) return;

            int rows = usedRange.Rows.Count;
            if (rows < 2) return;

            Range colRange  = usedRange.Columns[colIndex];
            // The array starts at the header row, so data[1,1] is the header and the loops begin
            // at row 2. Writing the array back leaves the header unchanged.
            object[,] data  = colRange.Resize[rows, 1].Value2 as object[,];
            if (data == null) return;

            bool anyChanged = false;

            for (int r = 2; r <= rows; r++)
            {
                string original = data[r, 1]?.ToString();
                if (string.IsNullOrWhiteSpace(original)) continue;

                // The cleaned value is compared with the untrimmed original. A value that differs
                // only by surrounding spaces, such as " Ann " under trim_propercase, therefore
                // counts as changed.
                string cleaned = Transform(original.Trim(), strategy);
                if (cleaned != original)
                {
                    anyChanged = true;
                    if (apply) data[r, 1] = cleaned;
                }
            }

            if (apply && anyChanged)
                colRange.Resize[rows, 1].Value2 = data;

            // Highlight changed cells in preview mode (visual only)
            if (preview && anyChanged)
            {
                for (int r = 2; r <= rows; r++)
                {
                    // This reads data again, which already holds the cleaned values when apply is
                    // also set.
                    string original = data[r, 1]?.ToString();
                    if (string.IsNullOrWhiteSpace(original)) continue;
                    string cleaned = Transform(original.Trim(), strategy);
                    if (cleaned != original)
                    {
                        Range cell = (Range)usedRange.Cells[r, colIndex];
                        cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(
                            System.Drawing.Color.LightYellow);
                    }
                }
            }
        }

        private static string Transform(string v, string strategy)
        {
            // A null strategy and any unrecognised strategy both fall through to trim_propercase.
            switch ((strategy ?? "trim_propercase").ToLowerInvariant())
            {
                case "lowercase":      return v.ToLowerInvariant();
                case "uppercase":      return v.ToUpperInvariant();
                case "snake_case":
                    // Each run of whitespace becomes one underscore; for example, "New  York"
                    // gives "new_york".
                    string t = Regex.Replace(v, @"\s+", "_");
                    return t.ToLowerInvariant();
                case "trim_propercase":
                default:
                    // Capitalise the first character, lower-case the rest
                    if (v.Length == 0) return v;
                    // For example, "mcDONALD" becomes "Mcdonald".
                    return char.ToUpper(v[0]) + v.Substring(1).ToLower();
            }
        }
    }
}
