/*
 * Sends a prompt to Google's Gemini generateContent endpoint and returns the text of the first
 * part of the first candidate. The constructor checks only that a key is present. CompleteAsync
 * folds any system prompt into the single text part, posts the request through ProviderHttp with
 * the key in the query string, and passes the extracted text to ProviderHttp.Text, which trims it
 * or raises the empty-response error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace XLRaterCore.AI.Providers
{
    /// <summary>
    /// Google Gemini generateContent provider (gemini-2.5-flash).
    /// </summary>
    public sealed class GeminiProvider : IAiProvider
    {
        private const string ApiUrl = "https://generativelanguage.googleapis.com/v1beta/models/gemini-2.5-flash:generateContent";

        private readonly string _apiKey;

        public string Name => "Gemini (Google)";

        public GeminiProvider(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Gemini API key is required.", nameof(apiKey));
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
            if (string.IsNullOrWhiteSpace(userPrompt))
                throw new ArgumentException("User prompt cannot be empty.", nameof(userPrompt));

            // ---- Build request body (Gemini takes one text part) -------------
            string fullPrompt = string.IsNullOrWhiteSpace(systemPrompt)
                ? userPrompt
                : systemPrompt + "\n\n" + userPrompt;

            // For system "Be brief" and user "Hi", the one text part is "Be brief\n\nHi"; a blank
            // system prompt leaves only the user prompt. Unlike the chat providers, this request
            // sets no temperature or token limit, so the service's defaults apply.
            var requestBody = new
            {
                contents = new[] { new { parts = new[] { new { text = fullPrompt } } } }
            };

            // Gemini takes the key as a query parameter
            var httpRequest = ProviderHttp.JsonPost(ApiUrl + "?key=" + _apiKey, requestBody);

            // ---- Send request ------------------------------------------------
            var responseBody = await ProviderHttp.SendAsync(httpRequest, "Gemini", cancellationToken)
                                                 .ConfigureAwait(false);

            // ---- Parse response ----------------------------------------------
            dynamic? result = JsonConvert.DeserializeObject(responseBody);

            // Response shape: { "candidates": [ { "content": { "parts": [ { "text": "..." } ] } } ] }
            string? text = result?.candidates?[0]?.content?.parts?[0]?.text?.ToString();

            // A response with no candidates or parts yields null here, which ProviderHttp.Text
            // turns into the "Gemini returned an empty response." error.
            return ProviderHttp.Text(text, "Gemini");
        }
    }
}
