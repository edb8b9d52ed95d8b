/*
 * Copies preset configuration sheets from workbooks embedded in the add-in assembly into the
 * active workbook. Each entry point such as Import or Mail calls InsertTemplate first.
 * InsertTemplate writes the embedded template workbook to the temp folder, opens it read-only,
 * copies the requested sheet after the active sheet and closes the template again. Most entry
 * points then create named ranges on the copied sheet with ExcelMethods.InsertNameRange, which
 * only works once the copy exists. The RunTask and chart workbooks are written to disk the same
 * way by SaveStreamToFile, and only the chart template is reopened here.
 */
using System;
using System.IO;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;
using XLRater.Common;
using XLRater.Tasks;
using System.Runtime.InteropServices;
using System.Windows;

namespace XLRater.ExcelTemplate
{
    class InsertConfigTemplate
    {
        // Embeded templates
        private static readonly Assembly ExecutingAssembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Manifest resource names, so each must match the name the workbook is embedded under; the
        /// matching TempPath fields are where each copy is written on disk.
        /// </summary>
        private static readonly string TemplatePath = "XLRater.ExcelTemplate.xlRaterTemplate.xlsx";
        /// <summary>
        /// Path.GetTempPath ends with a directory separator, so plain concatenation gives a valid
        /// file path; every extraction overwrites this same file.
        /// </summary>
        private static readonly string TemplateTempPath = Path.GetTempPath() + "xlRaterTemplate.xlsx";
        private static readonly string TemplateRunTaskPath = "XLRater.ExcelTemplate.RunTask.xlsm";
        private static readonly string TemplateRunTaskTempPath = Scheduler.GetXLRaterFolder() + "/RunTask.xlsm";
        
        // Chart template
        private static readonly string TemplateChartPath = "XLRater.ExcelTemplate.chartTemplate.xlsx";
        public static readonly string TemplateChartTempPath = Path.GetTempPath() + "chartTemplate.xlsx";

        public static void Import()
        {
            InsertTemplate(GlobalConstants.InputConfig);
            // The ranges are created on the sheet named by InputConfig, so this must follow the
            // copy above: the config range starts at A2 and the import flag is the single cell H1.
            ExcelMethods.InsertNameRange(GlobalConstants.InputConfig, GlobalConstants.RangeInputConfig, "A2");
            ExcelMethods.InsertNameRange(GlobalConstants.InputConfig, GlobalConstants.RangeImportFlag, "H1");
        }

        public static void DatabaseImport()
        {
            InsertTemplate(GlobalConstants.DatabaseConfig);
            ExcelMethods.InsertNameRange(GlobalConstants.DatabaseConfig, GlobalConstants.RangeDatabaseImport, "A2");
            ExcelMethods.InsertNameRange(GlobalConstants.DatabaseConfig, GlobalConstants.RangeDatabaseImportFlag, "E1");
        }

        public static void Process()
        {
            // Process is the only entry point here that adds no named range after the copy.
            InsertTemplate(GlobalConstants.ProcessConfig);
        }

        public static void Export()
        {
            InsertTemplate(GlobalConstants.ExportConfig);
            ExcelMethods.InsertNameRange(GlobalConstants.ExportConfig, GlobalConstants.RangeExport, "A2");
        }

        public static void Powerpoint()
        {
            InsertTemplate(GlobalConstants.PptConfig);
            ExcelMethods.InsertNameRange(GlobalConstants.PptConfig, GlobalConstants.RangePpt, "A2");

        }

        public static void Mail()
        {
            InsertTemplate(GlobalConstants.MailConfig);
            ExcelMethods.InsertNameRange(GlobalConstants.MailConfig, GlobalConstants.RangeMail, "A2");
        }

        public static void SharePoint()
        {
            InsertTemplate(GlobalConstants.SharePointConfig);
            ExcelMethods.InsertNameRange(GlobalConstants.SharePointConfig, GlobalConstants.RangeSharePoint, "A2");
        }

        public static void Sftp()
        {
            InsertTemplate(GlobalConstants.SftpConfig);
            ExcelMethods.InsertNameRange(GlobalConstants.SftpConfig, GlobalConstants.RangeSftp, "A2");
        }

        public static void DataSheet()
        {
            // Data sheets are numbered and renamed, so they go through InsertDataTemplate rather
            // than calling InsertTemplate directly.
            InsertDataTemplate.InsertDataSheet();
        }

        public static void InsertTemplate(string templateSheetName, string desiredSheetName = "")
        {
            Globals.ThisAddIn.Initialise();
            // Screen updating is switched off so the template workbook opening and closing is not
            // drawn; both exit paths turn it back on and release the Excel objects.
            Globals.ThisAddIn.Application.ScreenUpdating = false;
            if (ExcelMethods.ContainsSheet(Globals.ThisAddIn.ActiveWbk, desiredSheetName))
            {
                System.Windows.MessageBox.Show($"{desiredSheetName} is present in {Globals.ThisAddIn.ActiveWbk.Name}");
                Globals.ThisAddIn.Application.ScreenUpdating = true;
                Globals.ThisAddIn.ReleaseExcelObject();
                return;
            }
            Excel.Workbook templateWorkbook = GetTemplateWorkbook();
            if (templateWorkbook != null)
            {
                Excel.Worksheet wks = templateWorkbook.Worksheets[templateSheetName];
                // Excel makes the pasted copy the active sheet, which is what lets
                // GetActiveWorksheet below return the new sheet for renaming.
                wks.Copy(After: Globals.ThisAddIn.ActiveWks);
                // The tab colour is read before Close because wks belongs to the template
                // workbook; Close(false) discards any change to that workbook.
                object tabColor = wks.Tab.Color;
                templateWorkbook.Close(false);

                // With an empty desiredSheetName the copy keeps the name Excel assigns when
                // copying.
                if (!desiredSheetName.Equals(string.Empty))
                {
                    Excel.Worksheet activeWorksheet = Globals.ThisAddIn.GetActiveWorksheet();
                    activeWorksheet.Name = desiredSheetName;
                    activeWorksheet.Tab.Color = tabColor;
                }
                Marshal.ReleaseComObject(wks);
                Marshal.ReleaseComObject(templateWorkbook);
            }
            Globals.ThisAddIn.Application.ScreenUpdating = true;
            Globals.ThisAddIn.ReleaseExcelObject();
        }

        /// <summary>
        /// Re-extracts the template on every call and opens it read-only (third Open argument) with
        /// links not updated (0); an empty resource stream writes nothing, so whatever file already
        /// sits at TemplateTempPath is opened.
        /// </summary>
        public static Excel.Workbook GetTemplateWorkbook()
        {
            Stream xlRaterTemplate = ExecutingAssembly.GetManifestResourceStream(TemplatePath);
            SaveStreamToFile(TemplateTempPath, xlRaterTemplate);
            return Globals.ThisAddIn.App.Workbooks.Open(TemplateTempPath, 0, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        public static void CopyRunTaskWorkbook()
        {
            Stream xlRaterTemplate = ExecutingAssembly.GetManifestResourceStream(TemplateRunTaskPath);
            SaveStreamToFile(TemplateRunTaskTempPath, xlRaterTemplate);
        }

        public static void CopyChartTemplate()
        {
            Stream xlRaterTemplate = ExecutingAssembly.GetManifestResourceStream(TemplateChartPath);
            SaveStreamToFile(TemplateChartTempPath, xlRaterTemplate);
        }

        public static Excel.Workbook GetChartTemplate()
        {
            // Close previously open file
            try
            {
                // Closes any workbook already open from the temp path, without saving, so the file
                // can be overwritten below; the empty catch covers the case where nothing can be
                // opened there yet.
                ExcelMethods.OpenExcelWorkbook(Globals.ThisAddIn.Application, TemplateChartTempPath).Close(false);
            }
            catch {}
            Stream xlRaterTemplate = ExecutingAssembly.GetManifestResourceStream(TemplateChartPath);
            SaveStreamToFile(TemplateChartTempPath, xlRaterTemplate);
            return ExcelMethods.OpenExcelWorkbook(Globals.ThisAddIn.Application, TemplateChartTempPath);
        }

        /// <summary>
        /// Opens the temp copy as it stands, so CopyChartTemplate or GetChartTemplate must have
        /// written it first.
        /// </summary>
        public static Excel.Workbook OpenChartTemplate()
        {
            return ExcelMethods.OpenExcelWorkbook(Globals.ThisAddIn.Application, TemplateChartTempPath);
        }

        public static void SaveStreamToFile(string fileFullPath, Stream stream)
        {
            // Returning on an empty stream leaves any existing file untouched. Otherwise
            // File.Create replaces the file, and the whole resource is buffered in memory and
            // written in one step.
            if (stream.Length == 0) return;

            // Create a FileStream object to write a stream to a file
            using (FileStream fileStream = System.IO.File.Create(fileFullPath, (int)stream.Length))
            {
                // Fill the bytes[] array with the stream data
                byte[] bytesInStream = new byte[stream.Length];
                stream.Read(bytesInStream, 0, bytesInStream.Length);

                // Use FileStream object to write to the specified file
                fileStream.Write(bytesInStream, 0, bytesInStream.Length);
            }
        }
    }
}
