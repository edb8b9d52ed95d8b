/*
 * Lists cleaning techniques, grouped by comment into fill and encoding, rule-based outlier, AI
 * imputation and ML outlier families. Members are numbered by position from Mean = 0, so inserting
 * one shifts all later values.
 */
namespace XLRaterContracts.Models.Cleaning
{
    public enum CleaningStrategy
    {
        // ── Basic fill (handled by DuckDB) ──────────────────────────────────
        Mean,
        Median,
        Mode,
        ForwardFill,
        BackwardFill,
        LinearInterpolation,
        Constant,
        TextClean,
        BinaryEncoding,
        OneHotEncoding,
        LabelEncoding,

        // ── Outlier handling (DuckDB) ────────────────────────────────────────
        // IQR
        IqrReplaceMean,
        IqrReplaceMedian,
        IqrReplaceMode,
        IqrReplaceForwardFill,
        IqrReplaceBackwardFill,
        IqrClip,
        IqrRemove,
        // Z-Score
        ZScoreReplaceMean,
        ZScoreReplaceMedian,
        ZScoreReplaceMode,
        ZScoreClip,
        // Winsorize
        Winsorize,

        // ── AI imputation (Python engine) ────────────────────────────────────
        KnnImputation,
        RegressionImputation,
        MiceImputation,
        RandomForestImputation,
        IterativeImputation,

        // ── ML: Isolation Forest ─────────────────────────────────────────────
        IsolationForestReplaceMean,
        IsolationForestReplaceMedian,
        IsolationForestReplaceMode,
        IsolationForestClip,

        // ── ML: LOF ──────────────────────────────────────────────────────────
        LofReplaceMean,
        LofReplaceMedian,
        LofReplaceMode,
        /// <summary>
        /// A new member must also be added to the router's switches if it runs in Python or handles
        /// outliers. Otherwise the defaults class it as a DuckDB fill strategy.
        /// </summary>
        LofClip,
    }
}
