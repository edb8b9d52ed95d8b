/*
 * Supports a synthesis step between querying and slide planning. GetSynthesisPrompt builds the
 * instruction asking for three numbered FINDING, IMPLICATION and TONE lines plus a NARRATIVE line.
 * Parse reads a reply in that format back into a SynthesisResult, so the labels in the prompt and
 * the prefixes Parse searches for must stay identical.
 */
using System;
using System.Collections.Generic;

namespace XLRaterCore.AI
{
    public class SynthesisResult
    {
        public List<SynthesisFinding> Findings { get; set; } = new List<SynthesisFinding>();
        public string Narrative { get; set; }
    }

    public class SynthesisFinding
    {
        public string Title  { get; set; }
        public string Detail { get; set; }
        public string Tone   { get; set; }  // positive|negative|warning|neutral
    }

    public static class DeckSynthesis
    {
        /// <summary>
        /// Returns the synthesis prompt to inject after query phase completes.
        /// </summary>
        public static string GetSynthesisPrompt(int queryCount)
        {
            // queryCount is only interpolated into the wording; the response format spelled out
            // here is what Parse depends on.
            return
                $"You have now run {queryCount} queries. Before building the slide plan, " +
                "synthesise your findings into exactly 3 headline insights.\n\n" +
                "For each insight write:\n" +
                "  FINDING: [one sentence with a specific number and comparison]\n" +
                "  IMPLICATION: [one sentence on what this means / what action it suggests]\n" +
                "  TONE: [positive | negative | warning | neutral]\n\n" +
                "Rules:\n" +
                "- Every FINDING must contain at least one specific number from your queries.\n" +
                "- Do not write anything generic — 'performance is mixed' is not acceptable.\n" +
                "- After writing the 3 findings, also write a 2-sentence NARRATIVE that connects them into a coherent story for the deck.\n\n" +
                "Format your response exactly like this:\n" +
                "FINDING 1: ...\nIMPLICATION 1: ...\nTONE 1: ...\n" +
                "FINDING 2: ...\nIMPLICATION 2: ...\nTONE 2: ...\n" +
                "FINDING 3: ...\nIMPLICATION 3: ...\nTONE 3: ...\n" +
                "NARRATIVE: ...\n\n" +
                "After this, call finish_deck() with the complete slide plan. " +
                "Use these findings verbatim in the ExecutiveSummary and Insights slides.";
        }

        public static SynthesisResult Parse(string response)
        {
            var result = new SynthesisResult();
            if (string.IsNullOrWhiteSpace(response)) return result;

            // Each numbered label is looked up on its own, so the order in the reply doesn't
            // matter. A finding is kept only when its FINDING text is non-blank, and a missing
            // IMPLICATION or TONE becomes an empty string, so Findings can hold fewer than three
            // entries.
            for (int i = 1; i <= 3; i++)
            {
                string f = ExtractLine(response, $"FINDING {i}:");
                string imp = ExtractLine(response, $"IMPLICATION {i}:");
                // Tone is lowercased so "Positive" and "positive" are stored alike.
                string t = ExtractLine(response, $"TONE {i}:").ToLowerInvariant().Trim();
                if (!string.IsNullOrWhiteSpace(f))
                    result.Findings.Add(new SynthesisFinding { Title = f, Detail = imp, Tone = t });
            }

            // A reply without a NARRATIVE line leaves Narrative as an empty string, not null.
            result.Narrative = ExtractLine(response, "NARRATIVE:");
            return result;
        }

        static string ExtractLine(string text, string prefix)
        {
            // Matching is case-insensitive on the first occurrence of the prefix, and the value
            // runs to the next newline or the end of the text, trimmed. For example, "Finding 2:
            // Sales up 12%\n" yields "Sales up 12%".
            int idx = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return "";
            int start = idx + prefix.Length;
            int end = text.IndexOf('\n', start);
            return (end < 0 ? text.Substring(start) : text.Substring(start, end - start)).Trim();
        }
    }
}
