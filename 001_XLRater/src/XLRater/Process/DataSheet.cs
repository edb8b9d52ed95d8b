/*
 * Refreshes query-driven data sheets in the active workbook. A JSON process configuration is read,
 * and each configured sheet is rebuilt in a fixed order: unprotect, clear the old rows, run the
 * SQL query against the workbook's own file, and write the result under a named header anchor.
 * Formulas from a named formula row are then filled down beside the data and converted to values.
 * Formats are copied down, the sheet filter is applied, and a workbook name is set over the used
 * block. Sheets are matched to configs by sheet name and numbered through workbook names that
 * share the RangeDataSheet prefix.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using XLRater.Common;
using XLRater.Import;
using XLRater.Lock;
using XLRaterUI;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Process
{
    public class DataSheet
    {
        /// <summary>
        /// Refreshes every configured sheet in turn; a failure on one sheet is written to that
        /// config's ErrorLog and the loop goes on to the next sheet.
        /// </summary>
        public static void RefreshAllDataSheet()
        {
            var allConfig = JsonConvert.DeserializeObject<List<ProcessConfig>>(ExcelConfigToJson.GetProcessConfigInJson());
            foreach (var config in allConfig)
            {
                try
                {
                    PopulateDataSheet(config);
                }
                catch (Exception ex)
                {
                    var methodname = ErrorFunction.GetExecutingMethodName(ex);
                    config.ErrorLog = $"triggered at  {DateTime.Now}\r\r\n{ex.Message}\r\r\n{methodname}";
                }
            }
        }

        /// <summary>
        /// Refreshes only the active sheet, and only if a RangeDataSheet name points at it. Errors
        /// are shown to the user in a message box instead of being thrown.
        /// </summary>
        public static void RefreshActiveDataSheet()
        {
            ProcessConfig config = null;
            try
            {
                if (!IsDataSheet(Globals.ThisAddIn.Application.ActiveSheet))
                {
                    System.Windows.MessageBox.Show("The current worksheet is not a [XLRater data sheet]");
                    return;
                }

                var allConfig = JsonConvert.DeserializeObject<List<ProcessConfig>>(ExcelConfigToJson.GetProcessConfigInJson());
                // The config is found by comparing the active worksheet's name with DataSheetName
                // exactly, case included.
                config = allConfig.FirstOrDefault(c => c.DataSheetName.Equals(Globals.ThisAddIn.ActiveWks.Name));

                if (config == null)
                {
                    throw new Exception(
                        string.Format("Configuration not present for [{0}]",
                            Globals.ThisAddIn.Application.ActiveSheet.Name));
                }

                PopulateDataSheet(config);
            }
            catch (Exception ex)
            {
                var methodname = ErrorFunction.GetExecutingMethodName(ex);
                if (config != null)
                {
                    config.ErrorLog = ex.Message;
                }
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Prepares the sheet, then clears and reloads it. Clearing must come before the query so
        /// that leftover rows below a shorter result do not remain.
        /// </summary>
        public static void PopulateDataSheet(ProcessConfig config)
        {
            var dataSheetWks = ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.ActiveWbk, config.DataSheetName);

            if (dataSheetWks == null)
            {
                throw new Exception($"{dataSheetWks} not present");
            }

            var isSheetProtected = false;
            try
            {
                // Protection is lifted only when it was on, and the flag tells the finally block
                // whether to restore it, so an unprotected sheet is not locked by a refresh.
                if (dataSheetWks.ProtectContents)
                {
                    Lock.ExcelConfigToJson.UnlockDataSheet(config.DataSheetName);
                    isSheetProtected = true;
                }

                // Filtering and hidden columns are undone so the clear, paste and fill-down reach
                // every row and column.
                if (dataSheetWks.AutoFilterMode)
                {
                    dataSheetWks.AutoFilterMode = false;
                }

                dataSheetWks.Columns.EntireColumn.Hidden = false;

                ClearDataSheet(config);
                ExecuteQueryForDataSheet(config);

                Globals.ThisAddIn.Application.CutCopyMode = 0;
            }
            finally
            {
                if (isSheetProtected)
                {
                    Lock.ExcelConfigToJson.LockDataSheet(config.DataSheetName);
                }
            }
        }


        /// <summary>
        /// Runs the configured query and writes the table one row below the RangeDataSheetN anchor,
        /// which serves as the header row. It then fills formulas and formats for that many rows,
        /// filters, and names the block. All work after the catch uses dataTable and
        /// dataSheetRange, which are set only on the success path.
        /// </summary>
        private static void ExecuteQueryForDataSheet(ProcessConfig config)
        {
            System.Data.DataTable dataTable;

            int dataSheetNumber;
            Range dataSheetRange;
            try
            {
                RefreshForm.Show();
                RefreshForm.Show("Executing SQL query for [" + config.DataSheetName + "]");
                dataTable = Connection.GetDataFromExcelFile(Globals.ThisAddIn.Application.ActiveWorkbook.FullName,
                    config.Query, true);
                if (dataTable.Equals(null))
                {
                    return;
                }

                // A zero sheet number means no numbered anchor name was found on the sheet, so
                // there is nowhere to write.
                dataSheetNumber = GetDataSheetNumber(config.DataSheetName);

                if (dataSheetNumber == 0)
                {
                    throw new Exception("Range Name missing in " + config.DataSheetName);
                }

                dataSheetRange =
                    Globals.ThisAddIn.Application.Range[
                        GlobalConstants.RangeDataSheet + dataSheetNumber.ToString(), Type.Missing];

                // Live sync is suspended while cells are written and resumed in finally, so it
                // restarts even if the write throws.
                LiveDataSync.SuspendSync = true;
                try
                {
                    dataTable.DataTableToExcel(dataSheetRange.Offset[1, 0]);
                }
                finally
                {
                    LiveDataSync.ResumeSync(dataSheetRange.Worksheet.Name);
                }

                RefreshForm.Unload();
            }
            catch (Exception ex)
            {
                RefreshForm.Unload();
                throw new Exception("Error in executing SQL query for [" + config.DataSheetName + "]" + "\rError : " + ex.Message + " ");
            }

            var formulaRange = GetFormulaRange(dataSheetNumber, dataTable.Columns.Count);
            if (formulaRange != null)
            {
                DragFormula(formulaRange, dataSheetRange.Row + 1, dataTable.Rows.Count, config);
            }
            DragFormat(dataSheetRange, formulaRange, dataTable.Rows.Count, dataTable.Columns.Count, dataSheetNumber);

            FilterSortData.FilterDataSheet(dataSheetNumber);

            AddNameRange(dataSheetRange);
        }

        /// <summary>
        /// Names the block from the anchor to the last used cell "&lt;sheet&gt;_XLDataSheet", with
        /// spaces changed to underscores. For example, sheet "Sales Data" gives the name
        /// Sales_Data_XLDataSheet. If the last used cell lies above the anchor, only the anchor
        /// cell is named.
        /// </summary>
        private static void AddNameRange(Range dataSheetRange)
        {
            var wks = dataSheetRange.Worksheet;
            var lstRange = ExcelMethods.GetLastRange(wks);
            if (lstRange == null || lstRange.Row < dataSheetRange.Row)
            {
                lstRange = dataSheetRange;
            }
            var usedDataRange = wks.Range[dataSheetRange, lstRange];
            ExcelMethods.InsertNameRange(wks.Name, $"{wks.Name.Replace(" ", "_")}_XLDataSheet",
                usedDataRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing]);
        }


        /// <summary>
        /// Builds the target block from the formula columns across totalRecords rows. For example,
        /// formulas in F3:H3, startRow 5 and 100 records give F5:H104. The first letter of
        /// RefreshMethod picks the mode: c for column groups, r for row groups, anything else for
        /// one pass. RefreshMethod must not be empty.
        /// </summary>
        private static void DragFormula(Range formulaRange, int startRow, int totalRecords, ProcessConfig config)
        {
            if (totalRecords <= 0)
            {
                return;
            }
            var wks = formulaRange.Worksheet;
            int startColumn = formulaRange.Cells[1, 1].Column;
            var rng = wks.Range[wks.Cells[startRow, startColumn], wks.Cells[startRow + totalRecords - 1,
                                         startColumn + formulaRange.Columns.Count - 1]];
            switch (config.RefreshMethod.ToLower().Substring(0, 1))
            {
                case "c":
                    RefreshByColumn(formulaRange, rng, config.NumberOfRowsColumnsToBeRefreshed);
                    break;
                case "r":
                    RefreshByRow(formulaRange, rng, config.NumberOfRowsColumnsToBeRefreshed);
                    break;
                default:
                    RefreshSheet(formulaRange, rng);
                    break;
            }
        }

        /// <summary>
        /// Fills formulas column group by column group. Each group is computed and then replaced
        /// with values before the next group, so only one group holds live formulas at a time. For
        /// example, formula columns 6 to 10 with a group of 2 are handled as 6–7, 8–9, and 10
        /// alone, because Intersect trims the last group. The group size must be at least 1 or the
        /// column number never advances.
        /// </summary>
        private static void RefreshByColumn(Range formulaRange, Range rng, int numberOfColumnsToBeGrouped)
        {
            RefreshForm.Show();
            var wks = formulaRange.Worksheet;
            var loopMaxNumber = formulaRange.Column > rng.Column ? formulaRange.Column : rng.Column;
            for (var colNum = loopMaxNumber; colNum < loopMaxNumber + formulaRange.Columns.Count; colNum = colNum + numberOfColumnsToBeGrouped)
            {
                var tmp = wks.Range[wks.Columns[colNum], wks.Columns[colNum + numberOfColumnsToBeGrouped - 1]];
                var formulaPart = Globals.ThisAddIn.Application.Intersect(formulaRange, tmp);
                var datRng = Globals.ThisAddIn.Application.Intersect(rng, tmp);
                RefreshForm.Show($"refreshing column no. [{colNum}:{colNum + datRng.Columns.Count - 1}]");
                // Intersect returns null once the group lies past the formula row, which ends the
                // loop.
                if (formulaPart == null) break;
                formulaPart.Copy();
                datRng.PasteSpecial(XlPasteType.xlPasteFormulas);
                datRng.Calculate();
                datRng.Copy();
                datRng._PasteSpecial(XlPasteType.xlPasteValues);
                Globals.ThisAddIn.Application.CutCopyMode = 0;
                Marshal.ReleaseComObject(tmp);
                Marshal.ReleaseComObject(formulaPart);
                Marshal.ReleaseComObject(datRng);
                RefreshForm.Show("Refreshing by columns");
            }
            RefreshForm.Unload();
            Marshal.ReleaseComObject(wks);
        }

        /// <summary>
        /// Fills formulas in row blocks of numberOfRowsToBeGrouped. Each block starts from the
        /// top-left cell of rng and is clipped to rng by Intersect. For example, rows 5–104 with a
        /// block of 30 give 5–34, 35–64, 65–94 and 95–104. Pasting the one formula row into a
        /// multi-row block repeats it on every row, and Excel adjusts relative references per row.
        /// </summary>
        private static void RefreshByRow(Range formulaRange, Range rng, int numberOfRowsToBeGrouped)
        {
            RefreshForm.Show();
            var wks = formulaRange.Worksheet;
            var rowRange = rng.Resize[1, 1];
            var rowToStartFrom = rng.Row;
            for (var rowNum = rng.Row; rowNum < rng.Row + rng.Rows.Count; rowNum = rowNum + numberOfRowsToBeGrouped)
            {
                var tmp = wks.Range[rowRange.Offset[rowNum - rowToStartFrom, 0], rowRange.Offset[rowNum - rowToStartFrom + numberOfRowsToBeGrouped - 1,
                                                          formulaRange.Columns.Count - 1]];
                var datRng = Globals.ThisAddIn.Application.Intersect(tmp, rng);
                RefreshForm.Show($"refreshing row no. [{rowNum}:{rowNum + datRng.Rows.Count - 1}]");
                formulaRange.Copy();
                datRng.PasteSpecial(XlPasteType.xlPasteFormulas);
                datRng.Calculate();
                datRng.Copy();
                datRng.PasteSpecial(XlPasteType.xlPasteValues);
                Globals.ThisAddIn.Application.CutCopyMode = 0;
                Marshal.ReleaseComObject(datRng);
                RefreshForm.Show("Refreshing by rows");
            }
            RefreshForm.Unload();
            Marshal.ReleaseComObject(wks);
        }

        /// <summary>
        /// Single-pass fill. The whole block is computed once and then overwritten with its own
        /// values, so the data rows end up holding constants.
        /// </summary>
        private static void RefreshSheet(Range formulaRange, Range rng)
        {
            RefreshForm.Show();
            formulaRange.Copy();
            rng.PasteSpecial(XlPasteType.xlPasteFormulas);
            rng.Calculate();
            rng.Copy();
            rng.PasteSpecial(XlPasteType.xlPasteValues);
            Globals.ThisAddIn.Application.CutCopyMode = 0;
            RefreshForm.Unload();
        }


        /// <summary>
        /// Copies the formats of the formula row onto every data row. When no formula columns are
        /// beyond the data, it uses the named formula row, widened to at least the data width.
        /// </summary>
        private static void DragFormat(Range dataSheetRange, Range formulaRange, int totalRows, int totalDataColumns, int dataSheetNumber)
        {
            if (totalRows <= 0)
            {
                return;
            }
            if (formulaRange == null)
            {
                formulaRange = Globals.ThisAddIn.Application.Range[GlobalConstants.RangeFormula + dataSheetNumber.ToString(), Type.Missing];
                var ws = formulaRange.Worksheet;
                if (formulaRange.Columns.Count < totalDataColumns)
                {
                    formulaRange = ws.Range[formulaRange, ws.Cells[formulaRange.Row, totalDataColumns]];
                }
            }

            var wks = formulaRange.Worksheet;
            // The format source runs from column A to one column past the formula range. For
            // example, formulas in F3:H3 give A3:I3, which is nine columns wide.
            var frm = wks.Range[formulaRange.Worksheet.Cells[formulaRange.Row, 1], wks.Cells[formulaRange.Row, formulaRange.Column + formulaRange.Columns.Count]];

            // The format target starts on the first data row and is as wide as the source. For
            // example, an anchor at A4 with 50 rows gives A5:I54.
            var rngFormat =
                dataSheetRange.Worksheet.Range[dataSheetRange.Offset[1, 0],
                    dataSheetRange.Offset[totalRows, frm.Columns.Count - 1]];
            frm.Copy();
            rngFormat.PasteSpecial(XlPasteType.xlPasteFormats);
            wks.Select();
            rngFormat.Select();
            Globals.ThisAddIn.Application.CutCopyMode = 0;
        }


        /// <summary>
        /// Returns the number after the RangeDataSheet prefix of the first such name on the given
        /// sheet. For example, the prefix followed by 3 returns 3. If no name matches, or the
        /// suffix does not parse as a number, the result is 0.
        /// </summary>
        public static int GetDataSheetNumber(string dataSheetName)
        {
            var rangeName = Globals.ThisAddIn.ActiveWbk.Names
                .Cast<Name>()
                .Where(nm => nm.Name.StartsWith(GlobalConstants.RangeDataSheet))
                .FirstOrDefault(nm => nm.RefersToRange.Cells.Worksheet.Name.Equals(dataSheetName));
            if (rangeName != null)
            {
                int.TryParse(rangeName.Name.Replace(GlobalConstants.RangeDataSheet, string.Empty), out int number);
                return number;
            }
            return 0;
        }

        private static bool IsDataSheet(Worksheet wks)
        {
            return Globals.ThisAddIn.Application.ActiveWorkbook.Names.Cast<Name>().Where(
                nm => nm.Name.StartsWith(GlobalConstants.RangeDataSheet)).Any(
                    nm => nm.RefersToRange.Cells.Worksheet.Equals(wks));
        }

        /// <summary>
        /// Returns the cells of the formula row that lie to the right of the data columns, or null
        /// if there are none. A named row shorter than 10 columns is first widened to column 25. It
        /// is extended further to the last non-blank cell of that row, found by scanning left from
        /// the sheet's last used column.
        /// </summary>
        private static Range GetFormulaRange(int dataSheetNumber,int dataColumnCount)
        {
            const int maxNumberOfColumn = 25;
            var rng = Globals.ThisAddIn.Application.Range[GlobalConstants.RangeFormula + dataSheetNumber.ToString(), Type.Missing];
            var formulaRow = rng.Row;
            rng = rng.Columns.Count < 10 ? rng.Worksheet.Range[rng.Cells[1, 1], rng.Worksheet.Cells[formulaRow, maxNumberOfColumn]] : rng;

            var lstColumn = rng.Worksheet.Cells.SpecialCells(XlCellType.xlCellTypeLastCell).Column;
            while ((string)rng.Worksheet.Cells[formulaRow, lstColumn].Text == "" && lstColumn != 1)
            {
                lstColumn--;
            }

            if (rng.Count < lstColumn)
            {
                rng = rng.Worksheet.Range[rng.Cells[1, 1], rng.Worksheet.Cells[formulaRow, lstColumn]];
            }

            Range frmRange = null;
            // For example, with 5 data columns, cells from column 6 onward are joined with Union
            // into the returned range.
            foreach (Range cl in rng)
            {
                if (cl.Column > dataColumnCount)
                {
                    frmRange = frmRange == null ? cl : Globals.ThisAddIn.Application.Union(frmRange, cl);
                }
            }

            return frmRange;

        }

        /// <summary>
        /// Empties everything from the row under the anchor down to the sheet's last used cell. A
        /// ClearMethod starting with d deletes those rows; any other value clears their contents
        /// and formats in place. If the last used row is the anchor row or above it, nothing is
        /// changed.
        /// </summary>
        public static void ClearDataSheet(ProcessConfig config)
        {

            var deleteRow = config.ClearMethod.ToLower().StartsWith("d");


            var dataSheetNumber = GetDataSheetNumber(config.DataSheetName);

            if (dataSheetNumber == 0)
            {
                throw new Exception("Range Name missing in " + config.DataSheetName);
            }

            var rng =
                Globals.ThisAddIn.Application.Range[GlobalConstants.RangeDataSheet + dataSheetNumber.ToString(), Type.Missing];

            var lstRange = rng.SpecialCells(XlCellType.xlCellTypeLastCell);

            if (lstRange.Row >= rng.Offset[1, 0].Row)
            {
                var dataRange = rng.Worksheet.Range[rng.Offset[1, 0], lstRange];
                if (deleteRow)
                {
                    dataRange.Rows.Delete();
                    return;
                }
                dataRange.Clear();
                return;
            }
        }
    }
}
