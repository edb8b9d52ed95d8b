/*
 * Read-only static properties that return fixed strings naming config items, named ranges and
 * special sheets, plus user-facing messages; having no setters, their values cannot be changed at
 * run time.
 */
namespace XLRater.Common
{
    public class GlobalConstants
    {
        public static string InputConfig => "XL_Input";
        public static string DatabaseConfig => "XL_DatabaseImport";
        public static string ProcessConfig => "XL_Process";
        public static string ExportConfig => "XL_Export";
        public static string PptConfig => "XL_PPT";
        public static string MailConfig => "XL_Mail";
        public static string DashboardConfig => "XL_Dashboard";
        public static string TaskConfig => "XL_Task";
        public static string SharePointConfig => "XL_SharePoint";
        public static string SftpConfig => "XL_SFTP";
        public static string Template => "Template";
        /// <summary>
        /// GetWorksheetNames leaves any sheet with this name out of its list.
        /// </summary>
        public static string LockSheet => "-+lock+-";
        public static string RangeInputConfig => "rInput";
        public static string RangeDatabaseImport => "rInputDatabase";
        public static string RangeExport => "rExportToExcel";
        public static string RangePpt => "rPPT";
        public static string RangeMail => "rMail";
        public static string RangeImportFlag => "bImportFlag";
        public static string RangeDatabaseImportFlag => "bImportDbFlag";
        public static string RangeSharePoint => "rSharePoint";
        public static string RangeSftp => "rSftp";
        public static string RangeDataSheet => "rDataSheet";
        public static string RangeFilterSort => "rFilterSort";
        
        public static string RangeFormula => "rFormula";
        /// <summary>
        /// GetTempWorkSheet finds or creates a sheet with this name, wipes it and hides it.
        /// </summary>
        public static string TempSheet => "XL_temp";
        public static string LockSheetPassword => "re&tr!(ted";
        /// <summary>
        /// GetExcelNamedRange throws an exception with this message whenever a named-range lookup
        /// fails.
        /// </summary>
        public static string ConfigMissingError => "Configuration missing in current excel file";
        public static string ConfigurationLockMessage => "Configurations are locked";
    }
}
