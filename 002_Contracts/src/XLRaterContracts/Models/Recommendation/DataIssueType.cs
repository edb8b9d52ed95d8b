/*
 * String constants naming kinds of data issue. Several contain spaces, such as "Missing Values",
 * so comparisons must use the exact text, not identifier-style names.
 */
namespace XLRaterContracts.Models.Recommendation
{
    public static class DataIssueType
    {
        public const string None                 = "None";
        public const string MissingValues        = "Missing Values";
        public const string Outliers             = "Outliers";
        public const string CategoricalCleaning  = "Categorical Cleaning";
        public const string EncodingRequired     = "Encoding Required";
        public const string Duplicates           = "Duplicates";
    }
}
