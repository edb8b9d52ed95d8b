/*
 * Builds the user prompt for an insight request. The task text for the insight mode comes first,
 * then a blank line, the line "DATA:" and the trimmed data preview. Task maps six modes to fixed
 * instructions, and any other mode gets a general summary instruction.
 */
using System.Text;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Builds the user prompt of AiInsightsService: the task for the chosen insight mode,
    /// followed by the data preview it applies to.
    /// </summary>
    public static class InsightsPromptBuilder
    {
        public static string Build(string dataPreview, InsightMode mode)
        {
            var sb = new StringBuilder();
            // The task text goes before the data, so the instruction is read first.
            sb.AppendLine(Task(mode));
            sb.AppendLine();
            sb.AppendLine("DATA:");
            // A null preview throws here, because Trim is called on it.
            sb.AppendLine(dataPreview.Trim());
            return sb.ToString();
        }

        private static string Task(InsightMode mode)
        {
            switch (mode)
            {
                case InsightMode.GenerateSql:
                    // Asks for SQL only, starting with SELECT or WITH.
                    return "Write one DuckDB SQL query that answers the most useful business question about this data. " +
                           "Return ONLY SQL, starting with SELECT or WITH.";
                case InsightMode.ChartNarration:
                    return "Narrate this data as the caption of a chart: what the chart shows, the main movement " +
                           "and the one number a reader should remember. At most 3 sentences.";
                case InsightMode.AnomalyDetection:
                    return "Find the anomalies in this data: values, rows or periods that break the pattern. " +
                           "For each, name it, give its value and the expected range, as a bullet list.";
                case InsightMode.CfoSummary:
                    return "Write an executive summary for a CFO: revenue, cost, margin and risk signals in this data, " +
                           "with the figures behind them. At most 5 bullets, then one recommended action.";
                case InsightMode.VarianceExplanation:
                    return "Explain the variances in this data: which items differ most between the compared " +
                           "values, by how much (absolute and %), and the likely drivers.";
                case InsightMode.WhyChange:
                    return "Explain why the figures in this data changed: the biggest changes, their size, " +
                           "and which columns account for them.";
                // Used for every InsightMode value not listed above.
                default:
                    return "Summarise the key insights in this data: totals, leaders, trends and outliers, " +
                           "as at most 5 bullets with numbers.";
            }
        }
    }
}
