/*
 * Contract for an AI backend that has a name and asynchronously completes a system and user prompt
 * pair.
 */
using System.Threading;
using System.Threading.Tasks;

namespace XLRaterCore.AI.Providers
{
    public interface IAiProvider
    {
        string Name { get; }
        /// <summary>
        /// The token defaults to none, so callers may omit it.
        /// </summary>
        Task<string> CompleteAsync(
            string systemPrompt,
            string userPrompt,
            CancellationToken cancellationToken = default);
    }
}
