/*
 * Turns a selected Category/Value/IsTotal range into a stacked-column chart that looks like a
 * waterfall. Build reads and filters the source rows. BuildStackedWaterfall then splits each value
 * into four stacked amounts (hidden base, increase, decrease, total) while tracking a running
 * level. It writes those amounts to a staging sheet through WriteStagingWaterfallData and charts
 * that block. The series are then coloured and labelled, zero labels are removed, and the chart is
 * moved to the destination cell. Problems are reported as a failed ChartBuildResult carrying a
 * message.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Builds a waterfall chart using the standard stacked column technique.
    /// Excel has no native waterfall chart type so we stack four series:
    ///   1. "Base" (transparent) — sits at the cumulative total before this step
    ///   2. "Increase" (positive colour) — extends upward from the base
    ///   3. "Decrease" (negative colour) — extends downward from the base
    ///   4. "Total" (neutral colour) — full height from zero
    /// Total bars (IsTotal=TRUE) are drawn in the neutral colour from zero.
    ///
    /// Data layout expected (with optional header):
    ///   Category | Value | IsTotal (TRUE/FALSE or blank)
    /// </summary>
    public class WaterfallChartBuilder : IChartBuilder
    {
        public string Name => "Waterfall Chart";

        public string Description =>
            "Shows how a starting value is affected by a sequence of positive and negative " +
            "changes, ending at a final value. Ideal for profit bridges, budget variance, " +
            "or cumulative impact analysis.";

        /// <summary>
        /// A new requirement object is built on every access, so callers may change it freely.
        /// </summary>
        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description = "Two columns: Category label, and Value (+/-). " +
                          "Optional third column marks totals. " +
                          "Select data rows only — do not include the header row.",
            MinColumns = 2,
            MinRows = 3,
            ExampleLayout =
                "Category | Value | IsTotal (optional)\n" +
                "Start    | 1000  | TRUE\n" +
                "Sales    | 450   |\n" +
                "Returns  | -120  |\n" +
                "End      | 1330  | TRUE"
        };

        /// <summary>
        /// Returns null when the selection is acceptable, otherwise a message for the user. Only
        /// the shape of the selection is checked here; Build checks the row count again after
        /// filtering.
        /// </summary>
        public string ValidateRange(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null) return "Please select a data range.";
            if (range.Columns.Count < 2) return "Waterfall chart needs at least 2 columns: Category and Value.";
            if (range.Rows.Count < 3) return "Waterfall chart needs at least 3 rows (start, one or more steps, end).";
            return null;
        }

        public ChartBuildResult Build(
            Microsoft.Office.Interop.Excel.Range sourceRange,
            Microsoft.Office.Interop.Excel.Worksheet destinationSheet,
            string destinationAddress,
            ChartColourOptions colours)
        {
            try
            {
                // The IsTotal column is read only when the selection has one; otherwise every row
                // is treated as a step.
                bool hasThirdCol = sourceRange.Columns.Count >= 3;

                // Collect raw data rows
                var categories = new List<string>();
                var values = new List<double>();
                var isTotal = new List<bool>();

                int rowCount = sourceRange.Rows.Count;
                for (int r = 1; r <= rowCount; r++)
                {
                    var catCell = sourceRange.Cells[r, 1];
                    var valCell = sourceRange.Cells[r, 2];
                    // Value2 gives raw cell contents: numbers as double, text as string, booleans
                    // as bool and empty cells as null.
                    dynamic cat = catCell.Value2;
                    dynamic val = valCell.Value2;

                    string category = SafeStr(cat);
                    // A row with a blank category is dropped entirely, even if it has a value.
                    if (string.IsNullOrWhiteSpace(category)) continue;

                    // Skip header row if first value is non-numeric
                    if (r == 1 && !IsNumeric(val)) continue;

                    double value = SafeDouble(val);
                    bool total = hasThirdCol && IsTruthy((object)sourceRange.Cells[r, 3].Value2);

                    categories.Add(category);
                    values.Add(value);
                    isTotal.Add(total);
                }

                // This counts rows that survived the skips, so a three-row selection that includes
                // a header yields two rows and fails here even though ValidateRange accepted it.
                if (categories.Count < 3)
                    return Fail("Not enough valid rows found in the selected range. " +
                                "Make sure you selected only data rows (no header row) and that the Value column contains numbers.");

                return BuildStackedWaterfall(destinationSheet, destinationAddress,
                                             categories, values, isTotal, colours);
            }
            catch (Exception ex)
            {
                // COM and conversion errors raised anywhere in the build, including inside
                // BuildStackedWaterfall, end up as a failed result.
                return Fail($"Waterfall chart build failed: {ex.Message}");
            }
        }

        // -------------------------------------------------------------------------

        private ChartBuildResult BuildStackedWaterfall(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            string destAddress,
            List<string> labels,
            List<double> values,
            List<bool> isTotal,
            ChartColourOptions colours)
        {
            // Calculate base, increase, decrease arrays
            var bases = new List<double>();
            var increases = new List<double>();
            var decreases = new List<double>();
            var totals = new List<double>(); // for IsTotal bars — shown in neutral colour

            // running is the level reached after each bar. It starts at zero, so a leading step
            // that is not a total rises from zero.
            double running = 0;
            for (int i = 0; i < values.Count; i++)
            {
                // A total bar resets running to its own value rather than checking it against the
                // accumulated sum.
                if (isTotal[i])
                {
                    // Total bar: full height from zero, shown in neutral
                    bases.Add(0);
                    increases.Add(0);
                    decreases.Add(0);
                    totals.Add(values[i]);
                    running = values[i];
                }
                else if (values[i] >= 0)
                {
                    bases.Add(running);
                    increases.Add(values[i]);
                    decreases.Add(0);
                    totals.Add(0);
                    running += values[i];
                }
                else
                {
                    // For a decrease, running is lowered first so the base marks the bar's lower
                    // edge, and the bar stacks back up to the previous level. Example from the
                    // sample layout: Start 1000 (total) sets running to 1000, Sales 450 gives base
                    // 1000 and running 1450, Returns -120 gives running 1330, base 1330 and
                    // decrease 120.
                    running += values[i]; // subtract (value is negative)
                    bases.Add(running);
                    increases.Add(0);
                    decreases.Add(-values[i]);
                    totals.Add(0);
                }
            }

            // Write staging data
            var stagingSheet = ChartStaging.GetOrCreateStagingSheet((Workbook)sheet.Parent, "Waterfall");
            var srcRange = WriteStagingWaterfallData(stagingSheet, labels, bases, increases, decreases, totals);

            // Create chart
            var chartObject = ((ChartObjects)sheet.ChartObjects()).Add(
                Left: 50, Top: 50, Width: 500, Height: 320);
            var chart = chartObject.Chart;
            chart.ChartType = XlChartType.xlColumnStacked;
            // With xlColumns, the text in column 1 supplies the categories. Columns 2 to 5 each
            // become one series, named by their header cells.
            chart.SetSourceData(srcRange, XlRowCol.xlColumns);

            // Style each series
            // Series 1 = Base (make it invisible)
            // Series 2 = Increase
            // Series 3 = Decrease
            // Series 4 = Total
            var seriesCollection = (SeriesCollection)chart.SeriesCollection();
            // The check guards the Item(1) to Item(4) calls below.
            if (seriesCollection.Count < 4)
                return Fail($"Chart was created but only has {seriesCollection.Count} series " +
                            $"(expected 4: Base, Increase, Decrease, Total). " +
                            $"This usually means Excel misread the staging data orientation.");

            // Series indexes are 1-based and follow the order of the staging columns: Base,
            // Increase, Decrease, Total.
            var seriesBase = seriesCollection.Item(1);
            var seriesIncrease = seriesCollection.Item(2);
            var seriesDecrease = seriesCollection.Item(3);
            var seriesTotal = seriesCollection.Item(4);

            // Base series: no fill, no border
            seriesBase.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
            seriesBase.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;

            // Colour the visible series
            SetSeriesColour(seriesIncrease, colours.PositiveHex);
            SetSeriesColour(seriesDecrease, colours.NegativeHex);
            SetSeriesColour(seriesTotal, colours.NeutralHex);

            // Style data labels with number format
            ChartStyler.StyleDataLabels(seriesIncrease, colours, "+#,##0;-#,##0");
            ChartStyler.StyleDataLabels(seriesDecrease, colours, "+#,##0;-#,##0");
            // Total labels use an unsigned format; the step series above use a format that shows
            // an explicit sign.
            ChartStyler.StyleDataLabels(seriesTotal, colours, "#,##0");

            // Hide zero labels
            HideZeroValueLabels(seriesIncrease, increases);
            HideZeroValueLabels(seriesDecrease, decreases);
            HideZeroValueLabels(seriesTotal, totals);

            // Hide legend — it clutters a waterfall chart
            chart.HasLegend = false;

            // Base style
            ChartStyler.ApplyBaseStyle(chart, "Waterfall Chart", colours, true, true);
            ChartStyler.StyleChartObjectFrame(chartObject);

            // The chart was added at 50,50 and is moved to the destination cell only after all
            // styling is done.
            PositionChart(chartObject, sheet, destAddress);

            return new ChartBuildResult { Success = true, Chart = chart };
        }

        private Microsoft.Office.Interop.Excel.Range WriteStagingWaterfallData(
            Microsoft.Office.Interop.Excel.Worksheet stagingSheet,
            List<string> labels,
            List<double> bases,
            List<double> increases,
            List<double> decreases,
            List<double> totals)
        {
            // Each build writes its own block starting at the row ChartStaging reports as free.
            int headerRow = ChartStaging.FindFreeStagingRow(stagingSheet);

            stagingSheet.Cells[headerRow, 1].Value2 = "Category";
            stagingSheet.Cells[headerRow, 2].Value2 = "Base";
            stagingSheet.Cells[headerRow, 3].Value2 = "Increase";
            stagingSheet.Cells[headerRow, 4].Value2 = "Decrease";
            stagingSheet.Cells[headerRow, 5].Value2 = "Total";

            for (int i = 0; i < labels.Count; i++)
            {
                int row = headerRow + i + 1;
                stagingSheet.Cells[row, 1].Value2 = labels[i];
                stagingSheet.Cells[row, 2].Value2 = bases[i];
                stagingSheet.Cells[row, 3].Value2 = increases[i];
                stagingSheet.Cells[row, 4].Value2 = decreases[i];
                stagingSheet.Cells[row, 5].Value2 = totals[i];
            }

            // The returned block covers labels.Count + 1 rows (header included) and five columns.
            // That header row is what names the series in SetSourceData.
            return stagingSheet.Range[stagingSheet.Cells[headerRow, 1],
                                      stagingSheet.Cells[headerRow + labels.Count, 5]];
        }

        private void PositionChart(
            Microsoft.Office.Interop.Excel.ChartObject chartObject,
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            string destAddress)
        {
            try
            {
                // An invalid address throws here; the error is swallowed and the chart stays at
                // its default position.
                var anchor = sheet.Range[destAddress];
                chartObject.Left = anchor.Left;
                chartObject.Top = anchor.Top;
            }
            catch { }
        }

        private void SetSeriesColour(Microsoft.Office.Interop.Excel.Series series, string hex)
        {
            try
            {
                // A colour that cannot be applied or parsed is ignored, and the series keeps
                // Excel's default fill.
                series.Format.Fill.ForeColor.RGB = HexToOle(hex);
            }
            catch { }
        }

        private void HideZeroValueLabels(Microsoft.Office.Interop.Excel.Series series, List<double> values)
        {
            for (int i = 0; i < values.Count; i++)
            {
                // Exact comparison is used because zero entries are written as literal 0 in
                // BuildStackedWaterfall, or come from a zero input value.
                if (values[i] == 0)
                {
                    try
                    {
                        // Points are 1-based, so list index i maps to point i + 1.
                        var pt = series.Points(i + 1);
                        pt.HasDataLabel = false;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Expects six hex digits after an optional leading '#'. A shorter string throws in
        /// Substring, and SetSeriesColour catches it.
        /// </summary>
        private int HexToOle(string hex)
        {
            hex = hex.TrimStart('#');
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            // ToOle packs the colour as red + green×256 + blue×65536. For example, "#FF8000" gives
            // r=255, g=128, b=0 and returns 255 + 32768 = 33023.
            return System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(r, g, b));
        }

        private static string SafeStr(object v) => v?.ToString() ?? "";

        private static double SafeDouble(object v)
        {
            if (v == null) return 0;
            double d;
            // When parsing fails, TryParse leaves d at 0, so unparseable text counts as zero.
            // Parsing uses the current culture.
            double.TryParse(v.ToString(), out d);
            return d;
        }

        private static bool IsNumeric(object v)
        {
            if (v == null) return false;
            // Numeric cells arrive from Value2 as boxed doubles and are accepted without parsing.
            if (v is double) return true;
            double d;
            return double.TryParse(v.ToString(), out d);
        }

        private static bool IsTruthy(object v)
        {
            if (v == null) return false;
            // A boolean TRUE cell arrives as bool true, whose ToString "True" becomes "TRUE" and
            // matches. A blank cell or FALSE does not match.
            string s = v.ToString().Trim().ToUpperInvariant();
            return s == "TRUE" || s == "1" || s == "YES";
        }

        private static ChartBuildResult Fail(string msg)
            => new ChartBuildResult { Success = false, Error = msg };
    }
}
