/*
 * Holds a chart's name together with its workbook file, sheet and active cell address.
 */
namespace XLRaterUI.Configs
{
    internal class ChartConfig
    {
        public string ChartName { get; set; }
        public string ExcelFileName { get; set; }
        public string ExcelSheetName { get; set; }
        public string ActiveCellAddress { get; set; }
        public ChartConfig() { }       
    }
}
