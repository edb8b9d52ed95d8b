/*
 * Runs a list of data imports described in JSON and writes each result into a worksheet of the
 * active workbook. GetData reads every config, fetches a DataTable through GetDataFromSource
 * (which picks a Connection reader by source type and, for Oracle and PostgreSQL, builds the
 * connection string), then writes headers, rows and a "Unique Key" column. Each import runs in its
 * own try block, so a failing source only sets its own log text and the loop goes on. The outcome
 * is then written to the config's log cell on the sheet holding the import table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;
using DataTable = System.Data.DataTable;
using XLRater.Common;
using XLRaterUI;

namespace XLRater.Import
{
    class DatabaseImportData
    {
        public static void GetData(string json)
        {
            List<DatabaseImportConfig> importConfigs = JsonConvert.DeserializeObject<List<DatabaseImportConfig>>(json);

            foreach (var importConfig in importConfigs)
            {
                try
                {
                    // A config with Import false is skipped before the log update, so its log cell
                    // keeps its old text.
                    if (!importConfig.Import)
                        continue;

                    var data = GetDataFromSource(importConfig);

                    var outputSheet = ExcelMethods.GetExcelWorksheet(Globals.ThisAddIn.Application.ActiveWorkbook, importConfig.OutputSheet);
                    // Without append, the sheet is cleared first and headers are rewritten. With
                    // append, existing cells stay and no headers are written.
                    if (!importConfig.AppendData)
                    {
                        outputSheet.Cells.Clear();
                    }
                    var destinationRange = ExcelMethods.GetDestinationRange(outputSheet, importConfig.AppendData);

                    if (!importConfig.AppendData)
                    {
                        // Headers and data start one column right of the destination cell, because
                        // that cell's column holds the unique key.
                        data.GetHeadersFromDataTable(destinationRange.Offset[0, 1]);
                    }

                    // Sync is suspended while cells are written in bulk. The finally block resumes
                    // it for this sheet even if the write or key step throws.
                    LiveDataSync.SuspendSync = true;
                    try
                    {
                        data.DataTableToExcel(destinationRange.Offset[1, 1]);
                        AddUniqueKey(data, destinationRange);
                    }
                    finally
                    {
                        LiveDataSync.ResumeSync(new string[] { outputSheet.Name });
                    }
                    importConfig.ErrorLog = $"SUCCESS - {data.Rows.Count} Row(s) x {data.Columns.Count} Column(s)\r\r\nImported on {DateTime.Now}";
                }
                catch (Exception ex)
                {
                    // The caught exception becomes this config's log text, and the loop goes on to
                    // the next config.
                    var location = ErrorFunction.GetExecutingMethodName(ex);
                    importConfig.ErrorLog = $"triggered at  {DateTime.Now}\r\r\n{ex.Message}\r\r\n{location}";
                }

                UpdateErrorLogInExcel(importConfig.ErrorLogCellAddress, importConfig.ErrorLog);
            }
        }

        private static DataTable GetDataFromSource(DatabaseImportConfig config)
        {
            // The source type is matched in lower case, so "Oracle" and "ORACLE" both match. "csv"
            // and "text" make the same call. Any other type returns null.
            switch (config.DataBase.ToLower())
            {
                case "excel":
                    // The header flag is true when the Header text contains a "y" in any case, for
                    // example "Yes" or "Y".
                    return Connection.GetDataFromExcelFile(config.DataSource, config.Query, config.Header.ToLower().Contains("y"));
                case "csv":
                    return Connection.GetDataFromTextFile(config.DataSource, config.Query, config.Delimiter, config.ImportAsText, config.TotalColumnsToImportAsText, config.Header.ToLower().Contains("y"));
                case "text":
                    return Connection.GetDataFromTextFile(config.DataSource, config.Query, config.Delimiter, config.ImportAsText, config.TotalColumnsToImportAsText, config.Header.ToLower().Contains("y"));
                case "xml":
                    return Connection.GetDataFromXmlFile(config.DataSource, config.Query);
                case "oracle":
                    return Connection.GetDataFromOracle(GetConnectionStringForOracle(config.DataSource, config.UserId, config.Password), config.Query);
                case "postgres":
                case "postgresql":
                    return Connection.GetDataFromPostgres(GetConnectionStringForPostgres(config.DataSource, config.UserId, config.Password), config.Query);
                case "access":
                    return Connection.GetDataFromAccess(config.DataSource, config.Query);
                default:
                    return null;
            }
        }

        private static string GetConnectionStringForOracle(string dataSource, string userId, string password)
        {
            string connectionString = dataSource;
            if (!connectionString.EndsWith(";"))
                connectionString += ";";

            // The string always ends with ";" before the split, so each key=value pair becomes one
            // segment. A segment starting with "pwd" or "password" means credentials are already
            // present.
            bool hasPassword = connectionString.Split(';').Any(p => p.ToLower().StartsWith("pwd") || p.ToLower().StartsWith("password"));
            if (hasPassword) // no need to construct
                return connectionString;

            // For example, "Data Source=db" with user "a" and password "b" becomes "Data
            // Source=db;User Id=a;Password=b;". If both are empty, only the trailing ";" is added.
            if (userId != string.Empty || password != string.Empty)
            {
                connectionString += "User Id=" + userId + ";" + "Password=" + password + ";";
            }

            return connectionString;
        }

        private static string GetConnectionStringForPostgres(string dataSource, string userId, string password)
        {
            string connectionString = dataSource;
            if (!connectionString.EndsWith(";"))
                connectionString += ";";

            // Besides the password keys, a "username" or "user id" segment also counts as
            // credentials, and then the string is returned unchanged.
            bool hasCredentials = connectionString.Split(';').Any(p => p.ToLower().StartsWith("pwd") || p.ToLower().StartsWith("password") || p.ToLower().StartsWith("username") || p.ToLower().StartsWith("user id"));
            if (hasCredentials) // no need to construct
                return connectionString;

            if (userId != string.Empty || password != string.Empty)
            {
                connectionString += "Username=" + userId + ";" + "Password=" + password + ";";
            }

            return connectionString;
        }

        private static string GetConnectionStringForPostgresViaDuckDb(string dataSource, string userId, string password)
        {
            string connectionString = dataSource.Trim();

            // Pairs here are separated by spaces rather than semicolons. For example, "host=h
            // dbname=d" with user "a" and password "b" becomes "host=h dbname=d user=a
            // password=b".
            bool hasCredentials = connectionString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(p => p.ToLower().StartsWith("user=") || p.ToLower().StartsWith("password="));
            if (hasCredentials) // no need to construct
                return connectionString;

            if (userId != string.Empty || password != string.Empty)
            {
                connectionString += " user=" + userId + " password=" + password;
            }

            return connectionString;
        }

        private static void UpdateErrorLogInExcel(string errorLogCellAddress, string errorLog)
        {
            // The log address is resolved on the worksheet that holds the import table's named
            // range, not on the active sheet.
            var outputTable = Globals.ThisAddIn.Application.Range[Common.GlobalConstants.RangeDatabaseImport];
            ((Excel.Worksheet)outputTable.Parent).Range[errorLogCellAddress].Value = errorLog;
        }

        private static void AddUniqueKey(DataTable data, Range rng)
        {
            // The key header is written only when the destination is in row 1, which happens on a
            // fresh, non-appended import.
            if (rng.Row == 1)
            {
                rng.Value = "Unique Key";
            }
            // One key cell is filled per data row, starting one row below the destination cell.
            // Each key is its row number minus one, so row 2 gets 1.
            var range = Globals.ThisAddIn.Application.Range[rng.Offset[1, 0], rng.Offset[data.Rows.Count, 0]];
            range.FormulaR1C1 = "=Row()-1";
            range.Calculate();
            // Copying and pasting as values replaces the formulas with fixed numbers, so the keys
            // do not change if rows move later.
            range.Copy();
            range.PasteSpecial(XlPasteType.xlPasteValues, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
        }
    }
}
