/*
 * Extension and static helpers over the Excel interop object model. They find or create workbooks,
 * worksheets, names and the hidden temp sheet, locate used areas, and turn range values into
 * DataTables. Most lookups use a find-or-create pattern: index the collection by name and, when
 * that throws, open or add the item instead. Several helpers act on the add-in's active workbook
 * through Globals.ThisAddIn rather than on a workbook passed in. The nested converter reads a
 * range's Value2, a 1-based two-dimensional array, into DataTable rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using XLRater.Common;

namespace XLRater.Common
{
    public static class ExcelMethods
    {
        /// <summary>
        /// Indexing Worksheets by a missing name throws, and the catch then adds a sheet after the
        /// last one under that name. The tab is coloured orange on both paths, so an existing sheet
        /// is recoloured too.
        /// </summary>
        public static Worksheet GetExcelWorksheet(this Workbook wbk, string wksName)
        {
            Worksheet ws;
            try
            {
                ws = wbk.Worksheets[wksName];
            }
            catch
            {
                // Worksheets is 1-based, so indexing by Count yields the last sheet.
                var lastWs = wbk.Worksheets[wbk.Worksheets.Count];
                ws = wbk.Worksheets.Add(After: lastWs);
                ws.Name = wksName;
            }
            ws.Tab.Color = System.Drawing.Color.Orange;
            return ws;
        }

        /// <summary>
        /// The Workbooks collection is keyed by file name without its folder, so
        /// "C:\data\rates.xlsx" is looked up as "rates.xlsx". If that name is not open, the call
        /// falls through to OpenAddExcelWorkbook.
        /// </summary>
        public static Workbook GetExcelWorkbook(this Application app, string fullFileName)
        {
            Workbook wbk;
            try
            {
                var showFileName = Path.GetFileName(fullFileName);
                wbk = app.Workbooks[showFileName];
            }
            catch
            {
                wbk = app.OpenAddExcelWorkbook(fullFileName);
            }
            return wbk;
        }

        /// <summary>
        /// Opens with UpdateLinks 0. If the open fails for any reason, such as a missing file or an
        /// unreadable format, a new unsaved workbook is returned instead, so the result is never
        /// the failure but may not be at fullFileName.
        /// </summary>
        public static Workbook OpenAddExcelWorkbook(this Application app, string fullFileName)
        {
            try
            {
                return app.Workbooks.Open(fullFileName, 0, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch
            {
                return app.Workbooks.Add(Type.Missing);
            }
        }

        /// <summary>
        /// Uses the same name lookup, but open failures propagate. readOnly only applies when the
        /// file has to be opened; a workbook already open is returned as it is.
        /// </summary>
        public static Workbook OpenExcelWorkbook(this Application app, string fullFileName,bool readOnly=false)
        {
            Workbook wbk;
            try
            {
                var showFileName = Path.GetFileName(fullFileName);
                wbk = app.Workbooks[showFileName];
            }
            catch
            {
                wbk = app.Workbooks.Open(fullFileName, 0, readOnly, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            return wbk;
        }
       
        

        /// <summary>
        /// Maps an extension, compared in lower case, to a SaveAs format. A null path, no
        /// extension, or any other extension such as ".xlsx" falls to the Open XML workbook format.
        /// </summary>
        public static XlFileFormat GetFileFormat(string fullFileName)
        {
            switch (Path.GetExtension(fullFileName)?.ToLower())
            {
                case ".xls":
                    return XlFileFormat.xlExcel8;
                case ".csv":
                    return XlFileFormat.xlCSV;
                case ".txt":
                    return XlFileFormat.xlUnicodeText;
                case ".xlsb":
                    return XlFileFormat.xlExcel12;
                case ".xlsm":
                    return XlFileFormat.xlOpenXMLWorkbookMacroEnabled;
                default:
                    return XlFileFormat.xlOpenXMLWorkbook;
            }
        }


        /// <summary>
        /// Deletes every workbook name whose RefersTo contains "#REF", meaning its target was lost.
        /// Errors on a single name are swallowed so the loop moves on to the rest.
        /// </summary>
        public static void ClearNamedRangeError(this Workbook wbk)
        {
            foreach (Name name in wbk.Names)
            {
                try
                {
                    var refersTo = name.RefersTo.ToString();

                    if (refersTo.ToUpper().Contains("#REF"))
                    {
                        name.Delete();
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// The named sheet is ensured first, which also colours it orange, because a workbook
        /// cannot be left with no sheets once the others are deleted. DisplayAlerts is switched off
        /// on the add-in's Application so the deletions do not prompt, and this method does not
        /// switch it back on.
        /// </summary>
        public static Workbook CreateWorkbook(this Application app,string fullFileName,string sheetName="Sheet1")
        {
            Workbook workbook = app.Workbooks.Add(Type.Missing);
            workbook.GetExcelWorksheet(sheetName);
            Globals.ThisAddIn.Application.DisplayAlerts = false;
            foreach (var ws in workbook.Worksheets.OfType<Worksheet>().Where(ws => ws.Name != sheetName))
            {
                ws.Delete();
            }
            // Saves to fullFileName with no explicit file format and the access mode unchanged.
            workbook.SaveAs(fullFileName, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            return workbook;
        }

        /// <summary>
        /// Tries to open the file for reading with no sharing allowed. Any exception counts as
        /// "open", so a missing file or denied access also returns true.
        /// </summary>
        public static bool IsFileOpen(string fullFileName)
        {
            try
            {
                FileStream stream = File.Open(fullFileName, FileMode.Open, FileAccess.Read, FileShare.None);
                stream.Close();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }


        /// <summary>
        /// Without append, this is always A1. With append, a backward search by rows for "*" finds
        /// the last used row, and its column A is returned. For example, data in A1:C10 gives A10,
        /// not A11. An empty sheet makes Find return null, so 0 is used and A1 is kept.
        /// </summary>
        public static Range GetDestinationRange(this Worksheet wks, bool appendData)
        {
            Range destinationRange = wks.Cells[1, 1];
            if (!appendData) return destinationRange;
            var nextRow = wks.Cells.Find("*", Missing.Value, Missing.Value, Missing.Value,
                XlSearchOrder.xlByRows, XlSearchDirection.xlPrevious, false, Missing.Value, Missing.Value)?.Row ?? 0;
            if (nextRow > 0)
                destinationRange = wks.Cells[nextRow, 1];
            return destinationRange;
        }

        /// <summary>
        /// Two backward searches in formulas find the last used row and the last used column
        /// separately. The returned cell is their intersection, which may itself be empty. For
        /// example, data only in A10 and E3 gives E10. An empty sheet returns null before the
        /// column search runs.
        /// </summary>
        public static Range GetLastRange(this Worksheet wks)
        {
            var lastRow = wks.Cells.Find("*", Missing.Value, XlFindLookIn.xlFormulas, XlLookAt.xlWhole,
                XlSearchOrder.xlByRows, XlSearchDirection.xlPrevious, false, Missing.Value, Missing.Value)?.Row;
            if (lastRow == null) return null;
            var lastColumn = wks.Cells.Find("*", Missing.Value, XlFindLookIn.xlFormulas, Missing.Value,
                XlSearchOrder.xlByColumns, XlSearchDirection.xlPrevious, false, Missing.Value, Missing.Value).Column;
            var lastCell = wks.Cells[lastRow, lastColumn];
            return lastCell;
        }

        /// <summary>
        /// Linear scan with an exact, case-sensitive name match; returns null when no sheet
        /// matches.
        /// </summary>
        public static Worksheet GetWorksheetByName(this Workbook workbook, string name)
        {
            return workbook.Worksheets.OfType<Worksheet>().FirstOrDefault(ws => ws.Name == name);
        }

        public static bool ContainsSheet(this Workbook workbook, string name)
        {
            return GetWorksheetByName(workbook, name) != null;
        }

        /// <summary>
        /// Works on the active workbook and silently does nothing if the sheet is absent. Assigning
        /// Range.Name creates a name for the address. The worksheet COM reference is then released
        /// before ReleaseExcelObject is called on the add-in.
        /// </summary>
        public static void InsertNameRange(string sheetName, string rangeName, string rangeAddress)
        {
            var wks = GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, sheetName);
            if (wks == null)
            {
                return;
            }
            wks.Range[rangeAddress].Name = rangeName;
            Marshal.ReleaseComObject(wks);
            Globals.ThisAddIn.ReleaseExcelObject();
        }

        /// <summary>
        /// Finds or adds the sheet named by GlobalConstants.TempSheet in the active workbook. Every
        /// call deletes all its cells and hides it, so callers always receive an empty hidden
        /// sheet.
        /// </summary>
        public static Worksheet GetTempWorkSheet()
        {
            var workSheet = GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, GlobalConstants.TempSheet);
            if (workSheet == null)
            {
                workSheet = Globals.ThisAddIn.Application.ActiveWorkbook.Worksheets.Add();
                workSheet.Name = GlobalConstants.TempSheet;
            }
            workSheet.Cells.Delete();
            workSheet.Visible = XlSheetVisibility.xlSheetHidden;
            return workSheet;
        }
        /// <summary>
        /// Resolves the name through Application.Range, relative to the active workbook. Any
        /// failure is rethrown as a plain Exception carrying GlobalConstants.ConfigMissingError,
        /// and the original exception is dropped.
        /// </summary>
        public static Range GetExcelNamedRange(string namedRangeName)
        {
            try
            {
                return Globals.ThisAddIn.Application.Range[namedRangeName];
            }
            catch (Exception)
            {
                throw new Exception(GlobalConstants.ConfigMissingError);
            }
        }

        /// <summary>
        /// Returns names in workbook order, skipping only an exact, case-sensitive match of
        /// GlobalConstants.LockSheet.
        /// </summary>
        public static List<string> GetWorksheetNames(this Workbook wbk)
        {
            var worksheetNames = new List<string>();
            foreach (Worksheet ws in wbk.Worksheets)
            {
                if (!ws.Name.Equals(GlobalConstants.LockSheet))
                {
                    worksheetNames.Add(ws.Name);
                }
            }
            return worksheetNames;
        }
        /// <summary>
        /// InputBox type 8 asks the user to pick a range. Cancel returns a non-Range value, so the
        /// cast yields null and "" is returned, as it is on any exception. A pick gives text like
        /// "Sheet1!$A$1:$B$5" with the sheet name left unquoted.
        /// </summary>
        public static string GetSelectedInputRange()
        {
            try
            {
                Range inputRange = null;
                inputRange = Globals.ThisAddIn.App.InputBox("", "Select Range", Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8) as Range;
                if (inputRange != null)
                {
                    return $"{inputRange.Worksheet.Name}!{inputRange.get_AddressLocal()}";
                }
            }
            catch
            {
                // ignored
            }
            return "";
        }

        public static class ExcelRangetoDataTable
        {
            // Reads the range currently selected in Excel into a DataTable
            public static DataTable ReadSelectedRangeToDataTable(Application app)
            {
                if (app == null) throw new ArgumentNullException(nameof(app));

                // A selection that is not a cell range, such as a shape, casts to null.
                var sel = app.Selection as Range;
                if (sel == null) throw new InvalidOperationException("No Excel range selected.");

                // Use Value2 for speed and to avoid currency/date conversion issues
                var values = sel.Value2 as object[,];

                // A single cell's Value2 is a scalar, not an array, so it is wrapped in a 1-based
                // 1x1 array and the loops below index it the same way.
                if (values == null)
                {
                    // single-cell selection
                    values = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                    values[1, 1] = sel.Value2;
                }

                var rows = values.GetLength(0);   // first dimension is rows
                var cols = values.GetLength(1);   // second dimension is columns

                var dt = new DataTable();

                // Create columns
                for (int c = 0; c < cols; c++)
                {
                    // Columns are named Column1..ColumnN, and no header is detected, so the first
                    // selected row becomes data as well.
                    dt.Columns.Add("Column" + (c + 1));
                }

                // Fill rows
                for (int r = 1; r <= rows; r++)
                {
                    var dataRow = dt.NewRow();
                    for (int c = 1; c <= cols; c++)
                    {
                        var cell = values[r, c];
                        // Empty cells come back as null and are stored as DBNull.
                        dataRow[c - 1] = cell ?? DBNull.Value;
                    }
                    dt.Rows.Add(dataRow);
                }

                return dt;
            }

            /// <summary>
            /// Reads a given range. Row 1 can optionally supply column names, which are made
            /// unique.
            /// </summary>
            public static DataTable ReadRangeToDataTable(Range range, bool firstRowIsHeader = true)
            {
                if (range == null)
                    throw new ArgumentNullException(nameof(range));

                // Get data from Excel
                object raw = range.Value2;

                // If selection is empty or single cell
                if (!(raw is object[,] values))
                {
                    // A single cell or empty value becomes one "Value" column with one row, and
                    // firstRowIsHeader is ignored on this path.
                    var singleDt = new DataTable
                    {
                        Columns = { "Value" }
                    };
                    var row = singleDt.NewRow();
                    row[0] = raw ?? DBNull.Value;
                    singleDt.Rows.Add(row);
                    return singleDt;
                }

                int rowCount = values.GetLength(0);
                int colCount = values.GetLength(1);

                var dt = new DataTable();

                int startRowIndex = 1;

                // Track used column names to ensure uniqueness
                var usedColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // ---- Create DataColumns ----
                for (int c = 1; c <= colCount; c++)
                {
                    string colName = firstRowIsHeader
                        ? values[1, c]?.ToString()
                        : "Column" + c;

                    // Clean up header name
                    colName = colName?.Trim();
                    // A missing or blank header falls back to the column's position, for example
                    // Column3.
                    if (string.IsNullOrWhiteSpace(colName))
                        colName = "Column" + c;

                    // Ensure uniqueness (DataTable does not allow empty / duplicate names)
                    string baseName = colName;
                    int suffix = 1;
                    // Clashes are checked ignoring case. Headers "Rate", "rate" and "Rate" become
                    // "Rate", "rate_1" and "Rate_2", because "Rate_1" already matches "rate_1".
                    while (usedColumnNames.Contains(colName))
                    {
                        colName = $"{baseName}_{suffix++}";
                    }
                    usedColumnNames.Add(colName);

                    dt.Columns.Add(colName);
                }

                // The header row is skipped, so a range holding only headers yields the columns
                // with zero rows.
                if (firstRowIsHeader)
                    startRowIndex = 2;

                // ---- Fill DataTable ----
                for (int r = startRowIndex; r <= rowCount; r++)
                {
                    var dataRow = dt.NewRow();
                    for (int c = 1; c <= colCount; c++)
                    {
                        dataRow[c - 1] = values[r, c] ?? DBNull.Value;
                    }
                    dt.Rows.Add(dataRow);
                }

                return dt;
            }

        }
    }
}
