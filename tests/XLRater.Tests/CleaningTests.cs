/*
 * Tests CleaningOrchestrator in preview and apply modes with column strategies meant for DuckDB
 * and for the bundled Python runner, the Python CSV-to-Parquet ingest and its cache, and
 * FuzzyDuplicateEngine's scores and sheet actions. Rows and Actions build fresh data for each
 * call, so a test that reverses or changes them cannot affect another. The Python tests need
 * python-embed and python-scripts beside the test binaries. The last fuzzy test drives a workbook
 * through the Excel interop types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using XLRaterContracts.Models.Cleaning;
using XLRaterCore.Analytics;
using XLRaterCore.Cleaning;
using XLRaterCore.Python;
using XLRaterCore.Recommendations;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Tests
{
    public class CleaningTests
    {
        // Price has an outlier (900) for DuckDB's IQR/median; Qty a gap for Python's KNN imputer.
        private static List<Dictionary<string, object>> Rows()
        {
            // Row index comes first and column second: column 0 is Price and column 1 is Qty, so
            // index 2 holds the missing Qty and index 7 the 900 price.
            double?[,] v = { { 10, 1 }, { 11, 2 }, { 12, null }, { 13, 4 }, { 14, 5 }, { 15, 6 }, { 16, 7 }, { 900, 8 } };
            // Boxing a double? that has no value gives null, so the gap reaches the cleaners as a
            // null entry rather than as zero.
            return Enumerable.Range(0, v.GetLength(0)).Select(r => new Dictionary<string, object>
            {
                ["Price"] = v[r, 0], ["Qty"] = (object)v[r, 1]
            }).ToList();
        }

        private static List<ColumnCleaningRecommendation> Actions() => new List<ColumnCleaningRecommendation>
        {
            new ColumnCleaningRecommendation { ColumnName = "Price", IsSelected = true,
                SelectedOutlierStrategy = CleaningStrategy.IqrReplaceMedian },
            new ColumnCleaningRecommendation { ColumnName = "Qty", IsSelected = true,
                SelectedStrategy = CleaningStrategy.KnnImputation }
        };

        // The bundled Python as XLRater.ML.PythonLocator finds it beside the program
        private static IPythonRunner Python()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            return new PythonRunner(Path.Combine(dir, "python-embed", "python.exe"), Path.Combine(dir, "python-scripts"));
        }

        [Fact]
        public async System.Threading.Tasks.Task Orchestrator_previews_duckdb_and_python_changes_without_cleaning()
        {
            var result = await new CleaningOrchestrator(Python())
                .RunAsync(Rows(), Actions(), null, CleaningMode.Preview);

            Assert.True(result.IsSuccess, result.Error);
            Assert.Null(result.CleanedData);
            Assert.Equal(2, result.Preview.RowsChanged);
            // Preview row numbers count the header as row 1, so data index 7 (the 900) is reported
            // as row 9 and index 2 (the gap) as row 4.
            var outlier = result.Preview.Samples.Single(s => s.Row == 9).Changes["Price"];
            Assert.Equal(900.0, Convert.ToDouble(outlier.Before));
            Assert.Equal(13.0, Convert.ToDouble(outlier.After));   // median of the other prices
            // The expected 4 holds only if the outlier is replaced before imputing: with 900
            // turned into 13, the five prices nearest to 12 are 11, 13, 13, 10 and 14, whose Qty
            // values 2, 4, 8, 1 and 5 average 4, while with 900 still in place the fifth neighbour
            // would be 15 and the mean 3.6.
            var gap = result.Preview.Samples.Single(s => s.Row == 4).Changes["Qty"];
            Assert.Null(gap.Before);
            Assert.Equal(4.0, Convert.ToDouble(gap.After));        // mean Qty of the 5 nearest prices

            // an IQR remove drops the outlier's row (here the first); the rows after it are still matched to their own
            var reversed = Rows(); reversed.Reverse();
            var removeAndFill = new List<ColumnCleaningRecommendation> {
                new ColumnCleaningRecommendation { ColumnName = "Price", IsSelected = true, SelectedOutlierStrategy = CleaningStrategy.IqrRemove },
                new ColumnCleaningRecommendation { ColumnName = "Qty", IsSelected = true, SelectedStrategy = CleaningStrategy.Median } };
            var removed = await new CleaningOrchestrator(Python()).RunAsync(reversed, removeAndFill, null, CleaningMode.Preview);
            // The same request goes through the orchestrator and straight through
            // DuckDbCleaningEngine, so IqrRemove and Median must run without Python and both paths
            // must number samples alike.
            using (var engine = new DuckDbCleaningEngine())
                foreach (var preview in new[] { removed.Preview, engine.Execute(reversed, removeAndFill, CleaningMode.Preview).Preview })
                {
                    // After reversing, the 900 is index 0 and the gap index 5; the removed row
                    // leaves no sample of its own, and the gap is reported as row 7, where
                    // renumbering the rows after the removal would give row 6.
                    var only = Assert.Single(preview.Samples);
                    Assert.Equal(7, only.Row);
                    Assert.Equal(new[] { "Qty" }, only.Changes.Keys);
                }
        }

        [Fact]
        public async System.Threading.Tasks.Task Orchestrator_sends_a_python_outlier_strategy_to_the_imputer()
        {
            // Only Price carries a strategy here; the assertion checks the 900 at data index 7,
            // which must come back as 16, the highest of the other prices.
            var lof = new ColumnCleaningRecommendation { ColumnName = "Price", IsSelected = true,
                SelectedOutlierStrategy = CleaningStrategy.LofClip };
            var result = await new CleaningOrchestrator(Python())
                .RunAsync(Rows(), new List<ColumnCleaningRecommendation> { lof }, null, CleaningMode.Apply);

            Assert.True(result.IsSuccess, result.Error);
            Assert.Equal(16.0, Convert.ToDouble(result.CleanedData.Rows[7][result.CleanedData.Columns.IndexOf("Price")]));
        }

        [Fact]
        public async System.Threading.Tasks.Task Orchestrator_applies_duckdb_then_python_strategies()
        {
            var result = await new CleaningOrchestrator(Python())
                .RunAsync(Rows(), Actions(), null, CleaningMode.Apply);

            Assert.True(result.IsSuccess, result.Error);
            var data = result.CleanedData;
            int price = data.Columns.IndexOf("Price"), qty = data.Columns.IndexOf("Qty");
            // CleanedData rows are zero-based with no header row, unlike preview row numbers, so
            // index 7 is the former 900 and index 2 the former gap.
            Assert.Equal(13.0, Convert.ToDouble(data.Rows[7][price]));
            Assert.Equal(4.0, Convert.ToDouble(data.Rows[2][qty]));
            Assert.Equal(0, result.Metrics.MissingAfter);
            Assert.True(result.Metrics.MissingBefore > 0);
        }

        [Fact]
        public async System.Threading.Tasks.Task Orchestrator_refuses_a_python_strategy_without_a_python_runtime()
        {
            // Qty's KnnImputation needs Python, so with no runner the whole run must report an
            // error.
            var result = await new CleaningOrchestrator(null)
                .RunAsync(Rows(), Actions(), null, CleaningMode.Apply);

            Assert.True(result.IsError);
        }

        [Fact]
        public void Ingest_preprocessor_turns_a_csv_into_parquet()
        {
            var dir = Path.Combine(Path.GetTempPath(), "xlr_ingest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var csv = Path.Combine(dir, "sales.csv");
            File.WriteAllText(csv, "Region,Units\nNorth,10\nSouth,7\n");

            var parquet = new PythonIngestionPreprocessor(Python(), Path.Combine(dir, "cache")).PreprocessCsv(csv);

            using var con = new DuckDB.NET.Data.DuckDBConnection("DataSource=:memory:");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT CAST(SUM(Units) AS BIGINT) FROM read_parquet('{parquet}')";
            Assert.Equal(17L, Convert.ToInt64(cmd.ExecuteScalar()));

            File.WriteAllText(csv, "Region,Units\nNorth,10\nSouth,7\nEast,5\n");
            // The rewritten CSV gains a row and its write time moves a minute ahead; a new
            // preprocessor on the same cache folder must then return Parquet summing 10 + 7 + 5 =
            // 22, so the earlier cached file is not reused.
            File.SetLastWriteTimeUtc(csv, DateTime.UtcNow.AddMinutes(1));
            parquet = new PythonIngestionPreprocessor(Python(), Path.Combine(dir, "cache")).PreprocessCsv(csv);
            cmd.CommandText = $"SELECT CAST(SUM(Units) AS BIGINT) FROM read_parquet('{parquet}')";
            Assert.Equal(22L, Convert.ToInt64(cmd.ExecuteScalar()));
            Directory.Delete(dir, true);
        }

        private static object[,] Names(params string[] names)
        {
            var data = new object[names.Length + 1, 2];
            data[0, 0] = "Name"; data[0, 1] = "City";
            for (int i = 0; i < names.Length; i++) { data[i + 1, 0] = names[i]; data[i + 1, 1] = "Leeds"; }
            return data;
        }

        [Fact]
        public void Fuzzy_engine_pairs_near_duplicates_and_not_distinct_rows()
        {
            var result = FuzzyDuplicateEngine.FindInData(
                Names("John Smith", "Mary Jones", "Jon Smith"), new List<int> { 0 }, 0.8, CancellationToken.None);

            var pair = Assert.Single(result.Pairs);
            // Row indexes count the header as row 1: the first and third names, data rows 0 and 2,
            // come back as 2 and 4, while TotalRows counts only the three data rows.
            Assert.Equal(2, pair.RowIndexA);
            Assert.Equal(4, pair.RowIndexB);
            Assert.Equal(3, result.TotalRows);
            Assert.Equal(new[] { "Name", "City" }, result.Headers);
        }

        [Fact]
        public void Fuzzy_scores_forgive_word_order_and_sound_alike_spellings()
        {
            var swapped = FuzzyDuplicateEngine.FindInData(
                Names("Smith John", "John Smith"), new List<int> { 0 }, 0, CancellationToken.None).Pairs[0].Score;
            Assert.Equal(1.0, swapped.TokenSort);
            Assert.True(swapped.Levenshtein < 0.5);

            var spelt = FuzzyDuplicateEngine.FindInData(
                Names("Smith", "Smyth"), new List<int> { 0 }, 0, CancellationToken.None).Pairs[0].Score;
            // One substitution in five letters gives 1 - 1/5 = 0.8 for Levenshtein, and both
            // spellings share the Soundex code S530.
            Assert.Equal(1.0, spelt.Soundex);
            Assert.Equal(0.8, spelt.Levenshtein, 3);
        }

        [Theory]
        [InlineData(1.0, "Exact")]
        [InlineData(0.92, "High")]
        [InlineData(0.8, "Medium")]
        [InlineData(0.5, "Low")]
        public void Fuzzy_score_label_and_colour_follow_the_composite(double each, string label)
        {
            // With all four components equal the composite must equal that value, which tests the
            // label thresholds directly; the colour is six hex digits with no leading hash.
            var score = new FuzzyScore { Levenshtein = each, JaroWinkler = each, Soundex = each, TokenSort = each };
            Assert.Equal(each, score.Composite, 3);
            Assert.Equal(label, score.Label);
            Assert.Equal(6, score.ColourHex.Length);
        }

        [Fact]
        public void Fuzzy_actions_delete_a_row_and_move_another_to_a_sheet()
        {
            var app = new Excel.Application();
            Excel.Worksheet ws = app.Workbooks.Add().Worksheets[1];
            var range = ws.Range["A1:B5"];
            range.Value2 = Names("John Smith", "Jon Smith", "Mary Jones", "Mary Jone");

            var result = FuzzyDuplicateEngine.FindInData((object[,])range.Value2, new List<int> { 0 }, 0.8, CancellationToken.None);
            Assert.Equal(2, result.Pairs.Count);
            // The pairs are sheet rows 2 with 3 and 4 with 5: the first pair deletes row 3, the
            // second moves row 4 to a sheet named Dupes.
            result.Pairs.Single(p => p.RowIndexA == 2).Action = DuplicateAction.DeleteB;
            result.Pairs.Single(p => p.RowIndexA == 4).Action = DuplicateAction.MoveAToSheet;

            FuzzyDuplicateEngine.ApplyActions(result, range, "Dupes");

            // Both rows leave the range and the rest shift up, so row 3 now holds the fifth row's
            // name and row 4 is empty; Dupes gets the header in row 1 and the moved row under it.
            Assert.Equal("John Smith", ws.Cells[2, 1].Value2);
            Assert.Equal("Mary Jone", ws.Cells[3, 1].Value2);
            Assert.Null(ws.Cells[4, 1].Value2);
            Excel.Worksheet moved = ((Excel.Workbook)ws.Parent).Worksheets["Dupes"];
            Assert.Equal("Name", moved.Cells[1, 1].Value2);
            Assert.Equal("Mary Jones", moved.Cells[2, 1].Value2);
        }
    }
}
