/*
 * Holds one import rule, and its constructor splits compact cell-style strings into the fields
 * ImportData reads. Those strings are a sheet name with an optional header flag, a range or
 * text-import marker, conditions that may be JSON, and an output sheet with an optional append
 * prefix. Each of the three Decode helpers returns a small parameter object whose values the
 * constructor copies onto properties. ImportData.GetData later overwrites ErrorLog with a success
 * or failure message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using XLRater.Common;

namespace XLRater.Import
{
    /// <summary>
    /// Input Configuration Class
    /// </summary>
    public class InputConfig
    {
        public int Id { get; set; }
        public string FilePath { get; set; }
        public string SheetName { get; set; }
        public string Header { get; set; }
        public string Range { get; set; }
        public bool ImportAsText { get; set; }
        public int TotalColumnsToImportAsText { get; set; }
        public string Columns { get; set; }
        public string Conditions { get; set; }
        public string Where { get; set; }
        public List<string> GroupBy { get; set; }
        public string UniqueKey { get; set; }
        public string OutputSheet { get; set; }
        public bool AppendData { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }
        public bool Import { get; set; }

        public InputConfig(int id, string filePath, string sheetName, string range, string columns, string conditions,
            string uniqueKey, string outputSheet, string errorLog, string errorLogCellAddress, bool import = true)
        {            
            Id = id;
            FilePath = filePath;
            var sheetNameParams = DecodeSheetNameParameters(sheetName);
            var conditionParams = DecodeConditionParameters(conditions);
            var rangeParams = DecodeRangeParameters(range);
            SheetName = sheetNameParams.SheetName;
            Header = sheetNameParams.Header;
            Range = rangeParams.Range;
            ImportAsText = rangeParams.ImportAsText;
            TotalColumnsToImportAsText = rangeParams.TotalColumnsToImportAsText;
            // Null, empty or blank column lists become "*", so BuildQuery selects every column.
            Columns = columns!=null && !columns.Trim().Equals(string.Empty) ? columns : "*";
            // A "[+]" prefix marks append mode, e.g. "[+]Results" gives AppendData true and
            // OutputSheet "Results"; Replace strips every "[+]" in the name, not just the prefix.
            bool appendData = outputSheet.StartsWith("[+]");
            outputSheet = appendData ? outputSheet.Replace("[+]", string.Empty) : outputSheet;
            Conditions = conditionParams.Condition;
            Where = conditionParams.Where;
            GroupBy = conditionParams.GroupBy;                        
            UniqueKey = uniqueKey;
            OutputSheet = outputSheet;
            AppendData = appendData;
            ErrorLog = errorLog;
            ErrorLogCellAddress = errorLogCellAddress;
            Import = import;
            
        }

        /// <summary>
        /// Splits "Name[flag]" into the sheet name before the first '[' and a header flag:
        /// "Data[Y]" gives "Data" and "Yes", "Data[N]" gives "Data" and "No". Text without both
        /// brackets is used whole, and Header defaults to "Yes".
        /// </summary>
        private static SheetNameParameters DecodeSheetNameParameters(string text)
        {
            if (text.Contains("[") && text.Contains("]"))
            {
                string sheetName = text.Substring(0, text.IndexOf('['));
                string header = text.ToUpper().Contains("[Y") ? "Yes" : "No";

                return new SheetNameParameters
                {
                    SheetName = sheetName,
                    Header = header
                };
            }
            else
            { 
                return new SheetNameParameters { 
                    SheetName =text,
                    Header="Yes"
                };
            }
        }

        /// <summary>
        /// Accepts either a JSON array of condition objects or a plain condition string. Text that
        /// fails to parse, or parses to null or an empty list, is kept whole as Condition with an
        /// empty Where and GroupBy. Otherwise only the first element's Where and GroupBy are kept
        /// and Condition is empty, so BuildQuery falls through to Where.
        /// </summary>
        private static ConditionParameters DecodeConditionParameters(string text)
        {
            List<ConditionParameters> parsedConditions;
            try
            {
               parsedConditions =JsonConvert.DeserializeObject<List<ConditionParameters>>(text);
            }
            catch
            {
                parsedConditions = null;
            }
            if (parsedConditions!=null && parsedConditions.Count > 0)
            {
                return new ConditionParameters()
                {
                    Condition = string.Empty,
                    GroupBy = parsedConditions[0].GroupBy,
                    Where = parsedConditions[0].Where,
                };
            }
            else
            {
                return new ConditionParameters()
                {
                    Condition = text,
                    GroupBy = new List<string>(),
                    Where = string.Empty,
                };
            }
        }
        /// <summary>
        /// A value starting with "text" in any case switches to text import with no range. The
        /// bracketed number is the column count, so "Text[5]" gives 5, while a missing or
        /// non-numeric count leaves 0. Any other value is passed on unchanged as the range.
        /// </summary>
        private static RangeParameters DecodeRangeParameters(string text)
        {
            if(text.ToLower().StartsWith("text"))
            {
                int columns = 0;
                if (text.Contains("[") && text.Contains("]"))
                    int.TryParse(text.GetSubStringBetweenString("[", "]"), out columns);
                return new RangeParameters {
                    ImportAsText = true,
                    Range = string.Empty,
                    TotalColumnsToImportAsText = columns
                };
            }
            else
            {
                return new RangeParameters { 
                    ImportAsText = false,
                    Range = text,
                    TotalColumnsToImportAsText = 0                    
                };
            }
        }

        /// <summary>
        /// Also the shape into which each element of the JSON conditions array is deserialized.
        /// </summary>
        public class ConditionParameters
        {
            public string Condition { get; set; }
            public string Where { get; set; }

            public List<string> GroupBy { get; set; }
        }
        public class SheetNameParameters
        {
            public string SheetName { get; set; }
            public string Header { get; set; }
        }
        public class RangeParameters
        {
            public string Range { get; set; }
            public bool ImportAsText { get; set; }
            public int TotalColumnsToImportAsText { get; set; }
        }
    }
}
