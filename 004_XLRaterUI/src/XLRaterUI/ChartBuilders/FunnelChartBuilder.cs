using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using Core = Microsoft.Office.Core;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Horizontal funnel chart using the bar trick: a hidden "centering" series pushes
    /// each bar inward, creating a visual funnel where stage 1 fills the full width.
    /// Source columns: Stage name (col 1), Value (col 2). Data rows only — no header row.
    /// </summary>
    public class FunnelChartBuilder : IChartBuilder
    {
        public string Name => "Funnel Chart";
        public string Description => "Shows progressive reduction of values through stages — ideal for sales pipelines, " +
                                     "conversion funnels, or process drop-off analysis.";
        public ChartDataRequirement DataRequirement => new()
        {
            Description = "Two columns: Stage label, Value. Select data rows only — do not include the header row.",
            MinColumns = 2, MinRows = 2,
            ExampleLayout = "Stage      | Value\nVisitors   | 10000\nSignups    | 3500\nPurchases  | 900"
        };

        public string ValidateRange(Excel.Range range)
        {
            if (range == null) return "Please select a data range.";
            if (range.Columns.Count < 2) return "Funnel chart needs 2 columns: Stage and Value.";
            if (range.Rows.Count < 2)    return "Funnel chart needs at least 2 stages.";
            // A null return means the range is acceptable.
            return null;
        }

        public ChartBuildResult Build(Excel.Range sourceRange, Excel.Worksheet destinationSheet,
            string destinationAddress, ChartColourOptions colours)
        {
            try
            {
                var stages = new List<string>();
                var values = new List<double>();

                int rowCount = sourceRange.Rows.Count;
                for (int r = 1; r <= rowCount; r++)
                {
                    dynamic stageCell = sourceRange.Cells[r, 1];
                    dynamic valCell   = sourceRange.Cells[r, 2];
                    string stage = stageCell.Value2?.ToString() ?? "";
                    // Rows with a blank stage label are dropped entirely, so the stage count can
                    // be lower than the row count.
                    if (string.IsNullOrWhiteSpace(stage)) continue;
                    // Only row 1 can be treated as a header, and only when its value isn't
                    // numeric. In any later row a non-numeric value is kept and plots as 0.
                    if (r == 1 && !IsNumeric(valCell.Value2)) continue; // auto-skip header

                    double val = SafeDouble(valCell.Value2);
                    stages.Add(stage);
                    values.Add(val);
                }

                // This checks the rows that survived filtering, which ValidateRange cannot see.
                if (stages.Count < 2)
                    return Fail("Need at least 2 valid stage rows. Make sure the Value column contains numbers.");

                // Reverse so stage 1 is at the top
                stages.Reverse();
                // Both lists must be reversed together so each value stays paired with its stage.
                values.Reverse();

                return BuildBarFunnel(destinationSheet, destinationAddress, stages, values, colours);
            }
            catch (Exception ex)
            {
                // Any exception is turned into a failed result, so callers only need to check
                // Success.
                return Fail("Funnel chart build failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // BUILD — bar funnel with invisible centering series
        //
        // A centering series of equal (maxValue - value)/2 on the left
        // pushes each bar right, producing a visual funnel/pyramid.
        // ---------------------------------------------------------------
        private ChartBuildResult BuildBarFunnel(Excel.Worksheet sheet, string destAddress,
            List<string> stages, List<double> values, ChartColourOptions colours)
        {
            double maxVal = 0;
            foreach (double v in values) if (v > maxVal) maxVal = v;
            // If every value is zero or negative, maxVal becomes 1 so the centering offsets are
            // still computed from a positive width.
            if (maxVal <= 0) maxVal = 1;

            var centering = new List<double>();
            // Half the gap to the widest stage goes on the left, so each bar sits centred.
            // Example: values 10000, 3500, 900 give offsets 0, 3250, 4550.
            foreach (double v in values)
                centering.Add((maxVal - v) / 2.0);

            // Write staging data
            Excel.Worksheet stagingSheet = ChartStaging.GetOrCreateStagingSheet((Excel.Workbook)sheet.Parent, "Funnel");
            Excel.Range stagingRange  = WriteStagingFunnelData(stagingSheet, stages, centering, values);

            Excel.ChartObject chartObject = ((Excel._Worksheet)sheet).ChartObjects()
                .Add(50, 50, 450, System.Math.Max(220, stages.Count * 32 + 80));

            Excel.Chart chart = chartObject.Chart;
            chart.ChartType = Excel.XlChartType.xlBarStacked;

            // Point the chart at the staging cells.
            chart.SetSourceData(stagingRange);

            // Quality check: a properly-set-up funnel chart has exactly 2 series
            // (Centering hidden + Value visible). If we got fewer, the chart build
            // didn't take and we should fail loudly rather than show a blank chart.
            var seriesCollection = chart.SeriesCollection();
            if (seriesCollection.Count < 2)
            {
                return Fail($"Chart was created but only has {seriesCollection.Count} series (expected 2: Centering, Value). " +
                            "This usually means Excel misread the staging data orientation.");
            }

            // Series 1: Centering (hidden, invisible bars)
            Excel.Series centSeries = seriesCollection.Item(1);
            // The centering bars keep their width in the stack but draw nothing, which leaves the
            // gap that centres the value bars.
            centSeries.Format.Fill.Visible = Core.MsoTriState.msoFalse;
            centSeries.Format.Line.Visible = Core.MsoTriState.msoFalse;

            // Series 2: Value (visible primary)
            Excel.Series valSeries = seriesCollection.Item(2);
            valSeries.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(colours.PrimaryHex);
            ChartStyler.StyleDataLabels(valSeries, colours, "#,##0");

            // Remove legend (not useful for funnel)
            chart.HasLegend = false;

            // Remove value axis
            try { chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlPrimary).Delete(); } catch { }

            ChartStyler.ApplyBaseStyle(chart, "Funnel Chart", colours, hasLegend: true);
            ChartStyler.StyleChartObjectFrame(chartObject);
            PositionChart(chartObject, sheet, destAddress);

            return new ChartBuildResult { Success = true, Chart = chart };
        }

        /// <summary>
        /// Writes funnel chart data to 3 columns: stage names, centering values, real values.
        /// Includes a header row so T(1) = {"Stage","Centering","Value"} — this is critical
        /// for SetSourceData to correctly orient data as column-oriented.
        /// Returns the full data range (header + data rows).
        /// </summary>
        private Excel.Range WriteStagingFunnelData(Excel.Worksheet stagingSheet, List<string> stages,
            List<double> centering, List<double> values)
        {
            // Each build writes to the next free rows, so earlier charts' staging data stays in
            // place.
            int startRow = ChartStaging.FindFreeStagingRow(stagingSheet);

            // Header — required for reliable CSeries registration
            stagingSheet.Cells[startRow, 1].Value2 = "Stage";
            stagingSheet.Cells[startRow, 2].Value2 = "Centering";
            stagingSheet.Cells[startRow, 3].Value2 = "Value";

            for (int i = 0; i < stages.Count; i++)
            {
                // The + 1 skips the header row written at startRow.
                int r = startRow + i + 1;
                stagingSheet.Cells[r, 1].Value2 = stages[i];
                stagingSheet.Cells[r, 2].Value2 = centering[i];
                stagingSheet.Cells[r, 3].Value2 = values[i];
            }

            // The range spans stages.Count + 1 rows because the header row is included.
            return stagingSheet.Range[stagingSheet.Cells[startRow, 1],
                                      stagingSheet.Cells[startRow + stages.Count, 3]];
        }

        private void PositionChart(Excel.ChartObject chartObject, Excel.Worksheet sheet, string destAddress)
        {
            try
            {
                // An unparseable address is ignored, and the chart stays at its default 50,50
                // position.
                Excel.Range anchor = sheet.Range[destAddress];
                chartObject.Left = anchor.Left;
                chartObject.Top  = anchor.Top;
            }
            catch { }
        }

        /// <summary>
        /// Value2 returns numbers as double; strings count only if they parse.
        /// </summary>
        private static bool IsNumeric(object v) => v is double || (v != null && double.TryParse(v.ToString(), out _));
        private static double SafeDouble(object v)
        {
            if (v == null) return 0;
            // A failed parse leaves d at 0, so text values silently become 0 rather than raising
            // an error.
            double.TryParse(v.ToString(), out double d);
            return d;
        }
        private static ChartBuildResult Fail(string msg) => new ChartBuildResult { Success = false, Error = msg };
    }
}
