/*
 * Uploads local files to SharePoint document libraries, one per entry, replacing any file of the
 * same name and checking the new file in as a major version. Each entry's timestamped result is
 * written back to its error-log cell. Exceptions inside the upload are caught per entry, so later
 * entries still run.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XLRater.Common;

namespace XLRater.SharePoint
{
    public static class Upload
    {
        /// <summary>
        /// Set at the start of each batch, so log writes go to the workbook that was active when
        /// the batch began.
        /// </summary>
        private static Workbook _configWorkbook;
        public static void UploadFile(string json)
        {
            List<SharePointConfig> sharePointConfigs = JsonConvert.DeserializeObject<List<SharePointConfig>>(json);
            _configWorkbook = Globals.ThisAddIn.Application.ActiveWorkbook;

            foreach (SharePointConfig uploadRecord in sharePointConfigs)
            {
                string filePath = uploadRecord.FilePath;
                string fullSharePointUrl = uploadRecord.URL;
                // "/Shared Documents/Reports/" yields the library title "Shared Documents" and the
                // sub folder "/Reports". An empty or null path throws here, outside the try, and
                // that ends the whole batch.
                List<string> sharePointFolder = uploadRecord.LibraryPath.Split('/').Where(x => x.Trim() != string.Empty).ToList();
                string libraryTitle = sharePointFolder.First();
                string libraryPath = string.Join("/", sharePointFolder);
                string subFolder = "";
                if (libraryPath.Contains("/"))
                {
                    subFolder = libraryPath.Substring(libraryPath.IndexOf('/'));
                }
                try
                {
                    using (ClientContext context = new ClientContext(fullSharePointUrl))
                    {
                        Web site = context.Web;
                        var folder = site.Lists.GetByTitle(libraryTitle).RootFolder;
                        // Only the library root's server-relative URL is loaded, because the
                        // target file URL is built from it.
                        context.Load(folder, f => f.ServerRelativeUrl);
                        context.ExecuteQuery();
                        string libraryRootUrl = folder.ServerRelativeUrl;

                        using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                        var ctx = new ClientContext(fullSharePointUrl);

                        // A root of "/sites/team/Shared Documents", a sub folder of "/Reports" and
                        // report.xlsx give "/sites/team/Shared Documents/Reports/report.xlsx".
                        var fileUrl = $"{libraryRootUrl}{subFolder}/{System.IO.Path.GetFileName(filePath)}";
                        // Any error from the delete, such as the file not existing yet, is
                        // swallowed so that the upload still proceeds.
                        try
                        {
                            var existingFileToDelete = site.GetFileByServerRelativeUrl(fileUrl);
                            existingFileToDelete.DeleteObject();
                            context.ExecuteQuery();
                        }
                        catch { }

                        // The upload goes through the second context, ctx, with overwrite on. The
                        // check-in is queued on the first context and runs at the next
                        // ExecuteQuery.
                        Microsoft.SharePoint.Client.File.SaveBinaryDirect(ctx, fileUrl, fileStream, true);
                        var uploadedFile = site.GetFileByServerRelativeUrl(fileUrl);
                        uploadedFile.CheckIn("File CheckIn by XLRater", CheckinType.MajorCheckIn);
                        context.ExecuteQuery();
                        }
                    }
                    uploadRecord.ErrorLog = string.Format("SUCCESS - Uploaded on {0}", DateTime.Now);
                }
                catch (Exception ex)
                {
                    uploadRecord.ErrorLog = string.Format("triggered at  {0}\r\r\n{1}", DateTime.Now, ex.Message);
                }

                // The log cell is written whether the upload succeeded or failed.
                UpdateErrorLogInExcel(uploadRecord.ErrorLogCellAddress, uploadRecord.ErrorLog);
            }
        }


        /// <summary>
        /// Activates the workbook saved at batch start so that Application.Range finds the named
        /// range there, then writes to the given address on that range's sheet.
        /// </summary>
        private static void UpdateErrorLogInExcel(string errorLogCellAddress, string errorLog)
        {
            // assume the correct worksheet and write the data into the cells
            _configWorkbook.Activate();
            Range namedRange = Globals.ThisAddIn.Application.Range[GlobalConstants.RangeSharePoint];
            Worksheet worksheet = namedRange.Parent;
            worksheet.Range[errorLogCellAddress].Value = errorLog;
        }
    }
}
