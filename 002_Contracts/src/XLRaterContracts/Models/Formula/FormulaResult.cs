/*
 * Outcome of a formula request, built through the Failure or Success factories. Failure sets only
 * Error, and Success sets Formula and Explanation. Neither fills Alternatives, which starts as an
 * empty list.
 */
using System.Collections.Generic;

namespace XLRaterContracts.Models.Formula
{
    public class FormulaResult
    {
        public bool IsSuccess { get; set; }
        public string Error { get; set; }
        public string Formula { get; set; }
        public string Explanation { get; set; }
        public List<string> Alternatives { get; set; } = new List<string>();

        public static FormulaResult Failure(string error) =>
            new FormulaResult { IsSuccess = false, Error = error };

        public static FormulaResult Success(string formula, string explanation) =>
            new FormulaResult { IsSuccess = true, Formula = formula, Explanation = explanation };
    }
}
