/*
 * Tests how ML Tool Box and AI features hand work to one another: the profiler storing a result
 * that the cleaner later takes its range from, range-to-row conversion, deck plan parsing and
 * .pptx building, PDF text and saved queries for Advanced SQL, and the pivot builder's field
 * commands. Each test builds its own workbook, files or view model, and temp files are deleted in
 * finally blocks. OnePagePdf writes a minimal PDF for the registry to read. PostedCallbacks queues
 * posted work so the test decides when work meant for Excel's thread runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DuckDB.NET.Data;
using Xunit;
using XLRater.Orchestrators;
using XLRaterContracts.Models.Profiler;
using XLRaterCore.Stores;
using XLRaterCore.AI;
using XLRaterCore.Analytics;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Tests
{
    /// <summary>Issue 11: the ML Tool Box and AI jobs hand their parts on and meet each other's names.</summary>
    public class MlJoinTests
    {
        [Fact]
        public void Profiler_open_cleaner_reads_the_profiled_sheet_and_range()
        {
            var app = new Excel.Application();
            var wb = app.Workbooks.Add();
            Excel.Worksheet sheet = wb.Worksheets[1];
            sheet.Name = "Quarterly_Regional_Sales_2024";   // its profile sheet's name is cut to Excel's 31 characters
            sheet.Range["A1", "B4"].Value2 = new object[,] { { "Region", "Amount" }, { "North", 10.0 }, { "South", null }, { "East", 7.0 } };
            // The store is shared through a static Current, so it is cleared first to make Get
            // return this run's profile.
            SessionStore<DataProfileResult>.Current.Clear();

            var excelThread = new PostedCallbacks();   // the profile is stored from a callback posted to Excel's thread
            System.Threading.SynchronizationContext.SetSynchronizationContext(excelThread);
            // While the context is set, callbacks that RunDataProfile posts are only queued; Run
            // below executes them on this thread once the context is removed, and that stores the
            // profile.
            try { DataProfileExecutionOrchestrator.RunDataProfile(app, "'Quarterly_Regional_Sales_2024'!$A$1:$B$4").Wait(); }
            finally { System.Threading.SynchronizationContext.SetSynchronizationContext(null); }
            excelThread.Run();
            ((Excel.Worksheet)wb.Worksheets.Add(After: sheet)).Activate();   // the cleaner is opened from another sheet

            // Sheet and address come from the stored profile, not the active sheet; the quoted
            // address given to the profiler comes back without quotes.
            var rows = DataProfileExecutionOrchestrator.ReadProfiledRange(app, SessionStore<DataProfileResult>.Current.Get(),
                out string sheetName, out string rangeAddress);

            Assert.Equal("Quarterly_Regional_Sales_2024", sheetName);
            Assert.Equal("Quarterly_Regional_Sales_2024!$A$1:$B$4", rangeAddress);
            // The 29-character sheet name is cut to 23 characters so that with _Profile appended
            // the profile sheet's name is exactly 31 characters.
            Assert.Contains("Quarterly_Regional_Sale_Profile", wb.Worksheets.Cast<Excel.Worksheet>().Select(w => w.Name));
            Assert.Equal(new object[] { "North", "South", "East" }, rows.Select(r => r["Region"]).ToArray());
            Assert.Null(rows[1]["Amount"]);

            Excel.Worksheet other = app.ActiveSheet;
            other.Range["A1", "C2"].Value2 = new object[,] { { "Region", "Sales", "Sales" }, { "North", 1.0, 2.0 } };
            var row = ExcelRangeConverter.ToRows(other.Range["A1", "C2"]).Single();
            // A repeated header gets a numeric suffix, so the second Sales becomes Sales_2 and
            // neither value is lost to a duplicate key.
            Assert.Equal(new[] { "Region", "Sales", "Sales_2" }, row.Keys);
            Assert.Equal(new object[] { "North", 1.0, 2.0 }, row.Values);
            // numbers in the header row stay numbers, a date cell's header is its date
            other.Range["A4", "C5"].Value2 = new object[,] { { 2.0, 10000.0, new DateTime(2026, 3, 1) }, { "x", 1.0, 2.0 } };
            // Header numbers lose their decimal part and the date becomes year-month-day text.
            Assert.Equal(new[] { "2", "10000", "2026-03-01" }, ExcelRangeConverter.ToRows(other.Range["A4", "C5"]).Single().Keys);
        }

        [Fact]
        public void AiDeck_plan_parses_the_slide_types_the_prompt_asks_for()
        {
            // The reply is wrapped in a Markdown json fence, which the parser must strip before
            // reading the plan.
            var plan = AiDeckService.ParseDeckPlan("```json\n{\"DeckTitle\":\"North leads\",\"Slides\":[" +
                "{\"Type\":\"Title\",\"Title\":\"North leads\"}," +
                "{\"Type\":\"KpiDashboard\",\"Title\":\"KPIs\",\"Kpis\":[{\"Label\":\"Revenue\",\"Value\":\"$2.1M\"}]}]}\n```");

            Assert.Equal("North leads", plan.DeckTitle);
            Assert.Equal(new[] { SlideType.Title, SlideType.KpiDashboard }, plan.Slides.Select(s => s.Type).ToArray());
            Assert.Equal("$2.1M", plan.Slides[1].Kpis.Single().Value);

            // A short type name such as kpi maps to KpiDashboard, and a plan without DeckTitle
            // still parses.
            var alias = AiDeckService.ParseDeckPlan("{\"Slides\":[{\"Type\":\"kpi\",\"Title\":\"KPIs\"}]}");
            Assert.Equal(SlideType.KpiDashboard, alias.Slides.Single().Type);
            Assert.Equal("KPIs", alias.Slides.Single().Title);
        }

        [Fact]
        public void AiDeck_saved_pptx_holds_the_enhancements()
        {
            var plan = new AiDeckPlan { DeckTitle = "Sales" };
            plan.Slides.Add(new AiSlideSpec { Type = SlideType.Title, Title = "Sales" });
            plan.Slides.Add(new AiSlideSpec { Type = SlideType.Appendix, Title = "Appendix" });
            string path = Path.Combine(Path.GetTempPath(), "MlJoinTests_" + Guid.NewGuid().ToString("N") + ".pptx");
            try
            {
                // "Target" in the headers makes TargetSlideEnforcer add a Comparison slide before the appendix.
                AiDeckService.BuildDeck(plan, new string[,] { { "North", "10", "12" } }, new[] { "Region", "Sales", "Target" },
                    path, DeckColourScheme.All[0]);

                using (var doc = PresentationDocument.Open(path, false))
                {
                    // Slides are read through SlideIdList, which gives the order they are shown
                    // in, so the index checks test each slide's place in the deck.
                    var slides = doc.PresentationPart.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                        .Select(id => ((SlidePart)doc.PresentationPart.GetPartById(id.RelationshipId)).Slide.InnerText).ToList();
                    Assert.Equal(3, slides.Count);
                    Assert.Contains("Actual vs Target", slides[1]);
                    Assert.Contains("DATA SOURCES", slides[2]);   // SmartAppendixBuilder's methodology text
                    // Every slide must use the one layout of the one master, whose theme is also
                    // the presentation's theme, and the whole package must pass OpenXmlValidator.
                    var master = doc.PresentationPart.SlideMasterParts.Single();
                    Assert.NotNull(master.ThemePart);
                    Assert.Same(master.ThemePart, doc.PresentationPart.ThemePart);
                    Assert.All(doc.PresentationPart.SlideParts, p => Assert.Same(master.SlideLayoutParts.Single(), p.SlideLayoutPart));
                    Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Select(e => e.Description));
                }

                var share = new AiDeckPlan { DeckTitle = "Share" };
                // The second deck overwrites the same file; its single chart point must keep the
                // text 0.25, so a value below one keeps its digits.
                share.Slides.Add(new AiSlideSpec { Type = SlideType.Chart, Title = "Share", TableRows = { new[] { "North", "0.25" } } });
                AiDeckService.BuildDeck(share, new string[,] { { "North", "0.25" } }, new[] { "Region", "Share" },
                    path, DeckColourScheme.All[0]);
                using (var doc = PresentationDocument.Open(path, false))
                {
                    var chartPart = doc.PresentationPart.SlideParts.SelectMany(p => p.ChartParts).Single();
                    Assert.Equal("0.25", chartPart.ChartSpace.Descendants<DocumentFormat.OpenXml.Drawing.Charts.NumericPoint>().Single().NumericValue.Text);
                    Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(chartPart));
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void AdvancedSql_pdf_source_is_primed_into_duckdb_as_text_lines()
        {
            string pdf = Path.Combine(Path.GetTempPath(), "MlJoinTests_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                File.WriteAllBytes(pdf, OnePagePdf("Invoice total 42"));
                var registry = new DuckDbTableRegistry();
                // The registry exposes the PDF as rows with line_text and line_number; blank lines
                // are filtered out and the first remaining line must be the page's text.
                registry.RegisterPdfText("invoice", pdf);

                using (var conn = new DuckDBConnection("DataSource=:memory:"))
                {
                    conn.Open();
                    var executor = new NativeDuckDbExecutor(conn);
                    registry.PrimeIntoExecutor(executor);
                    var r = executor.Execute("SELECT line_text FROM \"invoice\" WHERE line_text <> '' ORDER BY line_number");
                    Assert.True(r.IsSuccess, r.Error);
                    Assert.Equal("Invoice total 42", r.Table.Rows[0][0]);
                }
            }
            finally { File.Delete(pdf); }
        }

        [Fact]
        public void AdvancedSql_second_save_of_a_query_updates_its_row()
        {
            var app = new Excel.Application();
            app.Workbooks.Add();
            var query = new XLRaterContracts.Models.Sql.SavedQuery { Datasets = "Sales", Sql = "SELECT 1" };

            // After both saves A3 holds ID 1 and A4 is empty, so the second save, passing ID 1,
            // overwrote the row instead of appending another.
            AdvancedSqlOrchestrator.SaveQuery(app, query, 0, "Saved");
            query.Sql = "SELECT 2";   // the panel saves its current query again
            AdvancedSqlOrchestrator.SaveQuery(app, query, 1, "SUCCESS - 1 Row(s)");

            Excel.Worksheet ws = app.ActiveWorkbook.Worksheets["XL_AdvSQL"];
            Assert.Equal(new object[] { 1.0, null }, ((object[,])ws.Range["A3:A4"].Value2).Cast<object>());   // one row, ID 1
            Assert.Equal("SELECT 2", (string)ws.Range["E3"].Value2);
        }

        [Fact]
        public void PivotBuilder_rows_and_columns_plus_add_the_field_selected_in_fields()
        {
            var vm = new XLRaterUI.ViewModels.PivotBuilderVM { AvailableFields = { "Region", "Product", "Qty" } };
            vm.SelectedField = "Product";
            vm.AddRowCommand.Execute(null);
            vm.SelectedField = "Region";
            vm.AddColCommand.Execute(null);

            Assert.Equal(new[] { "Product" }, vm.RowFields);
            Assert.Equal(new[] { "Region" }, vm.ColFields);

            // Saved values are comma-separated; a trailing aggregation word is split off, so Unit
            // Price keeps its space, and a field without one gets SUM.
            vm.LoadFromSaved(new XLRaterContracts.Models.Pivot.SavedPivot { Rows = "Region", Values = "Unit Price AVG, Qty" });
            Assert.Equal(new[] { "Unit Price", "Qty" }, vm.Values.Select(v => v.Field));
            Assert.Equal(new[] { "AVG", "SUM" }, vm.Values.Select(v => v.Aggregation));
        }

        // A one-page PDF showing one line of Helvetica text, with a correct xref table.
        private static byte[] OnePagePdf(string text)
        {
            // BT and ET bracket the text object, Tf selects font F1 at 12 points, Td moves to 72,
            // 720 and Tj draws the string.
            string stream = "BT /F1 12 Tf 72 720 Td (" + text + ") Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + stream.Length + " >>\nstream\n" + stream + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // Each object's offset is the builder's length before it is written, which equals
                // its byte offset because every character is written as one ASCII byte.
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // The xref section covers objects 0 to 5; entry 0 is the head of the free list with
            // generation 65535.
            sb.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            // Each entry is a 10-digit offset, a 5-digit generation and n, 20 bytes with its line
            // end, as the PDF xref format requires.
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            // The trailer gives the object count plus one and the catalog as root, and startxref
            // gives the byte offset where the xref section begins.
            sb.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private sealed class PostedCallbacks : System.Threading.SynchronizationContext
        {
            private readonly List<(System.Threading.SendOrPostCallback, object)> _posted = new List<(System.Threading.SendOrPostCallback, object)>();
            public override void Post(System.Threading.SendOrPostCallback d, object state) { lock (_posted) _posted.Add((d, state)); }
            /// <summary>
            /// Callbacks run in the order they were posted, on the thread that calls Run.
            /// </summary>
            public void Run() { foreach (var (d, state) in _posted) d(state); }
        }
    }
}
