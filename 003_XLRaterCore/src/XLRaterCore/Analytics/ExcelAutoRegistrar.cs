using System;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Walks the active Excel workbook and registers every table detected on a
    /// visible worksheet as a DuckDB table named <c>{Sanitize(sheetName)}_table_{N}</c>,
    /// so the user can query it without any manual registration step.
    /// </summary>
    public static class ExcelAutoRegistrar
    {
        /// <summary>
        /// Deterministically register every detected Excel table into the registry.
        /// </summary>
        public static void RegisterWorkbook(
            Excel.Application excelApp,
            DuckDbTableRegistry registry)
        {
            // A null application or no active workbook registers nothing.
            Excel.Workbook workbook = excelApp?.ActiveWorkbook;
            if (workbook == null) return;

            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                try
                {
                    // Both hidden and very hidden sheets are skipped.
                    if (sheet.Visible != Excel.XlSheetVisibility.xlSheetVisible) continue;
                    if (ShouldSkip(sheet.Name)) continue;

                    RegisterSheetTables(sheet, registry);
                }
                catch
                {
                    // Ignore malformed sheets
                }
            }
        }

        private static void RegisterSheetTables(
            Excel.Worksheet sheet,
            DuckDbTableRegistry registry)
        {
            var areas = ExcelTableDetector.DetectTables(sheet);

            // The index advances only after a successful registration, so skipped areas leave no
            // gaps in the numbering.
            int tableIndex = 1;
            
            foreach (var area in areas)
            {
                 try
                 {
                     Excel.Range range = sheet.Range[
                         sheet.Cells[area.Top, area.Left],
                         sheet.Cells[area.Bottom, area.Right]];

                     var rows = ExcelRangeConverter.ToRows(range);
                     if (rows == null || rows.Count == 0) continue;

                     // _table_1, _table_2, _table_3 ... for multiple tables on one sheet
                     string name = $"{Sanitize(sheet.Name)}_table_{tableIndex}";
                     // Sanitized names can collide, e.g. "Q1 Data" and "Q1-Data" both give
                     // Q1_Data_table_1. Duplicates are ignored, so the first sheet's rows are
                     // kept.
                     registry.RegisterExcel(name, rows);

                     tableIndex++;
                 }
                 catch
                 {
                     // Ignore bad detection ranges
                 }
            }
        }

        private static bool ShouldSkip(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;

            // Purely numeric sheet names such as "2024" are skipped.
            if (int.TryParse(name.Trim(), out _)) return true;

            string[] skipPrefixes = { "XL_", "__", "FuzzyDuplicates", "Dashboard_Data" };
            foreach (var prefix in skipPrefixes)
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;

            if (name.Equals("-+lock+-", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// Each character outside A-Z, a-z, 0-9 and _ becomes one underscore, e.g. "Sales 2024"
        /// gives Sales_2024. Null gives an empty string.
        /// </summary>
        private static string Sanitize(string name)
            => Regex.Replace(name ?? "", "[^a-zA-Z0-9_]", "_");
    }
}
