using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;
using XLRaterCore.AI.Providers;
using XLRaterCore.AI.Repair;
using XLRaterCore.Analytics;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Turns a question into DuckDB SQL over the tables on a live connection:
    /// schema from DuckDbSchemaReader, prompt from SqlPromptBuilderOnline
    /// (SqlPromptBuilderOffline for the local model), cleaned by SqlPipeline.
    /// </summary>
    public sealed class AiSqlOrchestrator
    {
        private readonly IAiProvider _provider;

        /// <param name="provider">null = the active provider of AiProviderFactory, looked up at each call.</param>
        public AiSqlOrchestrator(IAiProvider provider)
        {
            _provider = provider;
        }

        public async Task<string> GenerateSqlAsync(
            DuckDBConnection connection,
            string question,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(question))
                throw new ArgumentException("Question cannot be empty.", nameof(question));

            // With a null provider the factory is asked on every call, so a provider change in
            // settings applies without building a new orchestrator.
            var provider = _provider ?? AiProviderFactory.Current;

            // Only the local model gets the verbose schema and the offline prompt; every other
            // provider gets the typed schema and the online prompt.
            string prompt = provider is LocalLlmProvider
                ? SqlPromptBuilderOffline.Build(DuckDbSchemaReader.BuildVerbose(connection), question)
                : SqlPromptBuilderOnline.Build(BuildTypedSchema(connection), question);

            // The system prompt is empty because all instructions are in the user prompt.
            string raw = await provider.CompleteAsync(string.Empty, prompt, cancellationToken)
                                       .ConfigureAwait(false);

            // The caller gets the SqlPipeline output, never the raw completion.
            return SqlPipeline.Process(raw);
        }

        // The online prompt decides casts from the column types, so it gets them.
        private static string BuildTypedSchema(DuckDBConnection connection)
        {
            var sb = new StringBuilder();
            sb.AppendLine("VALID TABLES AND COLUMNS");
            sb.AppendLine();

            foreach (var kvp in DuckDbSchemaReader.ReadColumnsWithTypes(connection))
            {
                sb.AppendLine(kvp.Key);
                foreach (var (col, type) in kvp.Value)
                    sb.AppendLine($"- \"{col}\" {type}");
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
