/*
 * Describes one field by name and data type, with its list of checkbox details.
 */
using System.Collections.Generic;

namespace XLRater.Dashboard
{
    internal class SlicerTable
    {
        public string FieldName { get; set; }

        public string DataType { get; set; }

        public List<ListBoxCheckBoxDetail> FieldDetail { get; set; }
    }
}
