/*
 * Captures the user's current Excel context as indented JSON: the active chart's parent name, the
 * active workbook's full path, the active sheet name and the active cell address.
 */
using Newtonsoft.Json;
using Microsoft.Office.Interop.Excel;

namespace XLRater.Chart
{
    class ChartConfig
    {
        public string ChartName { get; set; }
        public string ExcelFileName { get; set; }
        public string ExcelSheetName { get; set; }
        public string ActiveCellAddress { get; set; }

    }

    public static class ChartConfigToJson
    {
        public static string GetChartConfigInJson()
        {
            // Null when no chart is active or reading it throws, and the chart name then
            // serializes as an empty string.
            Microsoft.Office.Interop.Excel.Chart currentChart = GetActiveChart();
            ChartConfig currentChartConfig = new ChartConfig
            {
                ChartName = currentChart != null
                ? currentChart.Parent.Name
                : string.Empty,
                ExcelFileName = Globals.ThisAddIn.Application.ActiveWorkbook.FullName,
                ExcelSheetName = Globals.ThisAddIn.Application.ActiveSheet.Name,
                ActiveCellAddress = Globals.ThisAddIn.Application.ActiveCell.get_Address()
            };
            return JsonConvert.SerializeObject(currentChartConfig, Formatting.Indented);
        }
        private static Microsoft.Office.Interop.Excel.Chart GetActiveChart()
        {
            try
            {
                return Globals.ThisAddIn.Application.ActiveChart;
            }
            catch
            {
                return null;
            }
        }
    }
}
