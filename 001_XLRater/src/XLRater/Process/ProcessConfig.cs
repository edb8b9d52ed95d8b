/*
 * Holds one process definition and, on construction, splits the refresh-method text into a method
 * name and a row or column count via DecodeRefreshMethodParameters.
 */
using XLRater.Common;

namespace XLRater.Process {
    public class ProcessConfig {
        public ProcessConfig(int id, string dataSheetName, string query, string refreshMethod, string clearMethod, string errorLogCellAddress) {
            Id = id;
            DataSheetName = dataSheetName;
            Query = query;

            RefreshMethodParameters refreshMethodParameters = DecodeRefreshMethodParameters(refreshMethod);

            RefreshMethod = refreshMethodParameters.RefreshMethod;
            NumberOfRowsColumnsToBeRefreshed = refreshMethodParameters.NumberOfRowsColumnsToBeRefreshed;

            ClearMethod = clearMethod;
            ErrorLogCellAddress = errorLogCellAddress;
        }

        public int Id { get; set; }
        public string DataSheetName { get; set; }
        public string Query { get; set; }
        public string RefreshMethod { get; set; }
        public int NumberOfRowsColumnsToBeRefreshed { get; set; }
        public string ClearMethod { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        static RefreshMethodParameters DecodeRefreshMethodParameters(string text) {
            // Null or empty text falls back to "Sheet[1]", giving method "Sheet" with count 1.
            if(text == null || text.Equals(string.Empty) || text.Equals("")) {
                text = "Sheet[1]";
            }
            if(text.Contains("[") && text.Contains("]")) {
                // Takes everything before the first '[' as the method name, e.g. "Row[5]" yields
                // "Row" and count 5.
                string refreshMethod = text.Substring(0, text.IndexOf('['));

                int numberOfRowsColumnsToBeRefreshed;
                // If the bracketed text is not an integer, TryParse leaves the count at 0, so
                // "Row[x]" gives count 0.
                int.TryParse(StringExtension.GetSubStringBetweenString(text, "[", "]"), out numberOfRowsColumnsToBeRefreshed);

                return new RefreshMethodParameters() {
                    RefreshMethod = refreshMethod,
                    NumberOfRowsColumnsToBeRefreshed = numberOfRowsColumnsToBeRefreshed
                };
            } else {
                // Text without both brackets is used whole as the method name with a count of 1.
                return new RefreshMethodParameters() {
                    RefreshMethod = text,
                    NumberOfRowsColumnsToBeRefreshed = 1
                };
            }
        }
    }
}
