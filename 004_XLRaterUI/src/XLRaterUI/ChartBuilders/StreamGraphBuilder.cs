/*
 * Builds a smoothed, stacked area chart in Excel from a range whose first column holds period
 * labels and whose other columns each hold one series. ValidateRange checks the range's shape
 * before Build runs. Build adds an embedded chart, binds every column except the first, then
 * colours each series, styles the axes and legend, applies the shared ChartStyler styling and
 * moves the chart to the destination address. Styling steps that throw are ignored one by one,
 * while any other exception becomes a failed ChartBuildResult carrying the message.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    public class StreamGraphBuilder : IChartBuilder
    {
        public string Name => "Stream Graph";
        public string Description =>
            "A smoothed stacked area chart showing how multiple series evolve over time with a flowing, " +
            "layered appearance. Ideal for visualising volume trends across categories over a time period.";
        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description = "First column: time/period labels. Remaining columns: one series each (header row required).",
            MinColumns  = 3, MinRows = 3,
            ExampleLayout = "Period | Product 1 | Product 2 | Product 3\n1      | 8200      | 900       | 1100\n3      | 6400      | 1200      | 1800\n5      | 8100      | 950       | 1400"
        };

        public string ValidateRange(Excel.Range range)
        {
            if (range == null)          return "Please select a data range.";
            // Three columns means the period column plus at least two series, and three rows means
            // a header plus at least two data rows, matching MinColumns and MinRows.
            if (range.Columns.Count < 3) return "Stream Graph needs at least 3 columns: Period + 2 series.";
            if (range.Rows.Count < 3)    return "Stream Graph needs a header row plus at least 2 data rows.";
            return null;
        }

        public ChartBuildResult Build(Excel.Range sourceRange, Excel.Worksheet destinationSheet, string destinationAddress, ChartColourOptions colours)
        {
            try
            {
                // The arguments are left, top, width and height in points; the 50,50 position
                // holds only until PositionChart moves the chart.
                dynamic chartObj = ((dynamic)destinationSheet).ChartObjects().Add(50, 50, 600, 340);
                var chart = (Excel.Chart)chartObj.Chart;

                chart.ChartType = Excel.XlChartType.xlAreaStacked;
                // Offset shifts the range one column right and Resize keeps every row but one
                // fewer column, so A1:D4 becomes B1:D4 and the header row still supplies the
                // series names.
                chart.SetSourceData(sourceRange.Offset[0, 1].Resize[sourceRange.Rows.Count, sourceRange.Columns.Count - 1]);

                // Apply smooth lines to each series
                var series = ((dynamic)chart).SeriesCollection();
                // NeutralHex appears twice, and the modulo below wraps the index, so a seventh
                // series reuses palette[0].
                string[] palette = { colours.PrimaryHex, colours.NeutralHex, colours.PositiveHex, colours.WarningHex, colours.NegativeHex, colours.NeutralHex };
                for (int i = 1; i <= series.Count; i++)
                {
                    // Each series has its own try, so an error on one series leaves the others
                    // styled.
                    try
                    {
                        var s   = series.Item(i);
                        string hex = palette[(i - 1) % palette.Length];
                        // This skips the header row, so for A1:D4 the X values come from A2:A4.
                        s.XValues = sourceRange.Offset[1, 0].Resize[sourceRange.Rows.Count - 1, 1];   // Period column
                        // Smooth has its own try so that a rejected setting does not skip the
                        // colouring that follows.
                        try { s.Smooth = true; } catch { }
                        s.HasDataLabels = false;
                        s.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(hex);
                        try { s.Format.Fill.Transparency = 0.25f; } catch { }
                        s.Format.Line.Visible  = Microsoft.Office.Core.MsoTriState.msoTrue;
                        s.Format.Line.ForeColor.RGB = ChartStyler.HexToOle(hex);
                        s.Format.Line.Weight   = 0.75f;
                    }
                    catch { }
                }

                try
                {
                    var cat = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlPrimary);
                    cat.TickLabels.Font.Size = 8;
                    cat.MajorGridlines.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                }
                catch { }

                try
                {
                    var val = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlPrimary);
                    val.TickLabels.NumberFormat = "#,##0";
                    val.TickLabels.Font.Size    = 8;
                }
                catch { }

                chart.HasLegend = true;
                try { chart.Legend.Position = Excel.XlLegendPosition.xlLegendPositionBottom; chart.Legend.Font.Size = 8; } catch { }

                ChartStyler.ApplyBaseStyle(chart, "Stream Graph", colours, hasLegend: true, greyscale: true);
                ChartStyler.StyleChartObjectFrame(chartObj);
                // This runs last, and if the address cannot be resolved the chart stays at 50,50.
                PositionChart(chartObj, destinationSheet, destinationAddress);
                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex) { return Fail("Stream Graph build failed: " + ex.Message); }
        }

        private void PositionChart(dynamic co, Excel.Worksheet sheet, string addr)
        {
            try { var anchor = sheet.Range[addr]; co.Left = anchor.Left; co.Top = anchor.Top; } catch { }
        }

        /// <summary>
        /// Only Success and Error are set, so Chart stays at its default.
        /// </summary>
        private static ChartBuildResult Fail(string msg) => new ChartBuildResult { Success = false, Error = msg };
    }
}
