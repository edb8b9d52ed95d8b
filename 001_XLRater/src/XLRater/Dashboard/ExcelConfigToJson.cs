/*
 * Moves dashboard settings between the config worksheet of the active workbook and JSON text.
 * GetDashboardConfigs reads column B from row 2 down. It parses each cell as a JSON array of
 * DashboardConfig, keeps its first element and returns all of them as one indented JSON array.
 * JsonToExcelDashboardConfig does the reverse: it clears the sheet and writes each entry as a
 * one-element array beside its bracketed destination address. Reading also sets the sheet to very
 * hidden, which keeps it out of Excel's Unhide list.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using XLRater.Common;

namespace XLRater.Dashboard
{
    public class ExcelConfigToJson
    {
        public static string GetDashboardConfigs()
        {
            List<DashboardConfig> Configs = new List<DashboardConfig>();
            Worksheet DashboardConfigSheet = ExcelMethods.GetExcelWorksheet(Globals.ThisAddIn.Application.ActiveWorkbook,
                GlobalConstants.DashboardConfig);

            DashboardConfigSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;

            Range ConfigRange = (Range)DashboardConfigSheet.Cells[2, 2];

            // Walks down column B from B2; the null check below ends the scan at the first blank
            // cell, so rows after a gap are never read.
            for (int i = 0; ConfigRange != null && ConfigRange.Offset[i, 0].Value2 != ""; i++)
            {
                var Config = ConfigRange.Offset[i, 0].Value2;

                if (Config == null)
                    break;

                List<DashboardConfig> deserializedConfig = JsonConvert.DeserializeObject<List<DashboardConfig>>(Config);

                // Only the first element of each cell's array is kept, matching the one-element
                // arrays that JsonToExcelDashboardConfig writes.
                if (deserializedConfig != null)
                    Configs.Add(deserializedConfig.First());
            }

            return JsonConvert.SerializeObject(Configs, Formatting.Indented);
        }

        public static void JsonToExcelDashboardConfig(string json)
        {
            Worksheet DashboardConfigSheet = ExcelMethods.GetExcelWorksheet(Globals.ThisAddIn.Application.ActiveWorkbook,
                GlobalConstants.DashboardConfig);

            var Configs = JsonConvert.DeserializeObject<List<DashboardConfig>>(json);
            // Every cell is cleared first, so entries missing from the new JSON don't remain below
            // the rewritten rows.
            DashboardConfigSheet.Cells.ClearContents();
            Range ConfigRange = (Range)DashboardConfigSheet.Cells[2, 1];

            // Sheet Headers
            ConfigRange.Offset[-1, 0].Value2 = "Destination Address";
            ConfigRange.Offset[-1, 1].Value2 = "Config";

            int index = 0;

            foreach (var Config in Configs)
            {
                var SerializedConfig = JsonConvert.SerializeObject(Config, Formatting.None);
                // The config is written as a one-element JSON array, the form GetDashboardConfigs
                // parses when it reads column B back.
                ConfigRange.Offset[index, 0].Value2 = '[' + Config.DestinationAddress + ']';
                ConfigRange.Offset[index, 1].Value2 = '[' + SerializedConfig + ']';
                index++;
            }
        }
    }
}
