/*
 * Keeps very hidden worksheets, one per chart type key, where chart data can be staged. New blocks
 * of data are placed below whatever each sheet already holds.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    internal static class ChartStaging
    {
        private const string StagingSheetPrefix = "XLPP_Stg_";
        private const int MaxSheetNameLength = 31;

        public static Excel.Worksheet GetOrCreateStagingSheet(Excel.Workbook workbook, string chartTypeKey)
        {
            string sheetName = BuildSheetName(chartTypeKey);

            foreach (Excel.Worksheet ws in workbook.Worksheets)
            {
                if (ws.Name == sheetName)
                    return ws;
            }

            Excel.Worksheet newSheet = (Excel.Worksheet)workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
            newSheet.Name = sheetName;
            newSheet.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
            return newSheet;
        }

        private static string BuildSheetName(string chartTypeKey)
        {
            // Removes characters Excel forbids in sheet names. A null key becomes Default, which
            // gives XLPP_Stg_Default.
            string cleaned = (chartTypeKey ?? "Default");
            foreach (char bad in new[] { '\\', '/', '?', '*', '[', ']', ':' })
                cleaned = cleaned.Replace(bad.ToString(), "");

            string full = StagingSheetPrefix + cleaned;
            // Excel limits sheet names to 31 characters. The 9-character prefix leaves 22 for the
            // key, so keys that share their first 22 cleaned characters share one sheet.
            if (full.Length > MaxSheetNameLength)
                full = full.Substring(0, MaxSheetNameLength);

            return full;
        }

        public static int FindFreeStagingRow(Excel.Worksheet stagingSheet)
        {
            Excel.Range used = stagingSheet.UsedRange;
            // Returns the first row below the used area plus five. For a used range of A3:D10 that
            // is 3 + 8 = 11, then 16, which leaves rows 11 to 15 blank.
            int next = (used != null ? used.Row + used.Rows.Count : 1) + 5;
            return next;
        }
    }
}
