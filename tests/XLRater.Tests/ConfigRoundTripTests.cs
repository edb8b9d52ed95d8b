/*
 * Checks that configuration written as the add-in's screens write it comes back intact when the
 * add-in reads it. Each test serialises a screen config object to JSON and passes it to a
 * JsonToExcel or Update method. It then deserialises what the matching Get method returns and
 * compares fields. The tests share the AddInSession base and a named xUnit collection, which keeps
 * them from running in parallel with each other. A final test checks how the scheduler parses
 * comma-joined day and month names into flag enums.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using XLRater.Common;
using XLRater.ExcelTemplate;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Ui = XLRaterUI.Configs;
using TaskScheduler = Microsoft.Win32.TaskScheduler;

namespace XLRater.Tests
{
    /// <summary>Issue 10: what a config screen returns is written back by the add-in and read again
    /// (Get...InJson -> screen's JSON -> JsonToExcel... -> Get...InJson), the screen's part played by its config class.</summary>
    [Collection("XLRater add-in")]
    public class ConfigRoundTripTests : AddInSession
    {
        [Fact]
        public void Lock_ScreenSeesThePasswordItLockedWith()
        {
            var screen = JsonConvert.DeserializeObject<Ui.LockConfig>(Lock.ExcelConfigToJson.GetLockConfigs());
            Assert.True(string.IsNullOrWhiteSpace(screen.Password));
            screen.EnteredPassword = "s3cret";
            screen.UserName = "ann";
            screen.UpdatedTime = new DateTime(2026, 12, 10, 9, 30, 0);

            // The stored lock config starts with no password. The screen only fills
            // EnteredPassword, and after the update that value is expected back as Password with
            // IsLocked set.
            Lock.ExcelConfigToJson.UpdateLockConfigs(JsonConvert.SerializeObject(screen));
            var locked = JsonConvert.DeserializeObject<Ui.LockConfig>(Lock.ExcelConfigToJson.GetLockConfigs());

            Assert.Equal(("s3cret", true, "ann", screen.UpdatedTime),
                (locked.Password, locked.IsLocked, locked.UserName, locked.UpdatedTime));
        }

        [Fact]
        public void Mail_HtmlBodyFormatSurvivesTheSheet()
        {
            Excel.Worksheet sheet = ConfigSheet(GlobalConstants.MailConfig, GlobalConstants.RangeMail);
            var mail = new Ui.MailConfig(1) { To = "ann@example.com", Subject = "Report", Body = "<b>hi</b>", SendMail = true, IsHtmlBody = true };

            Export.ExcelConfigToJson.JsonToExcelMailConfig(JsonConvert.SerializeObject(new[] { mail }));
            var row = Assert.Single(JsonConvert.DeserializeObject<List<Ui.MailConfig>>(Export.ExcelConfigToJson.GetMailConfigInJson()));

            Assert.Equal(("ann@example.com", true, true, false), (row.To, row.IsHtmlBody, row.SendMail, row.SendIndividualMail));

            // Writing raw JSON into H3 stands for a stored row that carries only the Send Mail
            // key. Keys it lacks read back as false, and "Yes" reads back as true.
            sheet.Range["H3"].Value2 = "[ {\"Send Mail\":\"Yes\"} ]";
            row = Assert.Single(JsonConvert.DeserializeObject<List<Ui.MailConfig>>(Export.ExcelConfigToJson.GetMailConfigInJson()));
            Assert.Equal((false, true, false), (row.IsHtmlBody, row.SendMail, row.SendIndividualMail));
        }

        [Fact]
        public void Import_NewScreenRowBindsToTheAddInsInputConfig()
        {
            ConfigSheet(GlobalConstants.InputConfig, GlobalConstants.RangeInputConfig, GlobalConstants.RangeImportFlag, "H1");
            var row = new Ui.InputConfig(1) { FilePath = "/tmp/sales.xlsx", SheetName = "Data", Header = "Yes", Range = "A1:C9", Columns = "*", Conditions = "Qty > 2", OutputSheet = "Out" };

            Import.ExcelConfigToJson.JsonToExcelInputConfig(JsonConvert.SerializeObject(new[] { row }));
            // The row is read back as the add-in's own Import.InputConfig rather than the screen's
            // type, so the JSON property names must line up between the two. It also carries an
            // ErrorLogCellAddress that the row above never set, expected as $H$3.
            var read = Assert.Single(JsonConvert.DeserializeObject<List<Import.InputConfig>>(Import.ExcelConfigToJson.GetInputConfigInJson()));

            Assert.Equal(("Data", "A1:C9", "Qty > 2", "Out", "$H$3"),
                (read.SheetName, read.Range, read.Conditions, read.OutputSheet, read.ErrorLogCellAddress));
        }

        [Fact]
        public void DatabaseImport_ImportAsTextSurvivesTheSheet()
        {
            ConfigSheet(GlobalConstants.DatabaseConfig, GlobalConstants.RangeDatabaseImport, GlobalConstants.RangeDatabaseImportFlag, "E1");
            var row = new Ui.DatabaseImportConfig(1) { DataBase = "csv", Header = "Yes", Delimiter = ",", ImportAsText = true, DataSource = "/tmp/a.csv", Query = "SELECT * FROM [a.csv]", OutputSheet = "Out" };

            Import.ExcelConfigToJson.JsonToExcelDatabaseInputConfig(JsonConvert.SerializeObject(new[] { row }));
            // ImportAsText is the field under test: a bool that must survive the sheet and come
            // back through the add-in's DatabaseImportConfig.
            var read = Assert.Single(JsonConvert.DeserializeObject<List<Import.DatabaseImportConfig>>(Import.ExcelConfigToJson.GetDatabaseInputConfigInJson()));

            Assert.Equal(("csv", ",", true), (read.DataBase, read.Delimiter, read.ImportAsText));
        }

        /// <summary>The Scheduler screen's weekly days and monthly months are its list items' names joined by commas.</summary>
        [Fact]
        public void Scheduler_ScreensDayAndMonthNamesBecomeTheTriggersDaysAndMonths()
        {
            // Each comma-separated name becomes one flag, and the flags are ORed together:
            // "Monday,Friday" gives Monday|Friday, and "January,June" gives January|June.
            Assert.Equal((TaskScheduler.DaysOfTheWeek.Monday | TaskScheduler.DaysOfTheWeek.Friday,
                    TaskScheduler.MonthsOfTheYear.January | TaskScheduler.MonthsOfTheYear.June),
                (Tasks.Scheduler.ConvertStringToDaysOfTheWeek("Monday,Friday"), Tasks.Scheduler.ConvertStringToMonthsOfTheYear("January,June")));
        }
    }
}
