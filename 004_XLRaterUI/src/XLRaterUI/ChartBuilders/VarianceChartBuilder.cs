/*
 * Builds a clustered column chart of actual minus target per category from a three-column source
 * range. Build reads the rows into lists, skipping blank labels and a non-numeric first row. It
 * then writes category and variance pairs to a staging sheet from ChartStaging and binds the chart
 * to that staging block instead of to the source. After binding, each column is coloured by the
 * sign of its variance, base styling is applied and the chart is moved to the destination cell.
 * Exceptions inside Build come back as a failed ChartBuildResult with a message rather than being
 * thrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Builds a Variance Chart — shows the difference between actual and
    /// target values per category. Positive variances are coloured green,
    /// negative variances red. Requires 3 columns:
    ///   Category | Actual | Target
    /// The chart shows Variance = Actual - Target per category.
    /// </summary>
    public class VarianceChartBuilder : IChartBuilder
    {
        public string Name => "Variance Chart";
        public string Description =>
            "Shows the variance (difference) between actual and target/budget " +
            "values per category, colour-coded for favourable (green) and " +
            "unfavourable (red) variance.";

        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description = "Three columns: Category, Actual, Target.",
            MinColumns = 3,
            MinRows = 2,
            ExampleLayout = "Category | Actual | Target\nQ1       | 105000 | 100000\nQ2       | 92000  | 100000\nQ3       | 110000 | 105000"
        };

        /// <summary>
        /// Returns null when the range is acceptable, otherwise a message for the user. The two-row
        /// minimum includes a header row, so a header plus one data row passes.
        /// </summary>
        public string ValidateRange(Range range)
        {
            if (range == null) return "Please select a data range.";
            if (range.Columns.Count < 3)
                return "Variance chart needs 3 columns: Category, Actual, Target.";
            if (range.Rows.Count < 2)
                return "Variance chart needs at least 2 category rows.";
            return null;
        }

        public ChartBuildResult Build(Range sourceRange,
                                      Worksheet destinationSheet,
                                      string destinationAddress,
                                      ChartColourOptions colours)
        {
            try
            {
                var labels    = new List<string>();
                var variances = new List<double>();
                var actuals   = new List<double>();
                var targets   = new List<double>();

                int rowCount = sourceRange.Rows.Count;
                // Cells indices are 1-based and relative to the range, so r runs from 1 to
                // rowCount.
                for (int r = 1; r <= rowCount; r++)
                {
                    string label = sourceRange.Cells[r, 1].Value2?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    // Only the first row can be treated as a header, and only when its Actual cell
                    // is not a double. A first row with a numeric Actual is kept as data.
                    if (r == 1 && !(sourceRange.Cells[r, 2].Value2 is double)) continue;   // header row
                    // SafeDouble turns empty or unparseable cells into 0, so a blank Target makes
                    // the variance equal to Actual.
                    double actual = SafeDouble(sourceRange.Cells[r, 2].Value2);
                    double target = SafeDouble(sourceRange.Cells[r, 3].Value2);
                    labels.Add(label);
                    actuals.Add(actual);
                    targets.Add(target);
                    // For example, Q2 with Actual 92000 and Target 100000 gives a variance of
                    // -8000.
                    variances.Add(actual - target);
                }

                if (labels.Count < 1)
                    return Fail("No valid rows found in the selected range.");

                // The destination sheet's Parent is cast to Workbook so the staging sheet is
                // looked up in the same workbook.
                var staging = ChartStaging.GetOrCreateStagingSheet(
                    (Workbook)destinationSheet.Parent, "Variance");

                // The staging block holds a header row followed by one row per kept category, in
                // the same order as the variances list.
                var stagingRange = WriteStagingData(staging, labels, variances);
                if (stagingRange == null)
                    return Fail("Staging range could not be created — staging sheet may be invalid.");

                // The arguments are left, top, width and height in points. PositionChart later
                // replaces left and top when the destination address resolves.
                ChartObject chartObject = ((ChartObjects)destinationSheet.ChartObjects()).Add(50, 50, 500, 320);
                Chart chart             = chartObject.Chart;

                chart.ChartType = XlChartType.xlColumnClustered;
                chart.SetSourceData(stagingRange);

                var series = (SeriesCollection)chart.SeriesCollection();
                if (series.Count == 0)
                {
                    return Fail(
                        $"Chart was created but has no series — data binding failed.\n" +
                        $"Staging range: {stagingRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1]} " +
                        $"({stagingRange.Rows.Count} rows x {stagingRange.Columns.Count} cols)\n" +
                        $"Staging sheet: {staging.Name}");
                }

                var s1 = series.Item(1);
                // The format shows an explicit sign with thousands separators, so 8000 shows as
                // "+8,000" and -8000 as "-8,000".
                ChartStyler.StyleDataLabels(s1, colours, "+#,##0;-#,##0");

                // Colour each point green (positive) or red (negative)
                for (int p = 0; p < variances.Count; p++)
                {
                    try
                    {
                        // Points is 1-based, hence p + 1. Point p matches variances[p] because the
                        // staging rows were written in list order.
                        dynamic point   = s1.Points(p + 1);
                        // A zero variance counts as favourable and gets the positive colour.
                        string  fillHex = variances[p] >= 0
                            ? colours.PositiveHex
                            : colours.NegativeHex;
                        point.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(fillHex);
                    }
                    catch { /* Point colouring failure is non-fatal */ }
                }

                chart.HasLegend = false;

                ChartStyler.ApplyBaseStyle(chart, "Variance Chart", colours,
                    true, true);
                ChartStyler.StyleChartObjectFrame(chartObject);
                PositionChart(chartObject, destinationSheet, destinationAddress);

                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex)
            {
                return Fail($"Variance chart build failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes two staging columns — category (col 1) and
        /// variance (col 2) — below a header row.
        /// </summary>
        private Range WriteStagingData(Worksheet stagingSheet,
                                       List<string> categories,
                                       List<double> variances)
        {
            // Headers go on the row returned by ChartStaging.FindFreeStagingRow, and the data rows
            // follow directly beneath it.
            int headerRow = ChartStaging.FindFreeStagingRow(stagingSheet);

            // Write headers
            stagingSheet.Cells[headerRow, 1].Value2 = "Category";
            stagingSheet.Cells[headerRow, 2].Value2 = "Variance";

            // Write data rows
            for (int i = 0; i < categories.Count; i++)
            {
                int dataRow = headerRow + i + 1;
                stagingSheet.Cells[dataRow, 1].Value2 = categories[i];
                stagingSheet.Cells[dataRow, 2].Value2 = variances[i];
            }

            // The range covers the header plus categories.Count rows across two columns. For
            // example, three categories with headerRow 10 give A10:B13.
            return stagingSheet.Range[
                stagingSheet.Cells[headerRow, 1],
                stagingSheet.Cells[headerRow + categories.Count, 2]];
        }

        private void PositionChart(ChartObject chartObject, Worksheet sheet,
                                   string destAddress)
        {
            try
            {
                // An invalid address throws here, and the empty catch leaves the chart at its
                // initial 50, 50 position.
                Range anchor = sheet.Range[destAddress];
                chartObject.Left = anchor.Left;
                chartObject.Top  = anchor.Top;
            }
            catch { }
        }

        private static double SafeDouble(object v)
        {
            if (v == null) return 0;
            // The text form is parsed with the current culture and the TryParse result is ignored,
            // so unparseable text such as "n/a" leaves d at 0.
            double.TryParse(v.ToString(), out double d);
            return d;
        }

        private static ChartBuildResult Fail(string msg) =>
            new ChartBuildResult { Success = false, Error = msg };
    }
}
