/*
 * Holds the settings for importing from a spreadsheet file: path, sheet, range and header,
 * text-import options, column list, condition and filter text, grouping, unique key, output sheet
 * and error-log location.
 */
using System;
using System.Collections.Generic;

namespace XLRaterUI.Configs
{
    public class InputConfig
    {
        public Int32 Id { get; set; }
        public string FilePath { get; set; }
        public string SheetName { get; set; }
        public string Header { get; set; }
        public string Range { get; set; }
        public bool ImportAsText { get; set; }
        public Int32 TotalColumnsToImportAsText { get; set; }
        public string Columns { get; set; }
        public string Conditions { get; set; }
        public string Where { get; set; }
        /// <summary>
        /// This is the only list-valued setting, and the id constructor gives each instance its own
        /// list.
        /// </summary>
        public List<string> GroupBy { get; set; }
        public string UniqueKey { get; set; }
        public string OutputSheet { get; set; }
        public bool AppendData { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }
        public bool Import { get; set; }

        /// <summary>
        /// Every string starts empty and GroupBy starts as a new empty list. ImportAsText,
        /// AppendData and Import all start false until the caller sets them.
        /// </summary>
        public InputConfig(Int32 id)
        {
            Id = id;
            FilePath = "";
            SheetName = "";
            Header = "";
            Range = "";
            ImportAsText = false;
            TotalColumnsToImportAsText = 0;            
            Columns = "";
            Conditions = "";
            Where = "";
            GroupBy = new List<string>();
            UniqueKey = "";
            OutputSheet = "";
            AppendData = false;
            ErrorLog = "";
            ErrorLogCellAddress = "";
            Import = false;
        }        
        
    }
}
