using System;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// Single point of truth for which <see cref="IAiProvider"/> is active.
    ///
    /// By holding the active instance here, swapping providers from the
    /// "AI Settings" dialog takes effect everywhere that calls
    /// <see cref="Current"/>.
    /// </summary>
    public static class AiProviderFactory
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until the first Current read, Reload or Set. It is only read or written while
        /// holding _lock.
        /// </summary>
        private static IAiProvider _active;

        /// <summary>
        /// The active provider, lazily resolved from settings on
        /// first access. Thread-safe.
        /// </summary>
        public static IAiProvider Current
        {
            get
            {
                lock (_lock)
                {
                    // Build runs inside the lock, so concurrent first readers build one instance.
                    // If Build throws, _active stays null and the next read tries again.
                    if (_active == null)
                        _active = Build();
                    return _active;
                }
            }
        }

        /// <summary>
        /// Rebuilds the active provider from current settings — call this
        /// after <see cref="AiProviderSettings"/> changes so the next
        /// <see cref="Current"/> access reflects the new choice.
        /// </summary>
        public static void Reload()
        {
            lock (_lock)
            {
                // The assignment only happens after Build returns. A settings error therefore
                // leaves the previous provider active while the exception reaches the caller.
                _active = Build();
            }
        }

        /// <summary>
        /// Swaps in a specific provider instance directly, bypassing
        /// settings. Useful for tests or when the UI has already
        /// constructed one the user just confirmed.
        /// </summary>
        public static void Set(IAiProvider provider)
        {
            lock (_lock)
            {
                // Rejecting null means a Set can never leave _active empty.
                _active = provider ?? throw new ArgumentNullException(nameof(provider));
            }
        }

        /// <summary>
        /// Builds a brand-new provider instance from current settings
        /// without touching the shared <see cref="Current"/> singleton.
        ///
        /// Use this when a consumer needs its own isolated provider and
        /// event subscriptions, so it doesn't mutate state shared by every
        /// other caller of <see cref="Current"/>.
        ///
        /// Throws the same InvalidOperationException cases as Current
        /// when no usable provider is configured (missing API key, missing
        /// Azure endpoint, unknown name) rather than silently returning null.
        /// </summary>
        public static IAiProvider CreateFresh()
        {
            // No lock is needed because this never reads or writes _active.
            return Build();
        }

        private static IAiProvider Build()
        {
            var name = AiProviderSettings.GetProvider();
            // GetProvider returns null when neither the registry nor any environment variable
            // picks a provider.
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException(
                    "No AI provider selected.\n\nGo to XL++ → AI Settings and choose Claude, OpenAI, or Offline.");

            // Matching is exact and case-sensitive. Only Claude, OpenAI and Offline are
            // canonicalised when they come from the environment variable, so other names must
            // already use this casing.
            switch (name)
            {
                case "Claude":
                    var anthropicKey = AiProviderSettings.GetAnthropicKey();
                    if (string.IsNullOrWhiteSpace(anthropicKey))
                        throw new InvalidOperationException(
                            "Anthropic API key not set.\nGo to XL++ → AI Settings to enter your key.");
                    return new ClaudeProvider(anthropicKey);

                case "OpenAI":
                    var openAiKey = AiProviderSettings.GetOpenAiKey();
                    if (string.IsNullOrWhiteSpace(openAiKey))
                        throw new InvalidOperationException(
                            "OpenAI API key not set.\nGo to XL++ → AI Settings to enter your key.");
                    return new OpenAiProvider(openAiKey);

                case "Gemini":
                    var geminiKey = AiProviderSettings.GetGeminiKey();
                    if (string.IsNullOrWhiteSpace(geminiKey))
                        throw new InvalidOperationException(
                            "Gemini API key not set.\nGo to XL++ → AI Settings to enter your key.");
                    return new GeminiProvider(geminiKey);

                case "AzureOpenAI":
                    var azureKey = AiProviderSettings.GetAzureKey();
                    // Both values are read up front. When both are missing, the key error is
                    // reported first.
                    var azureEndpoint = AiProviderSettings.GetAzureEndpoint();
                    if (string.IsNullOrWhiteSpace(azureKey))
                        throw new InvalidOperationException(
                            "Azure OpenAI API key not set.\nGo to XL++ → AI Settings to enter your key.");
                    if (string.IsNullOrWhiteSpace(azureEndpoint))
                        throw new InvalidOperationException(
                            "Azure OpenAI endpoint not set.\nGo to XL++ → AI Settings to enter your endpoint URL.");
                    return new AzureOpenAiProvider(azureKey, azureEndpoint);

                case "Offline":
                    // Offline is the only branch that needs no key.
                    return new LocalLlmProvider();

                default:
                    throw new InvalidOperationException(
                        $"Unknown AI provider '{name}'. Expected: Claude, OpenAI, or Offline.");
            }
        }
    }
}
