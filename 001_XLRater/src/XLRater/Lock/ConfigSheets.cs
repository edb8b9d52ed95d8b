using System;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using XLRater.Common;

namespace XLRater.Lock
{
	/// <summary>
	/// This class is responsible for locking config sheets.
	/// </summary>
	public class ConfigSheets
	{
		#region Public Methods
		/// <summary>
		/// to lock into config db settings
		/// </summary>
		public static void LockDatabaseInput(string password)
		{
			Worksheet wks = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeDatabaseImport).Worksheet;
			// Cells are locked by default, so unlocking the whole sheet first leaves only the
			// columns locked next protected; users can still edit every other column.
			wks.Cells.Locked = false;
			wks.Range["A:D"].Locked = true;
			// Locked flags only take effect once the sheet is protected. The three flags protect
			// drawing objects, contents and scenarios.
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// to lock into config input settings
		/// </summary>
		public static void LockInput(string password)
		{
			Worksheet wks = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeInputConfig).Worksheet;
			wks.Cells.Locked = false;
			// Each config sheet locks its own column span, which has to match the layout of that
			// sheet.
			wks.Range["A:G"].Locked = true;
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// to lock into config process settings
		/// </summary>
		public static void LockProcess(string password)
		{
			// The process sheet is looked up by name in the active workbook, not through a named
			// range like the other config sheets.
			Worksheet wks = ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, GlobalConstants.ProcessConfig);
			wks.Cells.Locked = false;
			wks.Range["A:D"].Locked = true;
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// to lock into config export settings
		/// </summary>
		public static void LockExport(string password)
		{
			Worksheet wks = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeExport).Worksheet;
			wks.Cells.Locked = false;
			wks.Range["A:F"].Locked = true;
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// to lock into config ppt settings
		/// </summary>
		public static void LockPpt(string password)
		{
			Worksheet wks = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangePpt).Worksheet;
			wks.Cells.Locked = false;
			wks.Range["A:J"].Locked = true;
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// to lock into config mail settings
		/// </summary>
		public static void LockMail(string password)
		{
			Worksheet wks = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeMail).Worksheet;
			wks.Cells.Locked = false;
			wks.Range["A:G"].Locked = true;
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// to lock into config sharepoint settings
		/// </summary>
		public static void LockSharePoint(string password)
		{
			Worksheet wks = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeSharePoint).Worksheet;
			wks.Cells.Locked = false;
			wks.Range["A:C"].Locked = true;
			wks.Protect(password, true, true, true);
		}

		/// <summary>
		/// to unlock database settings
		/// </summary>
		public static void UnlockDatabaseInput(string password)
		{
			// Unprotect must use the same password passed to the matching Lock method; Excel
			// raises an error otherwise.
			ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeDatabaseImport).Worksheet.Unprotect(password);
		}

		/// <summary>
		/// to unlock input settings
		/// </summary>
		public static void UnlockInput(string password)
		{
			ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeInputConfig).Worksheet.Unprotect(password);
		}

		/// <summary>
		/// to unlock process settings
		/// </summary>
		public static void UnlockProcess(string password)
		{
			ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, GlobalConstants.ProcessConfig).Unprotect(password);
		}

		/// <summary>
		/// to unlock export settings
		/// </summary>
		public static void UnlockExport(string password)
		{
			ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeExport).Worksheet.Unprotect(password);
		}

		/// <summary>
		/// to unlock ppt settings
		/// </summary>
		public static void UnlockPpt(string password)
		{
			ExcelMethods.GetExcelNamedRange(GlobalConstants.RangePpt).Worksheet.Unprotect(password);
		}

		/// <summary>
		/// to unlock mail settings
		/// </summary>
		public static void UnlockMail(string password)
		{
			ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeMail).Worksheet.Unprotect(password);
		}

		/// <summary>
		/// to unlock sharepoint settings
		/// </summary>
		public static void UnlockSharePoint(string password)
		{
			ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeSharePoint).Worksheet.Unprotect(password);
		}
		#endregion
	}
}
