/*
 * Turns a user prompt and a tabular data set into a PowerPoint file in two stages.
 * GenerateDeckPlanAsync summarises the data and sends the prompt and summary to one of three
 * chat-completion services. ParseDeckPlan then turns the returned JSON into an AiDeckPlan of typed
 * slide specs. BuildDeck writes a 16:9 presentation and hands each spec to BuildSlide, which
 * dispatches on the slide type to a layout builder and adds a common footer. All builders place
 * absolutely positioned rectangles and text boxes through AddRect and AddText, measured in EMUs;
 * only the chart layout adds a separate chart part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Validation;
using ADrawing = DocumentFormat.OpenXml.Drawing;
using AC = DocumentFormat.OpenXml.Drawing.Charts;
using APres = DocumentFormat.OpenXml.Presentation;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Holds no fields; the only process-wide setting it touches is the TLS protocol set in
    /// CallAiAsync.
    /// </summary>
    public static class AiDeckService
    {
        /// <summary>
        /// Returns a plan only after the remote call finishes. An HTTP failure or an unparseable
        /// reply surfaces as an exception from CallAiAsync or ParseDeckPlan, and no deck file is
        /// written here.
        /// </summary>
        public static async Task<AiDeckPlan> GenerateDeckPlanAsync(
            string userPrompt, string[,] data, string[] headers, string provider, string apiKey)
        {
            string summary = AiDeckAnalytics.BuildRichSummary(data, headers);
            string system = AiDeckAnalytics.GetSystemPrompt();
            // The user message joins prompt, comma-separated headers and summary into one text
            // block, so the model sees the header names that BuildChartSlide later matches XColumn
            // and YColumn against.
            string user = "User prompt: " + userPrompt + "\n\nColumn headers: " +
                          string.Join(", ", headers) + "\n\nData summary:\n" + summary;
            var raw = await CallAiAsync(system, user, provider, apiKey);
            return ParseDeckPlan(raw);
        }

        public static AiDeckPlan ParseDeckPlan(string raw)
        {
            // Removing markdown fences lets a reply wrapped in ```json blocks still parse;
            // JsonDocument.Parse throws on anything that is still not valid JSON.
            raw = raw.Replace("```json", "").Replace("```", "").Trim();
            var plan = new AiDeckPlan();
            var root = System.Text.Json.JsonDocument.Parse(raw).RootElement;
            // Slide properties deserialize case-insensitively and enums accept their names as
            // strings, but the DeckTitle, DeckSubtitle and Slides lookups below are exact-case.
            var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
            if (root.TryGetProperty("DeckTitle", out var dt)) plan.DeckTitle = dt.GetString();
            if (root.TryGetProperty("DeckSubtitle", out var ds)) plan.DeckSubtitle = ds.GetString();
            if (root.TryGetProperty("Slides", out var slides))
                foreach (var el in slides.EnumerateArray())
                {
                    // Each slide element is reparsed as a mutable JsonObject so its Type property
                    // can be removed before deserializing. Otherwise the free-form type string
                    // would reach the enum converter, which fails on values such as "key metrics"
                    // that are not SlideType names.
                    var node = System.Text.Json.Nodes.JsonNode.Parse(el.GetRawText());
                    if (node is System.Text.Json.Nodes.JsonObject obj) obj.Remove("Type");
                    // A JSON null slide element deserializes to null and is replaced by an empty
                    // AiSlideSpec.
                    var spec = System.Text.Json.JsonSerializer.Deserialize<AiSlideSpec>(node?.ToJsonString() ?? "null", options) ?? new AiSlideSpec();
                    if (el.TryGetProperty("Type", out var tp))
                    {
                        // Spaces, underscores and case are normalised before matching, so
                        // "Key_Metrics", "key metrics" and "KEYMETRICS" all become "keymetrics"
                        // and map to KpiDashboard.
                        string typeStr = (tp.GetString() ?? "").Replace(" ", "").Replace("_", "").ToLowerInvariant();
                        switch (typeStr)
                        {
                            case "title":                        spec.Type = SlideType.Title; break;
                            case "executivesummary": case "executive": spec.Type = SlideType.ExecutiveSummary; break;
                            case "kpidashboard": case "kpi": case "keymetrics": spec.Type = SlideType.KpiDashboard; break;
                            case "chart": case "chartslide":    spec.Type = SlideType.Chart; break;
                            case "table": case "datatable": case "data": spec.Type = SlideType.DataTable; break;
                            case "comparison": case "compare":  spec.Type = SlideType.Comparison; break;
                            case "notes": case "appendix":      spec.Type = SlideType.Appendix; break;
                            // Any unrecognised type string, including an empty one, becomes an
                            // Insights slide; a slide with no Type property keeps whatever default
                            // AiSlideSpec gives it.
                            default:                            spec.Type = SlideType.Insights; break;
                        }
                    }
                    // Slides keep the model's order, which BuildDeck uses as the deck order.
                    plan.Slides.Add(spec);
                }
            return plan;
        }

        // ════════════════════════════════════════
        // BUILD DECK
        // ════════════════════════════════════════
        public static void BuildDeck(AiDeckPlan plan, string[,] data, string[] headers,
            string outputPath, XLRaterCore.AI.DeckColourScheme scheme,
            DeckDataProfiler.DataProfile profile = null,
            SynthesisResult synthesis = null,
            List<string> executedSqlQueries = null)
        {
            // ApplyAll receives the plan, scheme and optional profile, synthesis and SQL list
            // before any slide is built, so the builders below render the plan as it stands
            // afterwards.
            DeckEnhancementOrchestrator.ApplyAll(plan, scheme, headers, profile, synthesis, executedSqlQueries);

            // The using block disposes the package, which writes it to disk, so the file at
            // outputPath is complete only once BuildDeck returns.
            using (var doc = PresentationDocument.Create(outputPath, PresentationDocumentType.Presentation))
            {
                var pp = doc.AddPresentationPart();
                pp.Presentation = new APres.Presentation();
                var sldIdList = new APres.SlideIdList();
                // 9144000 × 5143500 EMU is 10 × 5.625 inches at 914400 EMU per inch, a 16:9 slide;
                // every coordinate in the builders assumes this size.
                var sldSize = new APres.SlideSize
                { Cx = 9144000, Cy = 5143500 };
                // Notes pages are 7.5 × 10 inches portrait.
                var noteSize = new APres.NotesSize { Cx = 6858000, Cy = 9144000 };
                pp.Presentation.Append(sldIdList, sldSize, noteSize);
                // One slide master and layout are created once, and the same layout part is linked
                // from every slide.
                var layoutPart = AiPptService.AddSlideMaster(pp);

                // Slide ids in the presentation must be at least 256, so numbering starts there
                // and rises per slide; a four-slide plan gets ids 256–259.
                uint id = 256;
                foreach (var spec in plan.Slides)
                {
                    var slidePart = pp.AddNewPart<SlidePart>();
                    // Each slide needs a layout; the shared layout part is added as a relationship
                    // rather than copied.
                    slidePart.AddPart(layoutPart);
                    BuildSlide(slidePart, spec, plan, data, headers, scheme);
                    // The SlideId entry points at the presentation-to-slide relationship id.
                    // Appending in loop order fixes the slide order in the deck.
                    string titlePartId = pp.GetIdOfPart(slidePart);
                    sldIdList.Append(new APres.SlideId { Id = id++, RelationshipId = titlePartId });
                }
                pp.Presentation.Save();
            }
        }

        /// <summary>
        /// Builds one slide's shape tree in three steps: the group-shape header, the type-specific
        /// shapes, then the footer. The footer is appended last, so it draws above earlier shapes.
        /// </summary>
        private static void BuildSlide(SlidePart slidePart, AiSlideSpec spec,
            AiDeckPlan plan, string[,] data, string[] headers, XLRaterCore.AI.DeckColourScheme s)
        {
            var slide = new APres.Slide();
            var cSld = new APres.CommonSlideData();
            var spTree = new APres.ShapeTree();
            // The shape tree carries its own non-visual group properties with id 1; the builders'
            // shapes use ids from 2 upward.
            spTree.Append(new APres.NonVisualGroupShapeProperties(
                new APres.NonVisualDrawingProperties { Id = 1, Name = "" },
                new APres.NonVisualGroupShapeDrawingProperties(),
                new APres.ApplicationNonVisualDrawingProperties()),
                new APres.GroupShapeProperties(new ADrawing.TransformGroup()));

            // A SlideType with no case here yields a slide holding only the footer.
            switch (spec.Type)
            {
                case SlideType.Title:          BuildTitleSlide(spTree, spec, plan, s); break;
                case SlideType.ExecutiveSummary: BuildExecutiveSummarySlide(spTree, spec, s); break;
                case SlideType.KpiDashboard:   BuildKpiSlide(spTree, spec, s); break;
                case SlideType.Chart:          BuildChartSlide(spTree, slidePart, spec, data, headers, s); break;
                case SlideType.Insights:       BuildInsightsSlide(spTree, spec, s); break;
                case SlideType.DataTable:      BuildDataTableSlide(spTree, spec, data, headers, s); break;
                case SlideType.Comparison:     BuildComparisonSlide(spTree, spec, s); break;
                case SlideType.Appendix:       BuildAppendixSlide(spTree, spec, s); break;
            }

            AddFooter(spTree, plan.DeckTitle, s);
            cSld.Append(spTree);
            slide.Append(cSld);
            // An empty MasterColorMapping makes the slide use the master's colour map unchanged.
            slide.Append(new APres.ColorMapOverride(new ADrawing.MasterColorMapping()));
            slidePart.Slide = slide;
            // Save writes the slide XML to its part; any chart part was already attached during
            // BuildChartSlide.
            slide.Save(slidePart);
        }

        // ── Individual slide builders ─────────────────────────────────────────

        private static void BuildTitleSlide(APres.ShapeTree spTree, AiSlideSpec spec, AiDeckPlan plan, DeckColourScheme s)
        {
            // Three full-width rectangles layer the background: the header colour over the whole
            // slide, a darker band in the lower part, and a 40000-EMU accent line at 3580000. That
            // line overlaps the band's top by 20000. The title falls back to the deck title when
            // the slide has none.
            AddRect(spTree, 2, "Bg",     0, 0,       9144000, 5143500, s.HeaderHex);
            AddRect(spTree, 3, "Band",   0, 3600000, 9144000, 1350000, s.HeaderDark);
            AddRect(spTree, 4, "Line",   0, 3580000, 9144000, 40000,   s.AccentHex);
            AddText(spTree, 10, "Title", 540000, 1200000, 8064000, 1200000,
                Safe(spec.Title ?? plan.DeckTitle), "FFFFFF", 3600, true);
            AddText(spTree, 11, "Sub",   540000, 2500000, 8064000, 600000,
                Safe(spec.Subtitle ?? plan.DeckSubtitle ?? ""), "CCCCCC", 1800);
            // The date comes from the local clock at build time and uses the current culture's
            // month names.
            AddText(spTree, 12, "Date",  540000, 3700000, 4000000, 400000,
                DateTime.Now.ToString("MMMM yyyy"), "AAAAAA", 1200);
            AddText(spTree, 13, "Brand", 7000000, 3700000, 2000000, 400000,
                "Generated by XL++", s.AccentHex, 1100);
        }

        private static void BuildExecutiveSummarySlide(APres.ShapeTree spTree, AiSlideSpec spec, XLRaterCore.AI.DeckColourScheme s)
        {
            // Shows up to four KPI cards in a strip, then up to two insight panels; further
            // entries in either list are not drawn.
            AddHeaderBar(spTree, spec.Title, s);
            // KPI strip
            int kpiCount = Math.Min(4, spec.Kpis.Count);
            if (kpiCount > 0)
            {
                // The 8500000-EMU content width is split evenly. With three KPIs each slot is
                // 2833333 EMU, so the second starts at 322000 + 2833333 = 3155333; each card is
                // 60000 narrower than its slot to leave a gap.
                int boxW = 8500000 / kpiCount;
                for (int i = 0; i < kpiCount; i++)
                {
                    int bx = 322000 + i * boxW;
                    // Card ids step by three (10–21 for four cards) and insight ids start at 30,
                    // so the two groups never share an id.
                    AddRect(spTree, (uint)(10+i*3), "KBg"+i, bx,                1100000, boxW-60000, 900000, s.CardBgHex);
                    AddText(spTree, (uint)(11+i*3), "KL"+i,  bx+60000,         1160000, boxW-180000, 280000, Safe(spec.Kpis[i].Label), s.MutedHex, 1000);
                    AddText(spTree, (uint)(12+i*3), "KV"+i,  bx+60000,         1440000, boxW-180000, 480000, Safe(spec.Kpis[i].Value), s.HeaderHex, 2200, true);
                }
            }
            // Insights
            int insCount = Math.Min(2, spec.Insights.Count);
            for (int i = 0; i < insCount; i++)
            {
                // Panels sit at y = 2200000 and 3500000; the second ends at 4600000, above the
                // footer at 4950000.
                int iy = 2200000 + i * 1300000;
                // The thin left bar takes its colour from the insight tone, while the panel behind
                // it is a fixed grey chosen by the scheme's dark flag.
                string tone = ToneColor(spec.Insights[i].Tone, s);
                AddRect(spTree, (uint)(30+i*4), "IBg"+i,  322000, iy,    8500000, 1100000, s.DarkBg ? "2A2A2A" : "F8F8F8");
                AddRect(spTree, (uint)(31+i*4), "IBar"+i, 322000, iy,    80000,   1100000, tone);
                AddText(spTree, (uint)(32+i*4), "IT"+i,   500000, iy+100000, 7900000, 380000, Safe(spec.Insights[i].Title), s.TextHex, 1400, true);
                AddText(spTree, (uint)(33+i*4), "ID"+i,   500000, iy+520000, 7900000, 480000, Safe(spec.Insights[i].Detail),  s.MutedHex, 1100);
            }
        }

        private static void BuildKpiSlide(APres.ShapeTree spTree, AiSlideSpec spec, XLRaterCore.AI.DeckColourScheme s)
        {
            // Lays out up to six KPI cards in a grid of at most three columns, falling back to
            // table rows when the spec has no KPIs.
            AddHeaderBar(spTree, spec.Title, s);
            // Use Kpis, or fall back to TableRows as key/value pairs
            int kpiCount = Math.Min(6, spec.Kpis.Count);

            // If no KPIs but we have table rows, convert first 2 columns into label/value pairs
            if (kpiCount == 0 && spec.TableRows != null && spec.TableRows.Count > 0)
            {
                // The fallback adds to spec.Kpis itself, so the converted pairs stay on the spec
                // after this slide. Only the first six rows are examined, and only rows with two
                // or more cells and a non-empty first cell count.
                foreach (var row in spec.TableRows.Take(6))
                    if (row.Length >= 2 && !string.IsNullOrEmpty(row[0]))
                        spec.Kpis.Add(new AiKpi { Label = row[0], Value = row[1] });
                kpiCount = Math.Min(6, spec.Kpis.Count);
            }

            // With nothing to show, the slide keeps its header and a message instead of an empty
            // grid.
            if (kpiCount == 0)
            {
                AddText(spTree, 10, "NoData", 322000, 1800000, 8500000, 600000,
                    "No metrics available for this section.", s.MutedHex, 1400);
                return;
            }

            // With five KPIs, cols = 3, rows2 = (5 + 2) / 3 = 2, boxW = 2833333 and boxH =
            // 1600000. The fifth card (i = 4) lands at column 1, row 1: bx = 3155333 and by =
            // 1200000 + 1700000 = 2900000, ending at 4500000.
            int cols = kpiCount <= 3 ? kpiCount : 3;
            int rows2 = (kpiCount + cols - 1) / cols;
            int boxW = 8500000 / cols;
            // A single row gets taller 2400000 cards to fill the space; two rows are shorter so
            // the second still ends above the footer.
            int boxH = rows2 > 1 ? 1600000 : 2400000;
            int startY = 1200000;

            for (int i = 0; i < kpiCount; i++)
            {
                int col = i % cols;
                int row = i / cols;
                int bx = 322000 + col * boxW;
                int by = startY + row * (boxH + 100000);

                // Each card uses four shapes with ids from 10 + i*4; its background and bar are
                // inset 40000 EMU from the slot edge.
                AddRect(spTree, (uint)(10+i*4), "KBg"+i,  bx+40000, by, boxW-80000, boxH, s.CardBgHex);
                AddRect(spTree, (uint)(11+i*4), "KBar"+i, bx+40000, by, 60000,      boxH, s.HeaderHex);
                AddText(spTree, (uint)(12+i*4), "KL"+i,   bx+160000, by+180000, boxW-280000, 400000,  Safe(spec.Kpis[i].Label), s.MutedHex, 1100);
                AddText(spTree, (uint)(13+i*4), "KV"+i,   bx+160000, by+600000, boxW-280000, 800000,  Safe(spec.Kpis[i].Value), s.HeaderHex, 2800, true);
            }
        }

        /// <summary>
        /// Builds a single-series clustered column chart in its own chart part and places it in a
        /// frame under the header. Categories and values come from the first non-empty source in
        /// this order: table rows, KPIs, insights, then raw data grouped by a column.
        /// </summary>
        private static void BuildChartSlide(APres.ShapeTree spTree, SlidePart slidePart, AiSlideSpec spec,
            string[,] data, string[] headers, XLRaterCore.AI.DeckColourScheme s)
        {
            AddHeaderBar(spTree, spec.Title, s);

            // Build cat + val lists — null-safe throughout
            var cats = new List<string>();
            var vals = new List<double>();

            // Primary: use TableRows (DataTable or pre-built chart slides)
            if (spec.TableRows != null && spec.TableRows.Count > 0)
            {
                // A row with two or more cells supplies a category and a ParseDouble value, and a
                // one-cell row adds a category at zero. Rows whose first cell is empty are
                // skipped, so cats and vals stay the same length.
                foreach (var r in spec.TableRows)
                {
                    if (r.Length >= 2)
                    {
                        string cat = r[0] ?? "";
                        double val = ParseDouble(r[1]);
                        if (!string.IsNullOrEmpty(cat)) { cats.Add(cat); vals.Add(val); }
                    }
                    else if (r.Length == 1 && !string.IsNullOrEmpty(r[0]))
                    {
                        cats.Add(r[0]); vals.Add(0);
                    }
                }
            }

            // Fallback: build from Kpis if available
            if (cats.Count == 0 && spec.Kpis != null && spec.Kpis.Count > 0)
            {
                // KPI values go through ParseDouble, so "$1,200" plots as 1200 and text that does
                // not parse plots as 0.
                foreach (var k in spec.Kpis)
                    if (!string.IsNullOrEmpty(k.Label))
                    { cats.Add(k.Label); vals.Add(ParseDouble(k.Value)); }
            }

            // Fallback: build from Insights (title → category, tone → value)
            if (cats.Count == 0 && spec.Insights != null && spec.Insights.Count > 0)
            {
                foreach (var ins in spec.Insights)
                    if (!string.IsNullOrEmpty(ins.Title))
                    {
                        // Titles over 20 characters are cut to 20 plus an ellipsis to keep axis
                        // labels short.
                        cats.Add(ins.Title.Length > 20 ? ins.Title.Substring(0, 20) + "…" : ins.Title);
                        // Tone is compared exactly: "positive" plots 1 and "negative" −1. Anything
                        // else, including "Positive" or null, plots 0.5.
                        vals.Add(ins.Tone == "positive" ? 1.0 : ins.Tone == "negative" ? -1.0 : 0.5);
                    }
            }

            // Final fallback: read the actual data columns
            if (cats.Count == 0 && data != null && data.GetLength(0) > 0 && headers != null && headers.Length > 0)
            {
                // Without a matching header the first two columns are used; when several headers
                // match, the last one wins.
                int xCol = 0, yCol = 1;
                for (int h = 0; h < headers.Length; h++)
                {
                    if (!string.IsNullOrEmpty(spec.XColumn) &&
                        headers[h].Equals(spec.XColumn, StringComparison.OrdinalIgnoreCase)) xCol = h;
                    if (!string.IsNullOrEmpty(spec.YColumn) &&
                        headers[h].Equals(spec.YColumn, StringComparison.OrdinalIgnoreCase)) yCol = h;
                }
                var grouped = new Dictionary<string, double>();
                for (int r = 0; r < data.GetLength(0); r++)
                {
                    // A null category cell is grouped under "Other".
                    string cat = data[r, xCol]?.ToString() ?? "Other";
                    // This TryParse uses the current culture and leaves val at 0 when the cell
                    // does not parse, so such rows add nothing to their category's total.
                    double.TryParse(data[r, yCol]?.ToString(), out double val);
                    // Totals are summed per category: rows (East, 10), (West, 5), (East, 3) give
                    // East 13 and West 5.
                    if (grouped.ContainsKey(cat)) grouped[cat] += val; else grouped[cat] = val;
                }
                // Only the eight largest totals are charted, in descending order.
                foreach (var kv in grouped.OrderByDescending(g => g.Value).Take(8))
                { cats.Add(kv.Key); vals.Add(kv.Value); }
            }

            // Ultimate fallback: placeholder so chart XML is always valid
            if (cats.Count == 0) { cats.Add("No data"); vals.Add(0); }

            // ── Create chart part ────────────────────────────────────────────
            var chartPart  = slidePart.AddNewPart<ChartPart>();
            // The ChartReference inside the frame resolves through this slide-to-chart
            // relationship id.
            string chartId = slidePart.GetIdOfPart(chartPart);

            var chartFrame = new APres.GraphicFrame();
            // Frame id 10 differs from the header ids 2–5 and the footer ids 200–201 on this
            // slide.
            chartFrame.Append(new APres.NonVisualGraphicFrameProperties(
                    new APres.NonVisualDrawingProperties { Id = 10, Name = "Chart" },
                    new APres.NonVisualGraphicFrameDrawingProperties(),
                    new APres.ApplicationNonVisualDrawingProperties()),
                new APres.Transform(new ADrawing.Offset { X = 322000, Y = 900000 },
                                    new ADrawing.Extents { Cx = 8500000, Cy = 3900000 }));

            var graphic = new ADrawing.Graphic();
            // This graphic-data URI marks the frame's content as a DrawingML chart, so the
            // reference below is read as one.
            var graphicData = new ADrawing.GraphicData { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" };
            graphicData.Append(new AC.ChartReference { Id = chartId });
            graphic.Append(graphicData);
            chartFrame.Append(graphic);
            spTree.Append(chartFrame);

            // ── Build ChartSpace ─────────────────────────────────────────────
            var cs = new AC.ChartSpace();
            cs.Append(new AC.Date1904 { Val = false });
            cs.Append(new AC.RoundedCorners { Val = false });

            var chart   = new AC.Chart();
            // The automatic chart title is suppressed because the slide header already shows the
            // title.
            chart.Append(new AC.AutoTitleDeleted { Val = true });

            var plotArea = new AC.PlotArea();
            var barChart = new AC.BarChart();
            barChart.Append(new AC.BarDirection { Val = AC.BarDirectionValues.Column });
            barChart.Append(new AC.BarGrouping { Val = AC.BarGroupingValues.Clustered });

            var ser = new AC.BarChartSeries();
            ser.Append(new AC.Index { Val = 0 });
            ser.Append(new AC.Order { Val = 0 });

            // Series fill; per-bar colours, when given, are added as data points
            bool hasBarColours = spec.BarColours != null && spec.BarColours.Count > 0;
            var serSpPr = new AC.ShapeProperties(
                new ADrawing.SolidFill(new ADrawing.RgbColorModelHex { Val = s.HeaderHex }));
            // VaryColors is appended before the series because the bar chart schema places it
            // after grouping and ahead of any series. It is set only when per-bar colours exist.
            if (hasBarColours)
                barChart.Append(new AC.VaryColors { Val = true });
            ser.Append(serSpPr);

            if (hasBarColours)
            {
                // Each data point overrides the series fill for one bar. Points are written only
                // while there are both colours and categories, so spare colours are ignored and
                // extra bars keep the header colour.
                for (int i = 0; i < Math.Min(spec.BarColours.Count, cats.Count); i++)
                {
                    var dataPoint = new AC.DataPoint();
                    dataPoint.Append(new AC.Index { Val = (uint)i });
                    dataPoint.Append(new AC.InvertIfNegative { Val = false });
                    var pointSpPr = new AC.ShapeProperties(
                        new ADrawing.SolidFill(new ADrawing.RgbColorModelHex { Val = spec.BarColours[i] }));
                    pointSpPr.Append(new ADrawing.Outline(new ADrawing.NoFill()));
                    dataPoint.Append(pointSpPr);
                    ser.Append(dataPoint);
                }
            }

            // Category data
            var catData = new AC.CategoryAxisData();
            var strRef  = new AC.StringReference();
            // The formulas name sheet cells, but no workbook part is created here; the chart draws
            // from the string and number caches written below.
            strRef.Append(new AC.Formula("Sheet1!$A$1"));
            var strCache = new AC.StringCache();
            // PointCount matches the number of cached points so every category is read.
            strCache.Append(new AC.PointCount { Val = (uint)cats.Count });
            for (int i = 0; i < cats.Count; i++)
                strCache.Append(new AC.StringPoint { Index = (uint)i,
                    NumericValue = new AC.NumericValue(cats[i]) });
            strRef.Append(strCache);
            catData.Append(strRef);
            ser.Append(catData);

            // Value data
            var values = new AC.Values();
            var numRef = new AC.NumberReference();
            numRef.Append(new AC.Formula("Sheet1!$B$1"));
            var numCache = new AC.NumberingCache();
            numCache.Append(new AC.FormatCode("#,##0"));
            numCache.Append(new AC.PointCount { Val = (uint)vals.Count });
            // The round-trip format in invariant culture always writes a dot as the decimal
            // separator, whatever the machine's locale.
            for (int i = 0; i < vals.Count; i++)
                numCache.Append(new AC.NumericPoint { Index = (uint)i,
                    NumericValue = new AC.NumericValue(vals[i].ToString("R",
                        System.Globalization.CultureInfo.InvariantCulture)) });
            numRef.Append(numCache);
            values.Append(numRef);
            ser.Append(values);

            // Data labels
            ser.InsertBefore(new AC.DataLabels(
                new AC.NumberingFormat { FormatCode = "#,##0", SourceLinked = false },
                new AC.ShowLegendKey { Val = false },
                new AC.ShowValue { Val = true },
                new AC.ShowCategoryName { Val = false },
                new AC.ShowSeriesName { Val = false },
                new AC.ShowPercent { Val = false },
                new AC.ShowBubbleSize { Val = false }), catData);

            barChart.Append(ser);
            // Axis ids 1 and 2 tie the bar chart to the category and value axes below, and each
            // axis names the other as its crossing axis.
            barChart.Append(new AC.AxisId { Val = 1u });
            barChart.Append(new AC.AxisId { Val = 2u });
            plotArea.Append(barChart);

            // Category axis
            var catAxis = new AC.CategoryAxis();
            catAxis.Append(new AC.AxisId { Val = 1u });
            catAxis.Append(new AC.Scaling(
                new AC.Orientation { Val = AC.OrientationValues.MinMax }));
            catAxis.Append(new AC.Delete { Val = false });
            catAxis.Append(new AC.AxisPosition { Val = AC.AxisPositionValues.Bottom });
            catAxis.Append(new AC.CrossingAxis { Val = 2u });
            plotArea.Append(catAxis);

            // Value axis
            var valAxis = new AC.ValueAxis();
            valAxis.Append(new AC.AxisId { Val = 2u });
            valAxis.Append(new AC.Scaling(
                new AC.Orientation { Val = AC.OrientationValues.MinMax }));
            valAxis.Append(new AC.Delete { Val = false });
            valAxis.Append(new AC.AxisPosition { Val = AC.AxisPositionValues.Left });
            valAxis.Append(new AC.CrossingAxis { Val = 1u });
            plotArea.Append(valAxis);

            chart.Append(plotArea);
            chart.Append(new AC.PlotVisibleOnly { Val = true });
            chart.Append(new AC.DisplayBlanksAs { Val = AC.DisplayBlanksAsValues.Gap });
            cs.Append(chart);

            // The chart-space fill matches the card background so the chart blends into the slide.
            var csPr = new AC.ShapeProperties(
                new ADrawing.SolidFill(new ADrawing.RgbColorModelHex { Val = s.CardBgHex }));
            cs.Append(csPr);

            // Assigning ChartSpace sets the part's root element, which is written out when the
            // package is disposed in BuildDeck.
            chartPart.ChartSpace = cs;
        }

                /// <summary>
                /// Stacks up to four insight panels at 960000-EMU steps; the fourth starts at
                /// 1100000 + 2880000 = 3980000 and ends at 4800000, above the footer.
                /// </summary>
                private static void BuildInsightsSlide(APres.ShapeTree spTree, AiSlideSpec spec, XLRaterCore.AI.DeckColourScheme s)
        {
            AddHeaderBar(spTree, spec.Title, s);
            int n = Math.Min(4, spec.Insights.Count);
            for (int i = 0; i < n; i++)
            {
                int y = 1100000 + i * 960000;
                string tone = ToneColor(spec.Insights[i].Tone, s);
                AddRect(spTree, (uint)(10+i*4), "IBg"+i,  322000, y, 8500000, 820000, s.DarkBg ? "2A2A2A" : "F8F8F8");
                AddRect(spTree, (uint)(11+i*4), "IBar"+i, 322000, y, 70000,   820000, tone);
                AddText(spTree, (uint)(12+i*4), "IT"+i,   480000, y+80000,  7900000, 330000, Safe(spec.Insights[i].Title),  s.TextHex, 1400, true);
                AddText(spTree, (uint)(13+i*4), "ID"+i,   480000, y+440000, 7900000, 320000, Safe(spec.Insights[i].Detail), s.MutedHex, 1100);
            }
        }

        /// <summary>
        /// Draws a table as a grid of rectangles and text boxes rather than a table object, with at
        /// most six columns and ten data rows.
        /// </summary>
        private static void BuildDataTableSlide(APres.ShapeTree spTree, AiSlideSpec spec,
            string[,] data, string[] headers, XLRaterCore.AI.DeckColourScheme s)
        {
            AddHeaderBar(spTree, spec.Title, s);

            // Header labels come from the spec, else from the data headers, else a single "Column
            // 1".
            string[] cols = (spec.TableHeaders != null && spec.TableHeaders.Count > 0) ?
                spec.TableHeaders.ToArray() :
                (headers != null && headers.Length > 0) ? headers : new[] { "Column 1" };
            int colCount = Math.Min(cols.Length, 6);
            if (colCount == 0) return;
            // Columns share 8500000 EMU evenly; with four columns each is 2125000 wide and cells
            // are drawn 20000 narrower to leave gaps.
            int colW = 8500000 / colCount;

            // Header row
            for (int c = 0; c < colCount; c++)
            {
                AddRect(spTree, (uint)(10+c*2), "TH"+c, 322000+c*colW, 1100000, colW-20000, 380000, s.HeaderHex);
                AddText(spTree, (uint)(11+c*2), "THL"+c, 342000+c*colW, 1140000, colW-60000, 300000, Safe(cols[c]), "FFFFFF", 1000, true);
            }

            // Data rows — use spec.TableRows if populated, else slice from data array
            var rowSource = (spec.TableRows != null && spec.TableRows.Count > 0) ? spec.TableRows : null;
            int rowCount = rowSource != null ? Math.Min(rowSource.Count, 10) :
                           (data != null ? Math.Min(data.GetLength(0), 10) : 0);
            for (int r = 0; r < rowCount; r++)
            {
                // Even and odd rows alternate between two background shades chosen by the scheme's
                // dark flag.
                string rowBg = r % 2 == 0 ? (s.DarkBg ? "222222" : "F8F8F8") : (s.DarkBg ? "2A2A2A" : "FFFFFF");
                // Row 9, the last possible, starts at 1500000 + 9 × 340000 = 4560000 and ends at
                // 4880000, just above the footer.
                int ry = 1500000 + r * 340000;
                for (int c = 0; c < colCount; c++)
                {
                    string cell = "";
                    if (rowSource != null && rowSource.Count > r)
                        cell = c < rowSource[r].Length ? (rowSource[r][c] ?? "") : "";
                    else if (data != null && r < data.GetLength(0) && c < data.GetLength(1))
                        cell = data[r, c]?.ToString() ?? "";

                    // Ids run from 100 in pairs per cell: with four columns, row 2 column 1 gets
                    // 100 + 2·4·2 + 1·2 = 118 for its rectangle and 119 for its text.
                    AddRect(spTree,     (uint)(100+r*colCount*2+c*2), "DR"+r+"C"+c, 322000+c*colW, ry, colW-20000, 320000, rowBg);
                    AddText(spTree, (uint)(101+r*colCount*2+c*2), "DV"+r+"C"+c, 342000+c*colW, ry+60000, colW-80000, 220000, Safe(cell), s.TextHex, 900);
                }
            }
        }

        private static void BuildComparisonSlide(APres.ShapeTree spTree, AiSlideSpec spec, XLRaterCore.AI.DeckColourScheme s)
        {
            // Draws two side-by-side panels. The left one is in the card colour with a
            // header-coloured strip, the right one in grey with an accent strip. Each lists up to
            // three label/value pairs.
            AddHeaderBar(spTree, spec.Title, s);
            string bgA = s.DarkBg ? "2A2A2A" : "F8F8F8";
            AddRect(spTree, 10, "LP", 322000, 1100000, 4100000, 3500000, s.CardBgHex);
            AddRect(spTree, 11, "LT", 322000, 1100000, 4100000, 380000,  s.HeaderHex);
            AddText(spTree, 12, "LLbl", 342000, 1140000, 4000000, 300000, Safe(spec.LeftLabel ?? "Option A"), "FFFFFF", 1300, true);
            // The right panel starts at 4722000, which is the left panel's 322000 + 4100000 plus a
            // 300000 gap.
            AddRect(spTree, 13, "RP", 4722000, 1100000, 4100000, 3500000, bgA);
            AddRect(spTree, 14, "RT", 4722000, 1100000, 4100000, 380000,  s.AccentHex);
            AddText(spTree, 15, "RLbl", 4742000, 1140000, 4000000, 300000, Safe(spec.RightLabel ?? "Option B"), "FFFFFF", 1300, true);
            // The left side falls back to the general KPI list when LeftKpis is empty; the right
            // side has no fallback and stays empty.
            var leftKpis  = spec.LeftKpis  != null && spec.LeftKpis.Count  > 0 ? spec.LeftKpis  : spec.Kpis;
            var rightKpis = spec.RightKpis != null && spec.RightKpis.Count > 0 ? spec.RightKpis : new List<AiKpi>();
            for (int i = 0; i < Math.Min(3, leftKpis.Count); i++)
            {
                int y = 1600000 + i * 900000;
                AddText(spTree, (uint)(20+i*2), "LL"+i, 422000,  y,        3900000, 300000, Safe(leftKpis[i].Label),  s.MutedHex, 1000);
                AddText(spTree, (uint)(21+i*2), "LV"+i, 422000,  y+300000, 3900000, 480000, Safe(leftKpis[i].Value),  s.HeaderHex, 2400, true);
            }
            for (int i = 0; i < Math.Min(3, rightKpis.Count); i++)
            {
                int y = 1600000 + i * 900000;
                AddText(spTree, (uint)(30+i*2), "RL"+i, 4822000, y,        3900000, 300000, Safe(rightKpis[i].Label),  s.MutedHex,   1000);
                AddText(spTree, (uint)(31+i*2), "RV"+i, 4822000, y+300000, 3900000, 480000, Safe(rightKpis[i].Value),  s.AccentHex,   2400, true);
            }
        }

        private static void BuildAppendixSlide(APres.ShapeTree spTree, AiSlideSpec spec, XLRaterCore.AI.DeckColourScheme s)
        {
            // Uses its own full-slide background and fixed title instead of the header bar; among
            // the texts, only the subtitle and the timestamp vary.
            AddRect(spTree, 2, "Bg",     0, 0, 9144000, 5143500, s.DarkBg ? "111111" : "F8F8F8");
            AddRect(spTree, 3, "Accent", 0, 0, 120000,  5143500, s.HeaderHex);
            AddText(spTree, 10, "Title", 300000, 400000, 8500000, 700000, "Appendix", s.TextHex, 2800, true);
            AddText(spTree, 11, "Sub",   300000, 1100000,8500000, 400000, Safe(spec.Subtitle ?? "Data sources and methodology"), s.MutedHex, 1300);
            var notes = new[] {
                "Data sourced from Excel worksheets via XL++ import",
                "Analysis performed using DuckDB in-memory SQL engine",
                string.Format("Report generated by XL++ AI Deck Builder · {0}", DateTime.Now.ToString("dd MMM yyyy HH:mm")),
                "Charts show aggregated values from selected tables",
                "All figures based on data available at time of generation" };
            // Notes step down 520000 EMU from 1700000, so the fifth starts at 3780000.
            for (int i = 0; i < notes.Length; i++)
                AddText(spTree, (uint)(20+i), "Note"+i, 300000, 1700000+i*520000, 8500000, 400000, "•  "+notes[i], s.MutedHex, 1100);
        }

        // ── Low-level XML helpers ─────────────────────────────────────────────

        private static void AddHeaderBar(APres.ShapeTree tree, string title, XLRaterCore.AI.DeckColourScheme s)
        {
            // The header is three layered rectangles: the full bar 780000 tall, a darker strip
            // over its top 200000, and a 40000 accent line at 770000 that overlaps the bar's
            // bottom by 10000. These take ids 2–5, so layout builders start their own shapes at
            // 10.
            AddRect(tree, 2, "Hdr",    0, 0,       9144000, 780000, s.HeaderHex);
            AddRect(tree, 3, "HdrD",   0, 0,       9144000, 200000, s.HeaderDark);
            AddRect(tree, 4, "Accent", 0, 770000,  9144000, 40000,  s.AccentHex);
            AddText(tree, 5, "HTitle", 300000, 80000, 8500000, 580000, Safe(title ?? ""), "FFFFFF", 1800, true);
        }

        private static void AddFooter(APres.ShapeTree tree, string deckTitle, XLRaterCore.AI.DeckColourScheme s)
        {
            // The footer strip starts at 4950000 and is 193500 tall, ending exactly at the 5143500
            // slide bottom. Ids 200 and 201 sit apart from the builders' low ids.
            AddRect(tree, 200, "Ftr",  0, 4950000, 9144000, 193500, s.DarkBg ? "111111" : "F0F0F0");
            // The footer date uses the local clock and current culture at build time.
            AddText(tree, 201, "FtrL", 200000, 4970000, 5000000, 170000,
                string.Format("{0} · XL++ AI Deck Builder · {1}", Safe(deckTitle ?? ""), DateTime.Now.ToString("dd MMM yyyy")),
                            s.MutedHex, 800);
        }

        private static void AddRect(APres.ShapeTree tree, uint id, string name,
            long x, long y, long cx, long cy, string fillHex, string borderHex = null)
        {
            // Adds a filled rectangle with no outline unless borderHex is given; a given border is
            // 6350 EMU wide, half a point at 12700 EMU per point. Colours are six-digit RGB hex
            // strings without '#'.
            var sh = new APres.Shape();
            sh.Append(new APres.NonVisualShapeProperties(
                new APres.NonVisualDrawingProperties { Id = id, Name = name },
                new APres.NonVisualShapeDrawingProperties(),
                new APres.ApplicationNonVisualDrawingProperties()));
            var sp = new APres.ShapeProperties();
            sp.Append(new ADrawing.Transform2D(
                new ADrawing.Offset { X = x, Y = y },
                new ADrawing.Extents { Cx = cx, Cy = cy }));
            sp.Append(new ADrawing.PresetGeometry(new ADrawing.AdjustValueList())
            { Preset = ADrawing.ShapeTypeValues.Rectangle });
            sp.Append(new ADrawing.SolidFill(new ADrawing.RgbColorModelHex { Val = fillHex }));
            sp.Append(borderHex == null
                ? new ADrawing.Outline(new ADrawing.NoFill())
                : new ADrawing.Outline(new ADrawing.SolidFill(new ADrawing.RgbColorModelHex { Val = borderHex }))
                  { Width = 6350 });
            sh.Append(sp);
            sh.Append(new APres.TextBody(new ADrawing.BodyProperties(), new ADrawing.ListStyle(),
                new ADrawing.Paragraph()));
            tree.Append(sh);
        }

        private static void AddText(APres.ShapeTree tree, uint id, string name,
            long x, long y, long cx, long cy, string text, string hexColor, int fontSize, bool bold = false)
        {
            // Adds a borderless, unfilled text box whose fontSize is in hundredths of a point, so
            // 1800 is 18 pt. Each '\n'-separated line becomes its own left-aligned paragraph, with
            // the same colour, size, weight and Segoe UI font.
            var sh = new APres.Shape();
            sh.Append(new APres.NonVisualShapeProperties(
                new APres.NonVisualDrawingProperties { Id = id, Name = name },
                new APres.NonVisualShapeDrawingProperties(
                    new ADrawing.ShapeLocks { NoGrouping = true }),
                new APres.ApplicationNonVisualDrawingProperties()));
            var sp = new APres.ShapeProperties();
            sp.Append(new ADrawing.Transform2D(
                new ADrawing.Offset { X = x, Y = y },
                new ADrawing.Extents { Cx = cx, Cy = cy }));
            sp.Append(new ADrawing.PresetGeometry(new ADrawing.AdjustValueList())
            { Preset = ADrawing.ShapeTypeValues.Rectangle });
            sp.Append(new ADrawing.NoFill());
            sp.Append(new ADrawing.Outline(new ADrawing.NoFill()));
            sh.Append(sp);

            var txBody = new APres.TextBody();
            // Square wrapping keeps text within the box width, and the 45720-EMU insets are 0.05
            // inch on each side.
            txBody.Append(new ADrawing.BodyProperties
            {
                Wrap = ADrawing.TextWrappingValues.Square,
                LeftInset = 45720, RightInset = 45720,
                TopInset = 45720,  BottomInset = 45720,
                Anchor = ADrawing.TextAnchoringTypeValues.Top
            });
            txBody.Append(new ADrawing.ListStyle());

            // Split on newlines after stripping invalid control chars
            string safe = SanitizeForXml(text ?? "");
            // An empty string still yields one empty paragraph, since a text body needs at least
            // one.
            string[] lines = safe.Length > 0 ? safe.Split('\n') : new[] { "" };
            foreach (var line in lines)
            {
                var para = new ADrawing.Paragraph();
                para.Append(new ADrawing.ParagraphProperties { Alignment = ADrawing.TextAlignmentTypeValues.Left });
                var run = new ADrawing.Run();
                var rPr = new ADrawing.RunProperties
                { Language = "en-US", FontSize = fontSize, Bold = bold, Dirty = false };
                rPr.Append(new ADrawing.SolidFill(new ADrawing.RgbColorModelHex { Val = hexColor }));
                rPr.Append(new ADrawing.LatinFont { Typeface = "Segoe UI" });
                run.Append(rPr);
                var textNode = new ADrawing.Text(line);
                // Preserve leading/trailing spaces
                if (line.Length > 0 && (line[0] == ' ' || line[line.Length - 1] == ' '))
                    textNode.SetAttribute(new DocumentFormat.OpenXml.OpenXmlAttribute(
                        "xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve"));
                run.Append(textNode);
                para.Append(run);
                txBody.Append(para);
            }

            sh.Append(txBody);
            tree.Append(sh);
        }

        private static string SanitizeForXml(string text)
        {
            // Keeps tab, LF, CR and U+0020–U+D7FF and drops everything else, so control characters
            // that XML 1.0 forbids never reach the text nodes. Everything from U+D800 up is
            // dropped as well, which removes surrogate pairs, and with them emoji, along with
            // U+E000–U+FFFD.
            if (string.IsNullOrEmpty(text)) return "";
            // Remove invalid XML characters
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Keep tab, line feed, carriage return and #x20-#xD7FF
                if (c == '\t' || c == '\n' || c == '\r' ||
                    (c >= 0x20 && c <= 0xD7FF))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        // ── Utility methods ───────────────────────────────────────────────────

        private static string Safe(string s) => s ?? "";

        private static double ParseDouble(string s)
        {
            // Strips commas, dollar signs and percent signs, then parses in invariant culture with
            // NumberStyles.Any and returns 0 on failure. So "$1,234.5" gives 1234.5, "12%" gives
            // 12 rather than 0.12, and "(500)" gives −500 because Any allows parentheses.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Replace(",", "").Replace("$", "").Replace("%", "").Trim();
            double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v);
            return v;
        }

        /// <summary>
        /// Tone names match case-insensitively. Positive uses the scheme's header colour and
        /// warning and negative use fixed colours; anything else, null included, gets the accent
        /// colour.
        /// </summary>
        private static string ToneColor(string tone, XLRaterCore.AI.DeckColourScheme s) =>
            (tone ?? "").ToLowerInvariant() switch
            {
                "positive" => s.HeaderHex,
                "warning"  => "F9A825",
                "negative" => "E53935",
                _          => s.AccentHex
            };

        // ── AI API calls ──────────────────────────────────────────────────────

        private static async Task<string> CallAiAsync(string system, string user, string provider, string apiKey)
        {
            // Sends one prompt to the named provider and returns the model's text reply. The TLS
            // setting is process-wide and applies to later connections too. A new HttpClient with
            // a 120-second timeout is made and disposed per call.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            var handler = new System.Net.Http.HttpClientHandler();
            using (var http = new System.Net.Http.HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromSeconds(120);
                // Provider names are compared exactly, so "claude" or "openai" fall through to
                // NotSupportedException.
                if (provider == "Claude")
                {
                    // Claude takes the key and API version as headers and the system prompt as a
                    // top-level field apart from the messages; the reply text is the first content
                    // block's text.
                    http.DefaultRequestHeaders.Add("x-api-key", apiKey);
                    http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
                    var body = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        model = "claude-sonnet-4-6", max_tokens = 4000, system,
                        messages = new[] { new { role = "user", content = user } }
                    });
                    var r = await http.PostAsync("https://api.anthropic.com/v1/messages",
                        new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                    // Failed Claude and OpenAI calls throw with the status code and response body,
                    // whereas Gemini's EnsureSuccessStatusCode throws without the body.
                    if (!r.IsSuccessStatusCode)
                    { var et = await r.Content.ReadAsStringAsync(); throw new Exception($"Claude API {(int)r.StatusCode}: {et}"); }
                    using (var doc = System.Text.Json.JsonDocument.Parse(await r.Content.ReadAsStringAsync()))
                        return doc.RootElement.GetProperty("content")[0].GetProperty("text").GetString();
                }
                else if (provider == "OpenAI")
                {
                    // OpenAI takes the key as a bearer token and the system prompt as the first
                    // message with role "system"; the reply is the first choice's message content.
                    http.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);
                    var body = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        model = "gpt-4o",
                        messages = new[] {
                new { role = "system", content = system },
                new { role = "user",   content = user   }
                        }
                    });
                    var r = await http.PostAsync("https://api.openai.com/v1/chat/completions",
                        new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                    if (!r.IsSuccessStatusCode)
                    { var et = await r.Content.ReadAsStringAsync(); throw new Exception($"OpenAI API {(int)r.StatusCode}: {et}"); }
                    using (var doc = System.Text.Json.JsonDocument.Parse(await r.Content.ReadAsStringAsync()))
                        return doc.RootElement.GetProperty("choices")[0].GetProperty("message")
                                  .GetProperty("content").GetString();
                }
                else if (provider == "Gemini")
                {
                    // Gemini takes the key as a query parameter and receives system and user text
                    // joined into one part, as no separate system field is sent; the reply is the
                    // first candidate's first text part.
                    string url  = $"https://generativelanguage.googleapis.com/v1beta/models/gemini-pro:generateContent?key={apiKey}";
                    string body = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        contents = new[] { new { parts = new[] { new { text = system + "\n\n" + user } } } }
                    });
                    var r   = await http.PostAsync(url, new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                    r.EnsureSuccessStatusCode();
                    using (var doc = System.Text.Json.JsonDocument.Parse(await r.Content.ReadAsStringAsync()))
                        return doc.RootElement.GetProperty("candidates")[0].GetProperty("content")
                                  .GetProperty("parts")[0].GetProperty("text").GetString();
                }
                else throw new System.NotSupportedException($"Provider '{provider}' not supported.");
            }
        }
    }
}
