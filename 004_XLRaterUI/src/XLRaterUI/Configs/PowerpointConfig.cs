/*
 * Describes placing one Excel range or chart onto a PowerPoint slide at a given position and size.
 * The full constructor takes every value as text. The numbers pass through the lenient CInt and
 * CFloat parsers, and the chart flag decides which name field is filled and whether a border is
 * drawn.
 */
using System;
using System.Linq;

namespace XLRaterUI.Configs
{
    public class PowerpointConfig
    {
        public Int32 Id { get; set; }
        public string PptFullFileName { get; set; }
        public Int32 SlideNumber { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public string ExcelFullFileName { get; set; }
        public string SheetName { get; set; }
        public string RangeName { get; set; }
        public string ChartName { get; set; }
        public bool IsChart { get; set; }
        public bool HasBorder { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        public PowerpointConfig() { }

        public PowerpointConfig(int id, string pptFullFileName, string slideNumber, string left, string top, string height, string width, string excelFullFileName, string sheetName, string rangeChartName, string chartFlag , string errorLogCellAddress)
        {
            Id = id;
            PptFullFileName = pptFullFileName;
            SlideNumber = CInt(slideNumber);            
            Left = CFloat(left);
            Top = CFloat(top);
            Height = CFloat(height);
            Width = CFloat(width); 
            ExcelFullFileName = excelFullFileName;
            SheetName = sheetName;
            // A flag starting with "y", such as "Yes [b]", makes rangeChartName a chart name and
            // leaves RangeName empty; otherwise the name goes into RangeName. "[b]" anywhere in
            // the flag sets HasBorder, so "No [b]" gives a bordered range.
            var isChart = chartFlag.ToLower().StartsWith("y");
            RangeName = isChart ? string.Empty : rangeChartName;
            ChartName = isChart ? rangeChartName : string.Empty;            
            IsChart = isChart;
            HasBorder = chartFlag.ToLower().Contains("[b]");
            ErrorLogCellAddress = errorLogCellAddress;
        }

        public PowerpointConfig(int id)
        {
            Id = id;
            PptFullFileName = string.Empty;
            // SlideNumber starts at 1 here, whereas unparsable slide text in the full constructor
            // yields 0.
            SlideNumber = 1;
            Left = 0;
            Top =0;
            Height = 0;
            Width = 0;
            ExcelFullFileName = string.Empty;
            SheetName = string.Empty;
            RangeName = string.Empty;
            ChartName = string.Empty;
            IsChart = false;
            HasBorder = false;
            ErrorLogCellAddress = string.Empty;
        }

        /// <summary>
        /// Both parsers return 0 for null, empty or unparsable text, because TryParse leaves its
        /// out value at zero when it fails. Parsing follows the current culture.
        /// </summary>
        public static double CFloat(string text)
        {
            double.TryParse(text, out double res);
            return res;
        }

        public static int CInt(string text)
        {
            Int32.TryParse(text, out Int32 res);
            return res;
        }

    }
}
