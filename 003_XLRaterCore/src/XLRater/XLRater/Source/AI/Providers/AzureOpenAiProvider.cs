using System;
using System.Net.Http;
using System.Text;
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

        // Shared HttpClient – do not dispose.
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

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
            if (string.IsNullOrWhiteSpace(userPrompt))
                throw new ArgumentException("User prompt cannot be empty.", nameof(userPrompt));

            // ---- Build request body ------------------------------------------
            var messages = string.IsNullOrWhiteSpace(systemPrompt)
                ? (object)new[] { new { role = "user", content = userPrompt } }
                : new[]
                  {
                      new { role = "system", content = systemPrompt },
                      new { role = "user",   content = userPrompt   }
                  };

            var requestBody = new
            {
                messages = messages,
                temperature = 0.0,
                max_tokens = 2048
            };

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json")
            };

            // Azure expects the key in the api-key header
            httpRequest.Headers.Add("api-key", _apiKey);

            // ---- Send request ------------------------------------------------
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(httpRequest, cancellationToken)
                                      .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Azure OpenAI API request timed out.");
            }

            var responseBody = await response.Content.ReadAsStringAsync()
                                                     .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(
                    $"Azure OpenAI error {(int)response.StatusCode}: {responseBody}");
            }

            // ---- Parse response ----------------------------------------------
            dynamic? result = JsonConvert.DeserializeObject(responseBody);
            string? text = result?.choices?[0]?.message?.content?.ToString();

            if (string.IsNullOrWhiteSpace(text))
                throw new Exception("Azure OpenAI returned an empty response.");

            return text.Trim();
        }
    }
}
