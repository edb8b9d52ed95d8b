using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// Anthropic messages provider (claude-sonnet-4-6).
    /// </summary>
    public sealed class ClaudeProvider : IAiProvider
    {
        private const string ApiUrl = "https://api.anthropic.com/v1/messages";
        /// <summary>
        /// The model id is sent in every request body.
        /// </summary>
        private const string Model = "claude-sonnet-4-6";

        private readonly string _apiKey;

        public string Name => "Claude (Anthropic)";

        public ClaudeProvider(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Anthropic API key is required.", nameof(apiKey));
            _apiKey = apiKey;

            // Ensure TLS 1.2 is used
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;
        }

        /// <inheritdoc />
        public async Task<string> CompleteAsync(
            string systemPrompt,
            string userPrompt,
            CancellationToken cancellationToken = default)
        {
            // The prompt is rejected before any request is built.
            if (string.IsNullOrWhiteSpace(userPrompt))
                throw new ArgumentException("User prompt cannot be empty.", nameof(userPrompt));

            // ---- Build request body ------------------------------------------
            var requestBody = new
            {
                model = Model,
                max_tokens = 4000,
                system = string.IsNullOrWhiteSpace(systemPrompt) ? null : systemPrompt,
                messages = new[] { new { role = "user", content = userPrompt } }
            };

            // Ignoring nulls drops "system" altogether when there is no system prompt, instead of
            // sending it as null.
            var httpRequest = ProviderHttp.JsonPost(ApiUrl, requestBody,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            // Anthropic expects the key in x-api-key plus a version header
            httpRequest.Headers.Add("x-api-key", _apiKey);
            // The API needs this header on every request; the value is fixed here and independent
            // of Model.
            httpRequest.Headers.Add("anthropic-version", "2023-06-01");

            // ---- Send request ------------------------------------------------
            var responseBody = await ProviderHttp.SendAsync(httpRequest, "Claude", cancellationToken)
                                                 .ConfigureAwait(false);

            // ---- Parse response ----------------------------------------------
            dynamic? result = JsonConvert.DeserializeObject(responseBody);

            // Response shape: { "content": [ { "type": "text", "text": "..." } ] }
            string? text = result?.content?[0]?.text?.ToString();

            // Only the first content block's text is returned; a missing block gives null and then
            // the empty-response error.
            return ProviderHttp.Text(text, "Claude");
        }
    }
}
