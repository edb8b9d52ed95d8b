/*
 * Recalculates a whole sheet or one range in the active workbook, given a reference written as a
 * quoted sheet name, optionally followed by an exclamation mark and an address.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Win32.TaskScheduler;
using System.Windows;
using System;
using System.Linq;
using XLRater.ExcelTemplate;
using XLRater.Common;

namespace XLRater.ExcelVba
{
    public static class Formula
	{
		/// <summary>
		/// Empty or unknown input returns silently, and any exception is shown in a message box
		/// instead of being thrown.
		/// </summary>
		public static void Refresh(string rangeName)
		{
			try
			{
				if (rangeName == "")
					return;
				Excel.Workbook wb = Globals.ThisAddIn.Application.ActiveWorkbook;
				string worksheetName = GetWorksheetName(rangeName);
				string rangeAddress = GetRangeAddress(rangeName);
				if (worksheetName == "")
					return;
				Excel.Worksheet ws = ExcelMethods.GetWorksheetByName(wb, worksheetName);
				if (ws == null)
					return;
				if (rangeAddress == "")
					ws.Calculate();
				else
				{
					Excel.Range rng = ws.Range[rangeAddress];
					rng.Calculate();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
		
		public static string GetWorksheetName(string rangeName)
        {
            string namedRange = rangeName.Contains("!") ? rangeName.Split('!')[0] : rangeName;
            // Drops the first and last characters, which assumes the sheet name is wrapped in
            // single quotes. So "'Data'!A1:C10" gives Data here and A1:C10 from GetRangeAddress,
            // while "'Data'" alone gives an empty address and the whole sheet is calculated.
            return namedRange.Substring(1, namedRange.Length - 2);
        }

        private static string GetRangeAddress(string rangeName)
        {
            return rangeName.Contains("!") ? rangeName.Split('!')[1] : string.Empty;
        }
    }
}
