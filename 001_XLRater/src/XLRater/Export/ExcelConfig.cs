/*
 * Plain settings object for one export: the source sheet and range to read, the output file, sheet
 * and range to write, and the cell that receives error text.
 */
using System;

namespace XLRater.Export
{
    /// <summary>
    ///     Excel Configuration
    /// </summary>
    public class ExcelConfig
    {
        public int Id { get; set; }
        public bool CreateFile { get; set; }
        public string OutputFullFileName { get; set; }
        public string OutputSheetName { get; set; }
        public string OutputRangeName { get; set; }
        public string SourceSheetName { get; set; }
        public string SourceRangeName { get; set; }
        /// <summary>
        /// The parameterized constructor does not set this; it is only assigned through the setter.
        /// </summary>
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }


        public ExcelConfig()
        {
        }

        public ExcelConfig(int id, string createFile, string outputFullFileName, string outputSheetName,
            string outputRangeName, string sourceSheetName, string sourceRangeName, string errorLogCellAddress)
        {
            Id = id;
            // Any "y" anywhere, in either case, sets CreateFile, so "Yes" or "y" give true and
            // "No" gives false.
            CreateFile = createFile.ToLower().Contains("y");
            OutputFullFileName = outputFullFileName;
            OutputSheetName = outputSheetName;
            OutputRangeName = outputRangeName;
            SourceSheetName = sourceSheetName;
            SourceRangeName = sourceRangeName;
            ErrorLogCellAddress = errorLogCellAddress;
        }
    }
}
