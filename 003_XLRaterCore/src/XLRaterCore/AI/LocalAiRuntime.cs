/*
 * Checks and drives a local Ollama server at a fixed address. IsRunning and IsModelAvailable each
 * call GET /api/tags synchronously with a 3-second client, so every read makes a new request.
 * PullModelAsync posts to /api/pull on a second client with no timeout and reads the streamed JSON
 * lines one by one. It reports each line's status and progress and stops on an error line or a
 * cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XLRaterCore.AI
{
    /// <summary>
    /// The local AI runtime (Ollama) behind the Offline provider:
    /// is it running at localhost:11434, is the offline model there, pull it.
    /// </summary>
    public static class LocalAiRuntime
    {
        public const string BaseUrl   = "http://localhost:11434";
        public const string ModelName = "phi3:mini";

        // Status checks must answer fast; a pull may take many minutes.
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// A separate client with no timeout, so a long download is never cut off. Cancellation
        /// then comes only from the token.
        /// </summary>
        private static readonly HttpClient _pullHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Any answer with a success status counts as running, and a timeout or refused connection
        /// counts as not running.
        /// </summary>
        public static bool IsRunning => GetTags() != null;

        public static bool IsModelAvailable
        {
            get
            {
                var models = GetTags()?["models"] as JArray;
                // The match is exact against either the name or the model field, so a different
                // tag of the same model does not count.
                return models != null && models.Any(m =>
                    (string)m["name"] == ModelName || (string)m["model"] == ModelName);
            }
        }

        /// <summary>
        /// Pulls <see cref="ModelName"/> through Ollama's /api/pull, reporting each
        /// streamed status line (with a percentage while layers download).
        /// </summary>
        public static async Task PullModelAsync(Action<string> progress, CancellationToken cancellationToken)
        {
            // stream = true makes the server send one JSON status object per line.
            var body = JsonConvert.SerializeObject(new { model = ModelName, name = ModelName, stream = true });
            var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/pull")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };

            // ResponseHeadersRead returns as soon as the headers arrive, so lines can be read
            // while the download continues.
            using (var response = await _pullHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                                                 .ConfigureAwait(false))
            {
                // A failure status throws with the response body included in the message.
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Ollama pull failed {(int)response.StatusCode}: " +
                                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));

                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        // Cancellation is checked between lines, and the token also covers the
                        // initial send.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        var status = JObject.Parse(line);
                        // An error field in a streamed line ends the pull with an exception.
                        if (status["error"] != null)
                            throw new Exception("Ollama: " + status["error"]);

                        // Missing fields read as 0 or "", and with total 0 only the status text is
                        // reported.
                        long total     = (long?)status["total"] ?? 0;
                        long completed = (long?)status["completed"] ?? 0;
                        string text    = (string)status["status"] ?? "";

                        // With completed = 524288000 and total = 2097152000, the message reads
                        // "25% (500 MB of 2000 MB)". The long division truncates, and 1048576
                        // bytes make one MB.
                        progress?.Invoke(total > 0
                            ? $"{text} — {completed * 100 / total}% ({completed / 1048576} MB of {total / 1048576} MB)"
                            : text);
                    }
                }
            }
        }

        // GET /api/tags lists the installed models; null when Ollama does not answer.
        private static JObject GetTags()
        {
            try
            {
                // Task.Run moves the awaits off the caller's synchronization context before
                // .Result blocks, so a UI-thread caller is not deadlocked. Exceptions wrapped by
                // .Result, including timeouts, fall to the catch and give null.
                return Task.Run(async () =>
                {
                    using (var response = await _http.GetAsync(BaseUrl + "/api/tags").ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) return null;
                        return JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                }).Result;
            }
            catch { return null; }
        }
    }
}
