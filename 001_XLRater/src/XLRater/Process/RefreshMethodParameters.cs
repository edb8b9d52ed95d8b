/*
 * Carries a decoded refresh method name and its row or column count.
 */
namespace XLRater.Process {
    public class RefreshMethodParameters {
        public string RefreshMethod { get; set; }
        public int NumberOfRowsColumnsToBeRefreshed { get; set; }
    }
}
