/*
 * Converts the two import tables on the workbook, the file import table and the database import
 * table, to and from indented JSON lists of InputConfig and DatabaseImportConfig. The Get methods
 * walk each named range downward from the row below its anchor cell, build one object per filled
 * row and serialize the list. The JsonToExcel methods write a list back into the same cells, then
 * clear the old rows left below it. Database user names and passwords are not kept in the visible
 * table but in columns 10 to 13 of the lock sheet, keyed by data source with its spaces removed.
 * Those columns are read when exporting and rewritten when importing.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using XLRater.Common;
using System.Diagnostics;
using XLRater.Lock;

namespace XLRater.Import
{
    public class ExcelConfigToJson
    {
        #region-- Json to Excel InputConfig ---
        public static string GetInputConfigInJson()
        {
            var rangeInputConfig = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeInputConfig);

            List<InputConfig> lstInputConfig = new List<InputConfig>();

            //// Read the whole Excel columns for each config
            int i = 1;
            // Row 0 of the named range is its anchor, so data starts at offset 1. The loop stops
            // at the first row whose FilePath cell is empty.
            while (rangeInputConfig.Offset[i, 0].Value != null)
            {
                // Column 7 holds the result message of the last run.
                string msg = (string)rangeInputConfig.Offset[i, 7].Value ?? string.Empty;

                dynamic importFlag = Globals.ThisAddIn.Application.Range[GlobalConstants.RangeImportFlag].Value ?? false;
                // A row is marked for import when the global import flag is set, or when its last
                // message does not start with "success" in any case. For example, with the flag
                // empty, "Success: 40 rows" gives false, while an empty message gives true.
                bool isImportProcess = importFlag || !msg.ToLower().StartsWith("success");

                InputConfig newInputConfig = new InputConfig(
                    i,                                                          //// Row
                    rangeInputConfig.Offset[i, 0]?.Value ?? string.Empty,       //// FilePath 
                    rangeInputConfig.Offset[i, 1]?.Value ?? string.Empty,       //// SheetName[Header] 
                    rangeInputConfig.Offset[i, 2]?.Value ?? string.Empty,       //// Range
                    rangeInputConfig.Offset[i, 3]?.Value ?? string.Empty,       //// Columns
                    rangeInputConfig.Offset[i, 4]?.Value ?? string.Empty,       //// Conditions
                    rangeInputConfig.Offset[i, 5]?.Value ?? string.Empty,       //// Unique Key
                    rangeInputConfig.Offset[i, 6]?.Value ?? string.Empty,       //// Output Sheet
                    rangeInputConfig.Offset[i, 7]?.Value ?? string.Empty,       //// Message
                    rangeInputConfig.Offset[i, 7].Address,                      //// Message Cell Address
                    isImportProcess);                                           //// Import Process

                //// Add Input Config
                lstInputConfig.Add(newInputConfig);

                //// Loop for each rows
                i++;
            }

            // Every filled row from the first down to the first blank FilePath is included, in
            // sheet order.
            return JsonConvert.SerializeObject(lstInputConfig, Newtonsoft.Json.Formatting.Indented);
        }

        public static void JsonToExcelInputConfig(string json)
        {
            var rangeInputConfig = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeInputConfig);
            // The row counter below advances only for entries that are written, so skipped entries
            // leave no blank rows in the sheet.
            List<InputConfig> inputConfigs =
                JsonConvert.DeserializeObject<List<InputConfig>>(json);

            int row = 1;
            foreach (InputConfig inputConfig in inputConfigs)
            {
                //// If file path is null or empty, ignore it.
                if (inputConfig.FilePath == null || inputConfig.FilePath.Trim() == "") continue;

                rangeInputConfig.Offset[row, 0].Value = inputConfig.FilePath;
                // Sheet name and header row share one cell, e.g. SheetName "Data" and Header 2
                // give "Data[2]".
                rangeInputConfig.Offset[row, 1].Value = $"{inputConfig.SheetName}[{inputConfig.Header}]";
                // The Range column doubles as the text-import marker: ImportAsText with 3 columns
                // gives "TEXT[3]", with 0 gives "TEXT", and otherwise the plain Range is written.
                rangeInputConfig.Offset[row, 2].Value = inputConfig.ImportAsText ?
                    inputConfig.TotalColumnsToImportAsText > 0 ? $"TEXT[{inputConfig.TotalColumnsToImportAsText}]" : "TEXT"
                    : inputConfig.Range;
                rangeInputConfig.Offset[row, 3].Value = inputConfig.Columns;
                rangeInputConfig.Offset[row, 4].Value = GetCondition(inputConfig);
                rangeInputConfig.Offset[row, 5].Value = inputConfig.UniqueKey;
                // A "[+]" prefix on the output sheet marks append mode, e.g. "[+]Out".
                rangeInputConfig.Offset[row, 6].Value = inputConfig.AppendData ? $"[+]{inputConfig.OutputSheet}" : inputConfig.OutputSheet;

                row++;
            }

            // Clears the eight columns of any leftover rows from a longer earlier table. It stops
            // at the first row whose FilePath cell is already empty.
            while (rangeInputConfig.Offset[row, 0].Value != null)
                rangeInputConfig.Offset[row++, 0].Resize[1, 8].ClearContents();
        }

        /// <summary>
        /// When GroupBy has entries, Where and GroupBy are written as bracketed JSON in the
        /// Conditions cell. Otherwise the plain Conditions text is written unchanged.
        /// </summary>
        private static string GetCondition(InputConfig config)
        {
            if (config.GroupBy.Count > 0)
            {
                var conditionParameters = new InputConfig.ConditionParameters
                {
                    Where = config.Where,
                    GroupBy = config.GroupBy
                };
                string txtConditionToRemove = "\"Condition\":null,";
                string txtConditionParam = JsonConvert.SerializeObject(conditionParameters);
                // Deletes the exact text "Condition":null, from the serialized object, so a null
                // Condition is not written when another property follows it. The result is then
                // wrapped as "[{...}]".
                txtConditionParam = txtConditionParam.Replace(txtConditionToRemove, string.Empty);
                return "[" + txtConditionParam + "]";
            }

            return config.Conditions;
        }
        #endregion -- Json to Excel Excel InputConfig ---

        #region-- Json to Excel Database Import Config ---

        /// <summary>
        /// One credential row of the lock sheet: Database, DataSource, UserId and Password in
        /// columns 10 to 13.
        /// </summary>
        private class Credential
        {
            public string Database { get; set; }
            public string DataSource { get; set; }
            public string UserId { get; set; }
            public string Password { get; set; }
        }
        public static string GetDatabaseInputConfigInJson()
        {
            var rangeDatabaseImportConfig = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeDatabaseImport);

            var lstInputConfig = new List<DatabaseImportConfig>();

            ////Take all database credentials from Lock sheet
            List<Credential> credentials = GetDataBaseCredentials();

            //// Read the whole Excel columns for each config
            int i = 1;
            while (rangeDatabaseImportConfig.Offset[i, 0].Value != null)
            {
                string msg = (string)rangeDatabaseImportConfig.Offset[i, 4].Value ?? string.Empty;

                // The database table has its own import flag, separate from the file import flag.
                // It is combined with the column 4 message in the same way as in the file import
                // table.
                dynamic importFlag = Globals.ThisAddIn.Application.Range[GlobalConstants.RangeDatabaseImportFlag].Value ?? false;
                bool isImportProcess = importFlag || !msg.ToLower().StartsWith("success");
                
                string dataSource = (string)rangeDatabaseImportConfig.Offset[i, 1].Value ?? string.Empty;
                // Spaces are stripped so the lookup key matches how data sources are stored in the
                // lock sheet, e.g. "my server" becomes "myserver". The match below is an exact,
                // case-sensitive Equals.
                string dataSourceTrimmed = dataSource.Replace(" ", "") ?? string.Empty;
                // If no credential matches, user and password are sent as empty strings.
                Credential credential = credentials.FirstOrDefault(x => x.DataSource.Equals(dataSourceTrimmed));

                var newInputConfig = new DatabaseImportConfig(
                    i,                                                             //Row
                    rangeDatabaseImportConfig.Offset[i, 0]?.Value ?? string.Empty, //DataBase
                    rangeDatabaseImportConfig.Offset[i, 1]?.Value ?? string.Empty, //DataSource
                    credential?.UserId ?? string.Empty,
                    credential?.Password ?? string.Empty,
                    rangeDatabaseImportConfig.Offset[i, 2]?.Value ?? string.Empty, //Query
                    rangeDatabaseImportConfig.Offset[i, 3]?.Value ?? string.Empty, //Output-Sheet
                    rangeDatabaseImportConfig.Offset[i, 4]?.Value ?? string.Empty, //Error
                    rangeDatabaseImportConfig.Offset[i, 4].Address,                //Error Cell Address
                    isImportProcess);                                              //Import Process

                //// Add Input Config
                lstInputConfig.Add(newInputConfig);

                //// Loop for each rows
                i++;
            }

            return JsonConvert.SerializeObject(lstInputConfig, Newtonsoft.Json.Formatting.Indented);
        }

        private static List<Credential> GetDataBaseCredentials()
        {
            Worksheet lockSheet = LockSheet.GetLockSheet();

            // Read the whole Range
            List<Credential> credentials = new List<Credential>();
            // Reads lock sheet rows from 1 down to the first row whose data source cell, column
            // 11, is empty.
            for (int i = 1; lockSheet.Cells[i, 11] != null && lockSheet.Cells[i, 11].Value2 != null && lockSheet.Cells[i, 11].value != ""; i++)
            {
                credentials.Add(new()
                {
                    Database = (string)lockSheet.Cells[i, 10].value,
                    DataSource = (string)lockSheet.Cells[i, 11].value,
                    UserId = (string)lockSheet.Cells[i, 12].value,
                    Password = (string)lockSheet.Cells[i, 13].value
                });
            }

            try
            {
                // Reprotects the lock sheet after reading. Any failure here is ignored, so the
                // credentials already read are still returned.
                LockSheet.ProtectLockSheet(lockSheet);
            }
            catch
            {
            }

            return credentials;
        }

        public static void JsonToExcelDatabaseInputConfig(string json)
        {
            var rangeDatabaseImportConfig = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeDatabaseImport);
            List<DatabaseImportConfig> databaseImportConfigs =
                JsonConvert.DeserializeObject<List<DatabaseImportConfig>>(json);

            // Starts empty and is filled only from the incoming JSON. The lock sheet credentials
            // are then overwritten from row 1 with this list.
            List<Credential> credentials = new List<Credential>();

            int row = 1;
            foreach (DatabaseImportConfig config in databaseImportConfigs)
            {
                //// If DataBase is null or empty, ignore it.
                if (config.DataBase == null || config.DataBase.Trim() == "") continue;

                // The Database cell holds bracketed JSON built by GetDatabaseParameter, not a
                // plain database name.
                rangeDatabaseImportConfig.Offset[row, 0].Value = GetDatabaseParameter(config);
                rangeDatabaseImportConfig.Offset[row, 1].Value = config.DataSource;
                rangeDatabaseImportConfig.Offset[row, 2].Value = config.Query;
                rangeDatabaseImportConfig.Offset[row, 3].Value = config.AppendData ? $"[+]{config.OutputSheet}" : config.OutputSheet;

                //Take the default credentials 
                if ((config.Password != null || config.Password != string.Empty))
                {
                    // Trim plus space removal gives the same key form that
                    // GetDatabaseInputConfigInJson uses for lookups.
                    string dataSourceTrimmed = config.DataSource.Trim().Replace(" ", "");
                    List<string> dataSources = credentials.Select(x => x.DataSource).ToList();
                    // Only the first config for each stripped data source supplies its credential.
                    // Later entries with the same source are not added.
                    if (!dataSources.Contains(dataSourceTrimmed))
                    {
                        credentials.Add(new()
                        {
                            Database = config.DataBase,
                            DataSource = dataSourceTrimmed,
                            UserId = config.UserId,
                            Password = config.Password
                        });
                    }

                }
                row++;
            }

            // Clears the five columns of any leftover rows, including the old error message
            // column.
            while (rangeDatabaseImportConfig.Offset[row, 0].Value != null)
                rangeDatabaseImportConfig.Offset[row++, 0].Resize[1, 5].ClearContents();

            UpdateCredentialsInExcelConfig(credentials);
        }

        /// <summary>
        /// Writes the credentials into columns 10 to 13 of the lock sheet, starting at row 1, then
        /// reprotects the sheet.
        /// </summary>
        private static void UpdateCredentialsInExcelConfig(IEnumerable<Credential> credentials)
        {
            Worksheet lockSheet = null;
            try
            {
                lockSheet = LockSheet.GetLockSheet();

                // Write the whole Range
                var i = 1;
                foreach (Credential credential in credentials)
                {
                    lockSheet.Cells[i, 10].Value = credential.Database;
                    lockSheet.Cells[i, 11].Value = credential.DataSource;
                    lockSheet.Cells[i, 12].Value = credential.UserId;
                    lockSheet.Cells[i, 13].Value = credential.Password;
                    i++;
                }

                LockSheet.ProtectLockSheet(lockSheet);
            }
            catch (Exception)
            {
                // On any exception the sheet is still reprotected if it was obtained. The
                // exception itself is not passed on.
                if (lockSheet != null) LockSheet.ProtectLockSheet(lockSheet);
            }
        }
       

        /// <summary>
        /// Packs FileType, Header, Delimiter and ImportAsText into one JSON object wrapped in
        /// brackets, e.g. "[{...}]".
        /// </summary>
        private static string GetDatabaseParameter(DatabaseImportConfig config)
        {
            var parameters = new DatabaseImportConfig.DatabaseParameters
            {
                FileType = config.DataBase,
                Header = config.Header,
                Delimiter = config.Delimiter,
                ImportAsText = config.ImportAsText
            };

            string txtHeaderToRemove = ",\"Header\":null";
            string txtDelimiterToRemove = ",\"Delimiter\":null";

            string txtParam = JsonConvert.SerializeObject(parameters);
            // Removes null Header and Delimiter entries, but only when each is preceded by a comma
            // in the serialized text.
            txtParam = txtParam.Replace(txtHeaderToRemove, string.Empty).Replace(txtDelimiterToRemove, string.Empty);

            return "[" + txtParam + "]";
        }

        #endregion -- Json to Excel Database Import Config ---
    }
}
