/*
 * Stores saved pivot definitions as rows on a dedicated configuration sheet, runs them through the
 * DuckDB pivot engine and writes the results to an output worksheet. EnsureSheet, ReadAll,
 * ReadFromActiveCursor and SavePivot share one fixed column layout, set by the constants, with a
 * title in row 1, headers in row 2 and one pivot per row from row 3. RunAndWrite executes a
 * request, optionally queries a grand-total row, then hands both to WriteToSheet. WriteToSheet
 * clears the target sheet, bulk-writes the data and layers number formats, zebra striping and
 * merged hierarchical row labels on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Orchestrators {
    public static class PivotOrchestrator {
        /// <summary>
        /// Exact, case-sensitive name of the configuration sheet that FindSheet and EnsureSheet
        /// look for.
        /// </summary>
        const string SheetName = "XL_Pivot";
        /// <summary>
        /// Row 1 holds the title, row 2 the column headers, and saved pivots start at row 3.
        /// </summary>
        const int HeaderRow = 2;
        const int DataStart = 3;
        /// <summary>
        /// 1-based column positions on the configuration sheet; they must stay in the same order as
        /// the header array in WriteConfigHeaders.
        /// </summary>
        const int ColId = 1;
        const int ColTable = 2;
        const int ColRows = 3;
        const int ColColumns = 4;
        const int ColValues = 5;
        const int ColFilters = 6;
        const int ColOutputSheet = 7;
        /// <summary>
        /// Last Run, Row Count and Logs are written by SavePivot but never read back into a
        /// SavedPivot.
        /// </summary>
        const int ColLastRun = 8;
        const int ColRowCount = 9;
        const int ColLogs = 10;
        const int ColAiPrompt = 11;
        const int ColJoinTable1 = 12;
        const int ColJoinTable2 = 13;
        const int ColJoinType = 14;
        const int ColJoinKey1 = 15;
        const int ColJoinKey2 = 16;
        const int ColJoinSql = 17;

        /// <summary>
        /// Returns the configuration sheet, creating it after the last sheet with its title and
        /// headers when no sheet has the exact name, so writers can call it unconditionally.
        /// </summary>
        public static Excel.Worksheet EnsureSheet(Excel.Application app) {
            var wb = app.ActiveWorkbook;
            foreach (Excel.Worksheet ws in wb.Worksheets)
                if (ws.Name == SheetName) return ws;
            var nw = (Excel.Worksheet)wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            nw.Name = SheetName;
            WriteConfigHeaders(nw);
            return nw;
        }

        /// <summary>
        /// Scans rows from DataStart down and stops at the first row whose ID cell is empty, so a
        /// gap in the ID column hides every row below it.
        /// </summary>
        public static List<XLRaterContracts.Models.Pivot.SavedPivot> ReadAll(Excel.Application app) {
            var result = new List<XLRaterContracts.Models.Pivot.SavedPivot>();
            try {
                // FindSheet never creates the sheet, so reading a workbook without one returns an
                // empty list instead of adding a sheet.
                var ws = FindSheet(app);
                if (ws == null) return result;
                int row = DataStart;
                while (true) {
                    var cellVal = ws.Cells[row, ColId]?.Value2;
                    if (cellVal == null) break;
                    // Empty text cells become empty strings, and RowNumber records the sheet row
                    // so a later SavePivot overwrites this row instead of appending.
                    result.Add(new XLRaterContracts.Models.Pivot.SavedPivot {
                        Id = Convert.ToInt32(cellVal),
                        Table = ws.Cells[row, ColTable]?.Value2?.ToString() ?? "",
                        Rows = ws.Cells[row, ColRows]?.Value2?.ToString() ?? "",
                        Columns = ws.Cells[row, ColColumns]?.Value2?.ToString() ?? "",
                        Values = ws.Cells[row, ColValues]?.Value2?.ToString() ?? "",
                        Filters = ws.Cells[row, ColFilters]?.Value2?.ToString() ?? "",
                        OutputSheet = ws.Cells[row, ColOutputSheet]?.Value2?.ToString() ?? "",
                        AiPrompt = ws.Cells[row, ColAiPrompt]?.Value2?.ToString() ?? "",
                        JoinTable1 = ws.Cells[row, ColJoinTable1]?.Value2?.ToString() ?? "",
                        JoinTable2 = ws.Cells[row, ColJoinTable2]?.Value2?.ToString() ?? "",
                        JoinType = ws.Cells[row, ColJoinType]?.Value2?.ToString() ?? "",
                        JoinKey1 = ws.Cells[row, ColJoinKey1]?.Value2?.ToString() ?? "",
                        JoinKey2 = ws.Cells[row, ColJoinKey2]?.Value2?.ToString() ?? "",
                        JoinSql = ws.Cells[row, ColJoinSql]?.Value2?.ToString() ?? "",
                        RowNumber = row
                    });
                    row++;
                }
            } catch { }
            return result;
        }

        /// <summary>
        /// Writes the bold title in A1 and the 17 bold white-on-green headers across row 2, in the
        /// same order as the column constants.
        /// </summary>
        static void WriteConfigHeaders(Excel.Worksheet ws) {
            var title = (Excel.Range)ws.Cells[1, 1];
            title.Value2 = "Pivot Queries";
            title.Font.Bold = true;
            string[] headers = new[] { "ID", "Table", "Rows", "Columns", "Values", "Filters", "Output Sheet", "Last Run", "Row Count", "Logs", "AI Prompt", "Join Table1", "Join Table2", "Join Type", "Join Key1", "Join Key2", "Join SQL" };
            for (int c = 0; c < headers.Length; c++) {
                var cell = (Excel.Range)ws.Cells[HeaderRow, c + 1];
                cell.Value2 = headers[c];
                cell.Font.Bold = true;
                cell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                cell.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(33, 115, 70));
            }
            ws.Columns.AutoFit();
        }

        /// <summary>
        /// Uses only the row number of the active cell and reads that row of the configuration
        /// sheet, whatever sheet the cursor is on.
        /// </summary>
        public static XLRaterContracts.Models.Pivot.SavedPivot ReadFromActiveCursor(Excel.Application app) {
            try {
                var ws = FindSheet(app);
                if (ws == null) return null;
                int row = app.ActiveCell.Row;
                // Title and header rows are not pivots, so any row above DataStart yields null.
                if (row < DataStart) return null;

                object cellVal = ws.Cells[row, ColId]?.Value2;
                if (cellVal == null) return null;

                return new XLRaterContracts.Models.Pivot.SavedPivot {
                    Id = Convert.ToInt32(cellVal),
                    Table = ws.Cells[row, ColTable]?.Value2?.ToString() ?? "",
                    Rows = ws.Cells[row, ColRows]?.Value2?.ToString() ?? "",
                    Columns = ws.Cells[row, ColColumns]?.Value2?.ToString() ?? "",
                    Values = ws.Cells[row, ColValues]?.Value2?.ToString() ?? "",
                    Filters = ws.Cells[row, ColFilters]?.Value2?.ToString() ?? "",
                    OutputSheet = ws.Cells[row, ColOutputSheet]?.Value2?.ToString() ?? "",
                    AiPrompt = ws.Cells[row, ColAiPrompt]?.Value2?.ToString() ?? "",
                    JoinTable1 = ws.Cells[row, ColJoinTable1]?.Value2?.ToString() ?? "",
                    JoinTable2 = ws.Cells[row, ColJoinTable2]?.Value2?.ToString() ?? "",
                    JoinType = ws.Cells[row, ColJoinType]?.Value2?.ToString() ?? "",
                    JoinKey1 = ws.Cells[row, ColJoinKey1]?.Value2?.ToString() ?? "",
                    JoinKey2 = ws.Cells[row, ColJoinKey2]?.Value2?.ToString() ?? "",
                    JoinSql = ws.Cells[row, ColJoinSql]?.Value2?.ToString() ?? "",
                    RowNumber = row
                };
            } catch {
                // A missing sheet, an empty ID cell or an ID that cannot be converted all end up
                // as null for the caller.
                return null;
            }
        }

        /// <summary>
        /// Writes one pivot row plus run metadata: the given status goes in Logs and the result
        /// count in Row Count.
        /// </summary>
        public static void SavePivot(Excel.Application app,
                                      XLRaterContracts.Models.Pivot.SavedPivot pivot,
                                      int resultRowCount, string status) {
            var ws = EnsureSheet(app);
            // A positive RowNumber updates the row it came from; otherwise the first row with an
            // empty ID cell is used.
            int wsRow = pivot.RowNumber > 0 ? pivot.RowNumber : NextEmptyRow(ws);
            // Without an ID, one is derived from the row position, for example sheet row 5 gives
            // (5 - 3) + 1 = 3.
            if (pivot.Id <= 0) pivot.Id = (wsRow - DataStart) + 1;
            ws.Cells[wsRow, ColId] = pivot.Id;
            ws.Cells[wsRow, ColTable] = pivot.Table;
            ws.Cells[wsRow, ColRows] = pivot.Rows;
            ws.Cells[wsRow, ColColumns] = pivot.Columns;
            ws.Cells[wsRow, ColValues] = pivot.Values;
            ws.Cells[wsRow, ColFilters] = pivot.Filters;
            ws.Cells[wsRow, ColOutputSheet] = pivot.OutputSheet;
            // Last Run is stored as formatted text in day/month/year order, not as an Excel date
            // value.
            ws.Cells[wsRow, ColLastRun] = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            ws.Cells[wsRow, ColRowCount] = resultRowCount;
            ws.Cells[wsRow, ColLogs] = status;
            // Optional fields are written as empty strings when null so the cells read back as ""
            // in ReadAll.
            ws.Cells[wsRow, ColAiPrompt] = pivot.AiPrompt ?? "";
            ws.Cells[wsRow, ColJoinTable1] = pivot.JoinTable1 ?? "";
            ws.Cells[wsRow, ColJoinTable2] = pivot.JoinTable2 ?? "";
            ws.Cells[wsRow, ColJoinType] = pivot.JoinType ?? "";
            ws.Cells[wsRow, ColJoinKey1] = pivot.JoinKey1 ?? "";
            ws.Cells[wsRow, ColJoinKey2] = pivot.JoinKey2 ?? "";
            ws.Cells[wsRow, ColJoinSql] = pivot.JoinSql ?? "";

            ((Excel.Range)ws.Cells[wsRow, ColLogs]).Interior.Color = status.StartsWith("SUCCESS")
                ? System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(198, 224, 180))
                : System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 199, 206));

            ws.Columns.AutoFit();
        }

        /// <summary>
        /// Returns the number of pivot result rows written, not counting any grand-total row.
        /// </summary>
        public static int RunAndWrite(
            XLRaterCore.Analytics.NativeDuckDbExecutor executor,
            XLRaterCore.Analytics.DuckDbPivotEngine.PivotRequest request,
            string outputSheet,
            Excel.Application app) {

            // An engine failure is rethrown with the engine's error text, so nothing is written to
            // the output sheet.
            var result = XLRaterCore.Analytics.DuckDbPivotEngine.Execute(executor, request);
            if (!result.IsSuccess)
                throw new Exception(result.Error);

            System.Data.DataRow totalsRow = null;
            // A grand total is only computed when the pivot has no column field, because the
            // totals query has no column breakdown.
            if (string.IsNullOrWhiteSpace(request.ColumnField))
                totalsRow = BuildTotalsRow(executor, request);

            WriteToSheet(result.Table, totalsRow, request.RowFields.Count, outputSheet, app);
            return result.Table.Rows.Count;
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any embedded quotes, for example a"b becomes
        /// "a""b"; null becomes "".
        /// </summary>
        static string QuoteIdent(string name) =>
            "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Builds and runs a separate one-row aggregate query over the same table, calculated
        /// fields and filters as the pivot, yielding the grand totals.
        /// </summary>
        static System.Data.DataRow BuildTotalsRow(
            XLRaterCore.Analytics.NativeDuckDbExecutor executor,
            XLRaterCore.Analytics.DuckDbPivotEngine.PivotRequest request) {
            try {
                var sb = new System.Text.StringBuilder();
                string queryTable = request.TableName;

                // Calculated fields are added as extra columns in a __calc__ CTE so both value
                // expressions and filters can refer to them by name.
                if (request.CalcFields != null && request.CalcFields.Count > 0) {
                    sb.Append("WITH __calc__ AS (\n    SELECT *");
                    foreach (var calc in request.CalcFields) {
                        sb.Append(",\n    (" + calc.Expression + ") AS " + QuoteIdent(calc.Name));
                    }
                    sb.Append("\n    FROM " + QuoteIdent(request.TableName) + "\n)\n");
                    queryTable = "__calc__";
                }

                // Each value is cast with TRY_CAST to DOUBLE before aggregation, so text that does
                // not convert becomes NULL instead of failing the query, and each total is aliased
                // with its field name.
                var selects = request.Values
                    .Select(v => v.Aggregation + "(TRY_CAST(" + QuoteIdent(v.Field) + " AS DOUBLE)) AS " + QuoteIdent(v.Field))
                    .ToList();

                sb.Append("SELECT " + string.Join(", ", selects) +
                          " FROM " + QuoteIdent(queryTable));
                // Filter strings are joined with AND and inserted into the SQL as given, without
                // quoting.
                if (request.Filters != null && request.Filters.Count > 0)
                    sb.Append(" WHERE " + string.Join(" AND ", request.Filters));

                // A failed query, an empty result or any exception yields null, and the pivot is
                // then written without a grand-total row.
                var totalResult = executor.Execute(sb.ToString());
                return totalResult.IsSuccess && totalResult.Table.Rows.Count > 0
                    ? totalResult.Table.Rows[0] : null;
            } catch { return null; }
        }

        /// <summary>
        /// Replaces the whole content of the output sheet with the pivot result; data starts at row
        /// 2 under a header row.
        /// </summary>
        static void WriteToSheet(System.Data.DataTable table, System.Data.DataRow totalsRow, int rowFieldCount, string sheetName, Excel.Application app) {
            var ws = GetOrCreateSheet(app, sheetName);
            // The calculation mode is saved before switching to manual so the finally block can
            // put it back even if writing throws.
            Excel.XlCalculation prevCalc = app.Calculation;
            try {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.Calculation = Excel.XlCalculation.xlCalculationManual;

                // Clearing removes old values and formats, so a rerun into the same sheet leaves
                // no leftovers from a larger previous result.
                ws.Cells.Clear();

                int rows = table.Rows.Count;
                int cols = table.Columns.Count;

                WriteHeaders(ws, table, cols);

                if (rows > 0)
                {
                    // The whole table goes through one Value2 assignment of a 2D array rather than
                    // one COM call per cell.
                    object[,] data = BuildDataBuffer(table, rows, cols);
                    ((Excel.Range)ws.Cells[2, 1]).Resize[rows, cols].Value2 = data;
                }

                // Add Grand Total row if totalsRow is provided
                if (totalsRow != null) {
                    // Header is row 1 and data fills rows 2 to rows + 1, so the total sits
                    // directly below, for example 10 data rows put it in row 12.
                    int totalRowIdx = rows + 2;
                    
                    // "Grand Total" label
                    Excel.Range lbl = (Excel.Range)ws.Cells[totalRowIdx, 1];
                    lbl.Value2 = "Grand Total";
                    lbl.Font.Bold = true;
                    lbl.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(198, 224, 180));
                    
                    // If multiple row fields, merge them
                    if (rowFieldCount > 1) {
                        // The label spans the row-field columns, for example two row fields merge
                        // A and B of the total row.
                        Excel.Range rowFieldCells = lbl.Resize[1, rowFieldCount];
                        rowFieldCells.Merge();
                        rowFieldCells.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(198, 224, 180));
                        rowFieldCells.Font.Bold = true;
                    }

                    // Write totals
                    int totalsStartCol = rowFieldCount + 1;
                    // Total columns are written from the first column after the row fields, for
                    // example with 2 row fields and 3 values they fill columns C to E; any that
                    // would pass the table width are skipped.
                    for (int k = 0; k < totalsRow.Table.Columns.Count; k++) {
                        if (totalsStartCol + k <= cols) {
                            Excel.Range tc = (Excel.Range)ws.Cells[totalRowIdx, totalsStartCol + k];
                            // DBNull becomes null so the cell stays blank.
                            tc.Value2 = totalsRow[k] == DBNull.Value ? null : totalsRow[k];
                            tc.Font.Bold = true;
                            tc.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(198, 224, 180));
                        }
                    }
                    
                    // Now formatting range includes totals row
                    rows++; 
                }

                ApplyNumberFormatting(ws, table, rows, cols);
                ApplyConditionalFormatting(ws, table, totalsRow != null ? rows - 1 : rows, cols, rowFieldCount);

                // rows here already includes any total row, so a single data row plus a total
                // still passes this check.
                if (rowFieldCount > 1 && rows > 1) {
                    ApplyHierarchicalRowFormatting(ws, table, rowFieldCount, 2);
                }

                ws.Columns.AutoFit();
                ws.Activate();

            } finally {
                // Calculation goes back to its saved mode, while events and screen updating are
                // set to true.
                app.Calculation = prevCalc;
                app.EnableEvents = true;
                app.ScreenUpdating = true;
            }
        }

        /// <summary>
        /// Merges runs of equal labels in each row-field column so a parent label spans its
        /// children, starting from the given first data row.
        /// </summary>
        static void ApplyHierarchicalRowFormatting(Excel.Worksheet ws, System.Data.DataTable table, int rowFieldCount, int dataStartRow) {
            if (rowFieldCount <= 1 || table.Rows.Count < 2) return;

            int dataRows = table.Rows.Count;

            for (int col = 0; col < rowFieldCount; col++) {
                int excelCol = col + 1;
                int mergeStart = dataStartRow;
                // Values are read back from the sheet, so comparisons use the text of the cell
                // values as written.
                string currentVal = ws.Cells[dataStartRow, excelCol].Value2?.ToString() ?? "";

                for (int r = dataStartRow + 1; r <= dataStartRow + dataRows; r++) {
                    string cellVal;
                    // Reading one past the last data row is replaced by a null marker, which
                    // forces the final run to close.
                    if (r < dataStartRow + dataRows) {
                        cellVal = ws.Cells[r, excelCol].Value2?.ToString() ?? "";
                    } else {
                        cellVal = null;
                    }

                    // A run ends when the text changes or when any column to the left changed, so
                    // equal child labels under different parents are not merged. Example: column A
                    // holds X, X, Y and column B holds p, p, p; A merges its first two rows, and B
                    // merges its first two and leaves the third alone because A changed.
                    if (cellVal == null || !cellVal.Equals(currentVal, StringComparison.Ordinal) || (col > 0 && ParentChanged(table, r - dataStartRow, col))) {
                        int mergeRows = r - mergeStart;
                        if (mergeRows > 1) {
                            Excel.Range mergeRange = ((Excel.Range)ws.Cells[mergeStart, excelCol]).Resize[mergeRows, 1];
                            // Alerts are off only around Merge so Excel's prompt about keeping
                            // just the top-left value does not stop the run.
                            ws.Application.DisplayAlerts = false;
                            mergeRange.Merge();
                            ws.Application.DisplayAlerts = true;
                            
                            mergeRange.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
                            mergeRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                            
                            // Only the outermost row field is bold; nested levels stay regular.
                            mergeRange.Font.Bold = (col == 0);
                        }

                        // Every run except the first gets a thin grey top border across the full
                        // table width, marking group boundaries.
                        if (mergeStart > dataStartRow) {
                            Excel.Range boundaryBorder = ((Excel.Range)ws.Cells[mergeStart, 1]).Resize[1, table.Columns.Count];
                            boundaryBorder.Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle = Excel.XlLineStyle.xlContinuous;
                            boundaryBorder.Borders[Excel.XlBordersIndex.xlEdgeTop].Weight = Excel.XlBorderWeight.xlThin;
                            boundaryBorder.Borders[Excel.XlBordersIndex.xlEdgeTop].Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(166, 166, 166));
                        }

                        // The row that closed the run starts the next one.
                        mergeStart = r;
                        currentVal = cellVal ?? "";
                    }
                }

                // Indent nested row field columns
                if (col > 0) {
                    ((Excel.Range)ws.Cells[dataStartRow, excelCol]).Resize[dataRows, 1].IndentLevel = col;
                }
            }

            // Freezes the header row and all row-field columns; any failure here is ignored so
            // formatting still completes.
            try {
                ws.Application.ActiveWindow.SplitRow = 1;
                ws.Application.ActiveWindow.SplitColumn = rowFieldCount;
                ws.Application.ActiveWindow.FreezePanes = true;
            } catch {

            }
        }

        /// <summary>
        /// Compares table row i with row i - 1 in every column left of col, using ordinal text
        /// comparison with null treated as "".
        /// </summary>
        static bool ParentChanged(System.Data.DataTable table, int i, int col) {
            for (int c = 0; c < col; c++)
                if (!string.Equals(table.Rows[i][c]?.ToString() ?? "", table.Rows[i - 1][c]?.ToString() ?? "", StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Chooses a number format for each column from its lowercased name, first match wins:
        /// money words, then percent words, then "id", then quantity words, then the column's
        /// numeric data type.
        /// </summary>
        static void ApplyNumberFormatting(Excel.Worksheet ws,
            System.Data.DataTable table, int rows, int cols)
        {
            // Name checks are substring tests, for example "unit_count" matches none of the money,
            // percent or id words and gets "#,##0".
            if (rows == 0) return;
            for (int col = 0; col < cols; col++)
            {
                string colName = table.Columns[col].ColumnName.ToLowerInvariant();
                var range = ((Excel.Range)ws.Cells[2, col + 1])
                    .Resize[rows, 1];

                if (IsMoneyColumn(colName))
                    range.NumberFormat = "#,##0.00";
                else if (IsPercentColumn(colName))
                    range.NumberFormat = "0.00%";
                else if (colName.Contains("id"))
                    range.NumberFormat = "0";
                else if (colName.Contains("qty") ||
                         colName.Contains("quantity") ||
                         colName.Contains("count"))
                    range.NumberFormat = "#,##0";
                else if (
                    table.Columns[col].DataType == typeof(double) ||
                    table.Columns[col].DataType == typeof(decimal) ||
                    table.Columns[col].DataType == typeof(float))
                    range.NumberFormat = "#,##0.00";
            }
        }

        /// <summary>
        /// Names containing any of these words get two decimals with thousands separators.
        /// </summary>
        static bool IsMoneyColumn(string name) =>
            name.Contains("price") || name.Contains("cost") ||
            name.Contains("sales") || name.Contains("revenue") ||
            name.Contains("profit") || name.Contains("amount") ||
            name.Contains("value") || name.Contains("total");

        /// <summary>
        /// Percent format multiplies by 100 on display, so these columns are expected to hold
        /// fractions such as 0.25.
        /// </summary>
        static bool IsPercentColumn(string name) =>
            name.Contains("pct") || name.Contains("percent") ||
            name.Contains("ratio") || name.Contains("rate");

        /// <summary>
        /// Applies zebra fill to odd data offsets across the full width, so sheet rows 3, 5, 7 and
        /// so on are shaded; rowFieldCount is not used.
        /// </summary>
        static void ApplyConditionalFormatting(Excel.Worksheet ws,
            System.Data.DataTable table, int rows, int cols, int rowFieldCount)
        {
            if (rows == 0) return;
            
            // Zebra striping — every other row light grey
            for (int r = 0; r < rows; r++)
            {
                if (r % 2 == 1)
                {
                    var range = ((Excel.Range)ws.Cells[r + 2, 1]).Resize[1, cols];
                    range.Interior.Color = System.Drawing.ColorTranslator.ToOle(
                        System.Drawing.Color.FromArgb(242, 248, 245));
                }
            }
        }

        /// <summary>
        /// Headers are written in one array assignment and styled with the same green fill as the
        /// configuration sheet.
        /// </summary>
        static void WriteHeaders(Excel.Worksheet ws,
            System.Data.DataTable table, int cols) {
            var headers = new object[1, cols];
            for (int c = 0; c < cols; c++)
                headers[0, c] = ToProperCase(table.Columns[c].ColumnName);

            var hRange = ((Excel.Range)ws.Cells[1, 1]).Resize[1, cols];
            hRange.Value2 = headers;
            hRange.Font.Bold = true;
            hRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(
                System.Drawing.Color.FromArgb(33, 115, 70));   // Excel green
            hRange.Font.Color = System.Drawing.ColorTranslator.ToOle(
                System.Drawing.Color.White);
        }

        /// <summary>
        /// Underscores become spaces and the text is lowercased before title-casing, for example
        /// "ORDER_DATE" becomes "Order Date".
        /// </summary>
        static string ToProperCase(string s) {
            if (string.IsNullOrWhiteSpace(s)) return s;
            s = s.Replace("_", " ");
            return System.Globalization.CultureInfo.CurrentCulture
                .TextInfo.ToTitleCase(s.ToLowerInvariant());
        }

        /// <summary>
        /// Copies the table into a 2D array for one bulk write, turning DBNull into null so those
        /// cells stay empty.
        /// </summary>
        static object[,] BuildDataBuffer(System.Data.DataTable table, int rows, int cols) {
            var buf = new object[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    buf[r, c] = table.Rows[r][c] == DBNull.Value ? null : table.Rows[r][c];
            return buf;
        }

        /// <summary>
        /// Sheet names are matched case-insensitively, so an existing sheet differing only by case
        /// is reused and its contents overwritten.
        /// </summary>
        static Excel.Worksheet GetOrCreateSheet(Excel.Application app,
            string sheetName) {
            // Cleaning first means the lookup and the new sheet both use the name Excel will
            // accept.
            sheetName = SanitiseSheetName(sheetName);

            // Check if sheet exists
            var wb = app.ActiveWorkbook;
            foreach (Excel.Worksheet ws in wb.Worksheets)
                if (string.Equals(ws.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    return ws;

            // Create new sheet at end
            var newWs = (Excel.Worksheet)wb.Worksheets.Add(
                After: wb.Worksheets[wb.Worksheets.Count]);
            newWs.Name = sheetName;
            return newWs;
        }

        /// <summary>
        /// Strips characters Excel rejects in sheet names, cuts to 31 characters and falls back to
        /// "Pivot" when nothing is left.
        /// </summary>
        static string SanitiseSheetName(string name) {
            if (string.IsNullOrWhiteSpace(name)) name = "Pivot";
            // Remove invalid Excel sheet name chars
            foreach (char inv in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                name = name.Replace(inv.ToString(), "");
            // Max 31 chars
            if (name.Length > 31) name = name.Substring(0, 31);
            // Avoid duplicate names — Excel is case-insensitive
            // Just trim and return — GetOrCreateSheet handles duplicates
            if (string.IsNullOrWhiteSpace(name)) name = "Pivot";
            // Trimming happens after the 31-character cut, so the returned name can be shorter
            // than 31.
            return name.Trim();
        }

        /// <summary>
        /// Lookup-only version of EnsureSheet used by the read paths; returns null instead of
        /// creating the sheet.
        /// </summary>
        static Excel.Worksheet FindSheet(Excel.Application app) {
            foreach (Excel.Worksheet ws in app.ActiveWorkbook.Worksheets)
                if (ws.Name == SheetName) return ws;
            return null;
        }

        /// <summary>
        /// Returns the first row from DataStart with an empty ID cell, the same stopping rule
        /// ReadAll uses.
        /// </summary>
        static int NextEmptyRow(Excel.Worksheet ws) {
            int row = DataStart;
            while (ws.Cells[row, ColId]?.Value2 != null)
                row++;
            return row;
        }

        /// <summary>
        /// Writes a query result as a plain table with the same header, number formatting and
        /// striping as a pivot, but without totals or merged rows.
        /// </summary>
        public static void WriteRawResult(
            System.Data.DataTable table,
            string sheetName,
            Excel.Application app) {
            // A null or empty table returns before any sheet is looked up or created, so an
            // existing sheet with that name keeps its old contents.
            if (table == null || table.Rows.Count == 0) return;
            sheetName = SanitiseSheetName(sheetName);

            var ws = GetOrCreateSheet(app, sheetName);
            int rows = table.Rows.Count;
            int cols = table.Columns.Count;

            // Same save, suspend and restore pattern as WriteToSheet, with the same
            // clear-then-bulk-write order.
            Excel.XlCalculation prevCalc = app.Calculation;
            try {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.Calculation = Excel.XlCalculation.xlCalculationManual;

                ws.Cells.Clear();

                // Headers — title case, green background
                WriteHeaders(ws, table, cols);

                // Batch write all data at once
                if (rows > 0)
                {
                    object[,] data = BuildDataBuffer(table, rows, cols);
                    ((Excel.Range)ws.Cells[2, 1]).Resize[rows, cols].Value2 = data;
                }

                // Number formatting by column name pattern
                ApplyNumberFormatting(ws, table, rows, cols);

                // Zebra striping — every other row light grey
                ApplyConditionalFormatting(ws, table, rows, cols, 0);

                ws.Columns.AutoFit();
                ws.Activate();

            } finally {
                app.Calculation = prevCalc;
                app.EnableEvents = true;
                app.ScreenUpdating = true;
            }
        }
    }
}
