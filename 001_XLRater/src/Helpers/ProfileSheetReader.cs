/*
 * Loads a data profile result from JSON stored in a custom property of the worksheet, throwing
 * when the sheet is null or holds no profile so callers learn that Data Profile must run first.
 */
using System;
using Newtonsoft.Json;
using XLRater.ML.Helpers;
using Excel = Microsoft.Office.Interop.Excel;
using XLRaterContracts.Models.Profiler;

namespace XLRater.Helpers {
    public static class ProfileSheetReader {
        public static DataProfileResult Read(Excel.Worksheet sheet) {
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));
            var json = ExcelCustomPropertyHelper.Get(sheet, "XLPP_PROFILE_JSON");
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidOperationException("No profile found. Run Data Profile first.");
            return JsonConvert.DeserializeObject<DataProfileResult>(json.Trim());
        }
    }
}
