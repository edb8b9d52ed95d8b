using System.Collections.Generic;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Structured deck description returned by the model.
    /// </summary>
    public class AiPptSpec
    {
        public string Headline { get; set; }
        public string Subheadline { get; set; }
        /// <summary>
        /// Both lists start empty, not null, so a spec with no insights or KPIs can be enumerated
        /// directly.
        /// </summary>
        public List<AiInsight> Insights { get; set; } = new List<AiInsight>();
        public List<AiKpi> Kpis { get; set; } = new List<AiKpi>();

        // Optional chart suggestion
        public string ChartType { get; set; }      // e.g. "bar", "line", "pie"
        /// <summary>
        /// The chart fields have no initialisers, so each stays null when no chart is suggested.
        /// </summary>
        public string ChartTitle { get; set; }
        public string XColumn { get; set; }
        public string YColumn { get; set; }
    }

    public class AiInsight
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Tone { get; set; }           // "positive" | "negative" | "neutral"
    }

    public class AiKpi
    {
        public string Label { get; set; }
        public string Value { get; set; }          // pre-formatted by AI (e.g. "$12.4M")
    }
}
