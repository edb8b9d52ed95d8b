/*
 * Resets the active workbook's generated data before a run. Sheets targeted by file imports and by
 * database imports are wiped unless their config asks to append, and each processing data sheet is
 * unlocked, cleared and locked again. Each config list is deserialized from a JSON string built
 * from the workbook's configuration. Failures are swallowed at every level, so a bad sheet or
 * config skips only that item and the caller never sees an error.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using XLRater.Common;
using XLRater.Import;
using XLRater.Lock;
using XLRater.Process;

namespace XLRater.Clear
{
    public static class ClearData
    {
        /// <summary>
        /// Runs the three phases in a fixed order, each in its own try, so an exception in one
        /// phase (for example a null config list reaching foreach) does not stop the later ones.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                ClearImportData();
            }
            catch
            {
                // ignored
            }

            try
            {
                ClearImportFromDatabaseData();
            }
            catch
            {
                // ignored
            }

            try
            {
                ClearDataSheets();
            }
            catch
            {
                // ignored
            }
        }

        public static void ClearImportData()
        {
            var configList = JsonConvert.DeserializeObject<List<InputConfig>>(Import.ExcelConfigToJson.GetInputConfigInJson());
            var workBook = Globals.ThisAddIn.Application.ActiveWorkbook;
            foreach (var inputConfig in configList)
            {
                try
                {
                    // The name lookup returns null for an absent sheet, so configs pointing at
                    // missing sheets are skipped and no sheet is created.
                    var workSheet = workBook.GetWorksheetByName(inputConfig.OutputSheet);
                    if (workSheet != null)
                    {
                        if (!inputConfig.AppendData) //if AppendData is true then data will not be cleared or else will be cleared before importing
                        {
                            workSheet.Cells.Clear();
                        }
                        // Only sheets that were found are released; the workbook reference is
                        // released once, after the loop.
                        Marshal.ReleaseComObject(workSheet);
                    }
                }
                catch
                {
                    // ignored
                }
            }
            Marshal.ReleaseComObject(workBook);
        }

        public static void ClearImportFromDatabaseData()
        {
            var configList = JsonConvert.DeserializeObject<List<DatabaseImportConfig>>(Import.ExcelConfigToJson.GetDatabaseInputConfigInJson());
            var workBook = Globals.ThisAddIn.Application.ActiveWorkbook;
            foreach (var inputConfig in configList)
            {
                try
                {
                    // Unlike file imports, database configs with Import turned off leave their
                    // output sheet untouched even when AppendData is false.
                    if (!inputConfig.Import) continue;
                    var workSheet = workBook.GetWorksheetByName(inputConfig.OutputSheet);
                    if (workSheet != null)
                    {
                        if (!inputConfig.AppendData) //if AppendData is true then data will not be cleared or else will be cleared before importing
                        {
                            workSheet.Cells.Clear();
                        }
                        Marshal.ReleaseComObject(workSheet);
                    }
                }
                catch
                {
                    // ignored
                }
            }
            Marshal.ReleaseComObject(workBook);
        }

        public static void ClearDataSheets()
        {
            var processConfigList = JsonConvert.DeserializeObject<List<ProcessConfig>>(Process.ExcelConfigToJson.GetProcessConfigInJson());
            foreach (var processConfig in processConfigList)
            {
                try
                {
                    Lock.ExcelConfigToJson.UnlockDataSheet(processConfig.DataSheetName);
                    DataSheet.ClearDataSheet(processConfig);
                }
                catch
                {
                    // ignored
                }
                // The lock call sits outside the try, so it also runs after a failed unlock or
                // clear; an exception from it is not caught here and ends the loop, leaving later
                // data sheets uncleared.
                Lock.ExcelConfigToJson.LockDataSheet(processConfig.DataSheetName);
            }
        }
    }
}
