/*
 * Manages a worksheet in the active workbook, created on first use, that is hidden, locked and
 * protected with the GlobalConstants.LockSheetPassword value. GetLockSheet returns the sheet
 * unprotected so callers can change it, and ProtectLockSheet protects it again.
 */
namespace XLRater.Lock
{
    using System;
    using System.Windows.Forms;
    using Common;
    using Microsoft.Office.Interop.Excel;

    /// <summary>
    /// The lock sheet.
    /// </summary>
    public class LockSheet
    {
        public static Worksheet GetLockSheet()
        {
            var wks = ExcelMethods.GetWorksheetByName(Globals.ThisAddIn.Application.ActiveWorkbook, GlobalConstants.LockSheet);

            if (wks == null)
            {
                wks = Globals.ThisAddIn.Application.ActiveWorkbook.Worksheets.Add();
                wks.Name = GlobalConstants.LockSheet;

                // White fill, white font and zero row height keep the contents unreadable even if
                // the sheet is shown.
                wks.Range[wks.Cells[1, 1], wks.Cells[200, 20]].Interior.Color = XlRgbColor.rgbWhite;
                wks.Range[wks.Cells[1, 1], wks.Cells[200, 20]].Font.Color = XlRgbColor.rgbWhite;

                wks.Rows.RowHeight = 0;
                wks.Cells.Locked = true;
                wks.Cells.FormulaHidden = true;
            }
            else
            {
                wks.Unprotect(GlobalConstants.LockSheetPassword);
            }

            // A very hidden sheet cannot be unhidden from Excel's interface, only from code.
            wks.Visible = XlSheetVisibility.xlSheetVeryHidden;

            return wks;
        }

        public static void ProtectLockSheet(_Worksheet wks)
        {
            wks.Protect(GlobalConstants.LockSheetPassword, true, true, true);
        }

        /// <summary>
        /// A failure to unprotect is shown to the user as a missing lock configuration instead of
        /// being thrown.
        /// </summary>
        public static void UnProtectLockSheet(_Worksheet wks)
        {
            try
            {
                wks.Unprotect(GlobalConstants.LockSheetPassword);
            }
            catch (Exception)
            {
                MessageBox.Show("Lock configuration not present");
            }
        }
    }
}
