/*
 * Turns a ChartConfig into a native Excel chart. BuildSql writes an aggregate query, the DuckDB
 * executor runs it, and PivotSeries widens the result when a series column is given. The rows are
 * then written to a very hidden data worksheet that is reused on every call. A chart sheet named
 * after the chart type is created or reused, bound to that data, titled and activated. Query
 * failure and empty results both throw, before anything in the workbook is changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Excel = Microsoft.Office.Interop.Excel;
using XLRaterCore.Analytics;
using XLRaterUI.Panels;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Executes a SQL query via DuckDB and writes results directly to a native
    /// Excel Chart object using Excel Interop.
    /// </summary>
    public static class ExcelChartWriter
    {
        /// <summary>
        /// Order matters: the data sheet has to be filled before SetSourceData binds the chart to
        /// its range. Repeated calls overwrite both the data sheet and any chart sheet of the same
        /// type.
        /// </summary>
        public static void Write(
            Excel.Application        excel,
            NativeDuckDbExecutor     executor,
            ChartConfig              config)
        {
            string sql    = BuildSql(config);
            var    result = executor.Execute(sql);

            // Throws with the executor's error text, so the caller can report it.
            if (!result.IsSuccess)
                throw new Exception($"Query failed: {result.Error}");

            // A result with no rows is rejected here, because an empty range cannot back a chart.
            DataTable table = result.Table;
            if (table.Rows.Count == 0)
                throw new Exception("No data returned for chart.");

            // The pivot only applies when a series is set, because only then does BuildSql return
            // three columns (x, series, value).
            if (!string.IsNullOrWhiteSpace(config.Series))
                table = PivotSeries(table);

            // 1. Prepare hidden worksheet
            Excel.Workbook workbook = excel.ActiveWorkbook;
            // Fixed name, so every chart writes into this same sheet. Cells.Clear below removes
            // the previous chart's data.
            string sheetName = "XL_ChartData_Temp";
            Excel.Worksheet wsData = null;

            foreach (Excel.Worksheet ws in workbook.Worksheets)
            {
                if (ws.Name == sheetName)
                {
                    wsData = ws;
                    break;
                }
            }

            if (wsData == null)
            {
                // Added after the last worksheet when it does not exist yet.
                wsData = workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]) as Excel.Worksheet;
                wsData.Name = sheetName;
            }

            wsData.Cells.Clear();

            int rows = table.Rows.Count;
            int cols = table.Columns.Count;

            // Write Headers
            object[,] headers = new object[1, cols];
            // Headers come from Caption. For pivoted tables, the series name is stored there
            // rather than in ColumnName.
            for (int c = 0; c < cols; c++)
            {
                headers[0, c] = table.Columns[c].Caption;
            }
            // Writing a whole 2-D array through Value2 takes one COM call per block instead of one
            // per cell.
            wsData.Cells[1, 1].Resize(1, cols).Value2 = headers;

            // Write Data
            object[,] dataArray = new object[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // DBNull is turned into null so that the cell stays empty instead of receiving
                    // a DBNull object.
                    dataArray[r, c] = table.Rows[r][c] == DBNull.Value ? null : table.Rows[r][c];
                }
            }
            wsData.Cells[2, 1].Resize(rows, cols).Value2 = dataArray;

            // 2. Build Excel Chart
            Excel.Range chartRange = wsData.Cells[1, 1].Resize(rows + 1, cols);

            // Names the chart sheet after the chart type, so for example every "line" request
            // reuses the same XL_Chart_line sheet.
            string chartName = SanitiseName($"XL_Chart_{config.ChartType}");
            Excel.Chart xlChart = null;

            // Reuse an existing chart sheet with the same name
            foreach (var obj in workbook.Sheets)
            {
                if (obj is Excel.Chart ch && ch.Name == chartName)
                {
                    xlChart = ch;
                    break;
                }
            }

            if (xlChart == null)
            {
                // Only charts are checked for a name match, so a new chart sheet is added after
                // the last worksheet when none matches.
                xlChart = workbook.Charts.Add(After: workbook.Worksheets[workbook.Worksheets.Count]) as Excel.Chart;
            }

            xlChart.Name = chartName;
            xlChart.ChartType = MapChartType(config.ChartType);
            // The range covers rows + 1 rows: the header row plus the data. Excel reads the series
            // names from the header row.
            xlChart.SetSourceData(chartRange, Type.Missing);

            // Set Title
            if (xlChart.HasTitle)
            {
                // Any existing title is deleted before one is set again, so a reused chart gets a
                // fresh title.
                xlChart.ChartTitle.Delete();
            }
            xlChart.HasTitle = true;
            // With no title configured, the fallback is "Y by X", for example "Amount by Region".
            string title = !string.IsNullOrWhiteSpace(config.Title) ? config.Title : $"{config.YColumn} by {config.XColumn}";
            xlChart.ChartTitle.Text = title;

            xlChart.Activate();

            // Keep data sheet hidden
            wsData.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
        }

        /// <summary>
        /// Identifiers are wrapped in double quotes, with any embedded quote doubled. Filter is
        /// appended as raw SQL after WHERE. Example: table sales, x Region and y Amount give SELECT
        /// "Region", SUM(TRY_CAST("Amount" AS DOUBLE)) AS "Amount" FROM "sales" GROUP BY "Region"
        /// ORDER BY "Region".
        /// </summary>
        private static string BuildSql(ChartConfig cfg)
        {
            string tbl  = cfg.Table.Replace("\"", "\"\"");
            string xCol = cfg.XColumn.Replace("\"", "\"\"");
            string yCol = cfg.YColumn.Replace("\"", "\"\"");

            if (!string.IsNullOrWhiteSpace(cfg.Series))
            {
                string sCol = cfg.Series.Replace("\"", "\"\"");
                // TRY_CAST gives NULL for values that are not numeric, and SUM skips NULLs, so
                // text in the y column does not make the query fail.
                string sql  = $"SELECT \"{xCol}\", \"{sCol}\", SUM(TRY_CAST(\"{yCol}\" AS DOUBLE)) AS \"{yCol}\" FROM \"{tbl}\"";
                if (!string.IsNullOrWhiteSpace(cfg.Filter))
                    sql += $" WHERE {cfg.Filter}";
                return sql + $" GROUP BY \"{xCol}\", \"{sCol}\" ORDER BY \"{xCol}\"";
            }

            string base_ = $"SELECT \"{xCol}\", SUM(TRY_CAST(\"{yCol}\" AS DOUBLE)) AS \"{yCol}\" FROM \"{tbl}\"";
            if (!string.IsNullOrWhiteSpace(cfg.Filter))
                base_ += $" WHERE {cfg.Filter}";

            return base_ + $" GROUP BY \"{xCol}\" ORDER BY \"{xCol}\"";
        }

        /// <summary>
        /// Turns long rows (x, series, value) into one row per x and one column per distinct
        /// series. Example: (A, East, 5), (A, West, 3), (B, East, 7) become the columns x, East,
        /// West with the rows A: 5, 3 and B: 7, empty.
        /// </summary>
        private static DataTable PivotSeries(DataTable src)
        {
            var wide = new DataTable();
            wide.Columns.Add(src.Columns[0].ColumnName, typeof(object));
            // Maps each series name to its column index. Columns are added in the order their
            // names first appear.
            var seriesCols = new Dictionary<string, int>(StringComparer.Ordinal);
            // Keyed by the raw x value, so equal x values share one wide row. Rows keep the order
            // of first appearance, which follows the query's ORDER BY on x.
            var rowsByX    = new Dictionary<object, DataRow>();

            foreach (DataRow r in src.Rows)
            {
                // Convert.ToString turns a DBNull series value into an empty string, so every null
                // series falls into one column with an empty caption.
                string s = Convert.ToString(r[1]);
                if (!seriesCols.TryGetValue(s, out int colIdx))
                {
                    var col = new DataColumn { DataType = typeof(object), Caption = s };
                    wide.Columns.Add(col);
                    colIdx = wide.Columns.Count - 1;
                    seriesCols[s] = colIdx;
                }

                if (!rowsByX.TryGetValue(r[0], out DataRow wr))
                {
                    wr = wide.NewRow();
                    wr[0] = r[0];
                    wide.Rows.Add(wr);
                    rowsByX[r[0]] = wr;
                }

                // Each (x, series) pair is unique after the GROUP BY, so this assignment fills
                // each cell once.
                wr[colIdx] = r[2];
            }

            return wide;
        }

        /// <summary>
        /// Matching ignores case. Null, unknown types, "bar" and "histogram" all give clustered
        /// columns, and "area" gives stacked area.
        /// </summary>
        private static Excel.XlChartType MapChartType(string type)
        {
            switch (type?.ToLower())
            {
                case "line":      return Excel.XlChartType.xlLine;
                case "area":      return Excel.XlChartType.xlAreaStacked;
                case "pie":       return Excel.XlChartType.xlPie;
                case "doughnut":  return Excel.XlChartType.xlDoughnut;
                case "scatter":   return Excel.XlChartType.xlXYScatter;
                case "histogram": return Excel.XlChartType.xlColumnClustered;
                case "bar":
                default:          return Excel.XlChartType.xlColumnClustered;
            }
        }

        /// <summary>
        /// Removes the characters Excel forbids in sheet names and cuts the result to Excel's
        /// 31-character limit. A result that is empty or only whitespace falls back to "XL_Chart".
        /// </summary>
        private static string SanitiseName(string name)
        {
            name = System.Text.RegularExpressions.Regex.Replace(name, @"[:\\/?*\[\]]", "");
            if (name.Length > 31)
                name = name.Substring(0, 31);
            return string.IsNullOrWhiteSpace(name) ? "XL_Chart" : name;
        }
    }
}
