/*
 * Adds numbered data sheets copied from the Template sheet and gives each one three named ranges
 * whose names end in the sheet's number. GetDataSheetNumber finds the next free number from the
 * workbook's names. InsertMissingDataSheet uses InsertDataSheet to create each sheet that a
 * process configuration names but the workbook lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using XLRater.Common;
using XLRater.Process;

namespace XLRater.ExcelTemplate
{
    public class InsertDataTemplate
    {
        public static void InsertDataSheet(string dataSheetName = "")
        {
            int dataSheetNumber = GetDataSheetNumber();
            // The number is taken even when a name is passed in, so a custom-named sheet still
            // gets uniquely numbered ranges.
            string newDataSheetName = dataSheetName == "" ? $"DataSheet{dataSheetNumber}" : dataSheetName;
            InsertConfigTemplate.InsertTemplate(GlobalConstants.Template, newDataSheetName);
            ExcelMethods.InsertNameRange(newDataSheetName, GlobalConstants.RangeDataSheet + dataSheetNumber, "A5");
            ExcelMethods.InsertNameRange(newDataSheetName, GlobalConstants.RangeFilterSort + dataSheetNumber, "A2");
            ExcelMethods.InsertNameRange(newDataSheetName, GlobalConstants.RangeFormula + dataSheetNumber, "B1:AZ1");
        }

        public static void InsertMissingDataSheet(string json)
        {
            List<ProcessConfig> processConfigs = JsonConvert.DeserializeObject<List<ProcessConfig>>(json);
            List<string> dataSheetNames = processConfigs.Select(c => c.DataSheetName).ToList();
            foreach (var dataSheetName in dataSheetNames)
            {
                // The lookup runs again on every pass, so a name listed twice in the JSON is
                // created once; empty names are skipped.
                if (ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, dataSheetName) == null && dataSheetName != "")
                    InsertDataSheet(dataSheetName);
            }
        }

        /// <summary>
        /// Returns one more than the highest integer left after removing RangeDataSheet from any
        /// workbook name. For example, RangeDataSheet plus 1 and plus 4 give 5. Names with no
        /// parseable number are ignored, and a workbook with no such names gives 1.
        /// </summary>
        public static int GetDataSheetNumber()
        {
            Globals.ThisAddIn.Initialise();
            int maxSheetNumber = 0;
            foreach (Excel.Name dataSheetRange in Globals.ThisAddIn.ActiveWbk.Names)
            {
                int sheetNumber;
                if (dataSheetRange.Name.Contains(GlobalConstants.RangeDataSheet) &&
                    int.TryParse(dataSheetRange.Name.Replace(GlobalConstants.RangeDataSheet, string.Empty), out sheetNumber))
                {
                    maxSheetNumber = sheetNumber > maxSheetNumber ? sheetNumber : maxSheetNumber;
                }
            }
            return maxSheetNumber + 1;
        }
    }
}
