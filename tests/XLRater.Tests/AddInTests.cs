using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using Newtonsoft.Json;
using XLRater;
using XLRater.Common;
using XLRater.Export;
using XLRater.ExcelTemplate;
using XLRater.Lock;
using XLRater.SharePoint;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Tests
{
    /// <summary>Tests that start the add-in (Globals.ThisAddIn is one per process) run one at a time.</summary>
    [CollectionDefinition("XLRater add-in")]
    public class AddInCollection
    {
    }

    /// <summary>The add-in started as Excel starts it, on a new workbook in the Excel stand-in.</summary>
    public abstract class AddInSession
    {
        protected readonly Excel.Application _app = new Excel.Application();
        protected readonly Excel.Workbook _wb;

        /// <summary>
        /// The add-in is started before the workbook is added, so the workbook is created with the
        /// add-in already running; xUnit builds a new instance for each test, so each test gets its
        /// own Application, add-in and workbook.
        /// </summary>
        protected AddInSession()
        {
            new ThisAddIn(_app).OnStartup();
            _wb = _app.Workbooks.Add();
        }

        /// <summary>A config sheet copied from the embedded template, its named range on the first header cell
        /// and its import-all flag cell named, as InsertConfigTemplate.X() inserts it (InsertTemplate and
        /// InsertNameRange end in WPF's MessageBox and ReleaseComObject, not under Mono).</summary>
        protected Excel.Worksheet ConfigSheet(string sheetName, string rangeName, string flagName = null, string flagAddress = null)
        {
            // The sheet is copied after the last sheet and the template is then closed with false,
            // so it is not saved; the copy is looked up by name in the session workbook, so
            // sheetName must match a sheet in the template.
            Excel.Workbook template = InsertConfigTemplate.GetTemplateWorkbook();
            ((Excel.Worksheet)template.Worksheets[sheetName]).Copy(After: _wb.Worksheets[_wb.Worksheets.Count]);
            template.Close(false);
            Excel.Worksheet sheet = _wb.Worksheets[sheetName];
            // A2 is the first header cell that the config readers start from; flagAddress is only
            // read when flagName is given, so pass both or neither.
            sheet.Range["A2"].Name = rangeName;
            if (flagName != null)
                sheet.Range[flagAddress].Name = flagName;
            return sheet;
        }
    }

    [Collection("XLRater add-in")]
    public class AddInTests : AddInSession, IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance gives each test its own folder, which Dispose removes with
        /// everything in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "xlrater-addin-" + Guid.NewGuid().ToString("N"));

        public AddInTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void ExportConfig_WrittenToItsSheet_ReadsBackTheSame()
        {
            Excel.Worksheet sheet = ConfigSheet(GlobalConstants.ExportConfig, GlobalConstants.RangeExport);
            // The config is written with Id 0 and "Y" so that the read-back shows what the round
            // trip turns them into.
            var config = new ExcelConfig(0, "Y", Path.Combine(_dir, "out.xlsx"), "Out", "B2", "Data", "A1:B3", "");

            Export.ExcelConfigToJson.JsonToExcelExportConfig(JsonConvert.SerializeObject(new[] { config }));
            var read = JsonConvert.DeserializeObject<List<ExcelConfig>>(Export.ExcelConfigToJson.GetExportExcelConfigInJson());

            // The header in A2 is still there after the write, so the row went in below it.
            Assert.Equal("Create File (Y/N)", sheet.Range["A2"].Value2);
            var row = Assert.Single(read);
            // On reading back, Id is 1, "Y" becomes true and the error log cell is $G$3: the
            // single data row sits in row 3 under the header, and its message cell is column G of
            // that row.
            Assert.Equal((1, true, config.OutputFullFileName, "Out", "B2", "Data", "A1:B3", "$G$3"),
                (row.Id, row.CreateFile, row.OutputFullFileName, row.OutputSheetName, row.OutputRangeName,
                 row.SourceSheetName, row.SourceRangeName, row.ErrorLogCellAddress));
        }

        [Fact]
        public void ExportToExcel_WritesTheSourceCellsToANewXlsx_AndAMissingSourceSheetsErrorToItsMessageCell()
        {
            Excel.Worksheet data = _wb.Worksheets[1];
            data.Name = "Data";
            data.Range["A1:B3"].Value2 = new object[,] { { "Item", "Qty" }, { "pen", 3 }, { "ink", 7 } };
            string file = Path.Combine(_dir, "export.xlsx");
            Excel.Worksheet sheet = ConfigSheet(GlobalConstants.ExportConfig, GlobalConstants.RangeExport);
            // Config 1 leaves both its output range and its source range empty; config 2 names a
            // source sheet the workbook does not have.
            Export.ExcelConfigToJson.JsonToExcelExportConfig(JsonConvert.SerializeObject(new[] {
                new ExcelConfig(1, "Y", file, "Out", "", "Data", "", ""),
                new ExcelConfig(2, "Y", Path.Combine(_dir, "third.xlsx"), "Top", "A1", "NoSuchSheet", "A1:B2", "") }));

            ExportData.ToExcel(Export.ExcelConfigToJson.GetExportExcelConfigInJson());

            // G3, the first row's message cell, stays empty on success; G4, the second row's,
            // holds the NullReferenceException message raised for the missing sheet.
            Assert.Null(sheet.Range["G3"].Value2);
            Assert.Contains("Object reference not set", (string)sheet.Range["G4"].Value2);

            using (var written = new XLWorkbook(file))
            {
                var @out = written.Worksheet("Out");
                // Numbers come back as doubles; with both ranges empty, the filled block A1:B3 of
                // Data lands at A1 of Out, and the new file holds only that one sheet.
                Assert.Equal(new object[] { "Item", "Qty", "pen", 3.0, "ink", 7.0 },
                    new object[] { @out.Cell("A1").GetString(), @out.Cell("B1").GetString(), @out.Cell("A2").GetString(),
                        @out.Cell("B2").GetDouble(), @out.Cell("A3").GetString(), @out.Cell("B3").GetDouble() });
                Assert.Equal(1, written.Worksheets.Count);
            }
        }

        [Fact]
        public void SharePointUpload_PutsTheFileIntoTheLibraryFolder_AndLogsSuccess()
        {
            Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT", Path.Combine(_dir, "sp"));
            string library = Path.Combine(_dir, "sp", "localhost", "sites", "team", "Documents", "Reports");
            Directory.CreateDirectory(library);
            string file = Path.Combine(_dir, "report.csv");
            File.WriteAllText(file, "a,b\n1,2\n");
            Excel.Worksheet sheet = ConfigSheet(GlobalConstants.SharePointConfig, GlobalConstants.RangeSharePoint);
            var config = new SharePointConfig(1, file, "http://localhost/sites/team", "Documents/Reports", "", "D3");

            Upload.UploadFile(JsonConvert.SerializeObject(new[] { config }));

            // The last field of the config, D3, is the cell the upload writes its result to.
            Assert.StartsWith("SUCCESS", (string)sheet.Range["D3"].Value2);
            Assert.Equal("a,b\n1,2\n", File.ReadAllText(Path.Combine(library, "report.csv")));

            // Three rows are written, then three again with the middle one's file name empty;
            // reading back gives 2 rows, so the row with no file name is not kept.
            SharePoint.ExcelConfigToJson.JsonToExcelExportConfig(JsonConvert.SerializeObject(new[] { config, config, config }));
            var removed = new SharePointConfig(2, "", "http://localhost/sites/team", "Documents/Reports", "", "D4");
            SharePoint.ExcelConfigToJson.JsonToExcelExportConfig(JsonConvert.SerializeObject(new[] { config, removed, config }));
            Assert.Equal(2, JsonConvert.DeserializeObject<List<SharePointConfig>>(SharePoint.ExcelConfigToJson.GetSharePointConfigInJson()).Count);
        }

        [Fact]
        public void LockedConfigSheet_StaysLockedForAWrongPassword_AndUnlocksWithTheRightOne()
        {
            Excel.Worksheet input = ConfigSheet(GlobalConstants.InputConfig, GlobalConstants.RangeInputConfig);
            Lock.ExcelConfigToJson.UpdateLockConfigs(JsonConvert.SerializeObject(
                new LockConfig { UserName = "ann", EnteredPassword = "s3cret", UpdatedTime = DateTime.Now }));
            // LockInput protects the input sheet, keeping G3 locked while leaving H3 editable.
            ConfigSheets.LockInput("s3cret");
            Assert.True(input.ProtectContents);
            Assert.True(input.Range["G3"].Locked);
            Assert.False(input.Range["H3"].Locked);

            // A wrong password changes nothing: the sheet stays protected and the lock is still
            // reported.
            Lock.ExcelConfigToJson.UnlockConfigSheets("wrong");

            Assert.True(input.ProtectContents);
            Assert.True(Lock.ExcelConfigToJson.IsConfigLocked());

            // UnlockConfigSheets with the right password goes on to UnProtectConfigSheets, which ends in WPF's
            // MessageBox (not under Mono); it unlocks each sheet with ConfigSheets.Unlock...(password):
            ConfigSheets.UnlockInput("s3cret");

            Assert.False(input.ProtectContents);
        }
    }
}
