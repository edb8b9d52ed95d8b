/*
 * Produces an email body from a user prompt by choosing an AI provider, optionally adding a
 * statistical summary of the selected rows, and sending both with a fixed system prompt.
 * GenerateBodyAsync checks the prompt, then calls ResolveProvider, then BuildContextAsync. It
 * joins the prompt and any context, calls the provider, and trims the completion. The class keeps
 * the last DataProfileOrchestrator it created so that Dispose can release it, and each call with
 * rows disposes the previous one first.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using XLRaterCore.AI.Providers;
using XLRaterCore.Profiling;
using XLRaterContracts.Models.Profiler;

namespace XLRaterCore.AI.Email
{
    public sealed class AiEmailOrchestrator : System.IDisposable
    {
        /// <summary>
        /// Sent with every request; it limits the model to plain body text, so the reply can be
        /// returned as is after trimming.
        /// </summary>
        private const string SystemPrompt =
            "You are an expert professional email writer. " +
            "Write ONLY the email body text. " +
            "Do not include a subject line, greeting, or sign-off unless the user explicitly asks. " +
            "Be concise and professional. " +
            "Return plain text only — no markdown, no bullet symbols.";

        /// <summary>
        /// Holds only the profiler from the most recent call that had rows. It is null until such a
        /// call, and a call without rows leaves the earlier instance in place.
        /// </summary>
        private DataProfileOrchestrator? _profiler;

        public async Task<string> GenerateBodyAsync(
            string userPrompt,
            string? providerName = null,
            List<Dictionary<string, object?>>? rows = null,
            string sourceName = "Selected Range",
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(userPrompt))
                throw new System.ArgumentException(
                    "Prompt cannot be empty.", nameof(userPrompt));

            IAiProvider provider = ResolveProvider(providerName);
            string      context  = await BuildContextAsync(rows, sourceName, cancellationToken)
                                       .ConfigureAwait(false);

            // With no context the prompt is sent unchanged. Otherwise a blank line separates it
            // from the summary, so "Write a thank-you" becomes "Write a thank-you\n\nThe following
            // is a statistical summary...".
            string finalPrompt = string.IsNullOrWhiteSpace(context)
                ? userPrompt
                : userPrompt + "\n\n" + context;

            string result = await provider
                .CompleteAsync(SystemPrompt, finalPrompt, cancellationToken)
                .ConfigureAwait(false);

            // A blank or whitespace-only completion raises an exception instead of being returned
            // as an empty body.
            if (string.IsNullOrWhiteSpace(result))
                throw new System.Exception("AI returned an empty response.");

            return result.Trim();
        }

        private static IAiProvider ResolveProvider(string? providerName)
        {
            // Null, blank or the UseGlobalSetting display text all fall back to the stored global
            // provider. Any other value is passed through as is and must be one of the short names
            // in the switch below, such as those ToProviderName returns.
            string provider = string.IsNullOrWhiteSpace(providerName) ||
                              providerName == EmailProviderOptions.UseGlobalSetting
                ? AiProviderSettings.GetProvider()
                : providerName;

            if (string.IsNullOrWhiteSpace(provider))
                throw new System.InvalidOperationException(
                    "No AI provider configured.\nGo to XL++ → AI Settings.");

            // A new provider instance is built on each call. Each keyed provider checks its stored
            // key here, so a missing key yields a message pointing to the settings instead of a
            // failed request.
            switch (provider)
            {
                case "Claude":
                    string ac = AiProviderSettings.GetAnthropicKey();
                    if (string.IsNullOrWhiteSpace(ac))
                        throw new System.InvalidOperationException(
                            "Anthropic API key not set.\nGo to XL++ → AI Settings.");
                    return new ClaudeProvider(ac);

                case "OpenAI":
                    string oai = AiProviderSettings.GetOpenAiKey();
                    if (string.IsNullOrWhiteSpace(oai))
                        throw new System.InvalidOperationException(
                            "OpenAI API key not set.\nGo to XL++ → AI Settings.");
                    return new OpenAiProvider(oai);

                case "Offline":
                    return new LocalLlmProvider();

                default:
                    throw new System.InvalidOperationException(
                        $"Unknown provider '{provider}'.");
            }
        }

        private async Task<string?> BuildContextAsync(
            List<Dictionary<string, object?>>? rows,
            string sourceName,
            CancellationToken cancellationToken)
        {
            // Returning null here skips profiling entirely and leaves any earlier profiler alive.
            if (rows == null || rows.Count == 0) return null;

            // The previous profiler is disposed before it is replaced, so the field never holds a
            // profiler that is no longer referenced.
            _profiler?.Dispose();
            _profiler = new DataProfileOrchestrator();

            DataProfileResult profile = await _profiler
                .RunAsync(rows, sourceName, cancellationToken)
                .ConfigureAwait(false);

            string summary = DataProfileSummariser.Summarise(profile);

            var sb = new StringBuilder();
            // Tells the model the data that follows is a summary rather than values to quote.
            sb.AppendLine("The following is a statistical summary of the data the user selected in Excel. No raw values are included.");
            sb.AppendLine();
            sb.AppendLine(summary);

            // Trim removes the trailing newline that AppendLine leaves after the summary.
            return sb.ToString().Trim();
        }

        public void Dispose() => _profiler?.Dispose();
    }
}
