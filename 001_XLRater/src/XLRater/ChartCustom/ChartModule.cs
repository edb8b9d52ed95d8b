/*
 * Copies a chart and its cells from a template workbook into the active workbook, or exports a
 * template chart as a bitmap. CopyChartTemplateData clones the configured sheet into the active
 * workbook as "tempChartTemplate", moves the chart and range to the active worksheet, carries over
 * column widths, then deletes the temporary sheet. The Activate and Select calls set the Excel
 * state that later calls rely on.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.IO;

namespace XLRater.ChartCustom
{
    public static class ChartModule
    {
        public static void CreateChartImage(Workbook chartTemplate, string sheetName, string chartName)
        {
            try
            {
                // The file is named after the sheet, so a later export from the same sheet
                // overwrites the image; any failure is swallowed and nothing is written.
                var tempImagePath = Path.Combine(Path.GetTempPath(), sheetName + ".bmp");

                dynamic chartObject = ((dynamic)chartTemplate.Worksheets[sheetName]).ChartObjects(chartName);
                dynamic chart = chartObject.Chart;
                chart.Export(tempImagePath, "BMP");
            }
            catch { }
        }

        public static void CopyChartTemplateData(string config, Workbook chartTemplate, string destinationAddress, Workbook activeWorkbook, Worksheet activeWorksheet, Range activeCell)
        {
            // The text "null" is a serialized null config, which would deserialize to null and
            // fail at chartConfig.SheetName.
            if(config == "null")
            {
                return;
            }

            var chartConfig = JsonConvert.DeserializeObject<ChartCustomConfig>(config);
            try
            {
                activeWorkbook.Activate();
                // Removes a temporary sheet left by an earlier run; the catch covers the usual
                // case where none exists.
                activeWorkbook.Worksheets["tempChartTemplate"].Delete();
            }
            catch { }

            chartTemplate.Activate();
            chartTemplate.Worksheets[chartConfig.SheetName].Select();

            chartTemplate.Worksheets[chartConfig.SheetName].Copy(activeWorkbook.Worksheets[1]);
            // Copying before the first sheet makes the copy the active sheet, so this renames the
            // copy.
            activeWorkbook.ActiveSheet.Name = "tempChartTemplate";

            dynamic chartObject = activeWorkbook.Worksheets["tempChartTemplate"].ChartObjects(chartConfig.ChartName);
            dynamic chart = chartObject.Chart;

            dynamic destinationRange = activeWorkbook.Worksheets[activeWorksheet.Name].Range[destinationAddress];
            chart.Location(XlChartLocation.xlLocationAsObject, activeWorksheet.Name);
            activeWorkbook.Activate();
            activeWorksheet.Activate();

            activeWorkbook.Worksheets["tempChartTemplate"].Range[chartConfig.RangeAddress].Cut(destinationRange);
            // The cut leaves the source cells empty but keeps their column widths, so this copy
            // lets the paste below give the destination those widths.
            activeWorkbook.Worksheets["tempChartTemplate"].Range[chartConfig.RangeAddress].Copy();
            destinationRange.Select();
            destinationRange.PasteSpecial(XlPasteType.xlPasteColumnWidths,
                                                XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                                                false,
                                                false);
            try
            {
                activeWorkbook.Activate();
                activeWorkbook.Worksheets["tempChartTemplate"].Delete();
            }
            catch { }
        }
    }
}
