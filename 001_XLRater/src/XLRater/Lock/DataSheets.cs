/*
 * Protects a data sheet so that only the block covering its numbered data, formula and filter-sort
 * ranges is locked, and removes that protection. LockDataSheet finds the sheet's number and
 * resolves the three ranges whose names end in it. It then widens the locked block to the furthest
 * used column on any of their rows.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop;
using Microsoft.Office.Interop.Excel;
using XLRater.Common;
using XLRater.Process;

namespace XLRater.Lock
{
	/// <summary>
	/// This class is responsible for locking data sheets.
	/// </summary>
	public class DataSheets
	{
		#region Public methods
		/// <summary>
		/// to lock into data sheet
		/// </summary>
		public static void LockDataSheet(string sheetName, string password)
		{
			Worksheet wks = ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.ActiveWbk, sheetName);
			int id = DataSheet.GetDataSheetNumber(sheetName);
			// A zero number means the sheet has no numbered range name, so nothing is unlocked or
			// protected.
			if (id == 0)
			{
				throw new Exception("Range Name missing in " + sheetName);
			}
			Range rngDataSheet = Globals.ThisAddIn.Application.Range[$"{GlobalConstants.RangeDataSheet}{id}"];
			Range rngFormula = Globals.ThisAddIn.Application.Range[$"{GlobalConstants.RangeFormula}{id}"];
			Range rngFilterSort = Globals.ThisAddIn.Application.Range[$"{GlobalConstants.RangeFilterSort}{id}"];
			wks.Cells.Locked = false;
			long lastColumn = GetLastColumnOfTheRow(wks, rngDataSheet);
			lastColumn = GetLastColumnOfTheRow(wks, rngFormula, lastColumn);
			lastColumn = GetLastColumnOfTheRow(wks, rngFilterSort, lastColumn);
			// Corners are the formula row with the data column and the data row with the widest
			// column; formula row 3, data cell B5 and column 12 lock B3:L5.
			wks.Range[wks.Cells[rngFormula.Row, rngDataSheet.Column], wks.Cells[rngDataSheet.Row, lastColumn]].Locked = true;
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// An empty row makes Find fail, so the catch keeps column 1 and the passed-in value wins.
		/// </summary>
		private static long GetLastColumnOfTheRow(_Worksheet wks, Range rng, long lastColumn = 1)
		{
			// from the row, search last column number with data
			long rngLastColumn = 1;
			try
			{
				rngLastColumn = (long)wks.Rows[rng.Row].Find("*",
					System.Reflection.Missing.Value,
					System.Reflection.Missing.Value,
					System.Reflection.Missing.Value,
					Microsoft.Office.Interop.Excel.XlSearchOrder.xlByColumns,
					Microsoft.Office.Interop.Excel.XlSearchDirection.xlPrevious,
					false,
					System.Reflection.Missing.Value,
						System.Reflection.Missing.Value).Column;
			}
			catch { }

			// check last column
			lastColumn = rngLastColumn > lastColumn ? rngLastColumn : lastColumn;
			return lastColumn;
		}

		/// <summary>
		/// to unlock data sheet
		/// </summary>
		public static void UnlockDataSheet(string sheetName, string password)
		{
			ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.ActiveWbk, sheetName).Unprotect(password);
		}
		#endregion
	}
}
