/*
 * Builds a circular progress gauge from a selected Excel range. Build reads a value and an
 * optional target, clamps their ratio to a 0–100 percentage, and writes that percentage and its
 * remainder to a staging sheet. It then plots those two staged cells as a doughnut, with the
 * filled point in the primary colour, the remainder in light grey, and the chart title moved
 * toward the centre to show the percentage. Cosmetic steps sit in empty catches so their failure
 * doesn't stop the build, while any other exception becomes a failed result.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Progress Circle — a circular progress gauge showing a single value as
    /// a percentage of a target. Rendered as a doughnut chart with a large
    /// centre hole, filled with one colour and the remainder as a muted
    /// background arc. The completion % is shown as a number in the centre.
    ///
    /// Data requirements:
    ///   Column A — Label  (e.g. "Completion")  (1 row)
    ///   Column B — Value  (0–100 if max is 100, or actual/target ratio)
    ///
    /// A first row whose value is not numeric is treated as a header.
    /// Optionally the row below the value can supply the target; without it
    /// the value is taken as a % of 100.
    /// </summary>
    public class ProgressCircleChartBuilder : IChartBuilder
    {
        public string Name        => "Progress Circle Chart";
        public string Description => "A circular progress indicator showing a single value as a percentage " +
                                     "of a target, with the completion percentage displayed in the centre.";

        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description   = "One row: Label and Value (0–100%). Or two rows: Actual and Target.",
            MinColumns    = 2,
            MinRows       = 1,
            ExampleLayout = "Progress | 72\n— or —\nActual   | 720\nTarget   | 1000"
        };

        public string ValidateRange(Excel.Range range)
        {
            // Only null and column count are checked here; a null return means the range is
            // accepted, and row count is left to Build.
            if (range == null)           return "Please select a data range.";
            if (range.Columns.Count < 2) return "Progress Circle needs 2 columns: Label and Value.";
            return null;
        }

        public ChartBuildResult Build(Excel.Range sourceRange,
                                      Excel.Worksheet destinationSheet,
                                      string destinationAddress,
                                      ChartColourOptions colours)
        {
            try
            {
                // Read value(s)
                int dataRow = 1;
                object firstVal = sourceRange.Cells[1, 2].Value2;
                // When B1 isn't numeric and a second row exists, row 1 is treated as a header and
                // the value comes from row 2; a single non-numeric row stays on row 1 and reads as
                // 0.
                if (!IsNumeric(firstVal) && sourceRange.Rows.Count >= 2) dataRow = 2;

                string rawLabel = sourceRange.Cells[dataRow, 1].Value2?.ToString() ?? "Progress";

                double actual  = SafeDouble(sourceRange.Cells[dataRow, 2].Value2);
                // The target is the row below the value row when the range has one, else 100. For
                // example, Actual 720 and Target 1000 give 72%, while a lone Progress 72 gives 72
                // / 100 = 72%.
                double target  = sourceRange.Rows.Count >= dataRow + 1
                                 ? SafeDouble(sourceRange.Cells[dataRow + 1, 2].Value2)
                                 : 100.0;
                // A blank, text, zero or negative target falls back to 100, which also prevents
                // division by zero on the next line.
                if (target <= 0) target = 100.0;

                // Out-of-range ratios are clamped, so 1200 of 1000 shows 100% and a negative
                // actual shows 0%, keeping the remainder between 0 and 100.
                double pct      = Math.Min(100, Math.Max(0, (actual / target) * 100.0));
                double remainder = 100.0 - pct;

                // Write staging data: two-point doughnut (filled + remainder)
                var wb           = (Excel.Workbook)destinationSheet.Parent;
                // The chart is fed from staged cells rather than the source range, because it
                // plots the derived percentage and remainder, not the raw values.
                var stagingSheet = ChartStaging.GetOrCreateStagingSheet(wb, "ProgressCircle");
                var chartRange   = WriteStagingData(stagingSheet, pct, remainder);

                // The chart is created at a fixed 280 by 280 point size and placeholder position,
                // then moved to the destination address by PositionChart.
                var co = ((Excel.ChartObjects)destinationSheet.ChartObjects(Type.Missing))
                             .Add(50, 50, 280, 280);

                var chart = co.Chart;
                chart.ChartType = Excel.XlChartType.xlDoughnut;
                chart.SetSourceData(chartRange, Type.Missing);

                // ── Doughnut hole size: 70% for wide ring ──────
                try { ((dynamic)chart.ChartGroups(1)).DoughnutHoleSize = 70; } catch { }

                var series = (Excel.SeriesCollection)chart.SeriesCollection(Type.Missing);

                // The staging block yields one series whose point 1 is the filled share and point
                // 2 is the remainder, in staging row order.
                if (series.Count >= 1)
                {
                    var s = series.Item(1);

                    // Filled segment (point 1) — accent colour
                    try
                    {
                        object p1 = s.Points(1);
                        ((dynamic)p1).Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(colours.PrimaryHex);
                        ((dynamic)p1).Format.Line.Visible       = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch { }

                    // Remainder segment (point 2) — light grey
                    try
                    {
                        object p2 = s.Points(2);
                        ((dynamic)p2).Format.Fill.ForeColor.RGB = ChartStyler.HexToOle("E8E8E8");
                        ((dynamic)p2).Format.Line.Visible       = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch { }

                    // Labels are turned off because the percentage is shown by the centred title
                    // instead.
                    s.HasDataLabels = false;
                }

                chart.HasLegend = false;
                // HasTitle must be true before the ChartTitle properties below are set; the "0.#"
                // format turns 66.67 into "66.7%" and 72 into "72%".
                chart.HasTitle  = true;

                // Centre label: completion percentage
                chart.ChartTitle.Text          = $"{pct:0.#}%";
                chart.ChartTitle.Font.Name     = "Segoe UI Semibold";
                chart.ChartTitle.Font.Size     = 22;
                chart.ChartTitle.Font.Color    = ChartStyler.HexToOle(colours.PrimaryHex);
                try
                {
                    // Moving the title to half the chart-area height minus 18 points puts it
                    // roughly over the doughnut hole; with a 280-point-high area, that is a Top of
                    // about 122.
                    chart.ChartTitle.Format.TextFrame2.TextRange.Font.Bold
                        = Microsoft.Office.Core.MsoTriState.msoTrue;

                    // Position near centre
                    chart.ChartTitle.Top  = chart.ChartArea.Height  / 2.0 - 18;
                }
                catch { }

                // Chart area fill: white, plot area transparent (clean doughnut look)
                try
                {
                    chart.ChartArea.Format.Fill.ForeColor.RGB  = ChartStyler.HexToOle("FFFFFF");
                    chart.ChartArea.Format.Line.Visible        = Microsoft.Office.Core.MsoTriState.msoFalse;
                    chart.PlotArea.Format.Fill.Visible         = Microsoft.Office.Core.MsoTriState.msoFalse;
                    chart.PlotArea.Format.Line.Visible         = Microsoft.Office.Core.MsoTriState.msoFalse;
                }
                catch { }

                ChartStyler.StyleChartObjectFrame(co);
                // Positioning runs after frame styling; if the address is invalid, PositionChart
                // swallows the error and the chart stays at 50,50.
                PositionChart(co, destinationSheet, destinationAddress);

                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex)
            {
                // Any uncaught failure is returned as a result with a message rather than thrown
                // to the caller.
                return Fail("Progress Circle build failed: " + ex.Message);
            }
        }

        // ══════════════════════════════════════════════════
        // STAGING DATA
        // ══════════════════════════════════════════════════

        private Excel.Range WriteStagingData(Excel.Worksheet stagingSheet, double filled, double remainder)
        {
            // The two rows go in columns A and B starting at the next free staging row, and the
            // returned 2-by-2 block supplies both labels and values to SetSourceData.
            int startRow = ChartStaging.FindFreeStagingRow(stagingSheet);
            stagingSheet.Cells[startRow,     1].Value2 = "Progress";
            stagingSheet.Cells[startRow,     2].Value2 = filled;
            stagingSheet.Cells[startRow + 1, 1].Value2 = "Remainder";
            stagingSheet.Cells[startRow + 1, 2].Value2 = remainder;
            return stagingSheet.Range[stagingSheet.Cells[startRow, 1], stagingSheet.Cells[startRow + 1, 2]];
        }

        // ══════════════════════════════════════════════════
        // HELPERS
        // ══════════════════════════════════════════════════

        private void PositionChart(Excel.ChartObject co, Excel.Worksheet sheet, string addr)
        {
            try
            {
                // Range throws on an unparsable address, which the catch below absorbs.
                var anchor = (Excel.Range)((Excel.Worksheet)sheet).Range[addr];
                co.Left = anchor.Left;
                co.Top  = anchor.Top;
            }
            catch { }
        }

        /// <summary>
        /// Doubles are accepted directly, and other values are accepted if their text parses, so a
        /// numeric-looking string counts as numeric.
        /// </summary>
        private static bool IsNumeric(object v)
        {
            if (v == null) return false;
            if (v is double) return true;
            double r; return double.TryParse(v.ToString(), out r);
        }

        /// <summary>
        /// A null or unparsable value yields 0, since TryParse leaves its output at 0 on failure.
        /// </summary>
        private static double SafeDouble(object v)
        {
            if (v == null) return 0;
            double r; double.TryParse(v.ToString(), out r); return r;
        }

        private static ChartBuildResult Fail(string msg) =>
            new ChartBuildResult { Success = false, Error = msg };
    }
}
