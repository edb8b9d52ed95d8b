/*
 * Lists the display names offered for choosing an email's AI provider and maps each one to the
 * short name that provider resolution matches. The UseGlobalSetting entry and any unrecognised
 * text map to null.
 */
namespace XLRaterCore.AI.Email
{
    public static class EmailProviderOptions
    {
        public const string UseGlobalSetting = "Use AI Settings default";
        public const string Claude           = "Claude (Anthropic)";
        public const string OpenAi           = "GPT-4o (OpenAI)";
        public const string Offline          = "Offline (Local)";

        /// <summary>
        /// UseGlobalSetting comes first, followed by each concrete provider.
        /// </summary>
        public static readonly string[] All = new[]
        {
            UseGlobalSetting,
            Claude,
            OpenAi,
            Offline
        };

        public static string? ToProviderName(string displayName) => displayName switch
        {
            Claude  => "Claude",
            OpenAi  => "OpenAI",
            Offline => "Offline",
            _       => null // UseGlobalSetting or unknown → caller defaults to AiProviderSettings
        };
    }
}
