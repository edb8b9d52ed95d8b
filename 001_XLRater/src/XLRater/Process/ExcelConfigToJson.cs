/*
 * Reads the process config sheet of the active workbook into a list of ProcessConfig objects and
 * returns it as indented JSON, and writes such JSON back into the same sheet. Both directions work
 * on the rows below A1, using column A for the data sheet name, B for the query, C for the refresh
 * method and D for the clear method. Reading stops at the first row whose column A is empty.
 * Writing stops at the first entry with a blank DataSheetName and then clears any leftover rows.
 * If the sheet is missing, both methods show a message box and return.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Process
{
    /// <summary>
    /// convert process config sheet to a json object
    /// </summary>
    public class ExcelConfigToJson
    {
        public static string GetProcessConfigInJson()
        {
            Globals.ThisAddIn.Initialise();
            List<ProcessConfig> processConfigObj = new List<ProcessConfig>();
            var processConfigSheet = Common.ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, Common.GlobalConstants.ProcessConfig);
            if (processConfigSheet == null)
            {
                MessageBox.Show("No process config sheet");
                return null;
            }
            Excel.Range processConfigRange = processConfigSheet.Range["A1"];
            int i = 1;
            // A1 itself is skipped, so reading begins on the second row, and i doubles as the
            // ProcessConfig sequence number passed to the constructor.
            while (processConfigRange.Offset[i, 0].Value != null)
            {
                // Empty refresh and clear cells fall back to "sheet" and "delete", and the last
                // argument is the address of the column E cell, not its value.
                var processconfig = new ProcessConfig(
                i,
                processConfigRange.Offset[i, 0]?.Value ?? string.Empty,
                processConfigRange.Offset[i, 1]?.Value ?? string.Empty,
                processConfigRange.Offset[i, 2]?.Value ?? "sheet",
                processConfigRange.Offset[i, 3]?.Value ?? "delete",
                processConfigRange.Offset[i, 4].Address
                );
                processConfigObj.Add(processconfig);
                i = i + 1;
            }
            Marshal.ReleaseComObject(processConfigSheet);
            string json = JsonConvert.SerializeObject(processConfigObj, Formatting.Indented);

            return json;

        }

        public static void JsonToExcelProcessConfig(string json)
        {

            var processConfigSheet = Common.ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, Common.GlobalConstants.ProcessConfig);
            if (processConfigSheet == null)
            {
                MessageBox.Show("No process config sheet");
                return;
            }
            Excel.Range processConfigRange = processConfigSheet.Range["A1"];

            var processConfigList = JsonConvert.DeserializeObject<List<ProcessConfig>>(json);
            int i = 1;
            foreach (var p in processConfigList)
            {
                // exit when get empty row
                if (p.DataSheetName == null || p.DataSheetName.Trim() == "")
                {
                    break;
                }
                processConfigRange.Offset[i,0].Value = p.DataSheetName;
                processConfigRange.Offset[i, 1].Value = p.Query;

                // A zero count is replaced by a default chosen from the refresh method's letters.
                // For example, "Rows" contains "r" and gives "Rows[100]", "Col" gives "Col[10]",
                // and anything else gives 1, while a count of 5 with "sheet" gives "sheet[5]".
                int maxRows = p.NumberOfRowsColumnsToBeRefreshed == 0 ? (p.RefreshMethod.ToLower().Contains("r")? 100 : p.RefreshMethod.ToLower().Contains("c") ? 10: 1) : p.NumberOfRowsColumnsToBeRefreshed;
                processConfigRange.Offset[i, 2].Value = $"{p.RefreshMethod}[{maxRows}]";

                processConfigRange.Offset[i, 3].Value = p.ClearMethod;
                i++;
            }

            // Clears columns A to E on each following row until column A is empty, removing rows
            // left over from a longer earlier list.
            while (processConfigRange.Offset[i, 0].Value != null)
                processConfigRange.Offset[i++, 0].Resize[1, 5].ClearContents();
        }
    }
}
