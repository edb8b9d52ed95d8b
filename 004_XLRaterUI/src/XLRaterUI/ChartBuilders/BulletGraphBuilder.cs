/*
 * Builds an Excel bullet graph from a selected range. Five values are read from the second column,
 * and the cumulative thresholds are turned into segment widths. These are written to a staging
 * sheet and charted as a horizontal stacked bar. The three grey zone series stack on the primary
 * axis, and the actual series moves to the secondary axis so it draws over them. Both value axes
 * are pinned to the same maximum so the bar and the bands line up. Each formatting step swallows
 * its own errors; only an exception elsewhere in Build produces a failed result.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    public class BulletGraphBuilder : IChartBuilder
    {
        public string Name { get { return "Bullet Graph"; } }
        public string Description { get { return "A compact performance bar showing an actual value against a target, with coloured background bands indicating performance zones (Poor / Satisfactory / Good). A space-efficient alternative to gauge charts."; } }

        public ChartDataRequirement DataRequirement
        {
            get
            {
                return new ChartDataRequirement
                {
                    Description = "5 rows: Actual, Target, Poor threshold, Satisfactory threshold, Good/Max threshold.",
                    MinColumns = 2, MinRows = 5,
                    ExampleLayout = "Actual       | 270\nTarget       | 260\nPoor         | 200\nSatisfactory | 250\nGood         | 300"
                };
            }
        }

        /// <summary>
        /// Returns null when the range is usable, otherwise a user-facing message; it checks only
        /// row and column counts, not cell contents.
        /// </summary>
        public string ValidateRange(Excel.Range range)
        {
            if (range == null) return "Please select a data range.";
            if (range.Columns.Count < 2) return "Bullet Graph needs 2 columns: Label and Value.";
            if (range.Rows.Count < 5) return "Bullet Graph needs 5 rows: Actual, Target, Poor, Satisfactory, Good.";
            return null;
        }

        public ChartBuildResult Build(Excel.Range sourceRange, Excel.Worksheet destinationSheet, string destinationAddress, ChartColourOptions colours)
        {
            try
            {
                int startRow = 1;
                var firstLabel = sourceRange.Cells[1, 2].Value2;
                // When the first value cell is empty or non-numeric and at least six rows exist,
                // row 1 is treated as a header. For example, a "Value" heading shifts reading to
                // rows 2–6.
                if ((firstLabel == null || !IsNumeric(firstLabel)) && sourceRange.Rows.Count >= 6) startRow = 2;

                double actual = SafeDouble(sourceRange.Cells[startRow, 2].Value2);
                double target = SafeDouble(sourceRange.Cells[startRow + 1, 2].Value2);
                double zone1 = SafeDouble(sourceRange.Cells[startRow + 2, 2].Value2);
                double zone2 = SafeDouble(sourceRange.Cells[startRow + 3, 2].Value2);
                double zone3 = SafeDouble(sourceRange.Cells[startRow + 4, 2].Value2);
                // A Good threshold of zero or less is replaced by 20% above the larger of actual
                // and target, e.g. actual 270, target 260 gives 324.
                if (zone3 <= 0) zone3 = Math.Max(actual, target) * 1.20;

                // Stacked bars need widths rather than cumulative thresholds, so 200/250/300
                // become segments 200, 50, 50. Math.Max clamps out-of-order thresholds to
                // zero-width segments instead of negative ones.
                double poor = zone1;
                double satMinusPoor = Math.Max(0, zone2 - zone1);
                double goodMinusSat = Math.Max(0, zone3 - zone2);

                var stagingSheet = ChartStaging.GetOrCreateStagingSheet((Excel.Workbook)destinationSheet.Parent, "Bullet");
                var dataRange = WriteStagingData(stagingSheet, poor, satMinusPoor, goodMinusSat, actual, target, zone3);

                // The initial offset and size of 500x120 points are placeholders until
                // PositionChart moves the chart to the destination cell.
                var chartObj = ((Excel.ChartObjects)destinationSheet.ChartObjects()).Add(50, 50, 500, 120);
                var chart = chartObj.Chart;
                chart.ChartType = Excel.XlChartType.xlBarStacked;
                // Series are taken by column, so staging columns 2–6 become series 1–5 in the
                // order the Item calls below expect.
                chart.SetSourceData(dataRange, Excel.XlRowCol.xlColumns);

                var ss = (Excel.SeriesCollection)chart.SeriesCollection();
                if (ss.Count < 5) return Fail($"Expected 5 series, got {ss.Count}.");
                var sBackBad = ss.Item(1);
                var sBackAvg = ss.Item(2);
                var sBackGood = ss.Item(3);
                var sActual = ss.Item(4);
                var sTarget = ss.Item(5);

                SetFill(sBackBad, "C0C0C0");
                SetFill(sBackAvg, "D8D8D8");
                SetFill(sBackGood, "EBEBEB");
                HideLine(sBackBad); HideLine(sBackAvg); HideLine(sBackGood);

                SetFill(sActual, colours.PrimaryHex);
                HideLine(sActual);
                // On the secondary axis the actual bar is no longer stacked after the bands, so it
                // starts at zero and overlays them.
                try { sActual.AxisGroup = Excel.XlAxisGroup.xlSecondary; } catch { }
                SetFill(sTarget, "2B2B2B");
                HideLine(sTarget);

                try { chart.ChartGroups(1).GapWidth = 300; } catch { }

                // Labels are cleared on every series first, so only the actual bar ends up with a
                // value label.
                foreach (Excel.Series ss2 in ss)
                    try { ss2.HasDataLabels = false; } catch { }
                try
                {
                    sActual.HasDataLabels = true;
                    sActual.DataLabels().Position = Excel.XlDataLabelPosition.xlLabelPositionOutsideEnd;
                    sActual.DataLabels().NumberFormat = "#,##0";
                    sActual.DataLabels().Font.Size = 9;
                }
                catch { }

                chart.HasLegend = false;
                try { ((Excel.Axis)chart.Axes(Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlPrimary)).TickLabels.Font.Size = 9; } catch { }
                try
                {
                    var valAxis = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlPrimary);
                    // Both axes get the same minimum and the zone3 maximum, because mismatched
                    // scales would misalign the overlaid actual bar against the bands.
                    valAxis.MaximumScale = zone3;
                    valAxis.TickLabels.NumberFormat = "#,##0";
                    valAxis.TickLabels.Font.Size = 8;
                    var secAxis = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlSecondary);
                    secAxis.MinimumScale = valAxis.MinimumScale;
                    secAxis.MaximumScale = zone3;
                }
                catch { }

                ChartStyler.ApplyBaseStyle(chart, "Bullet Graph", colours, showLegend: true, showMajorGridlines: true);
                ChartStyler.StyleChartObjectFrame(chartObj);
                PositionChart(chartObj, destinationSheet, destinationAddress);

                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex) { return Fail("Bullet Graph build failed: " + ex.Message); }
        }

        /// <summary>
        /// Writes a header row and a value row at the first free staging row, then returns that 2x6
        /// block. Column 1 holds the single category label.
        /// </summary>
        private Excel.Range WriteStagingData(Excel.Worksheet stagingSheet, double zone1, double zone2, double zone3,
                                              double actual, double target, double maxVal)
        {
            int r = ChartStaging.FindFreeStagingRow(stagingSheet);
            stagingSheet.Cells[r, 1].Value2 = "Metric";
            stagingSheet.Cells[r, 2].Value2 = "Zone1_Poor";
            stagingSheet.Cells[r, 3].Value2 = "Zone2_Sat";
            stagingSheet.Cells[r, 4].Value2 = "Zone3_Good";
            stagingSheet.Cells[r, 5].Value2 = "Actual";
            stagingSheet.Cells[r, 6].Value2 = "Target";
            stagingSheet.Cells[r + 1, 1].Value2 = "Metric";
            stagingSheet.Cells[r + 1, 2].Value2 = zone1;
            stagingSheet.Cells[r + 1, 3].Value2 = zone2;
            stagingSheet.Cells[r + 1, 4].Value2 = zone3;
            stagingSheet.Cells[r + 1, 5].Value2 = actual;
            // The sixth column receives 1.2% of maxVal, e.g. maxVal 300 gives 3.6.
            stagingSheet.Cells[r + 1, 6].Value2 = maxVal * 0.012;
            return stagingSheet.Range[stagingSheet.Cells[r, 1], stagingSheet.Cells[r + 1, 6]];
        }

        private static void SetFill(Excel.Series s, string hex)
        {
            // Fill failures are ignored, so the series keeps its default colour.
            try { s.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(hex); } catch { }
        }
        private static void HideLine(Excel.Series s)
        {
            try { s.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse; } catch { }
        }

        private void PositionChart(Excel.ChartObject co, Excel.Worksheet sheet, string addr)
        {
            // An address that fails to resolve leaves the chart at its initial 50,50 position.
            try { var c = sheet.Range[addr]; co.Left = c.Left; co.Top = c.Top; } catch { }
        }
        /// <summary>
        /// A boxed double is accepted directly; any other type is judged by whether its text parses
        /// as a double.
        /// </summary>
        private static bool IsNumeric(object v) { if (v == null) return false; if (v is double) return true; double d; return double.TryParse(v.ToString(), out d); }
        /// <summary>
        /// Null or unparseable input yields 0, because TryParse sets the out value to 0 on failure.
        /// </summary>
        private static double SafeDouble(object v) { if (v == null) return 0; double d; double.TryParse(v.ToString(), out d); return d; }
        private static ChartBuildResult Fail(string msg) { return new ChartBuildResult { Success = false, Error = msg }; }
    }
}
