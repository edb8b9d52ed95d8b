/*
 * Pairs a column name with its data type, both as strings.
 */
using System;

namespace XLRaterUI.Configs
{
    public class ColumnDetail
    {
        public String ColumnName { get; set; }
        public String DataType { get; set; }
        public ColumnDetail() { }
    }
}
