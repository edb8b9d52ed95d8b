using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using XLRater.Common;
using XLRaterUI;

namespace XLRater.Import
{
    /// <summary>
    /// This class contains data configuration and methods to import external data into Excel
    /// </summary>
    public class ImportData
    {
        public static void GetData(string json)
        {
            List<InputConfig> configData = JsonConvert.DeserializeObject<List<InputConfig>>(json);
            foreach (InputConfig config in configData)
            {
                try
                {
                    if (!config.Import)
                        continue;
                    string query = BuildQuery(config);

                    DataTable data = GetDataFromFile(config, query);
                    Workbook workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
                    Worksheet outputWorkSheet = ExcelMethods.GetExcelWorksheet(workbook, config.OutputSheet);
                    if (!config.AppendData)
                        outputWorkSheet.Cells.Clear();

                    Range destinationRange = ExcelMethods.GetDestinationRange(outputWorkSheet, config.AppendData);
                    if (!config.AppendData)
                        DataTableExtension.GetHeadersFromDataTable(data, destinationRange.Offset[0, 1]);

                    Range outputRange = outputWorkSheet.Range[destinationRange.Offset[1, 1], destinationRange.Offset[data.Rows.Count, data.Columns.Count]];
                    LiveDataSync.SuspendSync = true;
                    try
                    {
                        data.DataTableToExcel(outputRange);
                        AddUniqueKey(data, config.UniqueKey, destinationRange);
                    }
                    finally{
                        LiveDataSync.ResumeSync(outputWorkSheet.Name);
                    }
                    config.ErrorLog = $"SUCCESS - {data.Rows.Count} Row(s) x {data.Columns.Count} Column(s)\r\r\nImported on {DateTime.Now}";


                    //Release Excel Objects
                    Marshal.ReleaseComObject(destinationRange);
                    Marshal.ReleaseComObject(outputWorkSheet);
                    Marshal.ReleaseComObject(workbook);

                }
                catch (Exception e)
                {
                    string errorModuleName = ErrorFunction.GetExecutingMethodName(e);
                    config.ErrorLog = $"triggered at  {DateTime.Now}\r\r\n{ e.Message}\r\r\n{errorModuleName}";
                }
                UpdateErrorLogInExcel(config.ErrorLogCellAddress, config.ErrorLog);                
            }
        }

        /// <summary>
        /// Update Error Log to Excel.
        /// </summary>
        /// <param name="errorLogCellAddress">Excel Address to update the Error Log</param>
        /// <param name="errorLog">Error Log</param>
        private static void UpdateErrorLogInExcel(string errorLogCellAddress, string errorLog)
        {
            Range configSheet = Globals.ThisAddIn.Application.Range[GlobalConstants.RangeInputConfig];
            Worksheet configWorksheet = (Worksheet)configSheet.Parent;
            configWorksheet.Range[errorLogCellAddress].Value = errorLog;
        }


        /// <summary>
        /// This method adds unique key column in Excel
        /// </summary>
        /// <param name="data">Datatable to get header list</param>
        /// <param name="configUniqueKey">Uniquekey from LOB config</param>
        /// <param name="rng">Excel range</param>
        private static void AddUniqueKey(DataTable data, string configUniqueKey, Range rng)
        {
            if (rng.Row == 1)
                rng.Value = "Unique Key";
            Range outputRange = Globals.ThisAddIn.Application.Range[rng.Offset[1, 0], rng.Offset[data.Rows.Count, 0]];
            if (configUniqueKey.Equals(string.Empty))//Set uniquekey as row index
            {
                outputRange.FormulaR1C1 = "=Row()-1";
                outputRange.Calculate();
                outputRange.Copy();
                outputRange.PasteSpecial(XlPasteType.xlPasteValues);
                Globals.ThisAddIn.Application.CutCopyMode = 0;
            }
            else
                outputRange.FormulaR1C1 = "=" + GetR1C1Formula(data, configUniqueKey);
        }

        /// <summary>
        /// Translates R1C1 column name to actual column names. for example : [cob-ext-exposures] is translated to RC[3]
        /// </summary>
        /// <param name="data">Datatable to get header list</param>
        /// <param name="configUniqueKey">Uniquekey from LOB config</param>
        /// <returns>Returns R1C1 reference</returns>
        private static string GetR1C1Formula(DataTable data, string configUniqueKey)
        {
            var formula = configUniqueKey;
            var unikeyElements = configUniqueKey.Split(new[] { '+' });
            foreach (var element in unikeyElements)
            {
                string columnName;
                columnName = element.GetSubStringBetweenString("[", "]");
                var pos = data.Columns[columnName].Ordinal + 1;
                formula = formula.Replace("[" + columnName + "]", "RC[" + pos + "]");
            }
            return formula.Replace("+", "&");
        }

        /// <summary>
        /// This method extracts data from source file based on querystring supplied.
        /// </summary>
        /// <param name="config">inputconfig with filepath</param>
        /// <param name="query">string to build query</param>
        /// <returns></returns>
        private static DataTable GetDataFromFile(InputConfig config, string query)
        {
            string fileType = GetFileType(config.FilePath);
            bool hasHeader = config.Header.ToUpper().Contains("Y"); //True if header is Yes
            DataTable dt = new DataTable();

            if (fileType.Contains("xls"))
            {
                dt = Connection.GetDataFromExcelFile(config.FilePath, query, hasHeader);
            }
            else if (fileType.Contains("txt") || fileType.Contains("csv"))
            {
                dt = Connection.GetDataFromTextFile(config.FilePath, query, config.SheetName, config.ImportAsText, config.TotalColumnsToImportAsText, hasHeader);
            }

            return dt;
        }

        /// <summary>
        /// Get filepath and return querystring
        /// </summary>
        /// <returns></returns>
        private static string BuildQuery(InputConfig config)
        {
            string fileType = GetFileType(config.FilePath);
            string columns = config.Columns ?? "*";
            string query = "";

            if (fileType.Contains("xls"))
            {
                string table = config.SheetName + "$" + config.Range;
                query = "SELECT " + columns + " FROM [" + table + "]";
            }
            else if (fileType.Contains("txt") || fileType.Contains("csv"))
            {
                string fileName = Path.GetFileName(config.FilePath);
                query = "SELECT " + columns + " FROM [" + fileName + "]";
            }

            if (config.Conditions.Trim().Length != 0)
                query += " WHERE " + config.Conditions;
            else if (config.Where != null && config.Where.Trim().Length != 0)
                query += " WHERE " + config.Where;

            if (config.GroupBy.Count > 0)
                query += " GROUP BY " + string.Join(",", config.GroupBy);

            return query;
        }

        /// <summary>
        /// Get File extension and return file type.
        /// </summary>
        /// <param name="filePath">source file full path</param>
        /// <returns></returns>
        private static string GetFileType(string filePath)
        {
            //Return csv,txt or excel
            return Path.GetExtension(filePath).ToLowerInvariant();
        }
    }
}
