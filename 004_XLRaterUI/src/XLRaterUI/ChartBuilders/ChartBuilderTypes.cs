using Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Describes the data shape a chart type requires.
    /// Used to validate range selection before attempting to build.
    /// </summary>
    public class ChartDataRequirement
    {
        /// <summary>
        /// Human-readable description of what the selected range should contain.
        /// e.g. "One column of labels, one or more columns of numeric values"
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Minimum number of columns required (including label column if present)
        /// </summary>
        public int MinColumns { get; set; }

        /// <summary>
        /// Minimum number of data rows required (not counting header row)
        /// </summary>
        public int MinRows { get; set; }

        /// <summary>
        /// Example layout shown to the user when validation fails
        /// </summary>
        public string ExampleLayout { get; set; }
    }

    /// <summary>
    /// Result returned from any chart build operation
    /// </summary>
    public class ChartBuildResult
    {
        /// <summary>
        /// Nothing here ties these three values together, so this type alone does not ensure Chart
        /// is set only when Success is true, or Error only when it is false.
        /// </summary>
        public bool Success { get; set; }
        public string Error { get; set; }
        public Chart Chart { get; set; }   // the embedded chart object
    }

    /// <summary>
    /// Colour options for chart series and formatting
    /// </summary>
    public class ChartColourOptions
    {
        /// <summary>
        /// Returns a new instance on every read, so a caller can change the returned colours
        /// without affecting later callers. The hex defaults below are six digits with no leading
        /// '#'.
        /// </summary>
        public static ChartColourOptions Default => new ChartColourOptions();

        /// <summary>Primary series colour e.g. Planned</summary>
        public string PrimaryHex { get; set; } = "1D6F42";

        /// <summary>Secondary series colour e.g. Actual</summary>
        public string AccentHex { get; set; } = "4CAF83";

        /// <summary>Positive / favourable value colour</summary>
        public string PositiveHex { get; set; } = "1D6F42";

        /// <summary>Negative / unfavourable value colour</summary>
        public string NegativeHex { get; set; } = "C0392B";

        /// <summary>Warning / alert colour</summary>
        public string WarningHex { get; set; } = "F4B942";

        /// <summary>Neutral / benchmark colour</summary>
        public string NeutralHex { get; set; } = "6B8070";

        /// <summary>Chart background colour</summary>
        public string BackgroundHex { get; set; } = "FFFFFF";
    }
}
