using Microsoft.Office.Interop.Excel;
using XLRater.ML.Helpers;

namespace XLRater.ML.Helpers
{
    public static class ProfileStalenessHelper
    {
        /// <summary>
        /// Returns true if the sheet has not been profiled, or if the column count has changed
        /// since the last profile was saved.
        /// </summary>
        public static bool IsProfileStale(Worksheet sheet)
        {
            try
            {
                if (!ProfileRangeHelper.TryGetProfiledRange(sheet, out string addr, out _))
                    return true;   // never profiled — treat as stale so caller triggers profiling

                // strip sheet name prefix
                int bang = addr.IndexOf('!');
                // Range is resolved on this sheet, so an address such as "Sheet1!A1:D20" is
                // reduced to "A1:D20".
                if (bang >= 0) addr = addr.Substring(bang + 1);

                Range savedRange = sheet.Range[addr];
                if (savedRange == null)
                    return true;

                string savedColsStr = ExcelCustomPropertyHelper.Get(sheet, "XLPP_PROFILE_COLS");
                // A range saved without a column count cannot be compared, so it is reported as
                // stale.
                if (savedColsStr == null)
                    return true;

                int savedCols = int.Parse(savedColsStr);
                return savedRange.Columns.Count != savedCols;
            }
            catch
            {
                // Any failure, such as an unreadable address or a non-numeric column count,
                // reports stale so profiling reruns.
                return true;
            }
        }
    }
}
