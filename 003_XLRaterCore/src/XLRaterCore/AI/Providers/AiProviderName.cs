/*
 * String constants for five AI provider names, one of them Offline, usable as switch case labels.
 */
namespace XLRaterCore.AI.Providers
{
    public static class AiProviderName
    {
        public const string Claude = "Claude";
        public const string OpenAi = "OpenAI";
        public const string Gemini = "Gemini";
        public const string Offline = "Offline";
        public const string AzureOpenAi = "AzureOpenAI";
    }
}
