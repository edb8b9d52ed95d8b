/*
 * Drives the add-in's ribbon job methods end to end against real resources: a local PostgreSQL
 * database, ClosedXML workbooks on disk and an sshd process started for one test. Each test writes
 * its job rows into the config sheet through the add-in's own JSON write-back, calls a fresh
 * Ribbon, then reads back the cells, status messages or files the job left behind. Files go to a
 * per-instance temporary folder that Dispose removes. The Sheet helper appends populated
 * worksheets to the session workbook, so tests can give their jobs real input and output sheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Npgsql;
using XLRater;
using XLRater.Common;
using XLRater.ExcelTemplate;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Ui = XLRaterUI.Configs;

namespace XLRater.Tests
{
    /// <summary>Issue 8: the jobs buttons that run here, called through the ribbon's job methods (behind the licence
    /// check) on a workbook in the Excel stand-in. The config screens are WPF windows, so their rows are written
    /// by the add-in's own write-back or into the config sheet as a user would.</summary>
    [Collection("XLRater add-in")]
    public class RibbonJobsTests : AddInSession, IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own GUID-named
        /// folder; the constructor creates it and Dispose deletes it with everything inside.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "xlrater-ribbon-" + Guid.NewGuid().ToString("N"));

        public RibbonJobsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private Excel.Worksheet Sheet(string name, object[,] cells)
        {
            // Adding after the current last sheet keeps tab order in creation order.
            Excel.Worksheet sheet = _wb.Worksheets.Add(After: _wb.Worksheets[_wb.Worksheets.Count]);
            sheet.Name = name;
            // Resizing A1 to the array's row and column counts writes the whole block in one
            // assignment; a 1×1 array fills only A1.
            sheet.Range["A1"].Resize[cells.GetLength(0), cells.GetLength(1)].Value2 = cells;
            return sheet;
        }

        /// <summary>Run with the config sheet active, into an existing sheet (its Unique Key column on that sheet) and,
        /// appending, into a new one; a second run (a row added to the table since) skips the rows whose message says
        /// SUCCESS, "Import all rows" being False.</summary>
        [Fact]
        public void DatabaseImportRun_WritesThePostgresRowsUnderAUniqueKey_AppendsIntoANewSheet_AndSkipsSuccessRowsNextRun()
        {
            // The table is dropped and recreated so every run starts from the same two rows,
            // whatever an earlier run inserted.
            const string db = "Host=127.0.0.1;Port=5432;Database=xlrater_test";
            using (var con = new NpgsqlConnection(db + ";Username=xlrater;Password=xlrater"))
            {
                con.Open();
                using (var cmd = new NpgsqlCommand("DROP TABLE IF EXISTS ribbon_orders; CREATE TABLE ribbon_orders(region text, amount int); " +
                                                   "INSERT INTO ribbon_orders VALUES ('West', 2), ('East', 7)", con))
                    cmd.ExecuteNonQuery();
            }
            Excel.Worksheet orders = Sheet("Orders", new object[,] { { "old" } });
            Excel.Worksheet kept = Sheet("Kept", new object[,] { { "kept" } });
            // The status messages are read back from column E of this sheet, one row per job row
            // starting at row 3.
            Excel.Worksheet config = ConfigSheet(GlobalConstants.DatabaseConfig, GlobalConstants.RangeDatabaseImport,
                GlobalConstants.RangeDatabaseImportFlag, "E1");
            // Three rows: one into the existing Orders sheet, one appending into NewAppend, which
            // does not exist yet, and one whose query names a missing column, aimed at Kept.
            var row = new Ui.DatabaseImportConfig(1) { DataBase = "postgres", DataSource = db, UserId = "xlrater", Password = "xlrater",
                Query = "SELECT region, amount FROM ribbon_orders ORDER BY region", OutputSheet = "Orders" };
            var append = new Ui.DatabaseImportConfig(2) { DataBase = "postgres", DataSource = db, UserId = "xlrater", Password = "xlrater",
                Query = row.Query, OutputSheet = "NewAppend", AppendData = true };
            var failing = new Ui.DatabaseImportConfig(3) { DataBase = "postgres", DataSource = db, UserId = "xlrater", Password = "xlrater",
                Query = "SELECT nothing FROM ribbon_orders", OutputSheet = "Kept" };
            Import.ExcelConfigToJson.JsonToExcelDatabaseInputConfig(JsonConvert.SerializeObject(new[] { row, append, failing }));
            config.Activate();

            new Ribbon().DatabaseImportRun();
            // Inserting North between the runs makes the skip observable: had the second run
            // re-imported row 1 or 2, North would appear in row 4.
            using (var con = new NpgsqlConnection(db + ";Username=xlrater;Password=xlrater"))
            {
                con.Open();
                using (var cmd = new NpgsqlCommand("INSERT INTO ribbon_orders VALUES ('North', 5)", con))
                    cmd.ExecuteNonQuery();
            }
            new Ribbon().DatabaseImportRun();

            // Cast flattens the 4×3 block row by row, giving the header, East, West, then an empty
            // fourth row; numbers come back as doubles and the key column numbers the rows 1 and
            // 2.
            Assert.Equal(new object[] { "Unique Key", "region", "amount", 1.0, "East", 7.0, 2.0, "West", 2.0, null, null, null },
                ((object[,])orders.Range["A1:C4"].Value2).Cast<object>().ToArray());
            // The new sheet carries the Unique Key header but not the query's column names, and it
            // too has no North row.
            Assert.Equal(new object[] { "Unique Key", null, null, 1.0, "East", 7.0, 2.0, "West", 2.0, null, null, null },
                ((object[,])((Excel.Worksheet)_wb.Worksheets["NewAppend"]).Range["A1:C4"].Value2).Cast<object>().ToArray());
            // The counts are those of the first run's two rows, since the second run left these
            // rows alone.
            Assert.StartsWith("SUCCESS - 2 Row(s) x 2 Column(s)", (string)config.Range["E3"].Value2);
            Assert.StartsWith("SUCCESS - 2 Row(s) x 2 Column(s)", (string)config.Range["E4"].Value2);
            Assert.Contains("nothing", (string)config.Range["E5"].Value2);   // a failed query leaves the sheet's data
            Assert.Equal("kept", kept.Range["A1"].Value2);
        }

        [Fact]
        public void ExportRun_IntoAnExistingWorkbook_PastesAtTheOutputRangeAndKeepsItsOtherCells()
        {
            // The target workbook exists before the job, with a value in A1 of Report that the
            // paste must not disturb.
            string file = Path.Combine(_dir, "report.xlsx");
            using (var existing = new XLWorkbook())
            {
                existing.AddWorksheet("Report").Cell("A1").Value = "kept";
                existing.SaveAs(file);
            }
            Sheet("Data", new object[,] { { "Item", "Qty" }, { "pen", 3 } });
            ConfigSheet(GlobalConstants.ExportConfig, GlobalConstants.RangeExport);
            // The row copies Data!A1:B2 into the Report sheet of that file at B2.
            Export.ExcelConfigToJson.JsonToExcelExportConfig(JsonConvert.SerializeObject(
                new[] { new Export.ExcelConfig(1, "N", file, "Report", "B2", "Data", "A1:B2", "") }));

            new Ribbon().ExportRun();

            using (var written = new XLWorkbook(file))
            {
                var report = written.Worksheet("Report");
                // The 2×2 block lands in B2:C3, shifted by the output cell; C3 reads as a number
                // because the source cell held 3.
                Assert.Equal(("kept", "Item", "Qty", "pen", 3.0), (report.Cell("A1").GetString(), report.Cell("B2").GetString(),
                    report.Cell("C2").GetString(), report.Cell("B3").GetString(), report.Cell("C3").GetDouble()));
            }
        }

        [Fact]
        public void ClearData_ClearsTheImportOutputSheets_ButNotThoseTheImportAppendsTo()
        {
            Sheet("Out", new object[,] { { "old" } });
            Sheet("Keep", new object[,] { { "old" } });
            // Two input rows: the first writes to Out, the second appends to Keep.
            ConfigSheet(GlobalConstants.InputConfig, GlobalConstants.RangeInputConfig, GlobalConstants.RangeImportFlag, "H1");
            Import.ExcelConfigToJson.JsonToExcelInputConfig(JsonConvert.SerializeObject(new[]
            {
                new Ui.InputConfig(1) { FilePath = "/tmp/a.csv", SheetName = "a", Header = "Yes", Columns = "*", OutputSheet = "Out" },
                new Ui.InputConfig(2) { FilePath = "/tmp/b.csv", SheetName = "b", Header = "Yes", Columns = "*", OutputSheet = "Keep", AppendData = true }
            }));

            new Ribbon().ClearAllData();

            Assert.Null(((Excel.Worksheet)_wb.Worksheets["Out"]).Range["A1"].Value2);
            Assert.Equal("old", ((Excel.Worksheet)_wb.Worksheets["Keep"]).Range["A1"].Value2);
        }

        [Fact]
        public void ClearDataSheet_ClearMethodDelete_DeletesTheDataRowsInsteadOfClearingThem()
        {
            // D1 holds a formula over the data rows so deletion can be told from clearing:
            // deleting rows 6 and 7 makes Excel rewrite the reference, clearing them leaves the
            // formula text unchanged.
            Excel.Worksheet data = Sheet("DataSheet1", new object[,] { { null, null, null, "=SUM(A6:A7)" } });
            data.Range["A6:B7"].Value2 = new object[,] { { 1, 2 }, { 3, 4 } };
            // The named range marks A5, with the data starting in the row below; the add-in is
            // initialised only after the name exists.
            data.Range["A5"].Name = GlobalConstants.RangeDataSheet + "1";
            Globals.ThisAddIn.Initialise();

            Process.DataSheet.ClearDataSheet(new Process.ProcessConfig(1, "DataSheet1", "", "Sheet[1]", "Delete", "$E$2"));

            Assert.Null(data.Range["A6"].Value2);
            Assert.NotEqual("=SUM(A6:A7)", (string)data.Range["D1"].Formula); // rows deleted, not only cleared
        }

        /// <summary>Debian's openssh-server (.ci/run installs it) started for the test on a free port of 127.0.0.1,
        /// taking the test's key, its SFTP starting in the test's folder; the row's Server Folder is a subfolder of it.</summary>
        [Fact]
        public void SftpUpload_PutsTheFileInTheServerFolderWithTheConfiguredKey_AndLogsSuccess()
        {
            // The SFTP session starts in remote, so the upload has to reach the incoming subfolder
            // it names.
            string remote = Directory.CreateDirectory(Path.Combine(_dir, "remote")).FullName;
            string incoming = Directory.CreateDirectory(Path.Combine(remote, "incoming")).FullName;
            // The host key lets sshd start; the id key is the login key, and its .pub file serves
            // as the authorized keys.
            SshKeygen(Path.Combine(_dir, "host"));
            SshKeygen(Path.Combine(_dir, "id"));
            int port = FreePort();
            // Only key login is offered, StrictModes is off so ownership and permissions of the
            // temporary files are not checked, PAM is off, and SFTP is served in-process from
            // remote.
            File.WriteAllText(Path.Combine(_dir, "sshd_config"), string.Join("\n",
                $"Port {port}", "ListenAddress 127.0.0.1", $"HostKey {_dir}/host", $"AuthorizedKeysFile {_dir}/id.pub",
                "StrictModes no", "PasswordAuthentication no", "KbdInteractiveAuthentication no", "UsePAM no",
                $"PidFile {_dir}/sshd.pid", $"Subsystem sftp internal-sftp -d {remote}", ""));
            // sshd refuses to start without its privilege-separation directory.
            Directory.CreateDirectory("/run/sshd");
            string file = Path.Combine(_dir, "prices.csv");
            File.WriteAllText(file, "item,price\npen,2\n");
            Excel.Worksheet config = ConfigSheet(GlobalConstants.SftpConfig, GlobalConstants.RangeSftp);
            Sftp.ExcelConfigToJson.JsonToExcelSftpConfig(JsonConvert.SerializeObject(new[]
                { new Ui.SftpConfig(1, file, incoming, "127.0.0.1", port.ToString(), Environment.UserName, Path.Combine(_dir, "id"), "", "") }));

            // -D keeps sshd in the foreground so the Process handle is the server itself, -e sends
            // its log to stderr, and the finally block kills it even when the upload throws.
            using (var sshd = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {_dir}/sshd_config") { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    // The upload waits for the listener, since sshd may not be bound yet when
                    // Start returns.
                    WaitForPort(port);
                    new Ribbon().SftpUpload();
                }
                finally
                {
                    sshd.Kill();
                }
            }

            // G3 holds the status of the first SFTP row.
            Assert.Equal("Success", config.Range["G3"].Value2);
            Assert.Equal("item,price\npen,2\n", File.ReadAllText(Path.Combine(incoming, "prices.csv")));
        }

        private static void SshKeygen(string keyFile)
        {
            // -q silences output, -N "" sets an empty passphrase, and the key goes to keyFile with
            // keyFile.pub beside it; waiting for exit ensures both files exist before sshd reads
            // them.
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ssh-keygen", $"-q -t ed25519 -N \"\" -f {keyFile}") { UseShellExecute = false }))
                p.WaitForExit();
        }

        private static int FreePort()
        {
            // Port 0 asks the system for any free loopback port; the listener is stopped right
            // away so sshd can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 50 attempts 100 ms apart, about five seconds; if the port never answers the
            // method returns quietly and the upload fails on its own.
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }
    }
}
