/*
 * Enumerations shared by the AI code for insight modes, slide types, agent log levels and external
 * database dialects.
 */
namespace XLRaterCore.AI
{
    public enum InsightMode
    {
        GenerateSql = 0,
        Summary = 1,
        ChartNarration = 2,
        AnomalyDetection = 3,
        CfoSummary = 4,
        VarianceExplanation = 5,
        WhyChange = 6
    }

    public enum SlideType
    {
        Title = 0,
        ExecutiveSummary = 1,
        KpiDashboard = 2,
        Chart = 3,
        Insights = 4,
        DataTable = 5,
        Comparison = 6,
        Appendix = 7
    }

    /// <summary>
    /// Each member has an explicit number, so reordering members does not change the values stored
    /// in AgentLogEntry.Level.
    /// </summary>
    public enum AgentLogLevel
    {
        Info = 0,
        Thinking = 1,
        ToolCall = 2,
        ToolResult = 3,
        Error = 4,
        Done = 5
    }

    public enum ExternalDbDialect
    {
        Oracle = 0,
        Postgres = 1
    }
}
