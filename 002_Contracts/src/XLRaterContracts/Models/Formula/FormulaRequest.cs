/*
 * Plain string inputs for a formula request, with no JSON attributes; the parameterless
 * constructor leaves every property null.
 */
namespace XLRaterContracts.Models.Formula
{
    public class FormulaRequest
    {
        public string PartialFormula { get; set; }
        public string CellAddress    { get; set; }
        public string SheetName      { get; set; }
        public string DataContext    { get; set; }
        public string UserIntent     { get; set; }

        public FormulaRequest() { }
    }
}
