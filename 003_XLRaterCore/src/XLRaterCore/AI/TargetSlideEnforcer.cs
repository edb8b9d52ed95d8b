/*
 * Adds a placeholder Comparison slide when some header contains a target-like keyword and the plan
 * has no Comparison slide yet. The new slide goes before the first Appendix slide, or at the end
 * when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XLRaterCore.AI
{
    public static class TargetSlideEnforcer
    {
        /// <summary>
        /// This list is kept separately from the identical one in DeckDataProfiler, so editing one
        /// does not change the other.
        /// </summary>
        static readonly string[] TargetKeywords = new[]
        {
            "target", "budget", "forecast", "goal", "plan", "expected", "benchmark"
        };

        public static bool HasTargetColumns(string[] headers)
        {
            if (headers == null) return false;
            return headers.Any(h => TargetKeywords.Any(k => h.ToLowerInvariant().Contains(k)));
        }

        /// <summary>
        /// If raw data has target columns but plan has no Comparison slide,
        /// one is auto-inserted before the Appendix (or at the end).
        /// </summary>
        public static void EnsureComparisonSlide(AiDeckPlan plan, string[] headers)
        {
            if (!HasTargetColumns(headers)) return;
            if (plan?.Slides == null) return;
            if (plan.Slides.Any(s => s.Type == SlideType.Comparison)) return;

            // The first matching header names the slide; once HasTargetColumns has passed, the
            // "Target" fallback is never reached.
            string targetCol = headers.FirstOrDefault(h =>
                TargetKeywords.Any(k => h.ToLowerInvariant().Contains(k))) ?? "Target";

            int appendixIdx = plan.Slides.FindIndex(s => s.Type == SlideType.Appendix);
            // The KPI values are the literal text "See data", not computed totals.
            var slide = new AiSlideSpec
            {
                Type        = SlideType.Comparison,
                Title       = $"Actual vs {targetCol}",
                LeftLabel   = "Actual",
                RightLabel  = targetCol,
                LeftKpis    = new List<AiKpi> { new AiKpi { Label = "Total Actual",  Value = "See data" } },
                RightKpis   = new List<AiKpi> { new AiKpi { Label = $"Total {targetCol}", Value = "See data" } }
            };

            // Inserting at the appendix index pushes the appendix back one place, so it stays
            // after the new slide.
            if (appendixIdx >= 0)
                plan.Slides.Insert(appendixIdx, slide);
            else
                plan.Slides.Add(slide);
        }
    }
}
