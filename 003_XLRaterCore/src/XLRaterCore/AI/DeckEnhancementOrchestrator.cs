using System.Collections.Generic;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Single entry point for post-processing a deck plan.
    /// Applies all enhancements in order.
    /// </summary>
    public static class DeckEnhancementOrchestrator
    {
        /// <summary>
        /// Null synthesis or headers skip their steps. Bar colours are computed before step 4, so
        /// an injected Comparison slide gets none.
        /// </summary>
        public static void ApplyAll(
            AiDeckPlan plan,
            DeckColourScheme colours,
            string[] headers,
            DeckDataProfiler.DataProfile profile,
            SynthesisResult synthesis = null,
            List<string> executedSqlQueries = null)
        {
            // 1. Clean up KPI number formatting
            KpiFormatter.FormatAllKpis(plan);

            // 2. Chart bar colouring (above/below average)
            ChartPerformanceColourer.ApplyPerformanceColours(plan, colours);

            // 3. Narrative from synthesis pass
            if (synthesis != null)
                DeckNarrative.Apply(plan, synthesis);

            // 4. Auto-inject Comparison slide if target columns exist
            if (headers != null)
                TargetSlideEnforcer.EnsureComparisonSlide(plan, headers);

            // 5. Smart appendix from real query SQL
            var querySummaries = SmartAppendixBuilder.SummariseQueries(executedSqlQueries);
            // Runs last so it rewrites whichever Appendix the earlier steps leave. A null profile
            // is handled inside.
            SmartAppendixBuilder.Apply(plan, querySummaries, profile);
        }
    }
}
