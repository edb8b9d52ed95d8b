/*
 * Reads chart definitions downward from cell A2 of the chart template's "config" sheet, renders
 * each chart's image, and collects each row's sheet, chart and range values into a list. The
 * template is closed without saving, and the list is returned as indented JSON.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using XLRater.ExcelTemplate;

namespace XLRater.ChartCustom
{
    public static class ChartCustomConfigToJson
    {
        public static string GetChartConfigInJson()
        {
            List<ChartCustomConfig> chartConfigurationList = new List<ChartCustomConfig>();

            //Chart
            Workbook chartWorkbook = InsertConfigTemplate.GetChartTemplate();
            Range configurationVariablesRange = ((Worksheet)chartWorkbook.Worksheets["config"]).Cells[2, 1] as Range;
            // A blank cell's Value2 is null rather than an empty string, so the null sheet-name
            // check below is what ends the loop at the first blank row.
            for (int row = 0; configurationVariablesRange != null && configurationVariablesRange.Offset[row, 0].Value2 != ""; row++)
            {
                dynamic sheetName = configurationVariablesRange.Offset[row, 0].Value2;
                dynamic chartName = configurationVariablesRange.Offset[row, 1].Value2;
                dynamic rangeAddress = configurationVariablesRange.Offset[row, 2].Value2;

                ChartModule.CreateChartImage(chartWorkbook, sheetName, chartName);
                if (sheetName == null)
                {
                    break;
                }
                // Columns A, B and C of the row supply the sheet name, chart name and range
                // address.
                ChartCustomConfig chartCustomConfig = new ChartCustomConfig(sheetName, chartName, rangeAddress);
                chartConfigurationList.Add(chartCustomConfig);
            }
            // Passing false discards any changes the chart rendering made to the template.
            chartWorkbook.Close(false, Type.Missing, Type.Missing);
            
            string jsonString = JsonConvert.SerializeObject(chartConfigurationList, Formatting.Indented);
            return jsonString;
        }
    }
}
