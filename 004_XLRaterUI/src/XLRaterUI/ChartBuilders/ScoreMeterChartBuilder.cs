/*
 * Draws a single score as the upper half of an Excel doughnut ring. Build reads a score and an
 * optional maximum from the second column of the selection and scales the score to 0–100.
 * WriteStagingData then writes three segments to a staging sheet: filled, remainder and a spacer
 * of 100. Because filled plus remainder always totals 100, half the ring's 200, hiding the spacer
 * and shifting the plot area down leaves a visible top semicircle. Any exception in Build becomes
 * a failed result, and most styling steps swallow their own errors so the chart still gets built.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Runtime.InteropServices;
using XLRaterUI;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Score Meter — a clean semicircular arc display for a single KPI/score value.
    /// Simpler than a full gauge: just a filled arc from 0–100 with the value shown
    /// as the chart title. Ideal for NPS, satisfaction scores, or any single percentage metric.
    /// Uses a doughnut chart whose lower half is an invisible spacer segment.
    /// </summary>
    public class ScoreMeterChartBuilder : IChartBuilder
    {
        public string Name => "Score Meter";

        public string Description =>
            "A clean semicircular arc displaying a single score or KPI value. " +
            "Simpler than a full gauge — no zones, no needle. " +
            "Ideal for NPS, satisfaction scores, or any single percentage-based metric.";

        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description = "One row: Score (0–100). Optional second row: Max value.",
            MinColumns  = 2,
            MinRows     = 1,
            ExampleLayout = "Score | 78\nMax   | 100  ← optional"
        };

        public string ValidateRange(Range range)
        {
            if (range == null) return "Please select a data range.";
            // Only the column count is checked here; rows are checked nowhere in this class.
            if (range.Columns.Count < 2) return "Score Meter needs 2 columns: Label and Value.";
            return null;
        }

        public ChartBuildResult Build(
            Range sourceRange,
            Worksheet destinationSheet,
            string destinationAddress,
            ChartColourOptions colours)
        {
            try
            {
                int firstDataRow = 1;
                // Column 2 of the first row decides whether there is a header. For example, "Label
                // | Score" followed by "NPS | 78" is non-numeric at first, so the data starts at
                // row 2.
                var hasHeader     = sourceRange.Cells[1, 2].Value2;
                if (!IsNumeric(hasHeader) && sourceRange.Rows.Count >= 2)
                    firstDataRow = 2;

                double rawScore = SafeDouble(sourceRange.Cells[firstDataRow, 2].Value2);
                double maxVal   = 100.0;
                // The row after the score may hold a maximum. A blank, non-numeric, zero or
                // negative value keeps 100, so the division below never divides by zero.
                if (sourceRange.Rows.Count >= firstDataRow + 1)
                {
                    double possible = SafeDouble(sourceRange.Cells[firstDataRow + 1, 2].Value2);
                    if (possible > 0)
                        maxVal = possible;
                }

                // Scales the score to a percentage of the maximum and clamps it. For example, 45
                // of 60 gives 75, 120 of 100 gives 100, and -5 gives 0.
                double clamped = Math.Min(100.0, Math.Max(0, rawScore / maxVal * 100));
                double filled  = clamped;
                double empty   = 100.0 - clamped;
                double bottom  = 100.0; // bottom hemisphere for flat top look

                // Picks the arc colour by band: 75 uses the positive colour, 55 the warning colour
                // and 30 the negative colour.
                string arcColour = clamped >= 70 ? colours.PositiveHex
                                 : clamped >= 40 ? colours.WarningHex
                                 : colours.NegativeHex;

                var wb           = (Workbook)destinationSheet.Parent;
                var stagingSheet = ChartStaging.GetOrCreateStagingSheet(wb, "ScoreMeter");
                // The returned range is four rows by two columns, with the "Segment | Value" row
                // first.
                var seriesRange  = WriteStagingData(stagingSheet, filled, empty, bottom);

                double chartW = 320.0;
                double chartH = 210.0;
                var co        = ((ChartObjects)destinationSheet.ChartObjects()).Add(50, 50, chartW, chartH);
                var chart     = co.Chart;

                chart.ChartType = XlChartType.xlDoughnut;
                chart.SetSourceData(seriesRange);

                // Ring thickness via doughnut hole
                try { chart.ChartGroups(1).DoughnutHoleSize = 65; } catch { }
                // Open the arc so it reads as a speedo gauge, not a closed ring.
                try { chart.ChartGroups(1).FirstSliceAngle = 270; } catch { }

                var seriesColl = (SeriesCollection)chart.SeriesCollection();

                if (seriesColl.Count >= 1)
                {
                    // Point order matches the staging rows: 1 is filled, 2 is remainder and 3 is
                    // spacer.
                    Series ser = seriesColl.Item(1);

                    try
                    {
                        var pts1 = ser.Points(1);
                        pts1.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(arcColour);
                        pts1.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch { }

                    try
                    {
                        var pts2 = ser.Points(2);
                        // The remainder shows as a light grey track behind the coloured fill.
                        pts2.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle("E0E0E0");
                        pts2.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch { }

                    try
                    {
                        var pts3 = ser.Points(3);
                        // Hiding both fill and line on the spacer is what leaves only the top half
                        // of the ring visible.
                        pts3.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        pts3.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch { }

                    ser.HasDataLabels = false;
                }

                // Square plot area as wide as the chart object, shifted down so that
                // only the upper half of the ring shows inside the chart object.
                try
                {
                    // With a 320 by 210 chart, plotTop is 50. The 320-point square plot area then
                    // centres the ring at 50 + 160 = 210, the bottom edge of the chart object, so
                    // the lower half falls outside it.
                    double plotTop = chartH - chartW / 2;
                    chart.PlotArea.Left   = 0;
                    chart.PlotArea.Width  = chartW;
                    chart.PlotArea.Top    = plotTop;
                    chart.PlotArea.Height = chartW;
                }
                catch { }

                chart.HasLegend = false;

                try
                {
                    chart.ChartArea.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle("FAFCFB");
                    chart.ChartArea.Format.Line.Visible       = Microsoft.Office.Core.MsoTriState.msoFalse;
                    chart.PlotArea.Format.Fill.Visible        = Microsoft.Office.Core.MsoTriState.msoFalse;
                    chart.PlotArea.Format.Line.Visible        = Microsoft.Office.Core.MsoTriState.msoFalse;
                }
                catch { }

                // Score value title — parked under the arc.
                chart.HasTitle = true;
                // The title shows the raw, unclamped score. 78 prints as "78", 78.46 as "78.5",
                // and a score of 120 still prints 120 even though the arc is full.
                string scoreDisplay = rawScore % 1 == 0
                    ? $"{(int)rawScore}"
                    : $"{rawScore:0.#}";
                chart.ChartTitle.Text = scoreDisplay;
                chart.ChartTitle.Font.Name  = "Segoe UI Semibold";
                chart.ChartTitle.Font.Size  = 28;
                chart.ChartTitle.Font.Color = ChartStyler.HexToOle(arcColour);
                try
                {
                    chart.ChartTitle.Format.TextFrame2.TextRange.Font.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                    // Sets the title's top to 58% of the chart area height, about 122 points for a
                    // 210-point chart, which places it under the arc.
                    chart.ChartTitle.Top = chart.ChartArea.Height * 0.58;
                }
                catch { }

                ChartStyler.StyleChartObjectFrame(co);
                // If the address cannot be resolved, the error is swallowed and the chart stays at
                // the 50, 50 position used when it was created.
                PositionChart(co, destinationSheet, destinationAddress);

                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex)
            {
                return Fail($"Score Meter build failed: {ex.Message}");
            }
        }

        private Range WriteStagingData(Worksheet stagingSheet, double filled, double remainder, double spacer)
        {
            // Writes a four-row block starting at the row returned by FindFreeStagingRow. Repeated
            // builds on the same staging sheet therefore each get their own rows.
            int startRow = ChartStaging.FindFreeStagingRow(stagingSheet);
            stagingSheet.Cells[startRow, 1].Value2       = "Segment";
            stagingSheet.Cells[startRow, 2].Value2       = "Value";
            stagingSheet.Cells[startRow + 1, 1].Value2   = "Filled";
            stagingSheet.Cells[startRow + 1, 2].Value2   = filled;
            stagingSheet.Cells[startRow + 2, 1].Value2   = "Remainder";
            stagingSheet.Cells[startRow + 2, 2].Value2   = remainder;
            stagingSheet.Cells[startRow + 3, 1].Value2   = "Spacer";
            stagingSheet.Cells[startRow + 3, 2].Value2   = spacer;
            // The range covers the header and the three segment rows, columns 1 to 2.
            return stagingSheet.Range[stagingSheet.Cells[startRow, 1], stagingSheet.Cells[startRow + 3, 2]];
        }

        private void PositionChart(ChartObject co, Worksheet sheet, string addr)
        {
            try
            {
                // Only the top-left corner of the address is used; the chart keeps its own size.
                var cell    = sheet.Range[addr];
                co.Left     = cell.Left;
                co.Top      = cell.Top;
            }
            catch { }
        }

        private static bool IsNumeric(object v)
        {
            // Value2 returns numbers as boxed doubles. Any other value, such as text, counts as
            // numeric only if double.TryParse accepts its string form.
            if (v == null) return false;
            if (v is double) return true;
            return double.TryParse(v.ToString(), out _);
        }

        private static double SafeDouble(object v)
        {
            // A null or unparsable value yields 0, so a blank score cell shows as an empty grey
            // arc titled "0".
            if (v == null) return 0;
            double.TryParse(v.ToString(), out double d);
            return d;
        }

        /// <summary>
        /// Wraps an error message in an unsuccessful result, so Build returns a failure instead of
        /// throwing.
        /// </summary>
        private static ChartBuildResult Fail(string msg) =>
            new ChartBuildResult { Success = false, Error = msg };
    }
}
