using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using XLRater.ML;
using XLRater.ML.Helpers;
using XLRaterContracts.Models.Cleaning;
using XLRaterCore.Analytics;
using _Application = Microsoft.Office.Interop.Excel.Application;

namespace XLRater.Orchestrators
{
    /// <summary>
    /// Applies a completed CleaningResult back onto the active Excel range,
    /// overwriting only the columns returned by the backend.
    /// </summary>
    public static class CleaningExecutionOrchestrator
    {
        /// <summary>
        /// Main entry point called after a successful cleaning job.
        /// Resolves the tracked range, then writes the cleaned columns back
        /// to the sheet in the same positions.
        /// </summary>
        public static void ApplyResult(CleaningResult result, _Application app)
        {
            if (result == null || !result.IsSuccess)
            {
                MessageBox.Show(result?.Error ?? "Cleaning failed.", "XL++ Data Cleaner");
                return;
            }

            if (!TryResolve(app, out var info))
                return;

            var sheet = (Worksheet)app.ActiveWorkbook.Worksheets[info.Sheet];
            var orig = sheet.Range[info.RangeAddress];

            using (new ExcelScope(app))
                WriteBack(orig, sheet, result);

            MessageBox.Show(
                $"Cleaning applied.\n" +
                $"Missing values before: {result.Metrics?.MissingBefore:F1}%\n" +
                $"Missing values after:  {result.Metrics?.MissingAfter:F1}%",
                "XL++ Data Cleaner");
        }

        /// <summary>
        /// Reads current sheet values as row dicts for the current tracked range.
        /// </summary>
        public static List<Dictionary<string, object>> ReadRows(_Application app)
        {
            if (!TryResolve(app, out var info))
                return null;

            var sheet = (Worksheet)app.ActiveWorkbook.Worksheets[info.Sheet];
            var orig = sheet.Range[info.RangeAddress];
            return ExcelRangeConverter.ToRows(orig);
        }

        /// <summary>
        /// Writes cleaned column data back into Excel.
        /// Matches each cleaned column name to its existing spreadsheet column
        /// by header text, case-insensitively.
        ///
        /// Only overwrites columns that exist in both the cleaned result and
        /// the original range. Extra columns are ignored silently.
        /// Nothing is written when the cleaned data has no rows.
        /// </summary>
        public static void WriteBack(
            Range        orig,
            Worksheet    sheet,
            CleaningResult result)
        {
            if (result.CleanedData?.Rows == null || result.CleanedData.Rows.Count == 0)
                return;

            int rowCount  = result.CleanedData.Rows.Count;
            int colCount  = result.CleanedData.Columns.Count;

            // Build header → absolute Excel column index map (1-based)
            var headerMap = BuildHeaderIndex(orig);

            // Convert rows to a 2-D object array for fast bulk write
            var data = new object[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
                for (int c = 0; c < colCount; c++)
                    data[r, c] = Safe(result.CleanedData.Rows[r][c]);

            // For each cleaned column, find the matching Excel column and write
            var cleanedColumnIdx = result.CleanedData.Columns
                .Select(cn => headerMap.ContainsKey(cn) ? headerMap[cn] : -1)
                .ToList();

            for (int ci = 0; ci < colCount; ci++)
            {
                int excelColIdx = cleanedColumnIdx[ci];
                if (excelColIdx < 0) continue;   // no matching column — skip

                var colData = new object[rowCount, 1];
                for (int r = 0; r < rowCount; r++)
                    colData[r, 0] = data[r, ci];

                var target = ((Range)sheet.Cells[orig.Row + 1, excelColIdx])
                                  .Resize[rowCount, 1];
                target.Value2 = colData;
            }
        }

        // ── Private helpers ───────────────────────────────────────────────────

        private static bool TryResolve(_Application app, out SheetRangeRef info)
        {
            var sheet = (Worksheet)app.ActiveSheet;
            info = DatasetRegistry.Resolve(sheet.Name);

            if (info == null &&
                ProfileRangeHelper.TryGetProfiledRange(sheet, out var rng, out _))
            {
                info = new SheetRangeRef
                {
                    Workbook     = app.ActiveWorkbook.FullName,
                    Sheet        = sheet.Name,
                    RangeAddress = rng
                };
                DatasetRegistry.Register(sheet.Name, info);
            }

            if (info == null)
            {
                MessageBox.Show(
                    "No profiled dataset found on this sheet.\n" +
                    "Run Data Profile first.",
                    "XL++ Data Cleaner");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans row 1 of the range for non-empty header strings and returns a
        /// case-insensitive dictionary of header → absolute Excel column index.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderIndex(Range range)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int cols = range.Columns.Count;

            // Read the first row of the range as the header row.
            object topValue = range.Rows[1, Type.Missing].Resize[1, cols].Value2;
            var topRow = topValue as object[,];

            if (topValue != null)
            {
                for (int i = 1; i <= cols; i++)
                {
                    var cell = topRow != null ? topRow[1, i] : topValue;   // a single cell reads as a scalar
                    if (cell is double && !(range.Cells[1, i].Value is DateTime)) cell = cell.ToString();   // a number, not a date
                    if (cell == null) continue;

                    string name;

                    if (cell is double d)
                    {
                        // Numeric headers: whole-number years, or Excel serial dates.
                        if (d >= 1900 && d <= 2100 && d == Math.Floor(d))
                        {
                            name = ((int)d).ToString();
                        }
                        else if (d >= 1 && d < 2958466) // valid Excel serial-date range
                        {
                            try
                            {
                                var dt = DateTime.FromOADate(d);
                                name = dt.Month == 1 && dt.Day == 1 ? dt.Year.ToString() : dt.ToString("yyyy-MM-dd");
                            }
                            catch
                            {
                                name = d.ToString();
                            }
                        }
                        else
                        {
                            name = d.ToString();
                        }
                    }
                    else
                    {
                        name = cell.ToString().Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(name))
                        map[name] = range.Column + i - 1;
                }
            }

            return map;
        }

        private static object Safe(object v)
        {
            if (v == null) return "";
            if (v is double d && (double.IsNaN(d) || double.IsInfinity(d))) return "";
            return v;
        }

        /// <summary>
        /// Standalone write-back entry point that runs WriteBack inside an ExcelScope.
        /// </summary>
        public static void WriteBackDirect(
            Range        orig,
            Worksheet    sheet,
            CleaningResult result,
            _Application app)
        {
            if (result == null || !result.IsSuccess) return;

            using (new ExcelScope(app))
                WriteBack(orig, sheet, result);
        }

        /// <summary>Suppresses Excel screen updates during bulk write.</summary>
        internal sealed class ExcelScope : IDisposable
        {
            private readonly _Application _app;
            private readonly XlCalculation _calc;

            public ExcelScope(_Application app)
            {
                _app  = app;
                _calc = app.Calculation;
                app.ScreenUpdating = false;
                app.EnableEvents   = false;
                app.Calculation    = XlCalculation.xlCalculationManual;
            }

            public void Dispose()
            {
                _app.Calculation   = _calc;
                _app.EnableEvents  = true;
                _app.ScreenUpdating = true;
            }
        }
    }
}
