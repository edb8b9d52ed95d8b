/*
 * Holds one processing step: the target data sheet, a query, the refresh and clear methods, and a
 * row or column count.
 */
using System;

namespace XLRaterUI.Configs
{
    public class ProcessConfig
    {
        public Int32 Id { get; set; }
        public string DataSheetName { get; set; }
        public string Query { get; set; }
        public string RefreshMethod { get; set; }        
        public int NumberOfRowsColumnsToBeRefreshed { get; set; }
        public string ClearMethod { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        /// <summary>
        /// Defaults to a "SELECT 1" query, a "Sheet" refresh of 1 row or column, and "Delete"
        /// clearing. ErrorLog stays null.
        /// </summary>
        public ProcessConfig(int id)
        {
            Id = id;
            DataSheetName = string.Empty;
            Query = "SELECT 1";
            RefreshMethod = "Sheet";            
            NumberOfRowsColumnsToBeRefreshed = 1;
            ClearMethod = "Delete";
            ErrorLogCellAddress = string.Empty;
        }        
    }
}
