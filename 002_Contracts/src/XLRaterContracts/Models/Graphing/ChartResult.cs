/*
 * Chart outcome built through Failure or Success. Columns and Rows start as empty lists, and
 * neither factory sets Narrative.
 */
using System.Collections.Generic;

namespace XLRaterContracts.Models.Graphing
{
    public class ChartResult
    {
        public bool        IsSuccess  { get; set; }
        public string      Error      { get; set; }
        public string      Title      { get; set; }
        public ChartType   ChartType  { get; set; }
        public List<string>         Columns   { get; set; } = new List<string>();
        public List<List<object>>   Rows      { get; set; } = new List<List<object>>();
        public string      Narrative  { get; set; }

        /// <summary>
        /// Leaves Title null and ChartType at its zero value, Bar, with Columns and Rows empty.
        /// </summary>
        public static ChartResult Failure(string error) =>
            new ChartResult { IsSuccess = false, Error = error };

        /// <summary>
        /// Assigns the given lists directly, so a null argument replaces the empty defaults.
        /// </summary>
        public static ChartResult Success(string title, ChartType type, List<string> columns, List<List<object>> rows) =>
            new ChartResult { IsSuccess = true, Title = title, ChartType = type, Columns = columns, Rows = rows };

        public ChartResult() { }
    }
}
