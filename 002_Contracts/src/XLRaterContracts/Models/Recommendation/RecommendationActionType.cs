/*
 * String identifiers for recommended actions; each value equals its constant's name.
 */
namespace XLRaterContracts.Models.Recommendation
{
    public static class RecommendationActionType
    {
        public const string CleanOutliers = "CleanOutliers";
        public const string FillMissing   = "FillMissing";
        public const string Encode        = "Encode";
    }
}
