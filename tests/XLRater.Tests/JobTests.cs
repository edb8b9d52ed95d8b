using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json;
using OllamaStandIn;
using XLRater.Common;
using XLRater.Orchestrators;
using XLRaterCore.AI;
using XLRaterCore.AI.Email;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Charts = DocumentFormat.OpenXml.Drawing.Charts;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Forms = System.Windows.Forms;
using Ui = XLRaterUI.Configs;

namespace XLRater.Tests
{
    /// <summary>Jobs 8, 20 and 26 of DESIGN.md through the code the add-in joins them with, on the Excel stand-in.</summary>
    [Collection("XLRater add-in")]
    public class JobTests : AddInSession
    {

        /// <summary>Job 8: the Email screen's Generate with "include range data": the rows come from the reader the
        /// ribbon hands the screen (EmailForm itself does not load under Mono: its static field is the WPF window),
        /// given the range as read back from the mail row ('Sales'!A1:B4 written, Excel keeping the leading quote as
        /// the cell's prefix), then the call Email.xaml.cs makes; the orchestrator profiles them into the Offline provider's prompt.</summary>
        [Fact]
        public async Task EmailAiBody_OfflineDraftIsWrittenFromTheMailRangesRows()
        {
            Excel.Worksheet sheet = _wb.Worksheets[1];
            sheet.Name = "Sales";
            sheet.Range["A1:B4"].Value2 = new object[,] { { "Region", "Revenue" }, { "North", 10 }, { "South", 5 }, { "North", 20 } };
            ConfigSheet(GlobalConstants.MailConfig, GlobalConstants.RangeMail);
            Export.ExcelConfigToJson.JsonToExcelMailConfig(JsonConvert.SerializeObject(
                new[] { new Ui.MailConfig(1) { To = "ann@example.com", RangeNames = "'Sales'!A1:B4" } }));
            var rows = Ribbon.ReadRangeRows(
                JsonConvert.DeserializeObject<List<Ui.MailConfig>>(Export.ExcelConfigToJson.GetMailConfigInJson())[0].RangeNames);

            using (OllamaServer.Start(LocalAiRuntime.ModelName))
            using (var ai = new AiEmailOrchestrator())
            {
                string body = await ai.GenerateBodyAsync("Summarise the sales for the team.",
                    EmailProviderOptions.ToProviderName(EmailProviderOptions.Offline), rows, "'Sales'!A1:B4");

                Assert.EndsWith("You asked: Summarise the sales for the team. The data: 3 rows; " +
                                "Region from North to South; Revenue from 5.0 to 20.0.", body);
            }
        }

        /// <summary>Job 20: Remove Duplicates' Apply in DuckDbDeduplicateOrchestrator with what the panel hands it
        /// (DeduplicatePanelVM's Execute names WPF's MessageBox, so it does not run under Mono). The orchestrator takes
        /// DuckDbRuntime.Executor, after which a second ThisAddIn start-up in the process refuses DuckDbRuntime.Init, so
        /// it runs in an AppDomain of its own, as a fresh Excel session. Its file-backed table is replaced from the
        /// range each run (InvalidateTable + CREATE OR REPLACE), so earlier runs do not count.</summary>
        [Fact]
        public void RemoveDuplicates_Apply_KeepsOneRowPerKeyWithTheChosenAggregateUnderItsOwnHeader()
        {
            var session = AppDomain.CreateDomain("dedupe-session", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                session.DoCallBack(DeduplicateInAFreshSession);
                Assert.Equal(new object[] { "Amount", "Customer", 10.0, "ann", 5.0, "bob", null, null, "end", null },
                    (object[])session.GetData("cells"));
            }
            finally { AppDomain.Unload(session); }
        }

        private static void DeduplicateInAFreshSession()
        {
            var app = new Excel.Application();
            new ThisAddIn(app).OnStartup();
            Excel.Worksheet sheet = app.Workbooks.Add().Worksheets[1];
            sheet.Name = "Orders";
            sheet.Range["A1:B5"].Value2 = new object[,] { { "Amount", "Customer" }, { 5, "bob" }, { 4, "ann" }, { 6, "ann" }, { null, "bob" } };
            sheet.Range["A7"].Value2 = "end";
            // the person's OK on the "Deduplication complete" message box
            new Thread(() =>
            {
                for (int i = 0; i < 300; i++, Thread.Sleep(100))
                    try
                    {
                        var box = Forms.Application.OpenForms.Cast<Forms.Form>().FirstOrDefault(f => f.IsHandleCreated);
                        if (box != null) { box.BeginInvoke((Action)box.Close); return; }
                    }
                    catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
            // what the panel's Apply hands over; the two rows the result is shorter by are deleted (Customer ticked as key, Amount's strategy SUM)
            DuckDbDeduplicateOrchestrator.Run(new List<string> { "Customer" }, new Dictionary<string, string> { ["Amount"] = "sum" },
                "Orders", "$A$1:$B$5", preview: false, apply: true);

            AppDomain.CurrentDomain.SetData("cells", ((object[,])sheet.Range["A1:B5"].Value2).Cast<object>().ToArray());
            XLRaterCore.Runtime.DuckDbRuntime.Dispose();   // shut-down's part for DuckDB (the rest names WPF panes)
        }

        /// <summary>Job 26: the .pptx half of AiPptExportForm's Generate (AiPptService.BuildPptx) from range data and
        /// the slide spec its provider returns; the spec call itself posts only to the cloud providers' hosts.</summary>
        [Fact]
        public void AiPptExport_SavesASlideWhoseChartSumsTheDataByTheSpecsColumns()
        {
            string file = Path.Combine(Path.GetTempPath(), "xlrater-aippt-" + Guid.NewGuid().ToString("N") + ".pptx");
            var data = new[,] { { "North", "10" }, { "South", "5" }, { "North", "20" } };
            var spec = new AiPptSpec
            {
                Headline = "North brings 30 of 35", ChartType = "bar", XColumn = "Region", YColumn = "Revenue",
                Insights = { new AiInsight { Title = "North leads", Detail = "30 in two sales", Tone = "positive" } },
                Kpis = { new AiKpi { Label = "Total", Value = "35" } }
            };
            try
            {
                AiPptService.BuildPptx(spec, data, new[] { "Region", "Revenue" }, file);

                using (var doc = PresentationDocument.Open(file, false))
                {
                    var slide = doc.PresentationPart.SlideParts.Single();
                    var texts = slide.Slide.Descendants<Drawing.Text>().Select(t => t.Text).ToList();
                    Assert.Contains("North brings 30 of 35", texts);
                    Assert.Contains("North leads", texts);
                    var chart = slide.ChartParts.Single().ChartSpace;
                    Assert.Equal(new[] { "North", "South" },
                        chart.Descendants<Charts.StringPoint>().Select(p => p.NumericValue.Text));
                    Assert.Equal(new[] { "30.00", "5.00" },
                        chart.Descendants<Charts.NumericPoint>().Select(p => p.NumericValue.Text));
                    Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(slide.ChartParts.Single()));
                    var master = doc.PresentationPart.SlideMasterParts.Single();
                    Assert.NotNull(master.ThemePart);
                    Assert.Same(master.ThemePart, doc.PresentationPart.ThemePart);
                    Assert.Same(master.SlideLayoutParts.Single(), slide.SlideLayoutPart);
                    Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Select(e => e.Description));
                }
            }
            finally { File.Delete(file); }
        }
    }
}
