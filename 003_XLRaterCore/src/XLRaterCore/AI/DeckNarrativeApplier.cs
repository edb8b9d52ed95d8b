/*
 * Copies a parsed synthesis result into a deck plan. The narrative becomes the plan's Narrative
 * and fills an empty subtitle on the title slide, and the findings become insights on the
 * executive summary slide.
 */
using System.Linq;

namespace XLRaterCore.AI
{
    public static class DeckNarrative
    {
        public static void Apply(AiDeckPlan plan, SynthesisResult synthesis)
        {
            if (plan == null || synthesis == null) return;

            plan.Narrative = synthesis.Narrative;

            // If title slide has no subtitle, use the narrative
            var titleSlide = plan.Slides.FirstOrDefault(s => s.Type == SlideType.Title);
            // Only the first Title slide is used, and a subtitle that is already set is left as
            // is.
            if (titleSlide != null && !string.IsNullOrWhiteSpace(synthesis.Narrative) &&
                string.IsNullOrWhiteSpace(titleSlide.Subtitle))
                titleSlide.Subtitle = synthesis.Narrative;

            // Inject executive summary with real findings
            var execSlide = plan.Slides.FirstOrDefault(s => s.Type == SlideType.ExecutiveSummary);
            if (execSlide != null && synthesis.Findings.Count > 0)
            {
                // Findings are copied only when the slide has no insights yet; Title, Detail and
                // Tone map straight across.
                if (execSlide.Insights == null || execSlide.Insights.Count == 0)
                    execSlide.Insights = synthesis.Findings.Select(f => new AiInsight
                    {
                        Title = f.Title, Detail = f.Detail, Tone = f.Tone
                    }).ToList();
            }
        }
    }
}
