/*
 * Keeps a worksheet named XL_AdvSQL in the active workbook as a register of saved SQL queries, one
 * per row beneath a title and a styled header row. EnsureSheet finds or creates that sheet,
 * ReadFromActiveCursor turns the row under the active cell back into a SavedQuery that remembers
 * its row number, and SaveQuery writes a query with its run details into that remembered row, or
 * into the first row with an empty ID cell. The stored row number is what ties a read to a later
 * save of the same row.
 */
using System;
using System.Drawing;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using XLRaterContracts.Models.Sql;

namespace XLRater.Orchestrators
{
    public static class AdvancedSqlOrchestrator
    {
        private const string SheetName = "XL_AdvSQL";
        private const int HeaderRow = 2;
        /// <summary>
        /// Row 1 holds the title and row 2 the headers, so query rows begin at 3.
        /// </summary>
        private const int DataStart = 3;

        // Column A = ID (1)
        private const int ColId = 1;
        /// <summary>
        /// These column numbers must stay in step with the header order written in WriteHeaders.
        /// </summary>
        private const int ColDataPaths = 2;
        private const int ColDatasets = 3;
        private const int ColQuestion = 4;
        private const int ColSql = 5;
        private const int ColOutputSheet = 6;
        private const int ColLastRun = 7;
        private const int ColRowCount = 8;
        private const int ColLogs = 9;

        // ── Sheet initialisation ─────────────────────────────────────────────

        public static Excel.Worksheet EnsureSheet(Excel.Application app)
        {
            var wb = app.ActiveWorkbook;
            foreach (Excel.Worksheet s in wb.Worksheets)
                if (s.Name == SheetName) return s;

            // The new sheet goes after the last existing one, and headers are written only on
            // creation, so an existing sheet keeps its contents.
            var ws = (Excel.Worksheet)wb.Worksheets.Add(
                After: wb.Worksheets[wb.Worksheets.Count]);
            ws.Name = SheetName;
            WriteHeaders(ws);
            return ws;
        }

        private static void WriteHeaders(Excel.Worksheet ws)
        {
            // Title
            var titleCell = (Excel.Range)ws.Cells[1, 1];
            titleCell.Value2 = "Advanced SQL Queries";
            titleCell.Font.Bold = true;

            // Column headers
            string[] headers = {
                "ID", "Data Paths", "Datasets", "Question", "SQL",
                "Output Sheet", "Last Run", "Row Count", "Logs"
            };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = (Excel.Range)ws.Cells[HeaderRow, i + 1];
                cell.Value2 = headers[i];
                cell.Font.Bold = true;
                cell.Font.Color = ColorTranslator.ToOle(Color.White);
                cell.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(33, 115, 70));
            }
            ws.Columns.AutoFit();
        }

        // ── Reading a row from the sheet cursor ──────────────────────────────

        /// <summary>
        /// Reads the saved SQL query metadata from the row where the cursor
        /// is currently sitting. Returns null if the cursor is not on a data row.
        /// </summary>
        public static SavedQuery ReadFromActiveCursor(Excel.Application app)
        {
            try
            {
                var ws = FindSheet(app);
                if (ws == null) return null;

                // The row comes from the active cell, whichever sheet it sits on, and is then read
                // from XL_AdvSQL.
                int row = app.ActiveCell.Row;
                if (row < DataStart) return null;      // header area

                var idVal = ws.Cells[row, ColId]?.Value2;
                // An empty ID cell means the row holds no saved query.
                if (idVal == null) return null;

                // A non-numeric ID makes Convert.ToInt32 throw, and the catch turns that into
                // null; blank text cells become empty strings.
                return new SavedQuery
                {
                    Id = Convert.ToInt32(idVal),
                    DataPaths = ws.Cells[row, ColDataPaths]?.Value2?.ToString() ?? "",
                    Datasets = ws.Cells[row, ColDatasets]?.Value2?.ToString() ?? "",
                    Question = ws.Cells[row, ColQuestion]?.Value2?.ToString() ?? "",
                    Sql = ws.Cells[row, ColSql]?.Value2?.ToString() ?? "",
                    OutputSheet = ws.Cells[row, ColOutputSheet]?.Value2?.ToString() ?? "",
                    RowNumber = row
                };
            }
            catch { return null; }
        }

        // ── Saving a query row ───────────────────────────────────────────────

        public static void SaveQuery(Excel.Application app,
                                     SavedQuery query,
                                     int resultRowCount,
                                     string status)
        {
            var ws = EnsureSheet(app);

            // A RowNumber of zero or less means the query has no row yet.
            int targetRow = query.RowNumber > 0 ? query.RowNumber : NextEmptyRow(ws);
            query.RowNumber = targetRow;   // a second Save updates this row

            // Assign ID if new
            if (query.Id <= 0)
                query.Id = targetRow - DataStart + 1;

            // For a new query placed on row 5, the ID becomes 5 - 3 + 1 = 3, so new IDs follow the
            // row position; a positive ID is kept as it is.
            ws.Cells[targetRow, ColId] = query.Id;
            ws.Cells[targetRow, ColDataPaths] = query.DataPaths;
            ws.Cells[targetRow, ColDatasets] = query.Datasets;
            ws.Cells[targetRow, ColQuestion] = query.Question;
            ws.Cells[targetRow, ColSql] = query.Sql;
            ws.Cells[targetRow, ColOutputSheet] = query.OutputSheet;
            // The timestamp is stored as day-first text, not as an Excel date.
            ws.Cells[targetRow, ColLastRun] =
                DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            ws.Cells[targetRow, ColRowCount] = resultRowCount;
            // The status text picks the fill below: a case-sensitive "SUCCESS" prefix gets green,
            // anything else pink.
            ws.Cells[targetRow, ColLogs] = status;

            // Colour the log cell
            ((Excel.Range)ws.Cells[targetRow, ColLogs]).Interior.Color =
                status.StartsWith("SUCCESS")
                    ? ColorTranslator.ToOle(Color.FromArgb(198, 224, 180))
                    : ColorTranslator.ToOle(Color.FromArgb(255, 199, 206));

            ws.Columns.AutoFit();
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static Excel.Worksheet FindSheet(Excel.Application app)
        {
            // Same lookup as EnsureSheet but without creating the sheet, so reading never adds
            // one.
            foreach (Excel.Worksheet s in app.ActiveWorkbook.Worksheets)
                if (s.Name == SheetName) return s;
            return null;
        }

        /// <summary>
        /// Scans down from row 3 until an ID cell is empty; with IDs on rows 3 and 4 it returns 5.
        /// </summary>
        private static int NextEmptyRow(Excel.Worksheet ws)
        {
            int row = DataStart;
            while (ws.Cells[row, ColId]?.Value2 != null) row++;
            return row;
        }
    }
}
