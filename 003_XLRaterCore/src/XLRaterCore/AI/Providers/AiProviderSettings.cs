/*
 * Stores the AI provider choice, the API keys and the Azure endpoint as string values under one
 * HKCU registry subkey, and lets environment variables override the Anthropic, OpenAI and Gemini
 * keys or supply a default provider. Getters read through ReadReg and Env, which turn failures
 * into null. Setters write through WriteReg, which ignores failures. Nothing is cached, so every
 * call reads or writes the registry afresh, and a value saved by SetProvider is seen by the next
 * GetProvider.
 */
using System;
using Microsoft.Win32;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// Persists AI provider settings to HKCU\Software\XLPlusPlus.
    /// </summary>
    public static class AiProviderSettings
    {
        private const string RegKey         = @"Software\XLPlusPlus";
        private const string KeyProvider    = "AiProvider";
        private const string KeyAnthropicKey = "AnthropicApiKey";
        private const string KeyOpenAiKey   = "OpenAiApiKey";

        private const string KeyGeminiKey = "GeminiApiKey";
        private const string EnvGeminiKey = "GEMINI_API_KEY";

        private const string EnvAnthropicKey = "ANTHROPIC_API_KEY";
        private const string EnvOpenAiKey    = "OPENAI_API_KEY";
        /// <summary>
        /// Names a provider directly; GetProvider passes its value through Normalise before
        /// returning it.
        /// </summary>
        private const string EnvProvider     = "XLPP_AI_PROVIDER";

        // -------- Azure OpenAI --------
        public static string GetAzureKey() =>
            ReadReg("AzureOpenAiKey");

        /// <summary>
        /// The Azure key and endpoint live only in the registry, with no environment variable
        /// consulted, and a null is stored as an empty string.
        /// </summary>
        public static void SetAzureKey(string v) =>
            WriteReg("AzureOpenAiKey", v ?? "");

        public static string GetAzureEndpoint() =>
            ReadReg("AzureOpenAiEndpoint");

        public static void SetAzureEndpoint(string v) =>
            WriteReg("AzureOpenAiEndpoint", v ?? "");

        // ---------------------------------------------------------------------
        // Provider (Claude / OpenAI / Offline)
        // ---------------------------------------------------------------------
        public static string GetProvider()
        {
            // A stored registry value takes precedence and is returned as stored, without
            // Normalise. Otherwise XLPP_AI_PROVIDER is used, and otherwise the vendor whose key
            // variable is set, Anthropic before OpenAI. Example: with no registry value and both
            // ANTHROPIC_API_KEY and OPENAI_API_KEY set, the result is "Claude".
            var stored = ReadReg(KeyProvider);
            if (!string.IsNullOrWhiteSpace(stored))
                return stored;

            // Fallback: env var says a specific key is provisioned,
            // so default to that vendor. Saves a trip to AI Settings.
            var envProvider = Env(EnvProvider);
            if (!string.IsNullOrWhiteSpace(envProvider))
                return Normalise(envProvider);

            if (!string.IsNullOrWhiteSpace(Env(EnvAnthropicKey)))
                return "Claude";

            if (!string.IsNullOrWhiteSpace(Env(EnvOpenAiKey)))
                return "OpenAI";

            // Null means nothing is configured, and AiProviderFactory.Build turns it into an
            // InvalidOperationException.
            return null;
        }

        public static void SetProvider(string providerName) =>
            WriteReg(KeyProvider, providerName);

        /// <summary>
        /// Re-reads the registry and the environment on every access.
        /// </summary>
        public static bool HasProvider =>
            !string.IsNullOrWhiteSpace(GetProvider());

        // ---------------------------------------------------------------------
        // API keys
        // ---------------------------------------------------------------------
        public static string GetAnthropicKey() =>
            FirstNonEmpty(Env(EnvAnthropicKey), ReadReg(KeyAnthropicKey));

        public static void SetAnthropicKey(string key) =>
            WriteReg(KeyAnthropicKey, key ?? "");

        /// <summary>
        /// The environment variable wins over the registry, so a key saved from the UI has no
        /// effect while OPENAI_API_KEY is set.
        /// </summary>
        public static string GetOpenAiKey() =>
            FirstNonEmpty(Env(EnvOpenAiKey), ReadReg(KeyOpenAiKey));

        public static void SetOpenAiKey(string key) =>
            WriteReg(KeyOpenAiKey, key ?? "");

        public static string GetGeminiKey() =>
    FirstNonEmpty(Env(EnvGeminiKey), ReadReg(KeyGeminiKey));

        public static void SetGeminiKey(string key) =>
            WriteReg(KeyGeminiKey, key ?? "");

        /// <summary>
        /// Where does the active Anthropic key come from? Useful for UI.
        /// </summary>
        public static string AnthropicKeySource()
        {
            // Checks sources in the same order as GetAnthropicKey, so the label names the source
            // whose value that getter actually returns.
            if (!string.IsNullOrWhiteSpace(Env(EnvAnthropicKey))) return "Environment variable";
            if (!string.IsNullOrWhiteSpace(ReadReg(KeyAnthropicKey))) return "Registry";
            return "Not set";
        }

        public static string OpenAiKeySource()
        {
            if (!string.IsNullOrWhiteSpace(Env(EnvOpenAiKey))) return "Environment variable";
            if (!string.IsNullOrWhiteSpace(ReadReg(KeyOpenAiKey))) return "Registry";
            return "Not set";
        }

        public static string GeminiKeySource()
        {
            if (!string.IsNullOrWhiteSpace(Env(EnvGeminiKey))) return "Environment variable";
            if (!string.IsNullOrWhiteSpace(ReadReg(KeyGeminiKey))) return "Registry";
            return "Not set";
        }

        // ---------------------------------------------------------------------
        // Low-level helpers
        // ---------------------------------------------------------------------
        private static string Env(string name)
        {
            // Any exception while reading the variable is treated as unset.
            try { return Environment.GetEnvironmentVariable(name); }
            catch { return null; }
        }

        private static string ReadReg(string valueName)
        {
            try
            {
                // A missing subkey gives a null k and so a null result, and a value stored with a
                // non-string registry type also reads as null through the as cast.
                using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
                    return k?.GetValue(valueName) as string;
            }
            catch { return null; }
        }

        private static void WriteReg(string valueName, string value)
        {
            try
            {
                // CreateSubKey opens the subkey or creates it when absent. A failed write is
                // dropped silently and leaves any previous value in place.
                using (var k = Registry.CurrentUser.CreateSubKey(RegKey))
                    k?.SetValue(valueName, value);
            }
            catch { /* swallow; settings are best-effort */ }
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Whitespace-only values count as empty, and with no usable value the result is null
            // rather than an empty string.
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        private static string Normalise(string name)
        {
            if (name == null) return null;
            // The three known names match case-insensitively and ignore surrounding spaces. Any
            // other name comes back trimmed with its original casing, e.g. " Gemini " becomes
            // "Gemini".
            switch (name.Trim().ToLowerInvariant())
            {
                case "claude":  return "Claude";
                case "openai":  return "OpenAI";
                case "offline": return "Offline";
                default:        return name.Trim();
            }
        }
    }
}
