/*
 * Chart kinds; Bar is the zero value and the default.
 */
namespace XLRaterContracts.Models.Graphing
{
    public enum ChartType
    {
        Bar,
        Column,
        Line,
        Pie,
        Scatter,
        Area,
        Histogram,
        BoxPlot,
    }
}
