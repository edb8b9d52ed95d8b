/*
 * Holds the settings of one database import job, identified by Id: connection details, query,
 * header and delimiter, text-import options, the output sheet and where errors are logged.
 */
using System;

namespace XLRaterUI.Configs
{
    public class DatabaseImportConfig
    {
        public Int32 Id { get; set; }
        public string DataBase { get; set; }
        public string Header { get; set; }
        public string Delimiter { get; set; }
        public bool ImportAsText { get; set; }
        public Int32 TotalColumnsToImportAsText { get; set; }
        public string DataSource { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string Query { get; set; }
        public string OutputSheet { get; set; }
        public bool AppendData { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }
        public bool Import { get; set; }

        /// <summary>
        /// Every string property starts empty rather than null, and text import and appending start
        /// off. Import starts true, whereas InputConfig's constructor starts it false.
        /// </summary>
        public DatabaseImportConfig(Int32 id)
        {
            Id = id;
            DataBase = String.Empty;
            Header = String.Empty;
            Delimiter = String.Empty;
            ImportAsText = false;
            TotalColumnsToImportAsText = 0;
            DataSource = String.Empty;
            UserId = String.Empty;
            Password = String.Empty;
            Query = String.Empty;
            OutputSheet = String.Empty;
            AppendData = false;
            ErrorLog = String.Empty;
            ErrorLogCellAddress = String.Empty;
            Import = true;
        }
        
        
    }
}
