/*
 * Rebuilds dashboard tables on Excel sheets from a JSON list of DashboardConfig entries. For each
 * config, RunQuery turns the config's columns, filters, grouping, ordering, TOP and slicer
 * selections into one SQL string over a sheet range or a nested SELECT. It then records whether
 * the destination cell was blank and wipes the previous output with ClearOldData. ExecuteQuery
 * runs the query against the active workbook's file and writes headers and rows, either downward
 * or transposed across columns. Live sync is suspended during the bulk write, and the first data
 * row or column serves as the format template for the rest.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using XLRater.Common;
using XLRaterUI;
using XLRater.Import;

namespace XLRater.Dashboard
{
    public static class RefreshDashboard
    {
        public static void RefreshAllDashboard(string json)
        {
            var configArray = JsonConvert.DeserializeObject<List<DashboardConfig>>(json);
            // Each config is refreshed on its own, so one that throws leaves the remaining
            // dashboards still refreshed.
            foreach (var config in configArray)
            {
                try
                {
                    RunQuery(config);
                }
                catch
                {
                    //ignore;
                }
            }
        }
        public static void RefreshCurrentDashboard(string json, string destinationAddress)
        {
            var configArray = JsonConvert.DeserializeObject<List<DashboardConfig>>(json);
            // Picks the first config whose DestinationAddress matches the given string exactly, so
            // address text must be written the same way in both places.
            RunQuery(configArray.FirstOrDefault(x => x.DestinationAddress == destinationAddress));
        }

        private static void RunQuery(DashboardConfig config)
        {
            // Empty column, group and order lists join to empty strings, which the checks below
            // turn into "*" or omitted clauses.
            var selectCol = string.Join(",", config.SelectedColumns);
            var groupBy = string.Join(",", config.GroupBy);
            var orderBy = ConvertToOrderByFormat(config.OrderBy);
            var whereCondition = string.IsNullOrWhiteSpace(config.Where) ? @"" : $@" WHERE {config.Where}";
            bool transpose = config.Transpose;
            string top = string.IsNullOrWhiteSpace(config.Top) ? @"" : $@"TOP {config.Top}";


            //generate sql
            string _select = string.IsNullOrWhiteSpace(selectCol) ? @"*" : selectCol;
            string _groupby = string.IsNullOrWhiteSpace(groupBy) ? @"" : $@"GROUP BY {groupBy}";
            string _orderBy = string.IsNullOrWhiteSpace(orderBy) ? @"" : $@"ORDER BY {orderBy}";

            // A sheet address is rewritten into bracketed sheet-range form, e.g.
            // "'Sheet1'!$A$1:$D$10" drops "$" to give "'Sheet1'!A1:D10", then "!" becomes "$" and
            // quotes go, giving "Sheet1$A1:D10"; text containing "select" is used unchanged as a
            // subquery.
            string refRange = config.RefRange.ToLower().Contains("select")
                    ? config.RefRange
                    : config.RefRange
                    .Replace("$", @"")
                    .Replace("!", "$")
                    .Replace("'", @""); //remove quote :'(
            bool isSQLSelectQuery = config.RefRange.ToLower().Contains("select");

            // With columns "A,B", no where or group and order "A ASC", this gives "SELECT A,B FROM
            // [Sheet1$A1:D10]   ORDER BY A ASC".
            var query = $@"SELECT {_select} FROM {(isSQLSelectQuery ? @"(" + refRange + @")" : @"[" + refRange + @"]")} {whereCondition} {_groupby} {_orderBy}";

            // TOP is applied by wrapping the whole ordered query, so the row limit follows the
            // ORDER BY.
            query = string.IsNullOrWhiteSpace(top) ? query : $@"SELECT {top} * FROM ({query})";
            string generateSlicerQuery = GenerateSlicerQuery(config);
            // Slicer filters go on an outer query, so they act on rows that are already limited by
            // TOP.
            query = $"SELECT * FROM ({query})  {generateSlicerQuery}";

            //check empty or not
            Range destinationAddr = Globals.ThisAddIn.Application.Range[config.DestinationAddress];
            // Blankness is read before ClearOldData runs, because clearing would always leave the
            // cell empty.
            var isEmpty = destinationAddr.Value2 == @"" || destinationAddr.Value2 == null;

            ClearOldData(config);

            //run the query
            ExecuteQuery(query, config.DestinationAddress, isEmpty, transpose);
        }

        /// <summary>
        /// Builds one WHERE clause that ANDs an IN list for every slicer that has at least one
        /// selected item; returns "" when there are no slicers or nothing is selected.
        /// </summary>
        private static string GenerateSlicerQuery(DashboardConfig config)
        {
            if (config.Slicers == null)
                return "";
            var detail = JsonConvert.DeserializeObject<List<SlicerTable>>(config.Slicers);
            var query = string.Empty;

            foreach (var item in detail)
            {
                IEnumerable<string> selectedItems;
                // Literal style depends on the type: strings are quoted with single quotes doubled
                // (O'Neil becomes 'O''Neil'), dates are wrapped in #...#, and other values are
                // inserted as they are.
                switch (item.DataType.ToLower())
                {
                    case "system.string":
                        selectedItems = item.FieldDetail.Where(f => f.IsSelected).Select(x => "'" + (x.Content ?? "").Replace("'", "''") + "'");
                        break;
                    case "system.datetime":
                        selectedItems = item.FieldDetail.Where(f => f.IsSelected).Select(x => "#" + x.Content + "#");
                        break;
                    default:
                        selectedItems = item.FieldDetail.Where(f => f.IsSelected).Select(x => x.Content ?? "");
                        break;
                }

                var content = string.Join(",", selectedItems);
                content = string.IsNullOrWhiteSpace(content) ?
                    "" : $" [{item.FieldName}] IN ({content})";

                // AND is added only when an earlier clause exists and this slicer produced one, so
                // slicers with no selection add no stray AND.
                var and = string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(content) ?
                    "" : "AND";
                query = $" {query} {and} {content}";
            }

            return string.IsNullOrWhiteSpace(query) ?
                "" : $" WHERE {query}";
        }

        /// <summary>
        /// Measures the old output block by scanning, then clears its contents and formats; the
        /// layout depends on Transpose.
        /// </summary>
        private static void ClearOldData(DashboardConfig config)
        {
            Range selectedDestination = Globals.ThisAddIn.Application.Range[config.DestinationAddress];
            int row = 0;
            // At least 3, so at least the first two columns are checked even when fewer columns
            // are selected.
            int col = config.SelectedColumns.Count < 3 ? 3 : config.SelectedColumns.Count;
            bool isEmptyNow = false;
            // Moves down from the row below the destination until a row whose first col-1 cells
            // are all blank; row then ends as that empty row's offset.
            do
            {
                row++;
                isEmptyNow = true;
                //this is to be able to handle header = only 2 col
                for (int colNumber = 0; colNumber < col - 1; colNumber++)
                {
                    if (selectedDestination.Offset[row, colNumber].Value != null &&
                        selectedDestination.Offset[row, colNumber].Value.ToString() != "")
                    {
                        isEmptyNow = false;
                    }
                }
            } while (!isEmptyNow);

            if (config.Transpose)
            {
                int width = 0;
                bool isEmptyCol;
                // For transposed output, moves right through columns over the rows found above
                // until a fully blank column, then keeps at least col columns.
                do
                {
                    width++;
                    isEmptyCol = true;
                    for (int rowNumber = 0; rowNumber < row; rowNumber++)
                    {
                        if (selectedDestination.Offset[rowNumber, width].Value != null &&
                            selectedDestination.Offset[rowNumber, width].Value.ToString() != "")
                        {
                            isEmptyCol = false;
                        }
                    }
                } while (!isEmptyCol);
                width = Math.Max(width, col);

                selectedDestination.Worksheet
                    .Range[
                        selectedDestination.Cells[1, 1],
                        selectedDestination.Cells[1, 1].Offset[row, width - 1]
                        ].ClearContents();

                // Formats are kept in the first two columns, the headers and the first data
                // column, which ExecuteQuery copies as the format template.
                selectedDestination.Worksheet
                    .Range[
                        selectedDestination.Cells[1, 3],
                        selectedDestination.Cells[1, 1].Offset[row, width - 1]
                        ].ClearFormats();
            }
            else
            {
                selectedDestination.Worksheet
                    .Range[
                        selectedDestination.Cells[1, 1],
                        selectedDestination.Cells[1, 1].Offset[row, col - 1]
                        ].ClearContents();

                // Formats are kept in the first two rows, the header and the first data row, which
                // ExecuteQuery copies down to the remaining rows.
                selectedDestination.Worksheet
                    .Range[
                        selectedDestination.Cells[3, 1],
                        selectedDestination.Cells[1, 1].Offset[row, col - 1]
                        ].ClearFormats();
            }

        }

        private static void ExecuteQuery(string query, string destinationAddress, bool isBlankCell, bool transposeTable = false)
        {
            Range destinationRange = Globals.ThisAddIn.Application.Range[destinationAddress];
            // The placeholder is overwritten by the first header on success, or by the error text
            // on failure.
            destinationRange.Value2 = "Refreshing...";
            try
            {
                // The query runs against the workbook file at its saved path, so only saved sheet
                // contents are read.
                var dt = Connection.GetDataFromExcelFile(Globals.ThisAddIn.Application.ActiveWorkbook.FullName, query, true);

                if (!transposeTable)
                {
                    int headerColumn = 0;
                    foreach (DataColumn dtColumn in dt.Columns)
                    {
                        destinationRange.Offset[0, headerColumn++].Value2 = dtColumn.ColumnName;
                    }

                    // Sync stays off only for the bulk write; the finally block resumes it for
                    // this sheet even if the write throws.
                    LiveDataSync.SuspendSync = true;
                    try
                    {
                        dt.DataTableToExcel(destinationRange.Offset[1, 0]);
                    }
                    finally
                    {
                        LiveDataSync.ResumeSync(destinationRange.Worksheet.Name);
                    }

                    // Copies the first data row's formats onto rows 2..Rows.Count so every row
                    // matches it.
                    destinationRange.Worksheet.Range[destinationRange.Offset[1, 0], destinationRange.Offset[1, (dt.Columns.Count - 1)]].Copy();
                    destinationRange.Worksheet.Range[destinationRange.Offset[2, 0], destinationRange.Offset[dt.Rows.Count, (dt.Columns.Count - 1)]].PasteSpecial(XlPasteType.xlPasteFormats);

                    if (isBlankCell)
                    {
                        FormatTableHeader(destinationRange.Worksheet.Range[destinationRange.Offset[0, 0], destinationRange.Offset[0, (dt.Columns.Count - 1)]]);
                        FormatTable(destinationRange.Worksheet.Range[destinationRange.Offset[1, 0], destinationRange.Offset[dt.Rows.Count, (dt.Columns.Count - 1)]]);
                    }
                    FormatTableHeader(destinationRange.Worksheet.Range[destinationRange.Offset[0, 0], destinationRange.Offset[0, (dt.Columns.Count - 1)]]);
                    FormatTable(destinationRange.Worksheet.Range[destinationRange.Offset[1, 0], destinationRange.Offset[dt.Rows.Count, (dt.Columns.Count - 1)]]);
                }
                else
                {
                    int headerRow = 0;
                    foreach (DataColumn dtColumn in dt.Columns)
                    {
                        // In transposed mode, headers run down the first column and each data row
                        // becomes a column starting one cell to the right.
                        destinationRange.Offset[headerRow++, 0].Value2 = dtColumn.ColumnName;
                    }

                    LiveDataSync.SuspendSync = true;
                    try
                    {
                        dt.TransposedDataTableToExcel(destinationRange.Offset[0, 1]);
                    }
                    finally
                    {
                        LiveDataSync.ResumeSync(destinationRange.Worksheet.Name);
                    }

                    // Copies the first data column's formats across the remaining columns.
                    destinationRange.Worksheet.Range[destinationRange.Offset[0, 1], destinationRange.Offset[(dt.Columns.Count - 1), 1]].Copy();
                    destinationRange.Worksheet.Range[destinationRange.Offset[0, 2], destinationRange.Offset[(dt.Columns.Count - 1), dt.Rows.Count]].PasteSpecial(XlPasteType.xlPasteFormats);
                }

                destinationRange.Select();
                // Setting CutCopyMode to 0 clears the clipboard marquee left by the format copy.
                destinationRange.Application.CutCopyMode = 0;
            }
            catch (Exception ex)
            {
                destinationRange.Select();
                // The failing query text is written into the cell with the message, so the
                // generated SQL can be checked there.
                destinationRange.Value2 = $"Error : {ex.Message} => {query}";
            }

        }

        /// <summary>
        /// Turns tagged entries into ORDER BY terms, e.g. "&lt;asc&gt; Amount" gives "Amount ASC";
        /// entries with neither tag are dropped, and the tag must be followed by a space to be
        /// stripped cleanly.
        /// </summary>
        private static string ConvertToOrderByFormat(IEnumerable<string> orderByList)
        {
            var orderByFormatted = new List<string>();
            foreach (var item in orderByList)
            {
                if (item.Contains(@"<asc>"))
                {
                    orderByFormatted.Add(item.Replace("<asc> ", @"") + " ASC");
                }
                if (item.Contains(@"<desc>"))
                {
                    orderByFormatted.Add(item.Replace("<desc> ", @"") + " DESC");
                }
            }

            return string.Join(",", orderByFormatted);
        }

        public static void FormatTableHeader(Range rng)
        {
            rng.Interior.Color = Color.FromArgb(42, 36, 102);//#2A2466
            rng.Borders.Color = XlRgbColor.rgbLightBlue;
            rng.Font.Name = "Roboto Serif";
            rng.Font.Bold = true;
            rng.Font.Size = 9;
            rng.Font.Color = ColorTranslator.ToOle(Color.White);
            rng.HorizontalAlignment = XlHAlign.xlHAlignCenter;
            rng.VerticalAlignment = XlVAlign.xlVAlignCenter;

            // Auto-fitting the entire columns also resizes them for the data below the header.
            rng.EntireRow.AutoFit();
            rng.EntireColumn.AutoFit();
        }

        public static void FormatTable(Range rng)
        {
            Microsoft.Office.Interop.Excel.Application Appl = Globals.ThisAddIn.Application;
            // Screen updating is turned off during the per-row formatting and restored to its
            // prior value in finally.
            bool bScreenUpdating = Appl.ScreenUpdating; Appl.ScreenUpdating = false;

            try
            {
                rng.Font.Name = "Roboto";
                rng.Font.Size = 8;
                rng.HorizontalAlignment = XlHAlign.xlHAlignGeneral;
                rng.VerticalAlignment = XlVAlign.xlVAlignCenter;
                rng.Borders.Color = XlRgbColor.rgbLightBlue;

                Range table = rng;
                for (int rowCount = table.Rows.Count, ri = 1; ri <= rowCount; ri++)
                {
                    Range rw = table.Rows[ri];
                    // Shades every second row of the range (2nd, 4th, ...), giving alternating
                    // bands below the first data row.
                    if (ri % 2 == 0)
                    {
                        rw.Interior.Color = ColorTranslator.ToOle(Color.AliceBlue);
                    }
                }
            }
            finally { Appl.ScreenUpdating = bScreenUpdating; }
        }
    }
}
