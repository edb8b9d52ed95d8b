/*
 * Holds a slicer field's name, its data type and its list of checkable items.
 */
using System.Collections.Generic;

namespace XLRaterUI.Configs
{
    class SlicerTable
    {
        public string FieldName { get; set; }
        public string DataType { get; set; }
        public List<ListBoxCheckBoxDetail> FieldDetail { get; set; }
        public SlicerTable() { }
    }
}
