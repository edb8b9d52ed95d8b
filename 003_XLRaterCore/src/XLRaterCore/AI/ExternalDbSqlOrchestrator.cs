/*
 * Builds an AI-written import query for an external PostgreSQL or Oracle database from that
 * database's real schema. Each public method opens its own connection with the caller's data
 * source and credentials, reads the table and column list through ExternalDbSchemaReader, and
 * closes the connection again. Only then does GenerateAsync build a dialect-specific prompt, send
 * it to the provider that AiProviderFactory.Current returns at that moment, and clean the reply.
 * The two connection-string helpers append the given user and password only when the data source
 * does not already name credentials.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using XLRaterCore.AI.Providers;
using XLRaterCore.Analytics;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Generates an import query for an external Oracle or PostgreSQL database:
    /// reads the real schema through the import form's connection, builds the
    /// dialect prompt (SqlPromptBuilderExternalDb) and asks the active provider.
    /// </summary>
    public sealed class ExternalDbSqlOrchestrator
    {
        public async Task<string> GenerateSqlForPostgresAsync(
            string dataSource, string userId, string password, string question,
            CancellationToken cancellationToken = default)
        {
            Dictionary<string, List<string>> schema;
            // The using block ends before the provider is called, so the database connection is
            // not held open while the model answers.
            using (var con = new NpgsqlConnection(GetConnectionStringForPostgres(dataSource, userId, password)))
            {
                // The token is passed to OpenAsync, so a cancellation at this point ends the call
                // before any prompt is built.
                await con.OpenAsync(cancellationToken).ConfigureAwait(false);
                schema = ExternalDbSchemaReader.ReadColumnsFromPostgres(con);
            }
            return await GenerateAsync(ExternalDbDialect.Postgres, schema, question, cancellationToken)
                         .ConfigureAwait(false);
        }

        public async Task<string> GenerateSqlForOracleAsync(
            string dataSource, string userId, string password, string question,
            CancellationToken cancellationToken = default)
        {
            Dictionary<string, List<string>> schema;
            // The whole built string follows the fixed prefix; for example, data source "ORCL",
            // user "u" and password "p" give "Provider=OraOLEDB.Oracle; Data Source = ORCL;User
            // Id=u;Password=p;".
            using (var con = new OleDbConnection("Provider=OraOLEDB.Oracle; Data Source = " +
                                                 GetConnectionStringForOracle(dataSource, userId, password)))
            {
                // This open is synchronous and ignores the cancellation token, which is first
                // honoured in GenerateAsync.
                con.Open();
                schema = ExternalDbSchemaReader.ReadColumnsFromOracle(con);
            }
            return await GenerateAsync(ExternalDbDialect.Oracle, schema, question, cancellationToken)
                         .ConfigureAwait(false);
        }

        private static async Task<string> GenerateAsync(
            ExternalDbDialect dialect, Dictionary<string, List<string>> schema, string question,
            CancellationToken cancellationToken)
        {
            string prompt = SqlPromptBuilderExternalDb.Build(
                dialect, ExternalDbSchemaReader.BuildVerbose(schema), question);

            // The provider is looked up at each call, so a change of active provider applies to
            // the next query. The system prompt is empty because all instructions are in the
            // prompt. A reply of "```sql SELECT 1; ```" comes back as "SELECT 1".
            string raw = await AiProviderFactory.Current.CompleteAsync(string.Empty, prompt, cancellationToken)
                                                        .ConfigureAwait(false);

            // The query runs as-is on the database: no markdown, no trailing ';' (Oracle rejects it).
            return Regex.Replace(raw, "```sql|```", "", RegexOptions.IgnoreCase).Trim().TrimEnd(';').Trim();
        }

        // Credentials are added the way the import itself adds them (DatabaseImportData).
        private static string GetConnectionStringForPostgres(string dataSource, string userId, string password)
        {
            string connectionString = dataSource;
            if (!connectionString.EndsWith(";"))
                connectionString += ";";

            // Each ';'-separated part is lower-cased and checked for a key starting with pwd,
            // password, username or user id. If any part matches, the string is returned as it is,
            // even when userId or password were passed.
            bool hasCredentials = connectionString.Split(';').Any(p => p.ToLower().StartsWith("pwd") || p.ToLower().StartsWith("password") || p.ToLower().StartsWith("username") || p.ToLower().StartsWith("user id"));
            // When userId and password are both empty, nothing is appended.
            if (!hasCredentials && (userId != string.Empty || password != string.Empty))
                connectionString += "Username=" + userId + ";" + "Password=" + password + ";";

            return connectionString;
        }

        private static string GetConnectionStringForOracle(string dataSource, string userId, string password)
        {
            string connectionString = dataSource;
            if (!connectionString.EndsWith(";"))
                connectionString += ";";

            // Unlike the PostgreSQL helper, only a pwd or password key counts as existing
            // credentials here.
            bool hasPassword = connectionString.Split(';').Any(p => p.ToLower().StartsWith("pwd") || p.ToLower().StartsWith("password"));
            if (!hasPassword && (userId != string.Empty || password != string.Empty))
                connectionString += "User Id=" + userId + ";" + "Password=" + password + ";";

            return connectionString;
        }
    }
}
