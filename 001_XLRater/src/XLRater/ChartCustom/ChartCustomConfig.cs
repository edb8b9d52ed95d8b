/*
 * Bundles three strings, a sheet name, chart name and range address, set together by the
 * constructor and changeable afterwards through the public setters.
 */
namespace XLRater.ChartCustom
{
    class ChartCustomConfig
    {
        public string SheetName
        {
            get; set;
        }

        public string ChartName
        {
            get; set;
        }

        public string RangeAddress
        {
            get; set;
        }

        public ChartCustomConfig(string sheetName, string chartName, string rangeAddress)
        {
            SheetName = sheetName;
            ChartName = chartName;
            RangeAddress = rangeAddress;
        }
    }
}
