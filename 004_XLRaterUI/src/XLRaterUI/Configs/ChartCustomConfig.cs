/*
 * Holds a sheet name, a chart name and a range address as plain strings.
 */
namespace XLRaterUI.Configs
{
    internal class ChartCustomConfig
    {
        public string SheetName { get; set; }
        public string ChartName { get; set; }
        public string RangeAddress { get; set; } 
        public ChartCustomConfig() { }                 
    }
}
