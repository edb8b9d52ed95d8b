/*
 * Holds one SharePoint job: a local file path, a site URL, a library path and error-log settings.
 */
using System;

namespace XLRaterUI.Configs
{
    public class SharePointConfig
    {
        public Int32 Id { get; set; }
        public string FilePath{get;set;}
        public string URL{get;set;}
        public string LibraryPath { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        /// <summary>
        /// Leaves every string null. The id constructor sets them all empty instead, and the full
        /// constructor copies its arguments unchanged, nulls included.
        /// </summary>
        public SharePointConfig() { }

        public SharePointConfig(int id, string filePath, string url, string libraryPath, string errorLog, string errorLogCellAddress)
        {
            Id = id;
            FilePath = filePath;
            URL = url;
            LibraryPath = libraryPath;
            ErrorLog = errorLog;
            ErrorLogCellAddress = errorLogCellAddress;
        }

        public SharePointConfig(int id)
        {
            Id= id;
            FilePath = string.Empty;
            URL = string.Empty;
            LibraryPath = string.Empty;
            ErrorLog = string.Empty;
            ErrorLogCellAddress = string.Empty;
        }
    }
}
