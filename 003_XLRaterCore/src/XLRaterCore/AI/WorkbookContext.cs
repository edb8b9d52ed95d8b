using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Describes one source column from the Excel workbook.
    /// </summary>
    public class ColumnInfo
    {
        public string Name { get; set; }
        public string InferredType { get; set; }  // "number" | "text" | "date"
        public int ColumnIndex { get; set; }       // 1-based column index within the used range
    }

    /// <summary>
    /// Describes one selected worksheet and its schema.
    /// </summary>
    public class SheetInfo
    {
        public string SheetName { get; set; }
        public int RowCount { get; set; }          // data rows (excluding header)
        public List<ColumnInfo> Columns { get; set; } = new List<ColumnInfo>();
    }

    /// <summary>
    /// Holds full workbook schema sent to the AI for SQL generation.
    /// </summary>
    public class WorkbookSchema
    {
        public string WorkbookName { get; set; }
        public List<SheetInfo> Sheets { get; set; } = new List<SheetInfo>();

        /// <summary>
        /// Serialises the schema to a JSON string for sending to the AI.
        /// </summary>
        public string ToJson()
        {
            // Builds the JSON by hand. "columns" and "types" are parallel arrays in the same
            // column order, so index i of each describes the same column.
            var sb = new StringBuilder();
            sb.Append("{\"workbook\":\"").Append(Escape(WorkbookName)).Append("\",\"sheets\":[");
            for (int i = 0; i < Sheets.Count; i++)
            {
                var s = Sheets[i];
                if (i > 0) sb.Append(",");
                var cols = s.Columns.Select(c => "\"" + Escape(c.Name) + "\"");
                var types = s.Columns.Select(c => "\"" + Escape(c.InferredType) + "\"");
                sb.Append("{")
                  .Append("\"name\":\"").Append(Escape(s.SheetName)).Append("\",")
                  .Append("\"rows\":").Append(s.RowCount).Append(",")
                  .Append("\"columns\":[").Append(string.Join(",", cols)).Append("],")
                  .Append("\"types\":[").Append(string.Join(",", types)).Append("]")
                  .Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Only backslash and double quote are escaped, so a"b becomes a\"b. Null becomes an empty
        /// string.
        /// </summary>
        private static string Escape(string s) =>
            s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Builds a WorkbookSchema from the live Excel Application object.
    /// Skips XL++ system/report sheets.
    /// </summary>
    public static class WorkbookContextBuilder
    {
        // Sheets we never send to the AI (XL++ system/report sheets)
        private static readonly HashSet<string> _systemSheets =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "XL_Process", "XL_Pivot", "XL_AdvSQL", "XL_Export",
            "XL_Dashboard", "XL_Task", "SheetName_Profile", "SheetName_Pivot"
        };

        // Max columns per sheet to avoid overwhelming the AI
        private const int MaxColumnsPerSheet = 60;

        // Max rows to sample for type inference (we read header + first 5 data rows)
        private const int MaxSampleRows = 5;

        /// <summary>
        /// Builds a <see cref="WorkbookSchema"/> that covers every sheet in the active
        /// workbook.
        ///
        /// Prefer <see cref="Build(Microsoft.Office.Interop.Excel.Application, IEnumerable{string})"/>
        /// when the user has an explicit selection.
        /// </summary>
        public static WorkbookSchema Build(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            // Reads from ActiveWorkbook without a null check, so this needs an open workbook.
            var allSheetNames = new List<string>();
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in xlApp.ActiveWorkbook.Worksheets)
                allSheetNames.Add(ws.Name);

            return Build(xlApp, allSheetNames);
        }

        /// <summary>
        /// Builds a <see cref="WorkbookSchema"/> for the specified sheet names,
        /// preserving the caller's explicit selection 1:1. Names that don't
        /// match a worksheet (case-insensitively) are skipped.
        /// </summary>
        /// <param name="xlApp">Live Excel Application instance.</param>
        /// <param name="selectedSheetNames">Exact sheet names the user wants covered.</param>
        public static WorkbookSchema Build(
            Microsoft.Office.Interop.Excel.Application xlApp,
            IEnumerable<string> selectedSheetNames)
        {
            var schema = new WorkbookSchema
            {
                WorkbookName = xlApp.ActiveWorkbook?.Name ?? "Workbook"
            };

            // Pre-index worksheets by name so we don't re-iterate per selection
            var sheetLookup = new Dictionary<string, Microsoft.Office.Interop.Excel.Worksheet>(
                StringComparer.OrdinalIgnoreCase);
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in xlApp.ActiveWorkbook.Worksheets)
                sheetLookup[ws.Name] = ws;

            // Output order follows the caller's list, and a name listed twice yields two entries.
            // System sheets are dropped even when they are requested explicitly.
            foreach (var sheetName in selectedSheetNames)
            {
                if (_systemSheets.Contains(sheetName)) continue;
                if (!sheetLookup.TryGetValue(sheetName, out var ws)) continue;

                var info = BuildSheetInfo(ws);
                // Sheets with no data rows, or whose read fails, are left out silently.
                if (info != null) schema.Sheets.Add(info);
            }

            return schema;
        }

        /// <summary>
        /// Builds a <see cref="WorkbookSchema"/> directly from DuckDB table names.
        ///
        /// Takes the table names as the source of truth and maps
        /// each one back to the originating worksheet by stripping the
        /// <c>_table_N</c> counter and matching against worksheet names
        /// case-insensitively.
        /// </summary>
        public static WorkbookSchema BuildFromTableNames(
            Microsoft.Office.Interop.Excel.Application xlApp,
            IEnumerable<string> duckDbTableNames)
        {
            var resolvedSheetNames = new List<string>();
            foreach (var tableName in duckDbTableNames)
            {
                // Strip the counter suffix "_table_1", "_table_2", …
                var nameWithoutCounter = System.Text.RegularExpressions.Regex.Replace(
                    tableName, @"_table_\d+$", "");

                var sheetName = FindMatchingSheet(xlApp, nameWithoutCounter);
                if (!string.IsNullOrEmpty(sheetName))
                    resolvedSheetNames.Add(sheetName);
            }

            return Build(xlApp, resolvedSheetNames);
        }

        private static string FindMatchingSheet(
            Microsoft.Office.Interop.Excel.Application xlApp,
            string sanitisedName)
        {
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in xlApp.ActiveWorkbook.Worksheets)
            {
                // Sheets are checked in workbook order, so when two sheets sanitise to the same
                // name (for example "Q1 Sales" and "Q1-Sales"), the earlier one wins.
                if (string.Equals(ws.Name, sanitisedName, StringComparison.OrdinalIgnoreCase))
                    return ws.Name;

                // Sanitise the worksheet name the same way table names are:
                // any non [A-Za-z0-9_] char becomes '_'. If the sanitised
                // form of this worksheet matches, they are the same sheet.
                var sanitised = System.Text.RegularExpressions.Regex.Replace(
                    ws.Name, @"[^a-zA-Z0-9_]", "_");

                if (string.Equals(sanitised, sanitisedName, StringComparison.OrdinalIgnoreCase))
                    return ws.Name;
            }

            return null;
        }

        private static SheetInfo BuildSheetInfo(Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            try
            {
                var used = ws.UsedRange;
                if (used == null) return null;

                int totalRows = used.Rows.Count;
                // Wider ranges are cut to the first 60 columns, while RowCount still counts every
                // row.
                int totalCols = Math.Min(used.Columns.Count, MaxColumnsPerSheet);

                // If the used range starts below row 1, its first row is still taken as the
                // header.
                if (totalRows < 2) return null; // header only, skip

                var info = new SheetInfo
                {
                    SheetName = ws.Name,
                    RowCount = totalRows - 1  // subtract header row
                };

                // Read header row (first row of the used range)
                var headerRaw = (used.Rows[1, Type.Missing] as Microsoft.Office.Interop.Excel.Range).Value2;
                var headerValues = headerRaw as object[,];

                for (int col = 1; col <= totalCols; col++)
                {
                    // Value2 of a multi-cell range is a 1-based object[,]. A one-cell range yields
                    // a scalar instead.
                    object header = headerValues != null ? headerValues[1, col] : headerRaw;   // a single cell reads as a scalar
                    // A null header cell becomes "ColumnN", where N is its index.
                    string colName = header != null
                        ? header.ToString().Trim()
                        : $"Column{col}";

                    // A whitespace-only header drops the column. ColumnIndex keeps the real
                    // position, so indices can have gaps.
                    if (string.IsNullOrEmpty(colName)) continue;

                    // Infer type from sample data rows (rows 2 to MaxSampleRows+1)
                    string inferredType = InferColumnType(used, col, totalRows);

                    info.Columns.Add(new ColumnInfo
                    {
                        Name = colName,
                        InferredType = inferredType,
                        ColumnIndex = col
                    });
                }

                return info;
            }
            catch
            {
                // Any failure, including COM errors, drops just this sheet instead of aborting the
                // whole schema build.
                return null;
            }
        }

        private static string InferColumnType(
            Microsoft.Office.Interop.Excel.Range used,
            int colIndex,
            int totalRows)
        {
            // Samples rows 2 through 6 of the used range. With totalRows = 3, only rows 2 and 3
            // are read.
            int sampleEnd = Math.Min(totalRows, 1 + MaxSampleRows);
            int numberCount = 0, textCount = 0, dateCount = 0;

            for (int row = 2; row <= sampleEnd; row++)
            {
                try
                {
                    var cell = used.Cells[row, colIndex] as Microsoft.Office.Interop.Excel.Range;
                    // Empty cells cast no vote. A cell whose read throws is skipped in the same
                    // way.
                    if (cell?.Value2 == null) continue;

                    object val = cell.Value2;

                    if (val is double || val is int || val is long || val is float)
                    {
                        // Check if it looks like a date serial number
                        string fmt = cell.NumberFormat as string ?? "";
                        // The check is case-sensitive for d, m and y. Any format containing "/"
                        // also counts as a date.
                        if (fmt.Contains("d") || fmt.Contains("m") || fmt.Contains("y") || fmt.Contains("/"))
                            dateCount++;
                        else
                            numberCount++;
                    }
                    else
                    {
                        textCount++;
                    }
                }
                catch { }
            }

            // Ties favour date, then number. A column with no non-empty sample cells (all counts
            // zero) therefore reports "date".
            if (dateCount >= numberCount && dateCount >= textCount) return "date";
            if (numberCount >= textCount) return "number";
            return "text";
        }
    }
}
