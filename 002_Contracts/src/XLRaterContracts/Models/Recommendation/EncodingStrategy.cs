/*
 * String names for the two encoding choices, OneHot and Label.
 */
namespace XLRaterContracts.Models.Recommendation
{
    public static class EncodingStrategy
    {
        public const string OneHot = "OneHot";
        public const string Label  = "Label";
    }
}
