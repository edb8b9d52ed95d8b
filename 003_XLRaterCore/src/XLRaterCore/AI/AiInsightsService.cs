using System;
using System.Threading;
using System.Threading.Tasks;
using XLRaterCore.AI.Providers;

namespace XLRaterCore.AI
{
    /// <summary>
    /// High-level AI operations. Talks to an abstract provider — callers never
    /// know which model is behind it.
    /// </summary>
    public sealed class AiInsightsService
    {
        private readonly IAiProvider _provider;

        /// <summary>
        /// With no provider passed, AiProviderFactory.Current is read once here; later changes to
        /// the factory do not reach this instance.
        /// </summary>
        public AiInsightsService(IAiProvider provider = null)
        {
            _provider = provider ?? AiProviderFactory.Current;
        }

        /// <summary>
        /// Returns the provider's raw response for the given data preview.
        /// </summary>
        public async Task<string> GenerateInsightsAsync(
            string dataPreview,
            InsightMode mode,
            CancellationToken cancellationToken = default)
        {
            // Null, empty and whitespace-only previews are rejected before any provider call.
            if (string.IsNullOrWhiteSpace(dataPreview))
                throw new ArgumentException("Data preview is empty.", nameof(dataPreview));

            const string systemPrompt =
                "You are a senior data analyst. Be concise, business-focused, " +
                "and specific with numbers. Do not restate raw data. Highlight key signals only.";

            var userPrompt = InsightsPromptBuilder.Build(dataPreview, mode);

            // ConfigureAwait(false) keeps the continuation off the caller's context.
            return await _provider.CompleteAsync(systemPrompt, userPrompt, cancellationToken)
                                  .ConfigureAwait(false);
        }
    }
}
