/*
 * Reads header names and data rows out of an Excel range through Value2, treating the first row as
 * the header. An empty header cell gets the name col_N. GetColumnNames and FindColumnIndex build
 * that name the same way, so any name the first lists can be found by the second.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;

namespace XLRater.ML.Helpers
{
    public static class ExcelTableReader
    {
        /// <summary>Return the header strings of the range's first row, in column order.</summary>
        public static List<string> GetColumnNames(Range range)
        {
            int cols = range.Columns.Count;
            // For a one-column range, Value2 is a single value rather than an array. The cast
            // below then yields null, and the scalar is used directly.
            object headerValue = range.Rows[1].Resize[1, cols].Value2;
            object[,] header = headerValue as object[,];

            List<string> result = new List<string>(cols);
            for (int i = 1; i <= cols; i++)
                result.Add((header != null ? header[1, i] : headerValue)?.ToString() ?? $"col_{i}");
            return result;
        }

        /// <summary>Return all data rows (excluding header) as a list of cell-value lists.</summary>
        public static List<List<object>> GetRows(Range range)
        {
            int rows = range.Rows.Count;
            int cols = range.Columns.Count;
            // A range holding only a header row has no data rows, so an empty list is returned.
            if (rows < 2) return new List<List<object>>();

            object[,] all = range.Value2 as object[,];
            List<List<object>> result = new List<List<object>>(rows - 1);
            for (int r = 2; r <= rows; r++)
            {
                List<object> row = new List<object>(cols);
                for (int c = 1; c <= cols; c++)
                    row.Add(all != null ? all[r, c] : null);
                result.Add(row);
            }
            return result;
        }

        /// <summary>Find the 1-based column index of a named column. Returns -1 if not found.</summary>
        public static int FindColumnIndex(Range usedRange, string columnName)
        {
            int cols = usedRange.Columns.Count;
            object headerValue = usedRange.Rows[1].Resize[1, cols].Value2;
            object[,] header = headerValue as object[,];
            for (int i = 1; i <= cols; i++)
            {
                string hv = (header != null ? header[1, i] : headerValue)?.ToString() ?? $"col_{i}";
                // The match ignores case and returns the first hit, so duplicate headers resolve
                // to the leftmost column.
                if (string.Equals(hv, columnName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }

}
