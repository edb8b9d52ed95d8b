namespace XLRaterCore.AI
{
    /// <summary>
    /// One entry of the agent log: a severity level and the message text.
    /// </summary>
    public class AgentLogEntry
    {
        /// <summary>
        /// Unset entries read as Info, the enum's zero value.
        /// </summary>
        public AgentLogLevel Level { get; set; }
        public string Message { get; set; }
    }
}
