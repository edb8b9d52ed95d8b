using System.Collections.Generic;
using System.Drawing;

namespace XLRater.ML.Helpers
{
    /// <summary>
    /// Detects yes/no-style columns (Yes/No, True/False, Y/N, 0/1) and
    /// rewrites them to 0/1 in place.
    /// </summary>
    public static class BinaryEncoder
    {
        /// <summary>
        /// Lookup ignores case, so "YES" and "yes" both map to 1. Numeric cells come back as
        /// doubles whose text is "1" or "0", so they match too.
        /// </summary>
        private static readonly Dictionary<string, int> Map =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "yes", 1 }, { "y", 1 }, { "true", 1 }, { "1", 1 },
                { "no",  0 }, { "n", 0 }, { "false", 0 }, { "0", 0 }
            };

        /// <summary>
        /// Scans <paramref name="columnName"/> for binary-style values.
        /// If found and <paramref name="apply"/> is true, overwrites cells with 0/1.
        /// Returns without error if the column doesn't exist.
        /// </summary>
        public static void Apply(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            string columnName,
            bool preview,
            bool apply)
        {
            var used = sheet.UsedRange;
            int col  = ExcelTableReader.FindColumnIndex(used, columnName);
            if (col < 0) return;

            int rowCount = used.Rows.Count;
            // Row 1 is the header, so with fewer than two rows there are no data cells to scan.
            if (rowCount < 2) return;

            // Read column values
            var values = used.Columns[col].Resize[rowCount, 1].Value2 as object[,];
            if (values == null) return;

            bool foundBinary = false;
            // The Value2 array is 1-based, so starting at 2 skips the header. One matching cell is
            // enough to mark the column binary, and cells that don't match keep their value.
            for (int r = 2; r <= rowCount; r++)
            {
                var val = values[r, 1]?.ToString()?.Trim();
                if (val != null && Map.TryGetValue(val, out int mapped))
                {
                    foundBinary = true;
                    if (apply) values[r, 1] = mapped;
                }
            }

            // The highlight below does not depend on apply, so a preview-only call colours the
            // column without changing any value.
            if (apply && foundBinary)
            {
                // Write back
                var range = used.Columns[col].Resize[rowCount, 1];
                range.Value2 = values;
            }

            // Highlight the column's data cells as a preview indicator
            if (preview && foundBinary)
            {
                ((Microsoft.Office.Interop.Excel.Range)used.Cells[2, col]).Resize[rowCount - 1, 1].Interior.Color =
                    System.Drawing.ColorTranslator.ToOle(Color.LightBlue);
            }
        }
    }
}
