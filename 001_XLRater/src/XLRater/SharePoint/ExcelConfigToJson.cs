/*
 * Converts SharePoint upload settings between a worksheet table and JSON, using the same row
 * layout as the SFTP version but with four columns: file path, site URL, library path and error
 * log. Reading stops at the first row with an empty first column and records each row's error-log
 * cell address. Writing packs non-blank entries from the top and clears leftover rows.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System.Collections.Generic;
using XLRater.Common;

namespace XLRater.SharePoint
{
    public class ExcelConfigToJson
    {
        public static string GetSharePointConfigInJson()
        {
            Range rangeName = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeSharePoint);
            List<SharePointConfig> sharePointConfigs = new List<SharePointConfig>();

            // Counter 1 is the first row under the named range, and the counter also becomes that
            // row's Id.
            int counter = 1;
            while (rangeName.Offset[counter, 0].Value != null)
            {
                // The fourth column's address, such as "$D$5" for a range named at A4, is where
                // Upload writes this row's result.
                SharePointConfig config = new SharePointConfig(counter,
                                                         rangeName.Offset[counter, 0].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 1].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 2].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 3].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 3].Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing]
                                                        );//last column should be there "Will be a "" in case this is not specified"

                sharePointConfigs.Add(config);
                counter++;
            }

            string jsonConfigs = JsonConvert.SerializeObject(sharePointConfigs, Formatting.Indented);

            return jsonConfigs;
        }

        public static void JsonToExcelExportConfig(string json)
        {
            Range rangeName = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeSharePoint);
            List<SharePointConfig> sharePointConfigs = JsonConvert.DeserializeObject<List<SharePointConfig>>(json);

            int counter = 1;
            foreach (SharePointConfig sharePointConfig in sharePointConfigs)
            {
                // An entry with a blank file path is dropped without leaving a gap in the sheet.
                if (sharePointConfig.FilePath != null && sharePointConfig.FilePath.Trim() != "")
                {
                    rangeName.Offset[counter, 0].Value = sharePointConfig.FilePath;
                    rangeName.Offset[counter, 1].Value = sharePointConfig.URL;
                    rangeName.Offset[counter, 2].Value = sharePointConfig.LibraryPath;
                    rangeName.Offset[counter, 3].Value = sharePointConfig.ErrorLog;
                    counter++;
                }
            }

            // Clears columns one to four of each stale row until it reaches a row whose first
            // column is empty.
            while (rangeName.Offset[counter, 0].Value != null)
                rangeName.Offset[counter++, 0].Resize[1, 4].ClearContents();
        }
    }
}
