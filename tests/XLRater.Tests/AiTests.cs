using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;
using Npgsql;
using OllamaStandIn;
using XLRaterCore.AI;
using XLRaterCore.AI.Providers;
using XLRaterUI.Forms;
using Xunit;
using Forms = System.Windows.Forms;

namespace XLRater.Tests
{
    // The Offline provider's jobs against the Ollama stand-in on localhost:11434 (stubs/Ollama),
    // and PostgreSQL on 127.0.0.1 as .ci/run sets it up (user/password xlrater, database xlrater_test).
    public class AiTests
    {
        [Fact]
        public async Task AdvancedSqlGenerateWithAi_OfflineQuestionBecomesSqlThatRunsOnDuckDb()
        {
            using (OllamaServer.Start(LocalAiRuntime.ModelName))
            using (var conn = new DuckDBConnection("DataSource=:memory:"))
            {
                conn.Open();
                Exec(conn, "CREATE TABLE sales(region VARCHAR, amount VARCHAR); " +
                           "INSERT INTO sales VALUES ('North','10'),('South','5'),('North','20')");

                string sql = await new AiSqlOrchestrator(new LocalLlmProvider())
                    .GenerateSqlAsync(conn, "What is the total amount by region?", CancellationToken.None);

                var rows = new List<string>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) rows.Add(r.GetString(0) + "=" + Convert.ToDouble(r.GetValue(1)));
                }
                // The order is asserted as it comes, so the generated query must return North
                // first.
                Assert.Equal(new[] { "North=30", "South=5" }, rows);

                rows.Clear();
                using (var cmd = conn.CreateCommand())
                {
                    // The pipeline is given a line comment and a trailing semicolon, and its
                    // output must still run as a query; there is no ORDER BY, so the rows are
                    // sorted before they are compared.
                    cmd.CommandText = XLRaterCore.AI.Repair.SqlPipeline.Process("SELECT region, amount -- pick\nFROM sales;");
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) rows.Add(r.GetString(0) + "=" + r.GetString(1));
                }
                Assert.Equal(new[] { "North=10", "North=20", "South=5" }, rows.OrderBy(x => x));
            }
        }

        [Fact]
        public async Task DatabaseImportAiQuery_ReadsThePostgresSchemaAndReturnsRunnableSql()
        {
            // The connection string handed to the orchestrator has no credentials: user and
            // password go to it as separate arguments, and the test's own connection appends them.
            const string db = "Host=127.0.0.1;Port=5432;Database=xlrater_test";
            using (var con = new NpgsqlConnection(db + ";Username=xlrater;Password=xlrater"))
            {
                con.Open();
                // Dropping the table first lets the test run again on a database kept between
                // runs.
                using (var cmd = new NpgsqlCommand(
                    "DROP TABLE IF EXISTS ai_orders; CREATE TABLE ai_orders(region text, amount numeric); " +
                    "INSERT INTO ai_orders VALUES ('East', 7), ('West', 2), ('East', 1)", con))
                    cmd.ExecuteNonQuery();

                using (OllamaServer.Start(LocalAiRuntime.ModelName))
                {
                    // ExternalDbSqlOrchestrator is given no provider here, so the Offline one is
                    // set on the factory first.
                    AiProviderFactory.Set(new LocalLlmProvider());
                    string sql = await new ExternalDbSqlOrchestrator()
                        .GenerateSqlForPostgresAsync(db, "xlrater", "xlrater", "total amount per region in ai_orders");

                    var rows = new List<string>();
                    using (var cmd = new NpgsqlCommand(sql, con))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) rows.Add(r.GetString(0) + "=" + Convert.ToDouble(r.GetValue(1)));
                    // East sums 7 + 1 = 8 and West stays 2.
                    Assert.Equal(new[] { "East=8", "West=2" }, rows);
                }
            }
        }

        [Fact]
        public async Task AiDeckAgent_OfflineToolLoopQueriesTheDataAndReturnsAPlanFromIt()
        {
            using (OllamaServer.Start("llama3"))
            using (var conn = new DuckDBConnection("DataSource=:memory:"))
            {
                conn.Open();
                // The table is named Sales_table_1, while the schema describes a sheet called
                // Sales with three rows; the agent's queries only return data if they name this
                // table.
                Exec(conn, "CREATE TABLE Sales_table_1(Region VARCHAR, Revenue DOUBLE); " +
                           "INSERT INTO Sales_table_1 VALUES ('North',10),('South',5),('North',20)");
                var schema = new WorkbookSchema { Sheets = { new SheetInfo { SheetName = "Sales", RowCount = 3,
                    Columns = { new ColumnInfo { Name = "Region", InferredType = "text" },
                                new ColumnInfo { Name = "Revenue", InferredType = "number" } } } } };
                // run is the agent's only way to the data: each SQL statement it produces is
                // executed here and loaded into a DataTable.
                Func<string, DataTable> run = sql =>
                {
                    var dt = new DataTable();
                    using (var cmd = conn.CreateCommand()) { cmd.CommandText = sql; using (var r = cmd.ExecuteReader()) dt.Load(r); }
                    return dt;
                };

                var result = await new AiDeckAgent(null, schema, run, e => { }, "Offline")
                    .RunAsync("Revenue by region", new DeckColourScheme());

                // Error is passed as the failure message, so a failed run shows why.
                Assert.True(result.Success, result.Error);
                // The slide built from the first query's result should have North with 10 + 20 =
                // 30 as its first row.
                var chart = result.DeckPlan.Slides.First(s => s.SourceQueryIndex == 0);
                Assert.Equal(new[] { "North", "30" }, chart.TableRows[0]);
            }
        }

        [Fact]
        public async Task OfflineAiSetup_PullsTheModelTheOfflineProviderNeeds()
        {
            // The server is started with no model, so the runtime sees it running but finds the
            // model missing, and a completion fails.
            using (OllamaServer.Start())
            {
                Assert.True(LocalAiRuntime.IsRunning);
                Assert.False(LocalAiRuntime.IsModelAvailable);
                await Assert.ThrowsAnyAsync<Exception>(() => new LocalLlmProvider().CompleteAsync("", "hello"));

                var progress = new List<string>();
                // The pull reports progress line by line and ends with success; after it the model
                // is available and a completion returns text.
                await LocalAiRuntime.PullModelAsync(progress.Add, CancellationToken.None);

                Assert.Equal("success", progress[progress.Count - 1]);
                Assert.True(LocalAiRuntime.IsModelAvailable);
                Assert.False(string.IsNullOrWhiteSpace(await new LocalLlmProvider().CompleteAsync("", "hello")));
            }
            Assert.False(LocalAiRuntime.IsRunning);
        }

        [Fact]
        public void AgentMemory_KeepsConversationsAcrossInstancesAndDropsUnhelpfulAnswers()
        {
            // GUIDs keep these questions apart from anything the persistent store holds from
            // earlier runs.
            string kept = "kept " + Guid.NewGuid(), dropped = "dropped " + Guid.NewGuid();
            AgentMemoryStore.SaveConversation(kept, "Use Get Data.");
            AgentMemoryStore.SaveConversation(dropped, "Wrong answer.");
            AgentMemoryStore.MarkFeedback(kept, true);
            AgentMemoryStore.MarkFeedback(dropped, false);

            // a fresh AppDomain loads the store anew, as the next Excel session would
            var domain = AppDomain.CreateDomain("next-session", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(ReadMemory);
                // The callback runs in the other domain, so the memory text comes back through
                // that domain's data.
                string memory = (string)domain.GetData("memory");
                // Removing \r lets the check hold with either line ending; the answer marked
                // helpful appears with its marker, and the one marked unhelpful is absent.
                Assert.Contains("Q: " + kept + "\nA: Use Get Data.  [user found this helpful]", memory.Replace("\r", ""));
                Assert.DoesNotContain(dropped, memory);
            }
            finally { AppDomain.Unload(domain); }
        }

        /// <summary>Job 28: AI Settings' Save of Claude without an Anthropic key is refused; after OK on the warning and
        /// Cancel, the provider is still the one set before.</summary>
        [Fact]
        public void AiSettings_RefusedSave_LeavesTheSettingsAsTheyWere()
        {
            // The current provider is saved and restored in finally, as an empty string if it was
            // null.
            string provider = AiProviderSettings.GetProvider();
            AiProviderSettings.SetProvider("Offline");
            try
            {
                using (var form = new AiSettingsForm())
                using (var ok = new Forms.Timer { Interval = 100 })
                {
                    form.Show();
                    // inputs[0] is taken as the provider box and inputs[1] as the key box, by
                    // their order among the form's controls.
                    var inputs = form.Controls.OfType<Forms.Control>().Where(c => c is Forms.ComboBox || c is Forms.TextBox).ToList();
                    ((Forms.ComboBox)inputs[0]).SelectedItem = "Claude";
                    inputs[1].Text = "";
                    // the person's OK on the warning
                    ok.Tick += (s, e) => Forms.Application.OpenForms.Cast<Forms.Form>().FirstOrDefault(f => f != form)?.Close();
                    ok.Start();
                    form.Controls.OfType<Forms.Button>().Single(b => b.Text == "Save").PerformClick();
                    // A refused save leaves the settings form open.
                    Assert.True(form.Visible);
                }

                Assert.Equal("Offline", AiProviderSettings.GetProvider());
            }
            finally { AiProviderSettings.SetProvider(provider ?? ""); }
        }

        /// <summary>
        /// Runs inside the new domain, so the store is loaded there, and the result is left in that
        /// domain's data for the caller to read.
        /// </summary>
        private static void ReadMemory() =>
            AppDomain.CurrentDomain.SetData("memory", AgentMemoryStore.BuildMemoryContext());

        /// <summary>
        /// Runs a statement that returns no rows, such as creating and filling a test table.
        /// </summary>
        private static void Exec(DuckDBConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        }
    }
}
