/*
 * Applies the filter and sort steps configured for a numbered data sheet. GetFilterSortConfigs
 * reads one step per column to the right of the named filter/sort range, taking the type, value
 * and column list from three stacked rows, and FilterDataSheet runs the steps in that order.
 * Filtering autofilters the block from the named data-sheet cell to the last used cell and copies
 * the visible cells to a temp sheet. It then clears the rows below the header and copies the temp
 * rows back without their header. Sorting re-sorts that block once per listed column. Both
 * operations first turn off autofilter and unhide all columns.
 */
using XLRater.Common;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XLRater.Process
{
    /// <summary>
    /// One configured step: a type word, a filter value, and a comma-separated list of column
    /// letters, where a leading "-" marks descending order when sorting.
    /// </summary>
    public class FilterSortConfig
    {
        public string FilterSort { get; set; }
        public string FilterValue { get; set; }
        public string Columns { get; set; }

        public FilterSortConfig(string filterSort, string filterValue, string columns)
        {
            this.FilterSort = filterSort;
            this.FilterValue = filterValue;
            this.Columns = columns;
        }

    }

    public class FilterSortData
    {

        public static void FilterDataSheet(int dataSheetNumber)
        {
            IEnumerable<FilterSortConfig> filterSortConfigs = GetFilterSortConfigs(dataSheetNumber);
            foreach (FilterSortConfig cfg in filterSortConfigs)
            {
                // Only the first letter of the lowercased type counts, so "Filter" and "f" both
                // filter, and types starting with any other letter are ignored. The reading loop
                // never yields an empty type, so Substring always has a character to take.
                switch (cfg.FilterSort.ToLower().Substring(0, 1))
                {
                    case "f":
                        FilterData(dataSheetNumber, cfg);
                        break;
                    case "s":
                        SortData(dataSheetNumber, cfg);
                        break;
                }
            }
        }

        private static void FilterData(int dataSheetNumber, FilterSortConfig config)
        {

            Excel.Range dataSheet = Globals.ThisAddIn.Application.Range[Common.GlobalConstants.RangeDataSheet + dataSheetNumber.ToString()];
            Excel.Worksheet dataWorkSheet = dataSheet.Worksheet;
            dataWorkSheet.Activate();
            if (dataWorkSheet.AutoFilterMode == true)
            {
                dataWorkSheet.AutoFilterMode = false;
            }
            dataWorkSheet.Columns.EntireColumn.Hidden = false;
            // The block runs from the named cell, which is the header's top-left corner, to the
            // sheet's last used cell.
            Excel.Range rng = dataWorkSheet.Range[dataSheet, dataWorkSheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell)];

            foreach (string col in config.Columns.Split(','))
            {
                int colNumber = GetColumnIndex(col);
                if (colNumber != 0)
                {
                    // A value such as "A;B" becomes an array that matches either item, while a
                    // value without ";" is a single criterion. Every listed column applies its
                    // filter to the same block, so the conditions combine.
                    if (config.FilterValue.Contains(";"))
                    {
                        rng.AutoFilter(colNumber, config.FilterValue.Split(';'), Excel.XlAutoFilterOperator.xlFilterValues, Type.Missing, Type.Missing);
                    }
                    else
                    {
                        rng.AutoFilter(colNumber, config.FilterValue, Excel.XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing);
                    }
                }
            }

            CopyFilteredDataToTemp(dataWorkSheet, rng);
        }

        private static void CopyFilteredDataToTemp(Excel._Worksheet dataSheet, Excel.Range rng)
        {
            Excel.Worksheet tempSheet = Common.ExcelMethods.GetTempWorkSheet();
            // Only visible cells are copied, header row included, starting at A1 of the temp
            // sheet.
            rng.SpecialCells(Excel.XlCellType.xlCellTypeVisible).Copy(tempSheet.Cells[1, 1]);

            // delete extra data from the sheet
            if (dataSheet.AutoFilterMode == true)
            {
                dataSheet.AutoFilterMode = false;
            }
            // Clears everything below the header row only when data rows exist, so the header
            // stays.
            if (rng.Row < rng.SpecialCells(Excel.XlCellType.xlCellTypeLastCell).Row) dataSheet.Range[rng.Offset[1, 0], rng.SpecialCells(Excel.XlCellType.xlCellTypeLastCell)].Clear();

            Excel.Range rng1 = tempSheet.Range["A2"];
            Excel.Range lastTempCell = tempSheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell);
            // Copying from A2 skips the copied header and pastes the filtered rows just below the
            // block's top-left cell.
            tempSheet.Range[rng1, lastTempCell].Copy(rng.Resize[1, 1].Offset[1, 0]);
            // Empties the temp sheet so the next use starts from A1 again.
            tempSheet.Cells.Delete();
        }

        private static void SortData(int dataSheetNumber, FilterSortConfig config)
        {
            Excel.Range dataSheet = Globals.ThisAddIn.Application.Range[Common.GlobalConstants.RangeDataSheet + dataSheetNumber.ToString()];
            Excel.Worksheet dataWorkSheet = dataSheet.Worksheet;
            dataWorkSheet.Activate();
            if (dataWorkSheet.AutoFilterMode == true)
            {
                dataWorkSheet.AutoFilterMode = false;
            }
            dataWorkSheet.Columns.EntireColumn.Hidden = false;
            Excel.Range dsRange = dataWorkSheet.Range[dataSheet, dataWorkSheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell)];

            // The columns are processed in reverse, so the first listed column is the last sort
            // applied. For example, "B,-C" sorts C descending first and then B ascending.
            foreach (string col in config.Columns.Split(',').Reverse())
            {
                // This call throws for an unresolvable column name before any sort is applied.
                GetColumnIndex(col);
                Excel.XlSortOrder sortOrder = col.StartsWith("-") ? Excel.XlSortOrder.xlDescending : Excel.XlSortOrder.xlAscending;
                var sortColumn = col.Replace("-", "").Trim();
                // For example, with the data-sheet cell on row 5 and the last used row 200, column
                // "C" gives "C5:C200".
                Excel.Range sortRange = dataWorkSheet.Range[sortColumn +dataSheet.Row + ":" + sortColumn + dataWorkSheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell).Row];
                // xlYes treats the block's first row as a header, so it stays in place.
                dsRange.Sort(sortRange, sortOrder, Type.Missing, Type.Missing, Excel.XlSortOrder.xlAscending,
                    Type.Missing, Excel.XlSortOrder.xlAscending, Excel.XlYesNoGuess.xlYes, Type.Missing,
                    Type.Missing, Excel.XlSortOrientation.xlSortColumns, Excel.XlSortMethod.xlPinYin,
                    Excel.XlSortDataOption.xlSortNormal, Excel.XlSortDataOption.xlSortNormal, Excel.XlSortDataOption.xlSortNormal);
            }
        }

        private static int GetColumnIndex(string col)
        {
            try
            {
                // The leading "-" is removed and the letters are resolved as a row-1 cell, so "-C"
                // becomes "C1" and returns 3. An invalid name is rethrown with a general message.
                return Globals.ThisAddIn.Application.Range[col.Replace("-", "") + "1"].Column;
            }
            catch
            {
                throw new System.Exception("Error in column name for (filter/Sort) configuration");
            }
        }

        private static IEnumerable<FilterSortConfig> GetFilterSortConfigs(int dataSheetNumber)
        {
            List<FilterSortConfig> filterSortConfigs = new List<FilterSortConfig>();
            // A sheet number of 0 returns an empty list, so no step runs.
            if (dataSheetNumber != 0)
            {
                Excel.Range filterSortRange = Globals.ThisAddIn.Application.Range[Common.GlobalConstants.RangeFilterSort + dataSheetNumber.ToString()];
                int i = 1;
                // Columns are read rightward from offset 1 until the type cell is null or empty,
                // with the value and column list taken from the two rows below it.
                while (filterSortRange.Offset[0, i].Value != null && filterSortRange.Offset[0, i].Value != "")
                {
                    var filterSortConfig = new FilterSortConfig(filterSortRange.Offset[0, i].Value?.ToString() ?? string.Empty,
                        filterSortRange.Offset[1, i].Value?.ToString() ?? string.Empty,
                        filterSortRange.Offset[2, i].Value?.ToString() ?? string.Empty);
                    filterSortConfigs.Add(filterSortConfig);

                    i = i + 1;
                }
            }
            return filterSortConfigs;

        }
    }
}
