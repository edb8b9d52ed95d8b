using System;
using System.Net.Http;
using System.Text;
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
        private const string Model = LocalAiRuntime.ModelName;

        // Shared HttpClient – do not dispose.
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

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
            var messages = string.IsNullOrWhiteSpace(systemPrompt)
                ? (object)new[] { new { role = "user", content = userPrompt } }
                : new[]
                  {
                      new { role = "system", content = systemPrompt },
                      new { role = "user",   content = userPrompt   }
                  };

            var requestBody = new
            {
                model = Model,
                messages = messages,
                temperature = 0.0,
                stream = false
            };

            var httpContent = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");

            // ---- Send request ------------------------------------------------
            HttpResponseMessage response;
            try
            {
                response = await _http.PostAsync(ApiUrl, httpContent, cancellationToken)
                                      .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Offline AI request timed out.");
            }

            var responseBody = await response.Content.ReadAsStringAsync()
                                                     .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(
                    $"Offline AI error {(int)response.StatusCode}: {responseBody}");
            }

            // ---- Parse response ----------------------------------------------
            dynamic? result = JsonConvert.DeserializeObject(responseBody);
            string? text = result?.choices?[0]?.message?.content?.ToString();

            if (string.IsNullOrWhiteSpace(text))
                throw new Exception("Offline AI returned an empty response.");

            return text.Trim();
        }
    }
}
