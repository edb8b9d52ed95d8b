using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Builds a chart from an Excel source range onto a destination sheet.
    /// </summary>
    public interface IChartBuilder
    {
        string Name { get; }

        string Description { get; }

        /// <summary>
        /// Describes the range shape that ValidateRange is expected to check before Build is
        /// called.
        /// </summary>
        ChartDataRequirement DataRequirement { get; }

        string ValidateRange(Excel.Range range);

        ChartBuildResult Build(Excel.Range sourceRange, Excel.Worksheet destinationSheet, string destinationAddress, ChartColourOptions colours);
    }
}
