/*
 * Builds a tornado chart from a three-column Excel range. Build reads the categories and two value
 * columns, taking the series names from a header row when it finds one, and reverses the lists so
 * the first category ends up at the top. WriteStagingData then copies the data to a staging sheet,
 * with left values forced negative and right values positive. That staging block, not the source
 * range, feeds a clustered bar chart whose two series fully overlap so they meet at zero.
 * Exceptions during the build come back as a failed ChartBuildResult rather than being thrown.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Tornado (back-to-back horizontal bar) chart.
    /// Two numeric series are plotted symmetrically around a central axis —
    /// one extending left (negative) and one extending right (positive).
    /// Useful for sensitivity analysis, demographic comparisons, and scenario planning.
    /// </summary>
    public class TornadoChartBuilder : IChartBuilder
    {
        public string Name        => "Tornado Chart";
        public string Description =>
            "Back-to-back horizontal bar chart comparing two series symmetrically around " +
            "a central axis. Ideal for sensitivity analysis, demographic comparisons, or scenario planning.";

        /// <summary>
        /// Each access returns a fresh ChartDataRequirement instance.
        /// </summary>
        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description   = "Three columns: Category, Left series value, Right series value.",
            MinColumns    = 3,
            MinRows       = 2,
            ExampleLayout =
                "Category   | 2023  | 2024\n" +
                "Product A  | 4200  | 5100\n" +
                "Product B  | 3100  | 2900\n" +
                "Product C  | 5800  | 6400"
        };

        /// <summary>
        /// Checks only the shape of the range and returns null when it is acceptable. Blank
        /// category rows are not seen here, so Build repeats the row count check after reading.
        /// </summary>
        public string ValidateRange(Excel.Range range)
        {
            if (range == null) return "Please select a data range.";
            if (range.Columns.Count < 3)
                return "Tornado chart needs 3 columns: Category, Left value, Right value.";
            if (range.Rows.Count < 2)
                return "Tornado chart needs at least 2 category rows.";
            return null;
        }

        public ChartBuildResult Build(
            Excel.Range     sourceRange,
            Excel.Worksheet destinationSheet,
            string          destinationAddress,
            ChartColourOptions colours)
        {
            try
            {
                // ── Read data ──────────────────────────────────────────────────
                var categories = new List<string>();
                var leftVals   = new List<double>();
                var rightVals  = new List<double>();
                var leftLabel  = "Series 1";
                var rightLabel = "Series 2";

                int dataStart = 1;

                // Row 1: check if header (non-numeric value in col 2, or year titles in cols 2 and 3)
                var r1c2 = sourceRange.Cells[1, 2].Value2;

                // && binds tighter than ||, so row 1 is a header when column 2 is non-numeric or
                // when columns 2 and 3 are both whole numbers from 1900 to 2100. For example,
                // "Category | 2023 | 2024" is a header, while "Product A | 4200 | 5100" and "X |
                // 2000 | 5100" are treated as data.
                if ((!IsNumeric(r1c2) || IsYear(r1c2) && IsYear(sourceRange.Cells[1, 3].Value2)) && sourceRange.Rows.Count >= 2)
                {
                    // If column 2 is empty, IsNumeric(null) is false, so the row is treated as a
                    // header and the label falls back to "Series 1".
                    leftLabel  = r1c2?.ToString() ?? leftLabel;
                    rightLabel = sourceRange.Cells[1, 3].Value2?.ToString() ?? rightLabel;
                    dataStart = 2;
                }

                for (int r = dataStart; r <= sourceRange.Rows.Count; r++)
                {
                    var cat = sourceRange.Cells[r, 1].Value2?.ToString() ?? "";
                    // A row with a blank category is skipped together with its values, so the
                    // three lists stay aligned by index.
                    if (string.IsNullOrWhiteSpace(cat)) continue;
                    categories.Add(cat);
                    // Blank or unparseable cells become 0 through SafeDouble.
                    leftVals.Add(SafeDouble(sourceRange.Cells[r, 2].Value2));
                    rightVals.Add(SafeDouble(sourceRange.Cells[r, 3].Value2));
                }

                // The count is taken after header removal and blank skipping, so a range that
                // passed ValidateRange can still fail here.
                if (categories.Count < 2)
                    return Fail("Need at least 2 category rows.");

                // Reverse so first category appears at top
                categories.Reverse();
                // All three lists are reversed together to keep them aligned, because bar charts
                // draw the first category at the bottom.
                leftVals.Reverse();
                rightVals.Reverse();

                // ── Write to staging ───────────────────────────────────────────
                var stagingSheet = ChartStaging.GetOrCreateStagingSheet(
                    (Excel.Workbook)destinationSheet.Parent, "Tornado");

                // The chart is bound to the staging copy, so negating the left values never
                // touches the source cells.
                var chartData = WriteStagingData(
                    stagingSheet, categories, leftVals, rightVals, leftLabel, rightLabel);

                // ── Create chart ───────────────────────────────────────────────
                var chartObj = ((Excel.ChartObjects)destinationSheet.ChartObjects()).Add(
                    50, 50, 500, Math.Max(250, categories.Count * 30 + 100));

                // The chart object was added at 50,50, 500 wide and max(250, n*30+100) high. For
                // example, 4 categories give 220, which is raised to 250, and 10 categories give
                // 400.
                var chart = chartObj.Chart;
                chart.ChartType = Excel.XlChartType.xlBarClustered;
                chart.SetSourceData(chartData);
                // An overlap of 100 puts each category's two bars on one row, so the left and
                // right bars meet at the zero line. A failure here is ignored.
                try { ((Excel.ChartGroup)chart.ChartGroups(1)).Overlap = 100; } catch { }

                // ── Style ──────────────────────────────────────────────────────
                var srs = (Excel.SeriesCollection)chart.SeriesCollection();
                // One series is expected per value column of the staging block.
                if (srs.Count < 2)
                    return Fail($"Expected 2 series, got {srs.Count}. Check staging data orientation.");

                var s1 = srs.Item(1);
                var s2 = srs.Item(2);

                try { s1.Name = leftLabel;  } catch { }
                try { s2.Name = rightLabel; } catch { }

                // Left series: PrimaryHex
                // Right series: NeutralHex
                s1.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(colours.PrimaryHex);
                s2.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(colours.NeutralHex);

                // The generic label format is applied first. The format set afterwards on s1's
                // labels overrides it, so this order matters.
                ChartStyler.StyleDataLabels(s1, colours, "#,##0");
                ChartStyler.StyleDataLabels(s2, colours, "#,##0");

                // Data labels on left bars show absolute value
                try { s1.DataLabels().NumberFormat = "#,##0;#,##0"; } catch { }
                // Low tick labels sit at the chart's left edge rather than at zero, where they
                // would cover the left bars.
                try { chart.Axes(Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlPrimary).TickLabelPosition = Excel.XlTickLabelPosition.xlTickLabelPositionLow; } catch { }
                // The negative section "#,##0" has no minus sign, so -4200 on the axis shows as
                // 4,200.
                try { chart.Axes(Excel.XlAxisType.xlValue,    Excel.XlAxisGroup.xlPrimary).TickLabels.NumberFormat = "#,##0;#,##0"; } catch { }

                chart.HasLegend = true;

                ChartStyler.ApplyBaseStyle(chart, "Tornado Chart", colours, showLegend: true, showGridLines: true);
                ChartStyler.StyleChartObjectFrame(chartObj);
                // Runs after styling, moving the chart from 50,50 to the destination cell.
                PositionChart(chartObj, destinationSheet, destinationAddress);

                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex)
            {
                // Any exception, including COM errors, is reported as a failed result carrying its
                // message.
                return Fail("Tornado chart build failed: " + ex.Message);
            }
        }

        // ── Private ────────────────────────────────────────────────────────────

        /// <summary>
        /// Staging layout:
        ///   Row A (stagingRow)   : (blank)  | leftLabel  | rightLabel
        ///   Rows B..N            : data — left series value is stored as NEGATIVE
        ///   Chart data range     : from A to C, length = categoryCount + 1
        ///                          (excel treats first row as header when its first cell is blank)
        /// </summary>
        private Excel.Range WriteStagingData(
            Excel.Worksheet stagingSheet,
            List<string> categories,
            List<double> leftVals,
            List<double> rightVals,
            string leftLabel,
            string rightLabel)
        {
            // The block takes categories.Count + 1 rows, starting at the row FindFreeStagingRow
            // returns.
            int stagingRow = ChartStaging.FindFreeStagingRow(stagingSheet);

            // Header row
            stagingSheet.Cells[stagingRow, 2].Value2 = leftLabel;
            stagingSheet.Cells[stagingRow, 3].Value2 = rightLabel;

            // Data rows — left values are negated for back-to-back effect
            for (int i = 0; i < categories.Count; i++)
            {
                // The +1 skips the header, so category i lands on stagingRow + i + 1.
                int r = stagingRow + i + 1;
                stagingSheet.Cells[r, 1].Value2 = categories[i];
                // The abs-then-negate step makes every left value negative and every right value
                // positive, whatever their input sign. A right value of -200 therefore plots as
                // 200.
                stagingSheet.Cells[r, 2].Value2 = -Math.Abs(leftVals[i]);
                stagingSheet.Cells[r, 3].Value2 =  Math.Abs(rightVals[i]);
            }

            // Data range must include the header row
            return stagingSheet.Range[
                stagingSheet.Cells[stagingRow, 1],
                stagingSheet.Cells[stagingRow + categories.Count, 3]];
        }

        private void PositionChart(Excel.ChartObject co, Excel.Worksheet sheet, string addr)
        {
            try
            {
                // addr is read as the cell for the chart's top-left corner. If the address is
                // invalid, the chart stays at 50,50.
                var tl = sheet.Range[addr];
                co.Left = tl.Left;
                co.Top  = tl.Top;
            }
            catch { }
        }

        private static bool IsNumeric(object v)
        {
            if (v == null) return false;
            // Numeric cells arrive from Value2 as boxed doubles. Anything else is tested by
            // parsing its text.
            if (v is double) return true;
            return double.TryParse(v.ToString(), out _);
        }

        private static bool IsYear(object v)
        {
            // A non-numeric value gives 0 here, but the IsNumeric check rejects it anyway. For
            // example, 2023 passes, 2023.5 fails the Math.Floor test, and the text "2023" passes
            // through parsing.
            double d = SafeDouble(v);
            return IsNumeric(v) && d >= 1900 && d <= 2100 && d == Math.Floor(d);
        }

        private static double SafeDouble(object v)
        {
            if (v == null) return 0;
            // When TryParse fails, d stays 0, so text like "abc" reads as 0.
            double.TryParse(v.ToString(), out double d);
            return d;
        }

        /// <summary>
        /// Wraps a message in an unsuccessful ChartBuildResult.
        /// </summary>
        private static ChartBuildResult Fail(string msg) =>
            new ChartBuildResult { Success = false, Error = msg };
    }
}
