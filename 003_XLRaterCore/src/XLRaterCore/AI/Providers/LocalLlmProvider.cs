/*
 * Sends chat prompts to a local Ollama server's OpenAI-compatible endpoint and returns the reply
 * text. Each request names the model, uses temperature 0 and sets stream to false, so one JSON
 * body carries the whole answer. There is no key and no constructor check, so a server that is not
 * running shows up only when a request fails. AiSqlOrchestrator checks for this type to choose the
 * offline prompt builder.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// Offline provider: Ollama's OpenAI-compatible chat completions on
    /// localhost:11434, with the model that Offline AI Setup pulls
    /// (LocalAiRuntime.ModelName). No key, nothing leaves the machine.
    /// </summary>
    public sealed class LocalLlmProvider : IAiProvider
    {
        private const string ApiUrl = "http://localhost:11434/v1/chat/completions";
        /// <summary>
        /// This is a const, so the model name is fixed at compile time from
        /// LocalAiRuntime.ModelName.
        /// </summary>
        private const string Model = LocalAiRuntime.ModelName;

        public string Name => "Offline (Ollama)";

        /// <inheritdoc />
        public async Task<string> CompleteAsync(
            string systemPrompt,
            string userPrompt,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(userPrompt))
                throw new ArgumentException("User prompt cannot be empty.", nameof(userPrompt));

            // ---- Build request body ------------------------------------------
            var requestBody = new
            {
                model = Model,
                messages = ProviderHttp.Messages(systemPrompt, userPrompt),
                temperature = 0.0,
                stream = false
            };

            var httpRequest = ProviderHttp.JsonPost(ApiUrl, requestBody);

            // ---- Send request ------------------------------------------------
            var responseBody = await ProviderHttp.SendAsync(httpRequest, "Offline AI", cancellationToken)
                                                 .ConfigureAwait(false);

            // ---- Parse response ----------------------------------------------
            dynamic? result = JsonConvert.DeserializeObject(responseBody);
            // The response has the same choices/message/content shape as Azure's; if any part is
            // missing, the result is the "Offline AI returned an empty response." error.
            string? text = result?.choices?[0]?.message?.content?.ToString();

            return ProviderHttp.Text(text, "Offline AI");
        }
    }
}
