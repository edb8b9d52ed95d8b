/*
 * Describes a chart to build. An unset request defaults to ChartType.Column, MaxRows 1000 and an
 * empty YColumns list. Aggregation is a free-form string and stays null until set.
 */
using System.Collections.Generic;

namespace XLRaterContracts.Models.Graphing
{
    public class ChartRequest
    {
        public string    TableName   { get; set; }
        public string    XColumn     { get; set; }
        public List<string> YColumns { get; set; } = new List<string>();
        public ChartType ChartType   { get; set; } = ChartType.Column;
        public string    Title       { get; set; }
        public int       MaxRows     { get; set; } = 1000;
        public string    Aggregation { get; set; } // SUM | AVERAGE | COUNT | MAX | MIN

        public ChartRequest() { }
    }
}
