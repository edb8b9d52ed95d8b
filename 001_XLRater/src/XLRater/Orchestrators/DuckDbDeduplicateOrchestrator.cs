/*
 * Removes duplicate rows from an Excel range by copying it into a DuckDB table, grouping on key
 * columns and collapsing the chosen columns with one aggregate each. Run loads the range into a
 * table named after the sheet and builds the GROUP BY query. In preview it hands before and after
 * row counts to a callback; in apply it replaces the table with the grouped rows and writes them
 * back over the range. Every identifier passes through Q for quoting. WriteToExcel suspends
 * recalculation, events and screen redraw while it rewrites cells.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using XLRaterCore.Analytics;
using XLRaterCore.Runtime;
using DataTable = System.Data.DataTable;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace XLRater.Orchestrators
{
    /// <summary>
    /// Detects and removes duplicate rows from a sheet range using DuckDB GROUP BY.
    /// </summary>
    public static class DuckDbDeduplicateOrchestrator
    {
        /// <summary>
        /// Throws ArgumentException before the workbook is touched unless exactly one of preview
        /// and apply is set and at least one key column is given. The range's first row is treated
        /// as a header, since one row is subtracted from its count.
        /// </summary>
        public static void Run(
            List<string> keyColumns,
            Dictionary<string, string> aggregates,
            string sheetName,
            string rangeAddress,
            bool preview,
            bool apply,
            Action<DataTable> onPreviewResult = null)
        {
            if (preview == apply)
                throw new ArgumentException("Exactly one of preview/apply must be true.");
            if (keyColumns == null || keyColumns.Count == 0)
                throw new ArgumentException("At least one key column required.");

            Workbook workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            Worksheet sheet = (Worksheet)workbook.Worksheets[sheetName];
            Range range = sheet.Range[rangeAddress];
            var executor = DuckDbRuntime.Executor;
            string tableName = SanitizeName(sheetName);
            LoadTable(executor, tableName, range);

            string sql = BuildGroupBySql(tableName, keyColumns, aggregates);

            if (preview)
            {
                // Header excluded: a 101-row range that groups into 60 rows reports 100 original,
                // 60 after and 40 removed.
                int originalRows = range.Rows.Count - 1;
                var check = executor.Execute(sql);
                if (!check.IsSuccess) { MessageBox.Show(check.Error, "XL++ Deduplicate"); return; }

                int newRows = check.Table.Rows.Count;
                DataTable preview_result = new DataTable("DeduplicatePreview");
                preview_result.Columns.Add("Info");
                preview_result.Columns.Add("Count");
                preview_result.Rows.Add("Original rows", originalRows.ToString());
                preview_result.Rows.Add("After dedupe", newRows.ToString());
                preview_result.Rows.Add("Rows removed", (originalRows - newRows).ToString());

                // The preview table reaches the caller only through this callback.
                if (onPreviewResult != null)
                {
                    onPreviewResult(preview_result);
                    return;
                }
            }
            else
            {
                DuckDbResult applied;
                string columns;
                try
                {
                    // The original column list is read before the table is replaced, so the final
                    // SELECT returns columns in sheet order. It only succeeds when every non-key
                    // column is named in aggregates; otherwise Execute reports an error and the
                    // message box is shown.
                    columns = string.Join(", ", executor.Execute("SELECT * FROM " + Q(tableName) + " LIMIT 0").Table.Columns
                        .Cast<DataColumn>().Select(c => Q(c.ColumnName)));
                    // CREATE OR REPLACE overwrites the loaded table with the grouped rows, sorted
                    // by the first key column.
                    executor.ExecuteNonQuery("CREATE OR REPLACE TABLE " + Q(tableName) + " AS " + sql);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Deduplication failed: " + ex.Message, "XL++");
                    return;
                }
                applied = executor.Execute("SELECT " + columns + " FROM " + Q(tableName));
                if (!applied.IsSuccess) { MessageBox.Show(applied.Error, "XL++"); return; }
                WriteToExcel(applied.Table, range, sheet);
                executor.InvalidateTable(tableName);
                MessageBox.Show(String.Format("Deduplication complete. {0} rows remain.", applied.Table.Rows.Count),
                    "XL++ Remove Duplicates");
            }
        }

        /// <summary>
        /// Keys [Id] with {Amount: "sum"} give SELECT "Id", SUM("Amount") AS "Amount" FROM "T"
        /// GROUP BY "Id" ORDER BY "Id". The AS keeps each aggregated column's original name, so the
        /// apply step can select by the sheet's names.
        /// </summary>
        private static string BuildGroupBySql(string tableName, List<string> keyColumns,
            Dictionary<string, string> aggregates)
        {
            var sb = new StringBuilder();
            var selectItems = new List<string>();

            foreach (var key in keyColumns)
            {
                selectItems.Add(Q(key));
            }

            foreach (var agg in aggregates)
            {
                string func = MapAggregate(agg.Value);
                selectItems.Add(func + "(" + Q(agg.Key) + ") AS " + Q(agg.Key));
            }

            sb.Append("SELECT " + string.Join(", ", selectItems) + " ");
            sb.Append("FROM " + Q(tableName) + " ");
            sb.Append("GROUP BY " + string.Join(", ", keyColumns.Select(k => Q(k))) + " ");
            sb.Append("ORDER BY " + Q(keyColumns[0]));

            return sb.ToString();
        }

        private static string MapAggregate(string strategy)
        {
            // Matching ignores case, and null or any unknown strategy falls back to FIRST, so
            // "Mean" gives AVG and "median" gives FIRST.
            switch ((strategy ?? "first").ToLowerInvariant())
            {
                case "sum": return "SUM";
                case "avg": case "mean": return "AVG";
                case "min": return "MIN";
                case "max": return "MAX";
                case "count": return "COUNT";
                case "last": return "LAST";
                default: return "FIRST";
            }
        }

        private static void LoadTable(NativeDuckDbExecutor executor, string tableName, Range range)
        {
            executor.InvalidateTable(tableName);
            executor.LoadRows(tableName, ExcelRangeConverter.ToRows(range));
        }

        /// <summary>
        /// Clears the old range and writes the (smaller, deduplicated) result sheet starting
        /// at the range's first data row and first column. The range keeps its original row count, so any
        /// shrink leaves trailing rows that must be deleted - otherwise the source rows
        /// survive beneath the written result.
        /// </summary>
        private static void WriteToExcel(DataTable table, Range originalRange, Worksheet sheet)
        {
            var app = sheet.Application;
            // Calculation mode is saved so the finally block restores the user's setting; events
            // and screen updating are simply switched back on.
            var savedCalc = app.Calculation;
            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.Calculation = XlCalculation.xlCalculationManual;

                int writtenRows = table.Rows.Count;
                int cols = table.Columns.Count;
                // Row + 1 skips the header row, which is never cleared or rewritten.
                int firstRow = originalRange.Row + 1; // within range
                int firstCol = originalRange.Column;
                int originalDataRows = originalRange.Rows.Count - 1;

                // Fully clear the source range first.
                ((Range)sheet.Cells[firstRow, firstCol]).Resize[originalDataRows, cols].ClearContents();

                // With no rows left, the data area simply stays cleared.
                if (writtenRows == 0)
                    return;

                // Values are gathered into one 2-D array so the sheet is written with a single
                // Value2 assignment; DBNull becomes null so those cells stay blank.
                object[,] output = new object[writtenRows, cols];
                for (int r = 0; r < writtenRows; r++)
                    for (int c = 0; c < cols; c++)
                        output[r, c] = table.Rows[r][c] == DBNull.Value ? null : table.Rows[r][c];

                Range target = ((Range)sheet.Cells[firstRow, firstCol]).Resize[writtenRows, cols];
                target.Value2 = output;

                // Any source rows that survived below the written result would otherwise
                // persist beneath it, duplicating into the used range. Delete them.
                if (writtenRows < originalDataRows)
                    ((Range)sheet.Rows[string.Format("{0}:{1}", firstRow + writtenRows, firstRow + originalDataRows - 1)]).Delete();
            }
            finally
            {
                app.Calculation = savedCalc;
                app.EnableEvents = true;
                app.ScreenUpdating = true;
            }
        }

        /// <summary>
        /// Every character other than a letter, digit or underscore becomes '_', e.g. "Q1 Data"
        /// becomes "Q1_Data".
        /// </summary>
        private static string SanitizeName(string s)
            => System.Text.RegularExpressions.Regex.Replace(s, @"[^a-zA-Z0-9_]", "_");

        /// <summary>
        /// Wraps an identifier in double quotes and doubles any embedded quote, so a column named
        /// a"b becomes "a""b" in SQL.
        /// </summary>
        private static string Q(string id) => '"' + id.Replace("\"", "\"\"") + '"';
    }
}
