/*
 * String names for three outlier methods; each value matches its constant identifier exactly.
 */
namespace XLRaterContracts.Models.Recommendation
{
    public static class OutlierStrategy
    {
        public const string IQR       = "IQR";
        public const string ZScore    = "ZScore";
        public const string Winsorize = "Winsorize";
    }
}
