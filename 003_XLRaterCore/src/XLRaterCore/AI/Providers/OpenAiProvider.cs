/*
 * Sends one chat-completion request to the OpenAI HTTP API and returns the assistant's text. The
 * constructor stores a required key and sets the process-wide TLS protocol to 1.2. CompleteAsync
 * builds a JSON body with an optional system message and posts it with a Bearer header over one
 * static HttpClient shared by every instance. It turns non-success status codes into exceptions
 * that carry the response body, and it reads the first choice's message content.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// OpenAI chat completions provider (gpt-4.1-mini).
    /// </summary>
    public sealed class OpenAiProvider : IAiProvider
    {
        /// <summary>
        /// Endpoint and model are fixed, so every instance calls the same model.
        /// </summary>
        private const string ApiUrl = "https://api.openai.com/v1/chat/completions";
        private const string Model = "gpt-4.1-mini";

        // Shared HttpClient – do not dispose.
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

        /// <summary>
        /// Set once in the constructor, never blank, and sent with every request.
        /// </summary>
        private readonly string _apiKey;

        public string Name => "GPT-4 (OpenAI)";

        public OpenAiProvider(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("OpenAI API key is required.", nameof(apiKey));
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
            // Only the user prompt is required. A blank system prompt just leaves out the system
            // message, giving a one-element messages array.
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

            // max_tokens caps the completion at 2048 tokens.
            var requestBody = new
            {
                model = Model,
                messages = messages,
                temperature = 0.0,   // Deterministic – no creativity needed
                max_tokens = 2048
            };

            // Anonymous-object property names become JSON keys exactly as written, so they must
            // keep the API's field names: model, messages, temperature and max_tokens.
            var jsonBody = JsonConvert.SerializeObject(requestBody);

            var httpContent = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
            {
                Content = httpContent
            };

            // OpenAI expects the key as a Bearer token in the Authorization header
            httpRequest.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", _apiKey);

            // ---- Send request ------------------------------------------------
            HttpResponseMessage response;
            // HttpClient reports its 120-second Timeout as TaskCanceledException. Cancelling the
            // token raises the same type, so both cases surface as TimeoutException.
            try
            {
                response = await _http.SendAsync(httpRequest, cancellationToken)
                                      .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("OpenAI API request timed out.");
            }

            // The body is read before the status check so that the error message includes the
            // API's explanation, as in "OpenAI error 401: {...}".
            var responseBody = await response.Content.ReadAsStringAsync()
                                                     .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(
                    $"OpenAI error {(int)response.StatusCode}: {responseBody}");
            }

            // ---- Parse response ----------------------------------------------
            dynamic? result = JsonConvert.DeserializeObject(responseBody);

            // Response shape:
            // { "choices": [ { "message": { "role": "assistant", "content": "..." }, ... } ] }
            string? text = result?.choices?[0]?.message?.content?.ToString();

            // Missing choices, a missing message or missing content yields null through the
            // null-conditional chain, and that ends here just like blank text.
            if (string.IsNullOrWhiteSpace(text))
                throw new Exception("OpenAI returned an empty response.");

            return text.Trim();
        }
    }
}
