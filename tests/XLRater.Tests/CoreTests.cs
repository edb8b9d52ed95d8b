/*
 * Exercises XLRaterCore on a real DuckDB engine: profiling, recommendation-driven cleaning,
 * pivoting, CSV registration and workbook table detection. SalesRows builds a fresh 24-row set for
 * each call whose values are simple enough to recompute by hand, as the pivot test does for its
 * expected sum. The orchestrators, engines and executors are each used inside a using block, and
 * the temp folder is removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using XLRaterContracts.Extensions;
using XLRaterContracts.Models.Cleaning;
using XLRaterCore.Analytics;
using XLRaterCore.Cleaning;
using XLRaterCore.Profiling;
using XLRaterCore.Recommendations;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Tests
{
    /// <summary>XLRaterCore jobs on the real DuckDB engine.</summary>
    public class CoreTests
    {
        // 24 sales rows over 3 regions and 2 quarters: Sales = row number, row 3 missing, row 20 an outlier (1000).
        private static List<Dictionary<string, object>> SalesRows()
        {
            // regions[i % 3] makes rows 3, 6, 9 and so on up to 24 North, so the missing Sales
            // (row 3) is North in Q1 and the 1000 (row 20, 20 % 3 = 2) is East in Q2.
            string[] regions = { "North", "South", "East" };
            return Enumerable.Range(1, 24).Select(i => new Dictionary<string, object>
            {
                ["Region"] = regions[i % 3],
                ["Quarter"] = i <= 12 ? "Q1" : "Q2",
                ["Sales"] = i == 3 ? null : i == 20 ? 1000.0 : (object)(double)i
            }).ToList();
        }

        [Fact]
        public async System.Threading.Tasks.Task Profile_reports_types_missing_values_outliers_and_roles()
        {
            using (var orchestrator = new DataProfileOrchestrator())
            {
                var profile = await orchestrator.RunAsync(SalesRows(), "sales");

                // The 1000 among values 1 to 24 must show up in the IQR outlier count and in a
                // quality issue starting "Sales:"; numeric Sales must take the Measure role and
                // the text Region the Category role.
                Assert.Equal(24, profile.Dataset.Rows);
                Assert.Equal(3, profile.Dataset.Columns);
                var sales = profile.Columns.Single(c => c.Name == "Sales");
                Assert.True(sales.IsNumeric());
                Assert.Equal(1, sales.Nulls);
                Assert.True(sales.OutliersIQR >= 1);
                Assert.Equal("Measure", sales.Role);
                Assert.Equal("Category", profile.Columns.Single(c => c.Name == "Region").Role);
                Assert.Contains(profile.Quality.Issues, i => i.StartsWith("Sales:") && i.Contains("outliers"));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task Profile_counts_one_blank_in_25000_rows_as_one_null()
        {
            using (var orchestrator = new DataProfileOrchestrator())
            {
                // One blank among 25,000 rows: the profile must report exactly 1 null and 24,999
                // non-nulls for Product, so the counts cover every row.
                var rows = Enumerable.Range(1, 25000).Select(i => new Dictionary<string, object>
                    { ["Product"] = i == 5 ? null : "Apple", ["Qty"] = (double)i }).ToList();
                var product = (await orchestrator.RunAsync(rows, "blank")).Columns.Single(c => c.Name == "Product");

                Assert.Equal(1, product.Nulls);
                Assert.Equal(24999, product.NonNulls);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task Recommended_cleaning_fills_the_gap_and_tames_the_outlier()
        {
            var rows = SalesRows();
            List<ColumnCleaningRecommendation> recs;
            // The builder's output goes straight to the engine, so whatever strategies it picks
            // for Sales must leave all 24 values present and below 1000.
            using (var orchestrator = new DataProfileOrchestrator())
                recs = CleaningRecommendationBuilder.Build(await orchestrator.RunAsync(rows, "sales"));

            var sales = recs.Single(r => r.ColumnName == "Sales");
            Assert.True(sales.IsSelected);

            using (var engine = new DuckDbCleaningEngine())
            {
                var result = engine.Execute(rows, recs, CleaningMode.Apply);

                Assert.True(result.IsSuccess, result.Error);
                int col = result.CleanedData.Columns.IndexOf("Sales");
                var values = result.CleanedData.Rows.Select(r => r[col]).ToList();
                Assert.Equal(24, values.Count);
                Assert.DoesNotContain(null, values);
                Assert.True(values.Max(Convert.ToDouble) < 1000);
            }

            using (var engine = new DuckDbCleaningEngine())
            {
                var names = engine.Execute(
                    new List<Dictionary<string, object>> { new Dictionary<string, object> { ["Name"] = "ann   lee  smith" } },
                    new List<ColumnCleaningRecommendation> { new ColumnCleaningRecommendation
                        { ColumnName = "Name", IsSelected = true, SelectedStrategy = CleaningStrategy.TextClean } },
                    CleaningMode.Apply);

                Assert.True(names.IsSuccess, names.Error);
                // Runs of spaces collapse to one, and only the value's first letter is raised, not
                // each word's.
                Assert.Equal("Ann lee smith", names.CleanedData.Rows[0][0]);
            }
        }

        [Fact]
        public void Pivot_spreads_the_column_field_and_sums_per_row_field()
        {
            using (var executor = new NativeDuckDbExecutor(":memory:"))
            {
                var rows = SalesRows();
                executor.LoadRows("sales", rows);
                // With Quarter as the column field each Region row spreads into one column per
                // quarter; the Q2 column is found by a name containing Q2, since only that part of
                // its name is relied on.
                var result = DuckDbPivotEngine.Execute(executor, new DuckDbPivotEngine.PivotRequest
                {
                    TableName = "sales",
                    RowFields = { "Region" },
                    ColumnField = "Quarter",
                    Values = { new DuckDbPivotEngine.ValueField { Field = "Sales", Aggregation = "SUM" } }
                });

                Assert.True(result.IsSuccess, result.Error);
                Assert.Equal(3, result.Table.Rows.Count);
                var north = result.Table.Rows.Cast<System.Data.DataRow>().Single(r => (string)r["Region"] == "North");
                var q2Column = result.Table.Columns.Cast<System.Data.DataColumn>().Single(c => c.ColumnName.Contains("Q2"));
                // North's Q2 rows are 15, 18, 21 and 24, so expected is 78; North's null is row 3
                // in Q1, so the ?? 0 does not change the sum.
                double expected = rows.Where(r => (string)r["Region"] == "North" && (string)r["Quarter"] == "Q2")
                                      .Sum(r => (double?)r["Sales"] ?? 0);
                Assert.Equal(expected, Convert.ToDouble(north[q2Column]));

                // Late is true where Sales exceeds 12, which for North is exactly its Q2 rows, so
                // the column true_Sales, named from the column value and the value field, must
                // also hold 78.
                var calc = DuckDbPivotEngine.Execute(executor, new DuckDbPivotEngine.PivotRequest
                {
                    TableName = "sales",
                    RowFields = { "Region" },
                    ColumnField = "Late",
                    CalcFields = { new DuckDbPivotEngine.CalcField { Name = "Late", Expression = "\"Sales\" > 12" } },
                    Values = { new DuckDbPivotEngine.ValueField { Field = "Sales", Aggregation = "SUM" } }
                });

                Assert.True(calc.IsSuccess, calc.Error);
                var lateNorth = calc.Table.Rows.Cast<System.Data.DataRow>().Single(r => (string)r["Region"] == "North");
                Assert.Equal(expected, Convert.ToDouble(lateNorth["true_Sales"]));

                executor.LoadRows("Regional Sales", rows);   // a sheet's name, with a space and capitals
                // With no column field this is a plain grouping, and a table name with a space and
                // capitals must still resolve, giving one row per region.
                var grouped = DuckDbPivotEngine.Execute(executor, new DuckDbPivotEngine.PivotRequest
                {
                    TableName = "Regional Sales",
                    RowFields = { "Region" },
                    Values = { new DuckDbPivotEngine.ValueField { Field = "Sales", Aggregation = "SUM" } }
                });
                Assert.True(grouped.IsSuccess, grouped.Error);
                Assert.Equal(3, grouped.Table.Rows.Count);
            }
        }

        [Fact]
        public void Registered_csv_is_queryable_and_a_second_registration_of_the_name_is_ignored()
        {
            string dir = Path.Combine(Path.GetTempPath(), "xlrater-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string first = Path.Combine(dir, "prices.csv"), second = Path.Combine(dir, "other.csv");
                File.WriteAllText(first, "item,amount\na,1.5\nb,2.5\n");
                File.WriteAllText(second, "item,amount\nz,100\n");

                var registry = new DuckDbTableRegistry();
                // The second name differs only by case and must be ignored rather than replace the
                // first, so the query sees 1.5 + 2.5 = 4.0 over 2 rows and never the 100.
                registry.RegisterCsv("prices", first);
                registry.RegisterCsv("PRICES", second);
                Assert.Single(registry.Tables);

                using (var executor = new NativeDuckDbExecutor(":memory:"))
                {
                    // Priming makes the registered CSV queryable by its name on the executor's
                    // connection.
                    registry.PrimeIntoExecutor(executor);
                    var result = executor.Execute("SELECT SUM(amount) AS total, COUNT(*) AS n FROM prices");
                    Assert.True(result.IsSuccess, result.Error);
                    Assert.Equal(4.0, Convert.ToDouble(result.Table.Rows[0]["total"]));
                    Assert.Equal(2L, Convert.ToInt64(result.Table.Rows[0]["n"]));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Workbook_tables_are_detected_and_registered_per_visible_sheet()
        {
            var app = new Excel.Application();
            var wb = app.Workbooks.Add();
            Excel.Worksheet sheet = wb.Worksheets[1];
            sheet.Name = "Q1 Sales";
            // The header sits at B2 rather than A1, so detection must find a table that does not
            // start in the corner.
            sheet.Range["B2", "C2"].Value2 = new object[,] { { "Region", "Amount" } };
            sheet.Range["B3", "C5"].Value2 = new object[,] { { "North", 10.0 }, { "South", "(2.5)" }, { "East", "1,200" } };
            Excel.Worksheet config = wb.Worksheets.Add(After: sheet);
            config.Name = "XL_Input";
            // This sheet's Key/Value block must not be registered: Single below expects only the
            // sales table.
            config.Range["A1", "B4"].Value2 = new object[,] { { "Key", "Value" }, { "a", "1" }, { "b", "2" }, { "c", "3" } };

            var registry = new DuckDbTableRegistry();
            ExcelAutoRegistrar.RegisterWorkbook(app, registry);

            var table = Assert.Single(registry.Tables);
            // The name is the sheet name with its space turned into an underscore, followed by
            // _table_ and the table's number.
            Assert.Equal("Q1_Sales_table_1", table.Name);
            var rows = (List<Dictionary<string, object>>)table.Source;
            Assert.Equal(3, rows.Count);
            // Text amounts are converted: "(2.5)" becomes -2.5 and "1,200" becomes 1200, next to
            // the plain 10.
            Assert.Equal(new object[] { 10.0, -2.5, 1200.0 }, rows.Select(r => r["Amount"]).ToArray());
            // the AI deck agent's prompt names tables SheetName_table_N; WorkbookContextBuilder maps them back to sheets
            var schema = XLRaterCore.AI.WorkbookContextBuilder.BuildFromTableNames(app, new List<string> { table.Name });
            Assert.Equal(new[] { "Q1 Sales" }, schema.Sheets.Select(s => s.SheetName));
        }
    }
}
