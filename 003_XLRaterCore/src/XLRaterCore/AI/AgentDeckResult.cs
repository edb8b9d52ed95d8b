namespace XLRaterCore.AI
{
    /// <summary>
    /// Outcome of one AiDeckAgent run: the deck plan and colour scheme, or the error that stopped it.
    /// </summary>
    public class AgentDeckResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Describes what stopped the run when Success is false.
        /// </summary>
        public string Error { get; set; }
        public AiDeckPlan DeckPlan { get; set; }
        public DeckColourScheme ColourScheme { get; set; }
    }
}
