using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// What the Claude, Gemini, Azure OpenAI and Offline providers share: one HttpClient,
    /// the chat messages, the JSON POST and the send with its timeout and error answers.
    /// </summary>
    internal static class ProviderHttp
    {
        // Shared HttpClient – do not dispose.
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

        /// <summary>Chat messages: the system prompt when there is one, then the user prompt.</summary>
        internal static object Messages(string systemPrompt, string userPrompt)
        {
            // A blank system prompt gives a single user message. The cast lets both array shapes
            // share one return type.
            return string.IsNullOrWhiteSpace(systemPrompt)
                ? (object)new[] { new { role = "user", content = userPrompt } }
                : new[]
                  {
                      new { role = "system", content = systemPrompt },
                      new { role = "user",   content = userPrompt   }
                  };
        }

        /// <summary>
        /// Null settings means Json.NET defaults, so null properties are written as null.
        /// </summary>
        internal static HttpRequestMessage JsonPost(string url, object body, JsonSerializerSettings settings = null)
        {
            // The body is sent as UTF-8 with the application/json content type.
            return new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body, settings), Encoding.UTF8, "application/json")
            };
        }

        /// <summary>Sends the request and returns the body of a successful answer; else the service's error.</summary>
        internal static async Task<string> SendAsync(HttpRequestMessage request, string service, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                // All providers share this client concurrently, so per-request headers go on the
                // message, never on the client.
                response = await _http.SendAsync(request, cancellationToken)
                                      .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // The client reports its 120-second timeout as TaskCanceledException.
                throw new TimeoutException($"{service} request timed out.");
            }

            // The body is read before the status check so that a failure message carries the
            // service's own error text.
            var responseBody = await response.Content.ReadAsStringAsync()
                                                     .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(
                    $"{service} error {(int)response.StatusCode}: {responseBody}");
            }

            return responseBody;
        }

        /// <summary>The answer's text, trimmed; an empty answer is the service's error.</summary>
        internal static string Text(string? text, string service)
        {
            // Null or whitespace throws, so callers never receive an empty answer.
            if (string.IsNullOrWhiteSpace(text))
                throw new Exception($"{service} returned an empty response.");

            return text!.Trim();
        }
    }
}
