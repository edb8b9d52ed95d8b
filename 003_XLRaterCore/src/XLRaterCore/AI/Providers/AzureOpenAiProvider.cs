/*
 * Sends a system prompt and a user prompt to an Azure OpenAI chat-completions deployment and
 * returns the reply text. The constructor checks the key and endpoint and fixes the request URL
 * once. Each CompleteAsync call builds a deterministic request (temperature 0, at most 2048
 * tokens), lets ProviderHttp serialise it, send it and check the status, then reads the content of
 * the first choice.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// Azure OpenAI chat completions provider. The endpoint is the resource URL
    /// (https://NAME.openai.azure.com/) or a full .../chat/completions URL.
    /// </summary>
    public sealed class AzureOpenAiProvider : IAiProvider
    {
        private const string Deployment = "gpt-4o";
        private const string ApiVersion = "2024-02-01";

        private readonly string _apiKey;
        private readonly string _url;

        public string Name => "Azure OpenAI";

        public AzureOpenAiProvider(string apiKey, string endpoint)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Azure OpenAI API key is required.", nameof(apiKey));
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new ArgumentException("Azure OpenAI endpoint is required.", nameof(endpoint));
            _apiKey = apiKey;
            _url = endpoint.Contains("/chat/completions")
                ? endpoint
                : endpoint.TrimEnd('/') + "/openai/deployments/" + Deployment +
                  "/chat/completions?api-version=" + ApiVersion;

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
            // A blank prompt is rejected here, before any request is sent.
            if (string.IsNullOrWhiteSpace(userPrompt))
                throw new ArgumentException("User prompt cannot be empty.", nameof(userPrompt));

            // ---- Build request body ------------------------------------------
            var requestBody = new
            {
                messages = ProviderHttp.Messages(systemPrompt, userPrompt),
                temperature = 0.0,
                max_tokens = 2048
            };

            var httpRequest = ProviderHttp.JsonPost(_url, requestBody);

            // Azure expects the key in the api-key header
            httpRequest.Headers.Add("api-key", _apiKey);

            // ---- Send request ------------------------------------------------
            var responseBody = await ProviderHttp.SendAsync(httpRequest, "Azure OpenAI", cancellationToken)
                                                 .ConfigureAwait(false);

            // ---- Parse response ----------------------------------------------
            dynamic? result = JsonConvert.DeserializeObject(responseBody);
            // If choices, message or content is missing from the response, text stays null, and
            // ProviderHttp.Text then throws the empty-response error.
            string? text = result?.choices?[0]?.message?.content?.ToString();

            return ProviderHttp.Text(text, "Azure OpenAI");
        }
    }
}
