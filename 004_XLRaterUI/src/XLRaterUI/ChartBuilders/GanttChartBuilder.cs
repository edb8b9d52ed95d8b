/*
 * Builds a Gantt-style bar chart in Excel from a range whose first three columns are task name,
 * start date and end date. Build reads each row, skips rows without a name or without two readable
 * dates, and turns each task into an offset in days from the earliest start plus an inclusive
 * duration. These pairs are written to a staging sheet, and a stacked bar chart is built over that
 * block. The offset series is hidden so each visible duration bar appears to begin at its start
 * date. Exceptions raised inside Build come back as a failed ChartBuildResult instead of
 * propagating.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Horizontal stacked bar chart styled as Gantt.
    /// Hidden offset series has no fill and no line, so it is invisible.
    /// Visible bars use the primary colour.
    /// </summary>
    public class GanttChartBuilder : IChartBuilder
    {
        public string Name => "Gantt Chart";

        public string Description =>
            "Project timeline showing tasks as horizontal bars positioned by start date " +
            "and sized by duration. Ideal for project plans and schedules.";

        public ChartDataRequirement DataRequirement => new ChartDataRequirement
        {
            Description = "Three columns: Task name, Start date, End date.",
            MinColumns  = 3,
            MinRows     = 2,
            ExampleLayout = "Task          | Start      | End\n" +
                            "Design        | 2026-01-01 | 2026-01-10\n" +
                            "Development   | 2026-01-08 | 2026-02-05\n" +
                            "Testing       | 2026-02-01 | 2026-02-15"
        };

        public string ValidateRange(Microsoft.Office.Interop.Excel.Range range)
        {
            // Returns null when the selection is usable and a user-facing message otherwise; only
            // the shape of the range is checked here, and the cell contents are checked in Build.
            if (range == null) return "Please select a data range.";
            if (range.Columns.Count < 3)
                return "Gantt chart needs 3 columns: Task, Start date, End date.";
            if (range.Rows.Count < 2)
                return "Gantt chart needs at least 2 task rows.";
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
                var tasks = new List<string>();
                var starts = new List<DateTime>();
                var ends = new List<DateTime>();
                var durations = new List<double>();
                int rowCount = sourceRange.Rows.Count;
                // Interop cell indices are 1-based, so rows run from 1 to rowCount inclusive.
                for (int i = 1; i <= rowCount; i++)
                {
                    // Value2 returns dates as serial-number doubles rather than DateTime values,
                    // which is why ToDate handles the double case first.
                    var taskCell = sourceRange.Cells[i, 1].Value2;
                    string task = taskCell?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(task)) continue;
                    object startRaw = sourceRange.Cells[i, 2].Value2;
                    object endRaw = sourceRange.Cells[i, 3].Value2;
                    var s = ToDate(startRaw);
                    var e = ToDate(endRaw);
                    // A header row such as "Start"/"End" fails date parsing and is skipped here,
                    // as is any row with a blank or unreadable date.
                    if (s == DateTime.MinValue || e == DateTime.MinValue) continue;
                    // Reversed dates are swapped rather than rejected, so the task still gets a
                    // positive duration.
                    if (e < s) { var tmp = e; e = s; s = tmp; }
                    tasks.Add(task);
                    starts.Add(s);
                    ends.Add(e);
                    // The added day makes the end date inclusive: 2026-01-01 to 2026-01-10 gives 9
                    // + 1 = 10 days. Times of day would produce fractional values.
                    durations.Add((e - s).TotalDays + 1);
                }
                if (tasks.Count < 1)
                    return Fail("No valid task rows found — check that Start/End columns contain dates.");
                // The earliest start becomes day zero, so starts of Jan 1 and Jan 8 give offsets 0
                // and 7.
                DateTime anchor = starts[0];
                foreach (var s in starts) if (s < anchor) anchor = s;
                var offsets = new List<double>();
                foreach (var s in starts) offsets.Add((s - anchor).TotalDays);
                // Excel bar charts plot the first category at the bottom, so reversing the lists
                // puts the first task at the top.
                tasks.Reverse();
                offsets.Reverse();
                durations.Reverse();
                starts.Reverse();
                ends.Reverse();
                var stagingSheet = ChartStaging.GetOrCreateStagingSheet(
                    (Microsoft.Office.Interop.Excel.Workbook)destinationSheet.Parent,
                    "Gantt");
                var stagingInfo = WriteStagingData(stagingSheet, tasks, offsets, durations);
                var chartObjects = (ChartObjects)destinationSheet.ChartObjects(Type.Missing);
                double w = 560;
                // Height grows by 28 points per task with a floor of 220: 3 tasks give 164, which
                // is raised to 220, while 10 tasks give 360.
                double h = Math.Max(220, tasks.Count * 28 + 80);
                var chartObject = chartObjects.Add(50, 50, w, h);
                var chart = chartObject.Chart;
                chart.ChartType = XlChartType.xlBarStacked;
                chart.SetSourceData(stagingInfo, Type.Missing);
                var seriesCollection = (SeriesCollection)chart.SeriesCollection(Type.Missing);
                // Series 1 must be the offsets and series 2 the durations; the styling below
                // depends on that order.
                if (seriesCollection.Count < 2)
                    return Fail($"Chart was created but only has {seriesCollection.Count} series (expected 2: Start Offset, Duration). This usually means Excel misread the staging data orientation.");
                var stackedRange = seriesCollection.Item(1);
                var durSeries = seriesCollection.Item(2);
                // With no fill and no line, the offset segment takes up space in each stack
                // without being seen.
                stackedRange.Format.Fill.Visible = MsoTriState.msoFalse;
                stackedRange.Format.Line.Visible = MsoTriState.msoFalse;
                durSeries.Format.Fill.ForeColor.RGB = ChartStyler.HexToOle(colours.PrimaryHex);
                durSeries.Format.Fill.OneColorGradient(
                    MsoGradientStyle.msoGradientHorizontal, 1, 0.15f);
                ChartStyler.StyleDataLabels(durSeries, colours, "0");
                chart.HasLegend = false;
                ChartStyler.ApplyBaseStyle(chart, "Gantt Chart", colours,
                    isHorizontal: true, useCategoryAsX: true);
                ChartStyler.StyleChartObjectFrame(chartObject);
                PositionChart(chartObject, destinationSheet, destinationAddress);
                return new ChartBuildResult { Success = true, Chart = chart };
            }
            catch (Exception ex)
            {
                return Fail("Gantt chart build failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a header row and one row per task starting at the first free staging row, then
        /// returns the block including the header. For example, header row 5 with 3 tasks returns
        /// A5:C8.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range WriteStagingData(
            Microsoft.Office.Interop.Excel.Worksheet stagingSheet,
            List<string> tasks,
            List<double> offsets,
            List<double> durations)
        {
            int headerRow = ChartStaging.FindFreeStagingRow(stagingSheet);
            stagingSheet.Cells[headerRow, 1].Value2 = "Task";
            stagingSheet.Cells[headerRow, 2].Value2 = "Start Offset";
            stagingSheet.Cells[headerRow, 3].Value2 = "Duration";
            for (int i = 0; i < tasks.Count; i++)
            {
                int row = headerRow + i + 1;
                stagingSheet.Cells[row, 1].Value2 = tasks[i];
                stagingSheet.Cells[row, 2].Value2 = offsets[i];
                stagingSheet.Cells[row, 3].Value2 = durations[i];
            }
            return stagingSheet.Range[
                stagingSheet.Cells[headerRow, 1],
                stagingSheet.Cells[headerRow + tasks.Count, 3]];
        }

        /// <summary>
        /// Moves the chart's top-left corner to the cell at destAddress. If the address cannot be
        /// resolved, the error is swallowed and the chart stays at its initial 50,50 position.
        /// </summary>
        private void PositionChart(ChartObject chartObject,
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            string destAddress)
        {
            try
            {
                var anchor = (Microsoft.Office.Interop.Excel.Range)sheet.Range[destAddress];
                chartObject.Left = anchor.Left;
                chartObject.Top  = anchor.Top;
            }
            catch { }
        }

        /// <summary>Converts a #RRGGBB hex string to the BGR integer OLE/Excel uses.</summary>
        private int HexToOle(string hex)
        {
            // Expects six hex digits after an optional '#'; a shorter string makes Substring
            // throw.
            hex = hex.TrimStart('#');
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            // Excel uses BGR packed into an integer
            return System.Drawing.ColorTranslator.ToOle(
                System.Drawing.Color.FromArgb(r, g, b));
        }

        /// <summary>
        /// Returns DateTime.MinValue as a "no date" sentinel, which Build tests for. Doubles are
        /// read as OLE Automation serial dates, and other values are parsed as text using the
        /// current culture.
        /// </summary>
        private static DateTime ToDate(object v)
        {
            if (v == null) return DateTime.MinValue;
            if (v is double d) return DateTime.FromOADate(d);
            if (DateTime.TryParse(v.ToString(), out var parsed)) return parsed;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Every failure path reports through this result instead of throwing.
        /// </summary>
        private static ChartBuildResult Fail(string msg)
            => new ChartBuildResult { Success = false, Error = msg };
    }
}
