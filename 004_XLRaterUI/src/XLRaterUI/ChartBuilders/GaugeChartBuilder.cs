/*
 * Builds a speedometer-style gauge in Excel from a selected range. The first numeric row supplies
 * the value, min and max, and later rows supply labelled zone end values. Zone sizes plus a hidden
 * spacer are written to a staging sheet and plotted as a doughnut ring, so the zones cover only
 * the upper half circle. A four-slice pie series is laid over the ring and hides every slice but a
 * thin dark one, which marks the value as a needle. The plot area is then sized so the circle's
 * centre sits on the chart's bottom edge. Most styling calls sit in empty catches, so a failed
 * call leaves the default look and the build carries on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;

namespace XLRaterUI.ChartBuilders
{
    public class GaugeChartBuilder : IChartBuilder
    {
        public string Name => "Gauge Chart";
        public string Description => "Speedometer-style gauge showing a single value against a min/max range, with optional coloured performance zones. Ideal for KPI dashboards.";

        /// <summary>
        /// A new requirement object is built on every read of the property.
        /// </summary>
        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description = "First row: Value, Min, Max. Following rows (optional): Zone label, Zone end value.",
            MinColumns = 2,
            MinRows = 1,
            ExampleLayout = "Value | Min | Max\n72    | 0   | 100\n\nZone label (optional rows below):\nPoor    | 40\nAverage | 70\nGood    | 100"
        };

        /// <summary>
        /// Returns null when the range is acceptable and a user-facing message otherwise. Build
        /// does not call this itself, so it can still receive a one-column range, where min falls
        /// back to 0 and max to 100.
        /// </summary>
        public string ValidateRange(Excel.Range range)
        {
            if (range == null) return "Please select a data range.";
            if (range.Columns.Count < 2) return "Gauge chart needs at least 2 columns: Value and Min/Max, or Zone label and Zone value.";
            return null;
        }

        public ChartBuildResult Build(Excel.Range sourceRange, Excel.Worksheet destinationSheet, string destinationAddress, ChartColourOptions colours)
        {
            try
            {
                // This is the 1-based row within sourceRange that holds value, min and max. Zone
                // rows begin on the row after it, so a header row pushes the zones down to row 3.
                int firstDataRow = 1;

                // Skip header row if first cell is not numeric (e.g. 'Value', 'Min', 'Max' header)
                if (!IsNumeric(sourceRange.Cells[1, 1].Value2) &&
                    sourceRange.Rows.Count >= 2)
                {
                    firstDataRow = 2;
                }

                double actualValue = SafeDouble(sourceRange.Cells[firstDataRow, 1].Value2);
                double gaugeMin    = sourceRange.Columns.Count >= 2 ? SafeDouble(sourceRange.Cells[firstDataRow, 2].Value2) : 0;
                double gaugeMax    = sourceRange.Columns.Count >= 3 ? SafeDouble(sourceRange.Cells[firstDataRow, 3].Value2) : 100;

                // A max that is not above min is replaced rather than rejected: min 50 and max 0
                // become a 50 to 150 range.
                if (gaugeMax <= gaugeMin) gaugeMax = gaugeMin + 100;
                // The value is clamped into the range so the needle slices below stay on the half
                // arc. An input of 120 against max 100 is drawn, and titled, as 100.
                if (actualValue < gaugeMin) actualValue = gaugeMin;
                if (actualValue > gaugeMax) actualValue = gaugeMax;

                // Read zone data (rows after firstDataRow: label | end value)
                var zoneLabels  = new List<string>();
                var zoneEnds    = new List<double>();
                int lastRow     = sourceRange.Rows.Count;
                if (lastRow > firstDataRow)
                {
                    for (int r = firstDataRow + 1; r <= lastRow; r++)
                    {
                        // Rows with a blank label are skipped, so gaps between zone rows are
                        // allowed. A non-numeric end value becomes 0 through SafeDouble.
                        string lbl = sourceRange.Cells[r, 1].Value2?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(lbl)) continue;
                        double end = SafeDouble(sourceRange.Cells[r, 2].Value2);
                        zoneLabels.Add(lbl);
                        zoneEnds.Add(end);
                    }
                }

                // Default zones: three equal thirds if none provided
                if (zoneLabels.Count == 0)
                {
                    // Here third holds the whole span. For a range of 0 to 90, the default zone
                    // ends are 30, 60 and 90.
                    double third = gaugeMax - gaugeMin;
                    zoneLabels.Add("Low");    zoneEnds.Add(gaugeMin + third / 3.0);
                    zoneLabels.Add("Mid");    zoneEnds.Add(gaugeMin + third * 2.0 / 3.0);
                    zoneLabels.Add("High");   zoneEnds.Add(gaugeMax);
                }

                // Calculate slice sizes: first zone end gets zoneEnds[0], subsequent = delta
                var zoneSizes = new List<double>();
                double prev   = gaugeMin;
                foreach (double end in zoneEnds)
                {
                    // Each zone's slice is its end minus the previous end, starting from gaugeMin.
                    // Ends 40, 70 and 100 on a 0 to 100 gauge give 40, 30 and 30. An end below the
                    // one before gives a zero slice, but prev still moves to it.
                    zoneSizes.Add(Math.Max(0, end - prev));
                    prev = end;
                }

                double gaugeRange = gaugeMax - gaugeMin;

                // The hidden spacer slice makes the ring total twice the range, as the needle's does, so the zones fill their share of the half circle
                var staging = ChartStaging.GetOrCreateStagingSheet((Excel.Workbook)destinationSheet.Parent, "Gauge");
                // With the sample zones, the sizes sum to 100 and the spacer is 2*100-100 = 100.
                // If the sizes already exceed twice the range, the spacer is clamped to 0.
                var chartData = WriteStagingZoneData(staging, zoneLabels, zoneSizes, Math.Max(0, 2 * gaugeRange - zoneSizes.Sum()));

                double chartW = 360;
                double chartH = 230;
                // The position of 50,50 is provisional; PositionChart later moves the chart to the
                // destination cell.
                var chartObject = ((Excel.ChartObjects)((Excel._Worksheet)destinationSheet).ChartObjects(Type.Missing)).Add(50, 50, chartW, chartH);
                var chart = chartObject.Chart;

                chart.ChartType = Excel.XlChartType.xlDoughnut;
                chart.SetSourceData(chartData, Type.Missing);

                // Make the doughnut hole large for the gauge feel
                try { chart.ChartGroups(1).DoughnutHoleSize = 60; } catch { }

                // First slice starts at 9 o'clock (270°) for a gauge arc from left going clockwise
                try { chart.ChartGroups(1).FirstSliceAngle = 270; } catch { }

                // Colour the performance zones
                var dn = (Excel.SeriesCollection)chart.SeriesCollection(Type.Missing);
                if (dn.Count >= 1)
                {
                    var ds = dn.Item(1);
                    // The zone colours cycle through three entries by index, so a fourth zone
                    // reuses the negative colour.
                    string[] zoneHexes = new[] { colours.NegativeHex, colours.WarningHex, colours.PositiveHex };
                    for (int i = 0; i < zoneLabels.Count; i++)
                    {
                        try
                        {
                            // Points are 1-based and follow the staging row order, so point i+1 is
                            // zone i.
                            var pt  = ds.Points(i + 1);
                            string zoneHex = zoneHexes[i % zoneHexes.Length];
                            pt.Format.Fill.ForeColor.RGB = HexToOle(zoneHex);
                        }
                        catch { }
                    }

                    // Spacer segment (last slice) — fully hidden
                    try
                    {
                        // The spacer was written after all the zones, so it is point Count+1.
                        var spacerPt = ds.Points(zoneLabels.Count + 1);
                        spacerPt.Format.Fill.Visible = MsoTriState.msoFalse;
                        spacerPt.Format.Line.Visible = MsoTriState.msoFalse;
                    }
                    catch { }

                    // Series-level white border
                    try
                    {
                        // A 2-point white outline is drawn round every slice, which visually
                        // separates neighbouring zones.
                        ds.Format.Line.Visible    = MsoTriState.msoTrue;
                        ds.Format.Line.ForeColor.RGB = ChartStyler.HexToOle("FFFFFF");
                        ds.Format.Line.Weight     = 2.0f;
                    }
                    catch { }
                }

                // === NEEDLE: pie series of Before + Needle + After + Spacer ===
                // Only the thin "Needle" slice stays visible.
                double needle = Math.Max(gaugeRange * 0.012, 0.0001); // 1.2% of range

                // On a 0 to 100 range with value 72, needle = 1.2, before = 71.4 and after = 27.4.
                // With the spacer of 100, the pie totals 200, the same as the zone ring. At value
                // = min, before clamps to 0 and the needle starts exactly at min.
                double beforeVal = Math.Max(0, (actualValue - gaugeMin) - (needle / 2.0));
                double afterVal  = Math.Max(0, gaugeMax - actualValue - (needle / 2.0));

                try
                {
                    var needleSeries = dn.NewSeries();
                    needleSeries.Values   = new object[] { beforeVal, needle, afterVal, gaugeRange };
                    needleSeries.XValues  = new object[] { "Before", "Needle", "After", "Spacer" };
                    // Changing this series to a pie separates it from the doughnut series, and the
                    // code then addresses it as ChartGroups(2) for its start angle.
                    needleSeries.ChartType = Excel.XlChartType.xlPie;

                    // Start the needle series at the same angle as the zone ring
                    try { chart.ChartGroups(2).FirstSliceAngle = 270; } catch { }

                    var pointBefore = needleSeries.Points(1);
                    var pointNeedle = needleSeries.Points(2);
                    var pointAfter  = needleSeries.Points(3);
                    var pointSpacer = needleSeries.Points(4);

                    // Hide every slice except the needle
                    pointBefore.Format.Fill.Visible = MsoTriState.msoFalse;
                    pointBefore.Format.Line.Visible = MsoTriState.msoFalse;

                    pointAfter.Format.Fill.Visible = MsoTriState.msoFalse;
                    pointAfter.Format.Line.Visible = MsoTriState.msoFalse;

                    pointSpacer.Format.Fill.Visible = MsoTriState.msoFalse;
                    pointSpacer.Format.Line.Visible = MsoTriState.msoFalse;

                    pointNeedle.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle("2B2B2B");
                    pointNeedle.Format.Line.Visible = MsoTriState.msoFalse;

                    needleSeries.HasDataLabels = false;
                }
                catch { }

                chart.HasLegend = false;

                // === Plot area: square, pushed down so the upper half-circle fills the chart ===
                try
                {
                    // With a 360 by 230 chart, plotTop is 50, so the 360-point square spans 50 to
                    // 410. Its centre is at 230, the chart's bottom edge, which puts the lower
                    // half of the circle outside the chart.
                    double plotTop = chartH - chartW / 2.0;

                    chart.PlotArea.Left   = 0;
                    chart.PlotArea.Width  = chartW;
                    chart.PlotArea.Top    = plotTop;
                    chart.PlotArea.Height = chartW;
                }
                catch { }

                // === Card-style background ===
                try
                {
                    chart.ChartArea.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle("FAFCFB");
                    chart.ChartArea.Format.Line.Visible = MsoTriState.msoTrue;
                    chart.ChartArea.Format.Line.ForeColor.RGB = ChartStyler.HexToOle("E0E8E4");
                    chart.ChartArea.Format.Shadow.Visible = MsoTriState.msoTrue;
                    chart.ChartArea.Format.Shadow.Type = MsoShadowType.msoShadow21;
                    chart.ChartArea.Format.Shadow.Transparency = 0.85f;

                    chart.PlotArea.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle("FFFFFF");
                    chart.PlotArea.Format.Line.Visible = MsoTriState.msoFalse;
                }
                catch { }

                // Frame styling runs before PositionChart, and neither depends on the title set
                // below.
                ChartStyler.StyleChartObjectFrame(chartObject);
                PositionChart(chartObject, destinationSheet, destinationAddress);

                chart.HasTitle = true;
                // The format "0.#" keeps at most one decimal place, so 72.0 shows as "72" and
                // 72.46 shows as "72.5".
                chart.ChartTitle.Text = string.Format("{0:0.#}", actualValue);
                chart.ChartTitle.Font.Name  = "Segoe UI Semibold";
                chart.ChartTitle.Font.Size  = 16;
                chart.ChartTitle.Font.Color = ChartStyler.HexToOle(colours.PrimaryHex);

                // Position title just below the gauge visual center, clear of the outer zone ring
                try
                {
                    chart.ChartTitle.Format.TextFrame2.TextRange.Font.Bold = MsoTriState.msoTrue;
                    // At the default height of 230, this places the title top near 143 points,
                    // inside the doughnut hole.
                    chart.ChartTitle.Top  = chart.ChartArea.Height * 0.62;
                }
                catch { }

                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex)
            {
                // Any uncaught failure becomes a failed result instead of an exception, so callers
                // read Success and Error.
                return Fail($"Gauge chart build failed: {ex.Message}\n\nNote: Gauge charts use a doughnut-chart technique. For best results, ensure your value, min and max are all numeric.");
            }
        }

        private Excel.Range WriteStagingZoneData(Excel.Worksheet stagingSheet, List<string> labels, List<double> sizes, double spacerSize)
        {
            // The block starts at the row returned by FindFreeStagingRow. Three zones from row 10
            // give a header on 10, zones on 11 to 13, the spacer on 14 and the range A10:B14.
            int startRow = ChartStaging.FindFreeStagingRow(stagingSheet);
            stagingSheet.Cells[startRow, 1].Value2 = "Zone";
            stagingSheet.Cells[startRow, 2].Value2 = "Size";

            for (int i = 0; i < labels.Count; i++)
            {
                int row = startRow + i + 1;
                stagingSheet.Cells[row, 1].Value2 = labels[i];
                stagingSheet.Cells[row, 2].Value2 = sizes[i];
            }

            // Write spacer row to make the "gap"
            int spacerRow = startRow + labels.Count + 1;
            stagingSheet.Cells[spacerRow, 1].Value2 = "Spacer";
            stagingSheet.Cells[spacerRow, 2].Value2 = spacerSize;

            // The returned range includes the "Zone"/"Size" header row along with the data and
            // spacer rows.
            return stagingSheet.Range[
                stagingSheet.Cells[startRow, 1],
                stagingSheet.Cells[spacerRow, 2]
            ];
        }

        private void PositionChart(Excel.ChartObject chartObject, Excel.Worksheet sheet, string destAddress)
        {
            try
            {
                // An invalid address throws here and is swallowed, which leaves the chart where
                // Add placed it.
                var cell = sheet.Range[destAddress];
                chartObject.Left = cell.Left;
                chartObject.Top = cell.Top;
            }
            catch { }
        }

        private int HexToOle(string hex)
        {
            // The six hex digits after an optional '#' are read as R, G and B. Fewer digits throw
            // in Substring, and Build's surrounding try leaves that zone uncoloured.
            // ColorTranslator.ToOle packs the colour with red in the low byte, so "FF0000" becomes
            // 255.
            hex = hex.TrimStart('#');
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            return ColorTranslator.ToOle(Color.FromArgb(r, g, b));
        }

        private static double SafeDouble(object v)
        {
            if (v == null) return 0;
            // When TryParse fails, result is left at 0, so unparsable text yields 0 just as null
            // does.
            double.TryParse(v.ToString(), out double result);
            return result;
        }

        private static bool IsNumeric(object v)
        {
            if (v == null) return false;
            // Boxed doubles, which Value2 returns for numeric cells, skip parsing. Text that
            // parses as a number, such as "72", also counts as numeric and so is not treated as a
            // header.
            if (v is double) return true;
            return double.TryParse(v.ToString(), out _);
        }

        private static ChartBuildResult Fail(string msg) => new ChartBuildResult { Success = false, Error = msg };
    }
}
