/*
 * Saves and reads a worksheet's profiling state as four custom properties: the range address, the
 * header flag, the column count and the profile JSON. Write stores all four as strings.
 * TryGetProfiledRange reads back only the address and the header flag. ProfileStalenessHelper
 * compares the stored column count against the live range.
 */
using Microsoft.Office.Interop.Excel;
using XLRater.ML.Helpers;

namespace XLRater.ML.Helpers
{
    public static class ProfileRangeHelper
    {
        public const string KeyRange = "XLPP_PROFILE_RANGE";
        public const string KeyHasHeader = "XLPP_PROFILE_HAS_HEADER";
        public const string KeyCols = "XLPP_PROFILE_COLS";
        public const string KeyJson = "XLPP_PROFILE_JSON";

        /// <summary>Reads the profiled range address; returns false if not profiled yet.</summary>
        public static bool TryGetProfiledRange(Worksheet sheet, out string rangeAddress, out bool hasHeader)
        {
            rangeAddress = ExcelCustomPropertyHelper.Get(sheet, KeyRange);
            string h = ExcelCustomPropertyHelper.Get(sheet, KeyHasHeader);
            // This compares against the output of bool.ToString from Write, so any other stored
            // value gives false.
            hasHeader = h == "True";
            return !string.IsNullOrWhiteSpace(rangeAddress);
        }

        public static void Write(Worksheet sheet, string rangeAddress, bool hasHeader, int colCount, string profileJson)
        {
            ExcelCustomPropertyHelper.Set(sheet, KeyRange, rangeAddress);
            ExcelCustomPropertyHelper.Set(sheet, KeyHasHeader, hasHeader.ToString());
            ExcelCustomPropertyHelper.Set(sheet, KeyCols, colCount.ToString());
            ExcelCustomPropertyHelper.Set(sheet, KeyJson, profileJson);
        }
    }
}
