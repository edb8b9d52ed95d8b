/*
 * Converts SFTP upload settings between a worksheet table and JSON, in both directions. The table
 * starts one row below the range named by GlobalConstants.RangeSftp and holds one setting per row
 * in seven columns. It ends at the first row with an empty first column. Reading builds SftpConfig
 * objects and serializes them indented. Writing deserializes a list, rewrites rows from the top
 * and clears stale rows below.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System.Collections.Generic;
using XLRater.Common;

namespace XLRater.Sftp
{
    public class ExcelConfigToJson
    {
        public static string GetSftpConfigInJson()
        {
            Range rangeName = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeSftp);
            List<SftpConfig> sftpConfigs = new List<SftpConfig>();

            // Offsets start at 1 because offset 0 is the named range itself, and the same counter
            // becomes each config's Id, so Ids follow sheet row order.
            int counter = 1;
            while (rangeName.Offset[counter, 0].Value != null)
            {
                // The seventh column's address is taken in A1 style, absolute by default, so a
                // range named at A4 gives "$G$5" for the first row; Upload later writes its result
                // to that cell.
                SftpConfig config = new SftpConfig(counter,
                                                         rangeName.Offset[counter, 0].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 1].Value ?? string.Empty, 
                                                         rangeName.Offset[counter, 2].Value ?? string.Empty, 
                                                         System.Convert.ToString(rangeName.Offset[counter, 3].Value ?? string.Empty), // a port typed in is a number
                                                         rangeName.Offset[counter, 4].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 5].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 6].Value ?? string.Empty,
                                                         rangeName.Offset[counter, 6].Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing]
                                                        );//last column should be there "Will be a "" in case this is not specified"

                sftpConfigs.Add(config);
                counter++;
            }

            string jsonConfigs = JsonConvert.SerializeObject(sftpConfigs, Formatting.Indented);

            return jsonConfigs;
        }

        public static void JsonToExcelSftpConfig(string json)
        {
            Range rangeName = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeSftp);
            List<SftpConfig> sftpConfigs = JsonConvert.DeserializeObject<List<SftpConfig>>(json);

            int counter = 1;
            foreach (SftpConfig sftpConfig in sftpConfigs)
            {
                // Blank local paths are skipped without leaving a gap in the sheet, and the Id and
                // ErrorLogCellAddress values from the JSON are not written.
                if (sftpConfig.LocalFilePath != null && sftpConfig.LocalFilePath.Trim() != "")
                {
                    rangeName.Offset[counter, 0].Value = sftpConfig.LocalFilePath;
                    rangeName.Offset[counter, 1].Value = sftpConfig.ServerFolderPath;
                    rangeName.Offset[counter, 2].Value = sftpConfig.Host;
                    rangeName.Offset[counter, 3].Value = sftpConfig.Port;
                    rangeName.Offset[counter, 4].Value = sftpConfig.UserName;
                    rangeName.Offset[counter, 5].Value = sftpConfig.PublicKeyPath;
                    rangeName.Offset[counter, 6].Value = sftpConfig.ErrorLog;
                    counter++;
                }
            }

            // Clears all seven columns of leftover rows: a sheet that held five rows, rewritten
            // with three, loses rows 4 and 5.
            while (rangeName.Offset[counter, 0].Value != null)
                rangeName.Offset[counter++, 0].Resize[1, 7].ClearContents();
        }
    }
}
