/*
 * Exercises the UI project's chart code without showing any window: custom chart builders looked
 * up by display name in ChartBuilderRegistry, the shared ChartStyler, and ExcelChartWriter pushing
 * a DuckDB aggregate into a workbook. Each test creates its own Excel Application and workbook,
 * types data into cells, builds a chart, then reads back chart type, series names, category labels
 * and values. Series values come back as object arrays and are compared either as doubles or as
 * text joined in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DuckDB.NET.Data;
using Microsoft.Office.Core;
using XLRaterCore.Analytics;
using XLRaterUI.ChartBuilders;
using XLRaterUI.Forms;
using XLRaterUI.Panels;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Tests
{
    // XLRaterUI's chart jobs through their non-visual code, on the Excel stand-in (WPF does not run under Mono).
    public class UiTests
    {
        [Fact]
        public void CustomChartGallery_GanttFromRegistryBuildsStackedBarsOfOffsetsAndDurations()
        {
            // A fresh application per test means no workbook state is shared, so this class needs
            // no test collection.
            var app = new Excel.Application();
            var wb = app.Workbooks.Add();
            Excel.Worksheet sheet = wb.Worksheets[1];
            // Each row is a task, its start and its end.
            sheet.Range["A1:C3"].Value2 = new object[,]
            {
                { "Design", new DateTime(2026, 1, 1), new DateTime(2026, 1, 10) },
                { "Build", new DateTime(2026, 1, 8), new DateTime(2026, 2, 5) },
                { "Test", new DateTime(2026, 2, 1), new DateTime(2026, 2, 15) }
            };

            var builder = ChartBuilderRegistry.FindByName("Gantt Chart");
            // Build takes the source range, the sheet to draw on, the anchor cell and the colours,
            // and reports failure through Success and Error, which the assert shows as its
            // message.
            var result = builder.Build(sheet.Range["A1:C3"], sheet, "E2", ChartColourOptions.Default);

            Assert.True(result.Success, result.Error);
            Assert.Equal(Excel.XlChartType.xlBarStacked, result.Chart.ChartType);
            var series = ((Excel.SeriesCollection)result.Chart.SeriesCollection()).Cast<Excel.Series>().ToList();
            // The Start Offset series is stacked first and its fill hidden, so only the Duration
            // bars show, floating at each task's start.
            Assert.Equal(new[] { "Start Offset", "Duration" }, series.Select(s => s.Name));
            // last task first, so the first task is drawn at the top
            Assert.Equal(new object[] { "Test", "Build", "Design" }, (object[])series[1].XValues);
            // Offsets count days from the earliest start: Test begins 31 days after Design, Build
            // 7 days after, Design at 0.
            Assert.Equal(new object[] { 31.0, 7.0, 0.0 }, (object[])series[0].Values);
            // Durations count both ends: Design's end is 9 days after its start and charts as 10,
            // Build 28 as 29, Test 14 as 15.
            Assert.Equal(new object[] { 15.0, 29.0, 10.0 }, (object[])series[1].Values);
            Assert.Equal(MsoTriState.msoFalse, series[0].Format.Fill.Visible);

            // The chart's frame is placed with its top-left corner on the anchor cell E2.
            Excel.ChartObject frame = sheet.ChartObjects(1);
            Assert.Same(result.Chart, frame.Chart);
            Assert.Equal(sheet.Range["E2"].Left, frame.Left);
            Assert.Equal(sheet.Range["E2"].Top, frame.Top);
            // The builder keeps its derived numbers on a very hidden staging sheet named after the
            // chart type.
            Excel.Worksheet staging = wb.Worksheets["XLPP_Stg_Gantt"];
            Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, staging.Visible);
        }

        [Theory]
        [InlineData("Variance Chart", "Variance", "Q1,Q2,Q3", "5000,-8000,5000")]
        [InlineData("Tornado Chart", "2023,2024", "Product C,Product B,Product A", "-5800,-3100,-4200")]
        [InlineData("Stream Graph", "Product 1,Product 2,Product 3", "1,3,5", "8200,6400,8100")]
        [InlineData("Bullet Graph", "Zone1_Poor,Zone2_Sat,Zone3_Good,Actual,Target", "Metric", "200")]
        [InlineData("Progress Circle Chart", "Series1", "Progress,Remainder", "72,28")]
        public void CustomChartGallery_ChartsEachBuildersExampleLayoutSelectedWithItsHeader(string name, string seriesNames,
            string firstXValues, string firstValues)
        {
            var app = new Excel.Application();
            Excel.Worksheet sheet = app.Workbooks.Add().Worksheets[1];
            var builder = ChartBuilderRegistry.FindByName(name);
            // the example as the screen shows it, typed into the sheet (Progress Circle: its Actual / Target form)
            var rows = builder.DataRequirement.ExampleLayout.Split(new[] { "— or —\n" }, StringSplitOptions.None).Last()
                .Split('\n').Select(l => l.Split('|').Select(c => c.Trim()).ToArray()).ToArray();
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cells[r + 1, c + 1].Value2 = rows[r][c];

            // The range covers every typed row and the first row's width, header included.
            var result = builder.Build(sheet.Range["A1"].Resize[rows.Length, rows[0].Length], sheet, "H2", ChartColourOptions.Default);

            Assert.True(result.Success, result.Error);
            var series = ((Excel.SeriesCollection)result.Chart.SeriesCollection()).Cast<Excel.Series>().ToList();
            // The invariant culture keeps negative and decimal values formatted the same whatever
            // the machine's locale.
            string Text(object values) => string.Join(",", ((object[])values).Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
            Assert.Equal(seriesNames, string.Join(",", series.Select(s => s.Name)));
            Assert.Equal(firstXValues, Text(series[0].XValues));
            Assert.Equal(firstValues, Text(series[0].Values));
        }

        [Fact]
        public void CustomChartGallery_TornadoWithoutAHeaderRowChartsItsFirstRowToo()
        {
            var app = new Excel.Application();
            Excel.Worksheet sheet = app.Workbooks.Add().Worksheets[1];
            // No header row here, so both rows are data.
            sheet.Range["A1:C2"].Value2 = new object[,] { { "Product A", 4200.0, 5100.0 }, { "Product B", 3100.0, 2900.0 } };

            var result = ChartBuilderRegistry.FindByName("Tornado Chart").Build(sheet.Range["A1:C2"], sheet, "E2", ChartColourOptions.Default);

            Assert.True(result.Success, result.Error);
            var series = ((Excel.SeriesCollection)result.Chart.SeriesCollection()).Cast<Excel.Series>().ToList();
            // Both products are charted, in reverse order as in the Gantt chart.
            Assert.Equal(new object[] { "Product B", "Product A" }, (object[])series[0].XValues);
        }

        [Fact]
        public void CustomChartGallery_WaterfallOfThreeRowsStacksBaseIncreaseDecreaseAndTotal()
        {
            var app = new Excel.Application();
            Excel.Worksheet sheet = app.Workbooks.Add().Worksheets[1];
            // Column C flags total rows with TRUE; Sales is unflagged.
            sheet.Range["A1:C3"].Value2 = new object[,] { { "Start", 1000.0, "TRUE" }, { "Sales", 450.0, null }, { "End", 1450.0, "TRUE" } };

            var result = ChartBuilderRegistry.FindByName("Waterfall Chart").Build(sheet.Range["A1:C3"], sheet, "E2", ChartColourOptions.Default);

            Assert.True(result.Success, result.Error);
            var series = ((Excel.SeriesCollection)result.Chart.SeriesCollection()).Cast<Excel.Series>().ToList();
            Assert.Equal(new[] { "Base", "Increase", "Decrease", "Total" }, series.Select(s => s.Name));
            // Base is the stack under the floating bars: 0 for the total rows, and 1000 under
            // Sales, the running total it rises from.
            Assert.Equal(new object[] { 0.0, 1000.0, 0.0 }, (object[])series[0].Values);
            // Total carries each flagged row's own value, 1000 and 1450, and 0 for Sales.
            Assert.Equal(new object[] { 1000.0, 0.0, 1450.0 }, (object[])series[3].Values);
        }

        [Fact]
        public void ChartStyler_HonoursLegendGridlineLabelGreyscaleAndOrientationOptions()
        {
            var app = new Excel.Application();
            var wb = app.Workbooks.Add();
            Excel.Worksheet sheet = wb.Worksheets[1];
            sheet.Range["A1:C3"].Value2 = new object[,] { { "Month", "Plan", "Actual" }, { "Jan", 1, 2 }, { "Feb", 3, 4 } };
            // A fresh chart for each styling run keeps the two sets of options from affecting each
            // other.
            Excel.Chart Chart()
            {
                Excel.ChartObjects frames = sheet.ChartObjects();
                var chart = frames.Add(0, 0, 300, 200).Chart;
                chart.SetSourceData(sheet.Range["A1:C3"]);
                return chart;
            }
            Excel.Axis Axis(Excel.Chart c, Excel.XlAxisType t) => c.Axes(t, Excel.XlAxisGroup.xlPrimary);
            List<Excel.Series> Series(Excel.Chart c) => ((Excel.SeriesCollection)c.SeriesCollection()).Cast<Excel.Series>().ToList();

            var styled = Chart();
            // Every option here is set against the default.
            ChartStyler.ApplyBaseStyle(styled, "Styled", ChartColourOptions.Default, showLegend: false,
                showMajorGridlines: false, hasDataLabels: true, greyscale: true, isHorizontal: true, useCategoryAsX: true);

            Assert.False(styled.HasLegend);
            Assert.False(Axis(styled, Excel.XlAxisType.xlValue).HasMajorGridlines);
            // Horizontal orientation shows the value axis line, hides the category axis line and
            // lays its tick labels flat.
            Assert.Equal(MsoTriState.msoTrue, Axis(styled, Excel.XlAxisType.xlValue).Format.Line.Visible);
            Assert.Equal(MsoTriState.msoFalse, Axis(styled, Excel.XlAxisType.xlCategory).Format.Line.Visible);
            Assert.Equal(Excel.XlTickLabelOrientation.xlTickLabelOrientationHorizontal,
                Axis(styled, Excel.XlAxisType.xlCategory).TickLabels.Orientation);
            Assert.All(Series(styled), s => Assert.True(s.HasDataLabels));
            var greys = Series(styled).Select(s => ColorTranslator.FromOle(s.Format.Fill.ForeColor.RGB)).ToList();
            // Greyscale gives equal red, green and blue channels, with a distinct shade per series
            // so they stay apart.
            Assert.All(greys, c => Assert.True(c.R == c.G && c.G == c.B));
            Assert.NotEqual(greys[0], greys[1]);

            // without the options the styler keeps the legend, draws gridlines and leaves the series alone
            var plain = Chart();
            // Only the required arguments, so every option takes its default.
            ChartStyler.ApplyBaseStyle(plain, "Plain", ChartColourOptions.Default);
            Assert.True(plain.HasLegend);
            Assert.True(Axis(plain, Excel.XlAxisType.xlValue).HasMajorGridlines);
            Assert.All(Series(plain), s => Assert.False(s.HasDataLabels));
            // The fill colour of an unstyled series stays 0.
            Assert.Equal(0, Series(plain)[0].Format.Fill.ForeColor.RGB);
        }

        [Fact]
        public void ChartBuilderPushToExcel_WritesTheDuckDbAggregateAndChartsIt()
        {
            var app = new Excel.Application();
            app.Workbooks.Add();
            // An in-memory DuckDB database lives only as long as this connection.
            using (var conn = new DuckDBConnection("DataSource=:memory:"))
            {
                conn.Open();
                var executor = new NativeDuckDbExecutor(conn);
                // Amounts are loaded as strings, yet they come out summed as the numbers 30 and 5.
                executor.LoadRows("sales", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { ["region"] = "South", ["amount"] = "5" },
                    new Dictionary<string, object> { ["region"] = "North", ["amount"] = "10" },
                    new Dictionary<string, object> { ["region"] = "North", ["amount"] = "20" }
                });

                for (int push = 0; push < 2; push++)   // pushed twice: the chart sheet of that name is reused
                    ExcelChartWriter.Write(app, executor, new ChartConfig
                    {
                        Table = "sales", ChartType = "line", XColumn = "region", YColumn = "amount"
                    });
            }

            Excel.Worksheet data = app.ActiveWorkbook.Worksheets["XL_ChartData_Temp"];
            object[,] cells = data.Range["A1:B3"].Value2;
            // North sums 10 + 20 = 30 and South 5; rows are ordered by region under a header of
            // the two column names.
            Assert.Equal(new object[] { "region", "amount", "North", 30.0, "South", 5.0 }, cells.Cast<object>());
            Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, data.Visible);

            var chart = app.ActiveChart;
            // Two pushes leave one chart sheet, named after the chart type.
            Assert.Equal(1, app.ActiveWorkbook.Charts.Count);
            Assert.Equal("XL_Chart_line", chart.Name);
            Assert.Equal(Excel.XlChartType.xlLine, chart.ChartType);
            // The title is built as the Y column "by" the X column.
            Assert.Equal("amount by region", chart.ChartTitle.Text);
            Excel.Series series = chart.SeriesCollection(1);
            Assert.Equal("amount", series.Name);
            Assert.Equal(new object[] { 30.0, 5.0 }, (object[])series.Values);

            using (var conn = new DuckDBConnection("DataSource=:memory:"))
            {
                conn.Open();
                var executor = new NativeDuckDbExecutor(conn);
                executor.LoadRows("sales", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { ["region"] = "North", ["quarter"] = "Q1", ["amount"] = "10" },
                    new Dictionary<string, object> { ["region"] = "North", ["quarter"] = "Q2", ["amount"] = "20" },
                    new Dictionary<string, object> { ["region"] = "South", ["quarter"] = "Q1", ["amount"] = "5" }
                });
                // With a Series column the aggregate is split into one chart series per quarter.
                ExcelChartWriter.Write(app, executor, new ChartConfig
                {
                    Table = "sales", ChartType = "line", XColumn = "region", YColumn = "amount", Series = "quarter"
                });
            }
            var bySeries = ((Excel.SeriesCollection)app.ActiveChart.SeriesCollection()).Cast<Excel.Series>().ToList();
            // Series order is not fixed, so the names are sorted before comparing.
            Assert.Equal(new[] { "Q1", "Q2" }, bySeries.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(new object[] { "North", "South" }, (object[])bySeries[0].XValues);
            // Q1 holds North's 10 and South's 5 over the shared categories North and South.
            Assert.Equal(new object[] { 10.0, 5.0 }, (object[])bySeries.Single(s => s.Name == "Q1").Values);
        }
    }
}
