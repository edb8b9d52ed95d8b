/*
 * Builds an Excel doughnut chart in which each data row of the selected range becomes one
 * concentric ring and each value column becomes a segment that repeats across the rings. Build
 * reads the range and treats the first row as slice headers when its second cell is not numeric.
 * It skips rows with a blank group label, copies the cleaned table to a staging sheet through
 * WriteStagingData, and binds the chart to that staged block by rows. It then colours the points
 * by column position using BuildPalette, applies the shared styling and moves the chart to the
 * destination address. Any exception is returned as a failed ChartBuildResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// MultiLayerDoughnutChartBuilder.cs
    /// Concentric doughnut rings — one ring per category group.
    /// Native Excel doughnut; multiple rings achieved by stacking series
    /// in a single ChartGroup with a shared doughnut hole size.
    /// Uses ChartStaging for safe Excel interop.
    /// </summary>
    public class MultiLayerDoughnutChartBuilder : IChartBuilder
    {
        public string Name => "Multi-Layer Doughnut Chart";
        public string Description =>
            "Concentric doughnut rings, one per group, each showing part-to-whole proportions. " +
            "Ideal for comparing composition across multiple categories.";

        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description = "First column: Group label. Remaining columns: slice values (one per segment).",
            MinColumns  = 3, MinRows = 2,
            ExampleLayout = "Group  | Q1   | Q2   | Q3\nNorth  | 4200 | 3800 | 5100\nSouth  | 2900 | 3300 | 2700\nEast   | 3600 | 4100 | 3900"
        };

        /// <summary>
        /// Returns null when the shape is acceptable, otherwise a message. Only the counts are
        /// checked, not the cell contents, and the column rule is tested first, so a 2-column,
        /// 1-row range reports the column message.
        /// </summary>
        public string ValidateRange(Excel.Range range)
        {
            if (range == null)          return "Please select a data range.";
            if (range.Columns.Count < 3) return "Multi-Layer Doughnut needs at least 3 columns: Group + 2 slice values.";
            if (range.Rows.Count < 2)    return "Multi-Layer Doughnut needs at least 2 group rows.";
            return null;
        }

        public ChartBuildResult Build(Excel.Range sourceRange, Excel.Worksheet destinationSheet,
            string destinationAddress, ChartColourOptions colours)
        {
            try
            {
                var groups = new List<string>();
                var sliceLabels = new List<string>();
                var sliceData = new List<List<double>>();

                int rows = sourceRange.Rows.Count;
                int cols = sourceRange.Columns.Count;

                // Slice headers from row 1 if it looks like strings
                int startRow = 1;
                // Only cell B1 of the range decides whether a header row exists. "Q1" is not
                // numeric, so row 1 becomes the labels and data starts at row 2. A value like 4200
                // gives the labels "Slice 1", "Slice 2" and so on. An empty B1 is null, so it also
                // counts as a header.
                var row1First = sourceRange.Cells[1, 2].Value2;
                if (!IsNumeric(row1First) && rows >= 2)
                {
                    for (int c = 2; c <= cols; c++)
                        sliceLabels.Add(sourceRange.Cells[1, c].Value2?.ToString() ?? $"Slice {c - 1}");
                    startRow = 2;
                }
                else
                {
                    for (int c = 2; c <= cols; c++)
                        sliceLabels.Add($"Slice {c - 1}");
                }

                for (int r = startRow; r <= rows; r++)
                {
                    string grp = sourceRange.Cells[r, 1].Value2?.ToString() ?? "";
                    // Blank-label rows are dropped entirely, which keeps groups and sliceData
                    // index-aligned.
                    if (string.IsNullOrWhiteSpace(grp)) continue;
                    groups.Add(grp);
                    var vals = new List<double>();
                    // Empty or non-numeric cells become 0 instead of failing the build.
                    for (int c = 2; c <= cols; c++) vals.Add(SafeDouble(sourceRange.Cells[r, c].Value2));
                    sliceData.Add(vals);
                }

                // This check runs after the header is consumed and blank rows are removed. A 2-row
                // range with a header row passes ValidateRange but yields one group and fails
                // here.
                if (groups.Count < 2) return Fail("Need at least 2 group rows.");

                var stagingSheet = ChartStaging.GetOrCreateStagingSheet((Excel.Workbook)destinationSheet.Parent, "MultiDoughnut");
                var stagingRange = WriteStagingData(stagingSheet, groups, sliceLabels, sliceData);

                var chartObj = ((Excel.ChartObjects)destinationSheet
                    .ChartObjects()).Add(50, 50, 420, 380);
                var chart = chartObj.Chart;
                chart.ChartType = Excel.XlChartType.xlDoughnut;
                // With xlRows, each staged row becomes one series, and each series is drawn as one
                // ring.
                chart.SetSourceData(stagingRange, Excel.XlRowCol.xlRows);

                // Set hole size to allow inner rings
                try { chart.ChartGroups(1).DoughnutHoleSize = 40; } catch { }

                // Style each series/point
                var seriesCol = (Excel.SeriesCollection)chart.SeriesCollection(Type.Missing);
                // The palette has one entry per slice column, so the point index maps straight
                // onto it.
                string[] palette = BuildPalette(colours, sliceLabels.Count);

                for (int si = 1; si <= seriesCol.Count; si++)
                {
                    try
                    {
                        var s = seriesCol.Item(si);
                        s.HasDataLabels = false;
                        // Every group holds cols - 1 values, so the first group's count serves for
                        // every series.
                        int pointCount = sliceData.Count > 0 ? sliceData[0].Count : 1;
                        for (int pi = 1; pi <= pointCount; pi++)
                        {
                            try
                            {
                                var point = s.Points(pi);
                                point.Format.Fill.ForeColor.RGB =
                                    ChartStyler.HexToOle(palette[(pi - 1) % palette.Length]);
                                // A white outline separates adjacent segments within and between
                                // rings.
                                point.Format.Line.ForeColor.RGB = ChartStyler.HexToOle("FFFFFF");
                                point.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                                point.Format.Line.Weight = 1.5f;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                chart.HasLegend = true;
                ChartStyler.ApplyBaseStyle(chart, "Multi-Layer Doughnut", colours, hasLegend: true, hasDataLabels: true);
                ChartStyler.StyleChartObjectFrame(chartObj);
                // Positioning runs last, and the 420 by 380 size set at creation is kept.
                PositionChart(chartObj, destinationSheet, destinationAddress);

                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex) { return Fail("Multi-Layer Doughnut build failed: " + ex.Message); }
        }

        private Excel.Range WriteStagingData(Excel.Worksheet stagingSheet,
            List<string> groups, List<string> sliceLabels, List<List<double>> sliceData)
        {
            // The block is written starting at the row that ChartStaging.FindFreeStagingRow
            // returns.
            int startRow = ChartStaging.FindFreeStagingRow(stagingSheet);
            stagingSheet.Cells[startRow, 1].Value2 = "Group";
            for (int s = 0; s < sliceLabels.Count; s++)
                stagingSheet.Cells[startRow, s + 2].Value2 = sliceLabels[s];
            for (int g = 0; g < groups.Count; g++)
            {
                int rowIdx = startRow + g + 1;
                stagingSheet.Cells[rowIdx, 1].Value2 = groups[g];
                for (int s = 0; s < sliceData[g].Count; s++)
                    stagingSheet.Cells[rowIdx, s + 2].Value2 = sliceData[g][s];
            }
            // The range covers the header row plus one row per group, and the Group column plus
            // the slice columns. For example, 3 groups and 3 slices starting at row 10 give
            // A10:D13.
            return (Excel.Range)stagingSheet.Range[
                stagingSheet.Cells[startRow, 1], stagingSheet.Cells[startRow + groups.Count, sliceLabels.Count + 1]];
        }

        private static string[] BuildPalette(ChartColourOptions colours, int count)
        {
            string[] pal = { colours.PrimaryHex, "#E8A838", "#3A7EC6", colours.NegativeHex,
                             "#8E44AD", "#16A085", "#E67E22", "#7F8C8D" };
            // Math.Max keeps at least one entry, so the modulo in Build never divides by zero.
            // Beyond eight entries the colours wrap, so the ninth slice reuses PrimaryHex.
            var result = new string[Math.Max(count, 1)];
            for (int i = 0; i < result.Length; i++) result[i] = pal[i % pal.Length];
            return result;
        }

        private void PositionChart(Excel.ChartObject co, Excel.Worksheet sheet, string addr)
        {
            try
            {
                // If addr cannot be resolved, the error is swallowed and the chart stays at its
                // creation point of 50, 50.
                var pos = sheet.Range[addr];
                co.Left = (double)pos.Left;
                co.Top = (double)pos.Top;
            }
            catch { }
        }

        /// <summary>
        /// A double from Value2 counts as numeric directly. Other values count as numeric only if
        /// their text parses as a double, so the string "12" counts.
        /// </summary>
        private static bool IsNumeric(object v) { if (v == null) return false; if (v is double) return true; double d; return double.TryParse(v.ToString(), out d); }
        /// <summary>
        /// A failed parse leaves d at 0, so text cells contribute 0.
        /// </summary>
        private static double SafeDouble(object v) { if (v == null) return 0; double d; double.TryParse(v.ToString(), out d); return d; }
        private static ChartBuildResult Fail(string msg) => new ChartBuildResult { Success = false, Error = msg };
    }
}
