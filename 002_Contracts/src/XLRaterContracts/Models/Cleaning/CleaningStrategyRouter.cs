/*
 * Classifies a CleaningStrategy on two independent axes: which engine runs it, and whether it
 * handles outliers or fills values. IsDuckDbStrategy and IsFillStrategy only negate the explicit
 * lists, so every member lands on exactly one side of each axis. For example, IsolationForestClip
 * is both Python and outlier, while IqrClip is DuckDB and outlier.
 */
namespace XLRaterContracts.Models.Cleaning
{
    /// <summary>
    /// Routes each strategy to the correct cleaning engine.
    /// DuckDB  → fill, encoding, IQR, Z-Score and Winsorize strategies
    /// Python  → AI imputation, Isolation Forest, LOF
    /// </summary>
    public static class CleaningStrategyRouter
    {
        /// <summary>True if this strategy must go through Python.</summary>
        public static bool IsPythonStrategy(CleaningStrategy s)
        {
            // This is the explicit list of the thirteen Python members: the five imputation
            // strategies plus the four Isolation Forest and four LOF variants.
            switch (s)
            {
                case CleaningStrategy.KnnImputation:
                case CleaningStrategy.RegressionImputation:
                case CleaningStrategy.MiceImputation:
                case CleaningStrategy.RandomForestImputation:
                case CleaningStrategy.IterativeImputation:
                case CleaningStrategy.IsolationForestReplaceMean:
                case CleaningStrategy.IsolationForestReplaceMedian:
                case CleaningStrategy.IsolationForestReplaceMode:
                case CleaningStrategy.IsolationForestClip:
                case CleaningStrategy.LofReplaceMean:
                case CleaningStrategy.LofReplaceMedian:
                case CleaningStrategy.LofReplaceMode:
                case CleaningStrategy.LofClip:
                    return true;
                // Unlisted members, including any added to the enum later, fall through to here.
                default:
                    return false; // goes to DuckDB
            }
        }

        /// <summary>True if this strategy should go to DuckDB.</summary>
        public static bool IsDuckDbStrategy(CleaningStrategy s) => !IsPythonStrategy(s);

        public static bool IsOutlierStrategy(CleaningStrategy s)
        {
            // Twenty members count as outlier handling: all IQR, Z-Score and Winsorize variants
            // plus the Isolation Forest and LOF ones.
            switch (s)
            {
                case CleaningStrategy.IqrReplaceMean:
                case CleaningStrategy.IqrReplaceMedian:
                case CleaningStrategy.IqrReplaceMode:
                case CleaningStrategy.IqrReplaceForwardFill:
                case CleaningStrategy.IqrReplaceBackwardFill:
                case CleaningStrategy.IqrClip:
                case CleaningStrategy.IqrRemove:
                case CleaningStrategy.ZScoreReplaceMean:
                case CleaningStrategy.ZScoreReplaceMedian:
                case CleaningStrategy.ZScoreReplaceMode:
                case CleaningStrategy.ZScoreClip:
                case CleaningStrategy.Winsorize:
                case CleaningStrategy.IsolationForestReplaceMean:
                case CleaningStrategy.IsolationForestReplaceMedian:
                case CleaningStrategy.IsolationForestReplaceMode:
                case CleaningStrategy.IsolationForestClip:
                case CleaningStrategy.LofReplaceMean:
                case CleaningStrategy.LofReplaceMedian:
                case CleaningStrategy.LofReplaceMode:
                case CleaningStrategy.LofClip:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// This is a pure negation, so the encodings and TextClean count as fill too.
        /// KnnImputation, for instance, is a Python fill strategy.
        /// </summary>
        public static bool IsFillStrategy(CleaningStrategy s) => !IsOutlierStrategy(s);
    }
}
