/*
 * Holds one Excel output job: whether to create the file, the output file, sheet and range, the
 * source sheet and range, and the error-log cell. Text parameters from the full constructor are
 * copied as given, except the create-file flag.
 */
using System;
using System.Linq;

namespace XLRaterUI.Configs
{
    public class ExcelConfig
    {
        public Int32 Id { get; set; }
        public bool CreateFile { get; set; }
        public string OutputFullFileName { get; set; }
        public string OutputSheetName { get; set; }
        public string OutputRangeName { get; set; }
        public string SourceSheetName { get; set; }
        public string SourceRangeName { get; set; }        
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        public ExcelConfig() { }

        public ExcelConfig(Int32 id, string createFile, string outputFullFileName, string outputSheetName, string outputRangeName, string sourceSheetName, string sourceRangeName, string errorLogCellAddress)
        {
            Id = id;
            // Any value that contains a "y" after lowercasing counts as true, so "Yes", "y" and
            // "Y" enable it and "No" does not. A null argument throws a NullReferenceException.
            CreateFile = createFile.ToLower().Contains("y");
            OutputFullFileName = outputFullFileName;
            OutputSheetName = outputSheetName;
            OutputRangeName = outputRangeName;
            SourceSheetName = sourceSheetName;
            SourceRangeName = sourceRangeName;
            ErrorLogCellAddress = errorLogCellAddress;
        }

        /// <summary>
        /// Starts the strings empty and CreateFile false. ErrorLog is left null both here and in
        /// the full constructor.
        /// </summary>
        public ExcelConfig(int id)
        {
            Id = id;
            CreateFile = false;
            OutputFullFileName = string.Empty;
            OutputSheetName = string.Empty;
            OutputRangeName = string.Empty;
            SourceSheetName = string.Empty;
            SourceRangeName = string.Empty;            
            ErrorLogCellAddress = string.Empty;
        }


    }
}
