/*
 * Drives a language model through a tool-calling loop that reads a workbook schema, runs DuckDB
 * SQL through the supplied delegate and ends with a JSON slide plan parsed into an AiDeckPlan.
 * RunAsync picks one of three paths by provider name: a Claude messages loop, an OpenAI-compatible
 * loop shared by the remote and local endpoints, or a single Gemini request with no tools. In the
 * looping paths each run_query result is numbered and cached. When the model calls finish_deck,
 * the plan is parsed, chart and data-table slides are filled from those caches, and validation
 * issues are sent back for repair. Counters, caches and error counts live on the instance and are
 * never cleared, so query indexes keep rising across runs on the same agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XLRaterCore.AI
{
    // ============================================================
    //  AI DECK AGENT
    //  Supports Claude, OpenAI, Gemini, and Offline (Ollama).
    //  DuckDB querying is tool-driven so the model can request
    //  analysis before deciding the deck plan.
    // ============================================================

    public class AiDeckAgent
    {
        /// <summary>
        /// Sent as the x-api-key header for Claude, as a bearer token for OpenAI, as a URL query
        /// parameter for Gemini, and not at all for the offline endpoint.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Never null after construction; RunAsync matches it case-insensitively after trimming,
        /// and any unmatched value runs the Claude loop.
        /// </summary>
        private readonly string _provider;
        private readonly WorkbookSchema _schema;
        /// <summary>
        /// Called with raw SQL text for both run_query and get_sample on a pool thread via
        /// Task.Run; any exception it throws becomes an error JSON sent back to the model rather
        /// than ending the run.
        /// </summary>
        private readonly Func<string, DataTable> _runQuery;
        /// <summary>
        /// May be null; Log checks it before every call, so logging is optional.
        /// </summary>
        private readonly AgentLogHandler _log;
        /// <summary>
        /// Passed only to the prompt builder and may be null.
        /// </summary>
        private readonly string _sampleQueries;

        // ── Endpoints (Claude, OpenAI, Gemini) ───────────────────
        private const string ClaudeEndpoint = "https://api.anthropic.com/v1/messages";
        /// <summary>
        /// Sent as the model field of every Claude request; the system prompt and tool list are
        /// rebuilt and sent with each call as well.
        /// </summary>
        private const string ClaudeModel    = "claude-sonnet-4-6";

        private const string OpenAiEndpoint = "https://api.openai.com/v1/chat/completions";
        private const string OpenAiModel    = "gpt-4o";

        /// <summary>
        /// Gemini is called without tool definitions, so this endpoint only ever receives a single
        /// prompt and must return text that is the plan JSON.
        /// </summary>
        private const string GeminiEndpoint = "https://generativelanguage.googleapis.com/v1beta/models/gemini-2.5-flash:generateContent";

        // ── Endpoints (Offline — OpenAI-compatible, local only) ──
        private const string OfflineEndpoint = "http://localhost:11434/v1/chat/completions";
        /// <summary>
        /// Used with useAuth false, so no Authorization header is sent to the local server.
        /// </summary>
        private const string OfflineModel    = "llama3";

        /// <summary>
        /// Counts model calls per run in both looping paths; a turn undone by a failed-query retry
        /// is not counted, so the real number of calls can exceed this cap.
        /// </summary>
        private const int MaxIterations  = 12;
        private const int MaxQueryRetries = 3;   // 3 strikes cap for run_query failures
        private const int MaxRepairRounds = 2;   // how many times to re-prompt finish_deck on validation errors

        /// <summary>
        /// Next query_index to hand out; only successful run_query calls reach CacheQueryResult and
        /// take one, and even an empty result takes one, so the indexes the model sees match the
        /// cache keys.
        /// </summary>
        private int _queryCounter = 0;
        /// <summary>
        /// Consecutive run_query failures. While it is below MaxQueryRetries, a failing turn is
        /// replayed without using up an iteration, and any tool turn with no failed query resets
        /// it.
        /// </summary>
        private int _failedQueryStreak = 0;
        /// <summary>
        /// Two-column view of each query for chart slides: labels from one column, numbers from
        /// another, the first line of the SQL used as a matching title, and the full SQL. Only
        /// results with at least one non-empty label are added.
        /// </summary>
        private readonly List<(int QueryIndex, List<string> Categories, List<double> Values, string Title, string Sql)> _queryCache
            = new List<(int, List<string>, List<double>, string, string)>();
        /// <summary>
        /// Every column and row of each non-empty result as strings, keyed by query_index and used
        /// to fill DataTable slides.
        /// </summary>
        private readonly Dictionary<int, (List<string> Columns, List<string[]> Rows)> _fullResultCache
            = new Dictionary<int, (List<string>, List<string[]>)>();

        // Error counts for error-aware retry guidance
        private readonly Dictionary<string, int> _errorCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // ── Tool definitions (Claude) ─────────────────────────────
        private const string ClaudeToolDefs = @"[
  { ""name"":""get_schema"", ""description"":""Returns all sheet names, columns, types and row counts. Call this first."",
    ""input_schema"":{ ""type"":""object"", ""properties"":{}, ""required"":[] } },
  { ""name"":""run_query"", ""description"":""Executes DuckDB SQL. Always aggregate — no SELECT * on large tables. Returns a query_index you can reference later from chart slides."",
    ""input_schema"":{ ""type"":""object"", ""properties"":{ ""sql"":{ ""type"":""string"" } }, ""required"":[""sql""] } },
  { ""name"":""get_sample"", ""description"":""Returns first N rows from a sheet (max 20)."",
    ""input_schema"":{ ""type"":""object"", ""properties"":{ ""sheet"":{ ""type"":""string"" }, ""n"":{ ""type"":""string"" } }, ""required"":[""sheet"",""n""] } },
  { ""name"":""finish_deck"", ""description"":""Call when analysis is complete. Pass the full deck plan JSON."",
    ""input_schema"":{ ""type"":""object"", ""properties"":{ ""plan_json"":{ ""type"":""string"" } }, ""required"":[""plan_json""] } }
]";

        // ── Tool definitions (OpenAI / Offline) ──────────────────
        private const string OpenAiToolDefs = @"[
  { ""type"":""function"", ""function"":{ ""name"":""get_schema"",
    ""description"":""Returns all sheet names, columns, types and row counts. Call this first."",
    ""parameters"":{ ""type"":""object"", ""properties"":{}, ""required"":[] } } },
  { ""type"":""function"", ""function"":{ ""name"":""run_query"",
    ""description"":""Executes DuckDB SQL. Always aggregate — no SELECT * on large tables. Returns a query_index you can reference later from chart slides."",
    ""parameters"":{ ""type"":""object"", ""properties"":{ ""sql"":{ ""type"":""string"" } }, ""required"":[""sql""] } } },
  { ""type"":""function"", ""function"":{ ""name"":""get_sample"",
    ""description"":""Returns first N rows from a sheet (max 20)."",
    ""parameters"":{ ""type"":""object"", ""properties"":{ ""sheet"":{ ""type"":""string"" }, ""n"":{ ""type"":""string"" } }, ""required"":[""sheet"",""n""] } } },
  { ""type"":""function"", ""function"":{ ""name"":""finish_deck"",
    ""description"":""Call when analysis is complete. Pass the full deck plan JSON."",
    ""parameters"":{ ""type"":""object"", ""properties"":{ ""plan_json"":{ ""type"":""string"" } }, ""required"":[""plan_json""] } } }
]";

        /// <summary>
        /// Only stores its arguments; no request is made until RunAsync, and a null provider falls
        /// back to Claude.
        /// </summary>
        public AiDeckAgent(string apiKey, WorkbookSchema schema,
                           Func<string, DataTable> runQuery, AgentLogHandler log,
                           string provider = "Claude", string sampleQueries = null)
        {
            _apiKey   = apiKey;
            _provider = provider ?? "Claude";
            _schema   = schema;
            _runQuery = runQuery;
            _log      = log;
            _sampleQueries = sampleQueries;
        }

        /// <summary>
        /// Rebuilt on every call rather than cached: the Claude path calls it for each request, the
        /// OpenAI path once per run and Gemini once.
        /// </summary>
        private string BuildSystemPrompt()
        {
            return AiDeckAgentPrompt.Build(_sampleQueries, _schema);
        }

        /// <summary>
        /// Returns a failed result for API errors, missing responses, parse errors and exhausted
        /// iterations. Exceptions from the HTTP call itself, such as a timeout, and from parsing a
        /// response body as JSON in the looping paths are not caught here and reach the caller.
        /// </summary>
        public async Task<AgentDeckResult> RunAsync(string userPrompt, DeckColourScheme scheme)
        {
            Log(AgentLogLevel.Info, "Agent starting — provider: " + _provider);

            // Example: " OpenAI " becomes "openai"; "Claude", an empty string or an unknown name
            // all fall to the default branch.
            switch (_provider.Trim().ToLowerInvariant())
            {
                case "openai":  return await RunOpenAiAsync(userPrompt, scheme, OpenAiEndpoint, OpenAiModel, useAuth: true);
                case "gemini":  return await RunGeminiAsync(userPrompt, scheme);
                case "offline": return await RunOpenAiAsync(userPrompt, scheme, OfflineEndpoint, OfflineModel, useAuth: false);
                default:        return await RunClaudeAsync(userPrompt, scheme);
            }
        }

        // ────────────────────────────────────────────────────────
        //  CLAUDE agentic loop
        // ────────────────────────────────────────────────────────
        private async Task<AgentDeckResult> RunClaudeAsync(string userPrompt, DeckColourScheme scheme)
        {
            // The system prompt is not part of this history, because CallClaudeAsync sends it in a
            // separate system field; the array grows by an assistant entry and a user entry for
            // each tool call.
            var messages = new JArray
            {
                new JObject { ["role"] = "user", ["content"] = userPrompt }
            };

            // Counts finish_deck rejections across the whole run, not per iteration.
            int repairRounds = 0;
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                // Null means the API returned a non-success status, which CallClaudeAsync has
                // already logged.
                string responseText = await CallClaudeAsync(messages);
                if (responseText == null)
                    return Fail("No response from Claude.");

                // A reply that is not valid JSON throws here and leaves the method.
                JObject respObj = JObject.Parse(responseText);
                string stopReason = respObj["stop_reason"]?.ToString() ?? "";
                JArray content    = respObj["content"] as JArray ?? new JArray();

                // Only text and tool_use blocks are echoed back into history; blocks of any other
                // type are dropped.
                JArray assistantContent = new JArray();
                bool executedAnyTool = false;
                bool queryFailedThisTurn = false;

                // Blocks are handled in order. Text before the first tool call is logged and kept,
                // and the break below stops at the first tool call, so later blocks in the same
                // reply are neither run nor kept.
                foreach (JObject block in content)
                {
                    string blockType = block["type"]?.ToString() ?? "";

                    if (blockType == "text")
                    {
                        string text = block["text"]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // Model text is logged as thinking and also kept in the assistant turn
                            // that goes back into the history.
                            Log(AgentLogLevel.Thinking, text);
                            assistantContent.Add(new JObject { ["type"] = "text", ["text"] = text });
                        }
                    }
                    else if (blockType == "tool_use")
                    {
                        string toolId   = block["id"]?.ToString() ?? "";
                        string toolName = block["name"]?.ToString() ?? "";
                        JObject input   = block["input"] as JObject ?? new JObject();

                        assistantContent.Add(new JObject
                        {
                            ["type"] = "tool_use",
                            ["id"]   = toolId,
                            ["name"] = toolName,
                            ["input"] = input
                        });

                        // finish_deck is handled here instead of in ExecuteToolAsync, which has no
                        // case for it.
                        if (toolName == "finish_deck")
                        {
                            // The assistant turn is recorded before validation so that a repair
                            // message can answer this tool_use id.
                            messages.Add(new JObject { ["role"] = "assistant", ["content"] = assistantContent });
                            Log(AgentLogLevel.Done, "Deck plan complete.");
                            try
                            {
                                // Falls back to the whole input object when plan_json is absent,
                                // so a model that passed the plan fields directly can still be
                                // parsed.
                                string planJson = input["plan_json"]?.ToString() ?? input.ToString();
                                AiDeckPlan plan = ParseDeckPlan(planJson);
                                // Injection runs before validation, so chart and table slides
                                // filled from the caches count towards the row checks.
                                InjectQueryResultsIntoCharts(plan);
                                InjectFullResultsIntoDataTables(plan);
                                var issues = ValidatePlan(plan);
                                // Example: with MaxRepairRounds at 2, the first two plans that
                                // have issues are sent back; a third such plan is returned as is,
                                // with its issues only logged.
                                if (issues.Count > 0 && repairRounds < MaxRepairRounds)
                                {
                                    repairRounds++;
                                    Log(AgentLogLevel.Info, $"Plan validation found {issues.Count} issue(s) — requesting repair ({repairRounds}/{MaxRepairRounds}):\n{string.Join("\n", issues)}");
                                    messages.Add(new JObject
                                    {
                                        ["role"] = "user",
                                        ["content"] = new JArray
                                        {
                                            new JObject
                                            {
                                                ["type"]        = "tool_result",
                                                ["tool_use_id"] = toolId,
                                                ["content"]     = "Your deck plan has issues that must be fixed:\n" + string.Join("\n", issues) + "\nPlease call finish_deck() again with a corrected plan_json."
                                            }
                                        }
                                    });
                                    // Continues with the next content block rather than the outer
                                    // loop; the outer loop's next iteration then sends the history
                                    // that ends with this repair request.
                                    continue;
                                }
                                if (issues.Count > 0)
                                {
                                    Log(AgentLogLevel.Info, $"Shipping deck with {issues.Count} unresolved minor issue(s) after max repair attempts.");
                                }
                                // The result carries the caller's colour scheme unchanged
                                // alongside the plan.
                                return new AgentDeckResult { Success = true, DeckPlan = plan, ColourScheme = scheme };
                            }
                            catch (Exception ex) { return Fail("Parse error: " + ex.Message); }
                        }

                        // Tool errors come back as JSON text with an error key, not as exceptions,
                        // so the loop goes on and the model sees the message.
                        string toolResult = await ExecuteToolAsync(toolName, input);
                        // Any run_query result whose text contains the quoted word error is
                        // treated as a failure.
                        if (toolName == "run_query" && toolResult.Contains("\"error\""))
                            queryFailedThisTurn = true;
                        // Claude expects each tool_result in the user turn right after the
                        // assistant turn that holds the matching tool_use id, so both are appended
                        // together.
                        messages.Add(new JObject { ["role"] = "assistant", ["content"] = assistantContent });
                        messages.Add(new JObject
                        {
                            ["role"] = "user",
                            ["content"] = new JArray
                            {
                                new JObject
                                {
                                    ["type"]        = "tool_result",
                                    ["tool_use_id"] = toolId,
                                    ["content"]     = toolResult
                                }
                            }
                        });
                        assistantContent = new JArray();
                        executedAnyTool = true;
                        break;
                    }
                }

                if (executedAnyTool)
                {
                    // Example: three failing queries in a row each undo their iteration. A fourth
                    // consecutive failure is counted, and the streak stays at three until a tool
                    // turn with no failed query resets it.
                    if (queryFailedThisTurn && _failedQueryStreak < MaxQueryRetries)
                    {
                        _failedQueryStreak++;
                        iter--; // retry — don't burn an agent turn on a query failure
                    }
                    else if (!queryFailedThisTurn)
                        _failedQueryStreak = 0; // reset on any successful query
                }
                else if (stopReason == "end_turn")
                {
                    // The model ended its turn without calling a tool, so its text is kept and a
                    // user nudge asks for finish_deck. Other stop reasons with no tool call add
                    // nothing, so the next iteration resends the same history.
                    Log(AgentLogLevel.Info, "Analysis done — requesting finish_deck...");
                    messages.Add(new JObject { ["role"] = "assistant", ["content"] = assistantContent });
                    messages.Add(new JObject { ["role"] = "user", ["content"] = "Please call finish_deck() with the complete slide plan." });
                }
            }

            // Also reached when every iteration produced tool calls but none of them was
            // finish_deck.
            return Fail("Agent exceeded maximum iterations.");
        }

        /// <summary>
        /// Creates a new HttpClient for each request with a 120-second timeout. Returns the raw
        /// body, or null after logging when the status is not a success code.
        /// </summary>
        private async Task<string> CallClaudeAsync(JArray messages)
        {
            // ServicePointManager is process-wide, so this setting applies to other outgoing
            // connections in the process too, not only this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The full message history and tool list go with every request, so the request size
            // grows with each tool round.
            var requestBody = new JObject
            {
                ["model"]      = ClaudeModel,
                ["max_tokens"] = 8000,
                ["system"]     = BuildSystemPrompt(),
                ["messages"]   = messages,
                ["tools"]      = JArray.Parse(ClaudeToolDefs)
            };
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                client.DefaultRequestHeaders.Add("x-api-key", _apiKey);
                client.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
                using (var req = new StringContent(requestBody.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var resp = await client.PostAsync(ClaudeEndpoint, req))
                {
                    string respText = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode) { Log(AgentLogLevel.Error, "Claude API " + (int)resp.StatusCode + ": " + respText); return null; }
                    return respText;
                }
            }
        }

        // ────────────────────────────────────────────────────────
        //  OPENAI / OFFLINE agentic loop (OpenAI-compatible API)
        // ────────────────────────────────────────────────────────
        private async Task<AgentDeckResult> RunOpenAiAsync(
            string userPrompt, DeckColourScheme scheme,
            string endpoint, string model, bool useAuth)
        {
            // Unlike the Claude path, the system prompt is the first history entry, built once for
            // the run.
            var messages = new JArray
            {
                new JObject { ["role"] = "system", ["content"] = BuildSystemPrompt() },
                new JObject { ["role"] = "user",   ["content"] = userPrompt }
            };

            int repairRounds = 0;
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                // Null means a non-success status that CallOpenAiCompatibleAsync has already
                // logged.
                string responseText = await CallOpenAiCompatibleAsync(messages, endpoint, model, useAuth);
                if (responseText == null)
                    return Fail("No response from " + _provider + ".");

                var respObj = JObject.Parse(responseText);
                // Only the first choice is used; a response without choices ends the run as a
                // failure.
                var choice  = respObj["choices"]?[0] as JObject;
                if (choice == null) return Fail("Invalid response format from " + _provider);

                var message      = choice["message"] as JObject ?? new JObject();
                string finishRsn = choice["finish_reason"]?.ToString() ?? "";

                // Add assistant turn to history
                messages.Add(BuildOpenAiAssistantMessage(message));

                // Log text thinking
                string textContent = message["content"]?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(textContent))
                    Log(AgentLogLevel.Thinking, textContent);

                // Handle tool calls
                var toolCalls = message["tool_calls"] as JArray;
                // Every tool call in the reply is answered in order, each with a tool message
                // carrying its call id. OpenAI-compatible APIs require these after an assistant
                // message that has tool_calls.
                if (toolCalls != null && toolCalls.Count > 0)
                {
                    bool queryFailedThisTurn = false;
                    bool repairRequested = false;
                    foreach (JObject tc in toolCalls)
                    {
                        string callId   = tc["id"]?.ToString() ?? "";
                        string toolName = tc["function"]?["name"]?.ToString() ?? "";
                        // Arguments arrive as a JSON string. Unparsable text becomes an empty
                        // object, so run_query receives an empty SQL string and get_sample an
                        // empty sheet name with five rows.
                        string argsJson = tc["function"]?["arguments"]?.ToString() ?? "{}";

                        JObject input;
                        try { input = JObject.Parse(argsJson); }
                        catch { input = new JObject(); }

                        if (toolName == "finish_deck")
                        {
                            Log(AgentLogLevel.Done, "Deck plan complete.");
                            try
                            {
                                string planJson = input["plan_json"]?.ToString() ?? input.ToString();

                                AiDeckPlan plan = ParseDeckPlan(planJson);
                                InjectQueryResultsIntoCharts(plan);
                                InjectFullResultsIntoDataTables(plan);
                                var issues = ValidatePlan(plan);
                                if (issues.Count > 0 && repairRounds < MaxRepairRounds)
                                {
                                    repairRounds++;
                                    Log(AgentLogLevel.Info, $"Plan validation found {issues.Count} issue(s) — requesting repair ({repairRounds}/{MaxRepairRounds}):\n{string.Join("\n", issues)}");
                                    messages.Add(new JObject
                                    {
                                        ["role"]         = "tool",
                                        ["tool_call_id"] = callId,
                                        ["content"]      = "Your deck plan has issues that must be fixed:\n" + string.Join("\n", issues) + "\nPlease call finish_deck() again with a corrected plan_json."
                                    });
                                    repairRequested = true;
                                    // Any tool calls after finish_deck in this reply are not run.
                                    // The outer loop's next iteration sends the repair request.
                                    break;  // break inner foreach — continue outer for loop
                                }
                                if (issues.Count > 0)
                                {
                                    Log(AgentLogLevel.Info, $"Shipping deck with {issues.Count} unresolved minor issue(s) after max repair attempts.");
                                }

                                return new AgentDeckResult
                                {
                                    Success      = true,
                                    DeckPlan     = plan,
                                    ColourScheme = scheme
                                };
                            }
                            catch (Exception ex)
                            {
                                Log(AgentLogLevel.Error, "finish_deck parse error: " + ex.Message);
                                // Logs at most the first 200 characters of the arguments, so a bad
                                // plan can be inspected without flooding the log.
                                Log(AgentLogLevel.Error, "Raw: " + TruncateForLog(input.ToString()));
                                return Fail("Failed to parse deck plan: " + ex.Message);
                            }
                        }

                        string toolResult = await ExecuteToolAsync(toolName, input);
                        if (toolName == "run_query" && toolResult.Contains("\"error\""))
                            queryFailedThisTurn = true;
                        messages.Add(new JObject
                        {
                            ["role"]         = "tool",
                            ["tool_call_id"] = callId,
                            ["content"]      = toolResult
                        });
                    }
                    if (repairRequested)
                        continue;
                    // Same streak rule as the Claude loop: a turn with a failed query is replayed
                    // without counting while below MaxQueryRetries, and a turn with no failure
                    // resets the streak. One failure among several calls marks the whole turn as
                    // failed.
                    if (queryFailedThisTurn && _failedQueryStreak < MaxQueryRetries)
                    {
                        _failedQueryStreak++;
                        iter--; // retry
                    }
                    else if (!queryFailedThisTurn)
                        _failedQueryStreak = 0;
                    continue;
                }

                // No tool calls, no finish_deck — model stopped thinking
                if (finishRsn == "stop" || finishRsn == "length")
                {
                    // The reply had no tool calls and stopped normally or at its length limit, so
                    // a nudge asking for finish_deck is added after the assistant text already in
                    // history. Other finish reasons add nothing, so the same history is resent.
                    Log(AgentLogLevel.Info, "Analysis done — requesting finish_deck...");
                    messages.Add(new JObject
                    {
                        ["role"]    = "user",
                        ["content"] = "Please call finish_deck() with the complete slide plan."
                    });
                }
            }

            return Fail("Agent exceeded maximum iterations.");
        }

        /// <summary>
        /// Same shape as CallClaudeAsync but with no system field or token limit; useAuth false
        /// leaves out the bearer header for the local server.
        /// </summary>
        private async Task<string> CallOpenAiCompatibleAsync(
            JArray messages, string endpoint, string model, bool useAuth)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var requestBody = new JObject
            {
                ["model"]    = model,
                ["messages"] = messages,
                ["tools"]    = JArray.Parse(OpenAiToolDefs)
            };

            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                if (useAuth)
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _apiKey);

                using (var req  = new StringContent(requestBody.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var resp = await client.PostAsync(endpoint, req))
                {
                    string respText = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                    {
                        Log(AgentLogLevel.Error, _provider + " API " + (int)resp.StatusCode + ": " + respText);
                        return null;
                    }
                    return respText;
                }
            }
        }

        /// <summary>
        /// Rebuilds the history entry for an assistant reply. When tool calls are present, only
        /// their id, name and arguments are kept and content is set to null, so any text sent
        /// alongside the calls is logged but not kept. Otherwise the text becomes the content, or
        /// an empty string when it is missing.
        /// </summary>
        private JObject BuildOpenAiAssistantMessage(JObject message)
        {
            var toolCalls = message["tool_calls"] as JArray;
            if (toolCalls != null && toolCalls.Count > 0)
            {
                var normalised = new JArray();
                foreach (JObject tc in toolCalls)
                {
                    normalised.Add(new JObject
                    {
                        ["id"]       = tc["id"],
                        ["type"]     = "function",
                        ["function"] = new JObject
                        {
                            ["name"]      = tc["function"]?["name"],
                            ["arguments"] = tc["function"]?["arguments"]
                        }
                    });
                }
                return new JObject
                {
                    ["role"]       = "assistant",
                    ["content"]    = null,
                    ["tool_calls"] = normalised
                };
            }
            return new JObject
            {
                ["role"]    = "assistant",
                ["content"] = message["content"]?.ToString() ?? ""
            };
        }

        // ────────────────────────────────────────────────────────
        //  GEMINI single-shot mode
        // ────────────────────────────────────────────────────────
        private async Task<AgentDeckResult> RunGeminiAsync(string userPrompt, DeckColourScheme scheme)
        {
            // Sends one request with no tools, so the model cannot run queries and no chart or
            // table injection is done; the plan is validated and returned even when it has issues.
            Log(AgentLogLevel.Info, "Gemini: single-shot mode...");

            // The schema is embedded as JSON text because this mode has no get_schema tool.
            string fullPrompt = BuildSystemPrompt() + "\n\nWorkbook schema:\n" + _schema.ToJson() +
                                "\n\nUser request: " + userPrompt + "\n\n" +
                                "Respond ONLY with the finish_deck plan_json JSON object. No markdown, no prose.";

            var body = new JObject
            {
                ["contents"] = new JArray
                {
                    new JObject
                    {
                        ["parts"] = new JArray { new JObject { ["text"] = fullPrompt } }
                    }
                }
            };

            // The key travels as a query parameter rather than a header.
            string url = GeminiEndpoint + "?key=" + _apiKey;
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            using (var req    = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (var resp   = await client.PostAsync(url, req))
            {
                string respText = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    // HTTP 429 gets its own message; other failures are logged with the body and
                    // reported by status code.
                    if ((int)resp.StatusCode == 429)
                        return Fail("Gemini quota exceeded. Wait 1 minute or switch to Claude/OpenAI.");

                    Log(AgentLogLevel.Error, "Gemini API " + (int)resp.StatusCode + ": " + respText);
                    return Fail("Gemini API error " + (int)resp.StatusCode);
                }

                var respObj  = JObject.Parse(respText);
                // Takes the text of the first part of the first candidate. If any step is missing
                // the result is an empty string, which ParseDeckPlan fails to parse, and the catch
                // below reports it.
                string txt   = respObj["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString() ?? "";
                Log(AgentLogLevel.Done, "Gemini response received.");

                try
                {
                    // ParseDeckPlan strips code fences and surrounding prose, so a reply wrapped
                    // in markdown still parses.
                    AiDeckPlan plan = ParseDeckPlan(txt);
                    var issues = ValidatePlan(plan);
                    if (issues.Count > 0)
                        Log(AgentLogLevel.Info, $"Gemini plan has {issues.Count} validation issue(s):\n" + string.Join("\n", issues));
                    return new AgentDeckResult { Success = true, DeckPlan = plan, ColourScheme = scheme };
                }
                catch (Exception ex) { return Fail("Failed to parse Gemini response: " + ex.Message); }
            }
        }

        // ────────────────────────────────────────────────────────
        //  TOOL EXECUTOR
        // ────────────────────────────────────────────────────────
        private async Task<string> ExecuteToolAsync(string toolName, JObject input)
        {
            // Logs the call with its arguments cut to 200 characters. Every path returns a JSON
            // string, and failures are returned as an object with a single error field rather than
            // thrown.
            Log(AgentLogLevel.ToolCall, "-> " + toolName + "(" +
                TruncateForLog(input.ToString(Formatting.None)) + ")");
            try
            {
                switch (toolName)
                {
                    case "get_schema":
                    {
                        // The model receives the JSON from ToJson; the plain-text table and column
                        // list built below only goes to the log.
                        var schemaResult = _schema.ToJson();
                        Log(AgentLogLevel.ToolResult, _schema.Sheets.Count + " sheet(s) returned");
                        var tablesInfo = new System.Text.StringBuilder("Available tables and their columns:\n");
                        foreach (var sheet in _schema.Sheets)
                        {
                            tablesInfo.AppendFormat("  Table: {0}\n", sheet.SheetName);
                            if (sheet.Columns != null && sheet.Columns.Count > 0)
                                tablesInfo.AppendFormat("  Columns: {0}\n", string.Join(", ", sheet.Columns.Select(c => c.Name)));
                            tablesInfo.AppendLine();
                        }

                        Log(AgentLogLevel.Info, tablesInfo.ToString());
                        return schemaResult;
                    }

                    case "run_query":
                    {
                        string sql = input["sql"]?.ToString() ?? "";
                        try
                        {
                            // Run the query off the calling thread
                            var dt = await Task.Run(() => _runQuery(sql));
                            // The index is taken before serialising, so the model is told the same
                            // number it later uses as source_query_index.
                            int idx = CacheQueryResult(dt, sql);
                            string rsJson = SerialiseDataTableWithIndex(dt, idx);
                            Log(AgentLogLevel.ToolResult, TruncateForLog(rsJson));
                            return rsJson;
                        }
                        catch (Exception ex)
                        {
                            string msg = ex.Message;
                            // Errors mentioning a missing object are counted by their first 80
                            // characters, case-insensitively. Example: the first time, the model
                            // gets the message plus a hint to call get_schema; from the second
                            // repeat on, the message is replaced by a firmer instruction that
                            // includes the count.
                            if (msg.Contains("does not exist"))
                            {
                                string errKey = msg.Substring(0, Math.Min(80, msg.Length));
                                _errorCounts[errKey] = _errorCounts.ContainsKey(errKey) ? _errorCounts[errKey] + 1 : 1;
                                if (_errorCounts[errKey] >= 2)
                                    msg = "Table does not exist. You have tried this table name " + _errorCounts[errKey] + " times and it keeps failing. STOP writing SQL. Call get_schema() RIGHT NOW to get the exact registered table names before writing any more queries. Do not guess or modify table names.";
                                else
                                    msg += " — call get_schema() to get exact table names.";
                            }
                            Log(AgentLogLevel.Error, "Query error: " + msg);
                            // Esc escapes backslashes, quotes and newlines and drops carriage
                            // returns, so the message can sit inside a hand-built JSON string.
                            return "{\"error\":\"" + Esc(msg) + "\"}";
                        }
                    }

                    case "get_sample":
                    {
                        string sheet = input["sheet"]?.ToString() ?? "";
                        // Example: n "50" gives LIMIT 20, and n "abc" or a missing n gives LIMIT
                        // 5.
                        int n = int.TryParse(input["n"]?.ToString(), out int pn) ? Math.Min(pn, 20) : 5;
                        // The sheet name is wrapped in double quotes with inner quotes doubled,
                        // the quoted-identifier form DuckDB uses, so names with spaces resolve as
                        // one table.
                        string sql = "SELECT * FROM \"" + sheet.Replace("\"", "\"\"") + "\" LIMIT " + n;
                        try
                        {
                            // Run the query off the calling thread
                            string res = await Task.Run(() => SerialiseDataTable(_runQuery(sql)));
                            Log(AgentLogLevel.ToolResult, TruncateForLog(res));
                            return res;
                        }
                        catch (Exception ex)
                        {
                            Log(AgentLogLevel.Error, "get_sample error: " + ex.Message);
                            return "{\"error\":\"" + Esc(ex.Message) + "\"}";
                        }
                    }

                    // Reached for any name other than the three query tools; finish_deck never
                    // gets here because both loops intercept it first.
                    default:
                        return "{\"error\":\"Unknown tool: " + toolName + "\"}";
                }
            }
            catch (Exception ex)
            {
                // Catches anything the cases let through, such as ToJson failing in get_schema.
                Log(AgentLogLevel.Error, "Tool error: " + ex.Message);
                return "{\"error\":\"" + Esc(ex.Message) + "\"}";
            }
        }

        // ────────────────────────────────────────────────────────
        //  QUERY CACHE — stores column results for chart injection
        // ────────────────────────────────────────────────────────
        private int CacheQueryResult(DataTable dt, string sql)
        {
            // The index is consumed before any check, so a null or empty table still gets its own
            // number and the counter matches what the model was told.
            int idx = _queryCounter++;
            try
            {
                // Empty results are not cached, so a slide pointing at this index finds nothing
                // and the injection code falls back.
                if (dt == null || dt.Rows.Count == 0 || dt.Columns.Count < 1) return idx;

                // Capture ALL columns for full pivot/multi-column caching
                try {
                    // Full cache: column names plus every row as strings, with nulls stored as
                    // empty strings. A failure here is ignored so the chart cache below can still
                    // be built.
                    var allColNames = new List<string>();
                    foreach (DataColumn col in dt.Columns)
                        allColNames.Add(col.ColumnName);
                    var allRows = new List<string[]>();
                    foreach (DataRow row in dt.Rows)
                    {
                        var rowValues = new string[dt.Columns.Count];
                        for (int j = 0; j < dt.Columns.Count; j++)
                        {
                            object val = row[j];
                            rowValues[j] = (val == null || val == DBNull.Value) ? "" : val.ToString();
                        }
                        allRows.Add(rowValues);
                    }
                    _fullResultCache[idx] = (allColNames, allRows);
                } catch { }

                // Picks the first column of type double, float, decimal, int or long as the value
                // column. The label column is the first column, or the second when the first holds
                // the numbers. Example: (region, total, orders) gives label region and value
                // total, and (total, region) gives value total and label region.
                int catCol = 0, valCol = -1;
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    var type = dt.Columns[c].DataType;
                    if (valCol < 0 && (type == typeof(double) || type == typeof(float) || type == typeof(decimal) || type == typeof(int) || type == typeof(long)))
                    {
                        valCol = c;
                        if (c == 0) catCol = 1;
                    }
                }

                // With no numeric column type, the second column becomes the value and its text is
                // parsed; a single non-numeric column gives no chart data.
                if (valCol < 0 && dt.Columns.Count >= 2) valCol = 1;
                if (valCol < 0) return idx;
                if (catCol == valCol) catCol = valCol == 0 ? 1 : 0;

                var categories = new List<string>();
                var values     = new List<double>();

                // Rows with an empty label are skipped. Values that fail to parse become 0, since
                // TryParse sets its output to zero on failure.
                foreach (DataRow row in dt.Rows)
                {
                    string cat = row[catCol]?.ToString() ?? "";
                    double val = 0;
                    double.TryParse(row[valCol]?.ToString() ?? "0", System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out val);

                    if (!string.IsNullOrEmpty(cat))
                    {
                        categories.Add(cat);
                        values.Add(val);
                    }
                }

                if (categories.Count > 0)
                {
                    // The first line of the SQL, cut to 80 characters, is the title that chart
                    // slides are keyword-matched against.
                    string firstLine = sql.Split('\n')[0].Trim();
                    if (firstLine.Length > 80) firstLine = firstLine.Substring(0, 80);
                    _queryCache.Add((idx, categories, values, firstLine, sql));
                    Log(AgentLogLevel.Info, $"Cached query #{idx} — {categories.Count} rows for chart injection");
                }
            }
            catch (Exception ex)
            {
                Log(AgentLogLevel.Info, "Cache warning: " + ex.Message);
            }
            return idx;
        }

        // ────────────────────────────────────────────────────────
        //  INJECT QUERY RESULTS — auto-fill empty chart slides
        // ────────────────────────────────────────────────────────
        private void InjectQueryResultsIntoCharts(AiDeckPlan plan)
        {
            // Fills chart slides that carry no usable data from cached query results, replacing
            // whatever rows and headers they had.
            Log(AgentLogLevel.Info, "Chart injection: " + _queryCache.Count + " queries, " + plan.Slides.Count + " slides");

            foreach (var slide in plan.Slides)
            {
                if (slide.Type != SlideType.Chart) continue;

                // A chart counts as already filled when any row has a non-empty label and a second
                // cell that parses as a number; such slides are left untouched.
                if (slide.TableRows != null && slide.TableRows.Count > 0 && slide.TableRows.Any(r => r != null && r.Length >= 2 && !string.IsNullOrEmpty(r[0]) && double.TryParse(r[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _)))
                {
                    Log(AgentLogLevel.Info, "Chart already has data: " + slide.Title);
                    continue;
                }

                if (_queryCache.Count == 0) { Log(AgentLogLevel.Info, "No cached queries."); continue; }

                // Honour explicit source_query_index first; otherwise fall back to
                // keyword matching on the title, then to the most recent query.
                (int QueryIndex, List<string> Categories, List<double> Values, string Title, string Sql)? chosen = null;
                // An explicit index is used only when that query produced chart data; otherwise
                // the keyword search runs. An index not in the cache yields the default tuple,
                // whose null Categories fails the check.
                if (slide.SourceQueryIndex.HasValue)
                {
                    var match = _queryCache.FirstOrDefault(q => q.QueryIndex == slide.SourceQueryIndex.Value);
                    if (match.Categories?.Count > 0)
                    {
                        chosen = match;
                        Log(AgentLogLevel.Info, $"Using explicit source_query_index #{slide.SourceQueryIndex.Value} for: {slide.Title}");
                    }
                }

                // Splits the title on spaces, hyphens, underscores and commas, then takes the
                // oldest cached query whose SQL first line contains any word longer than three
                // letters. Example: "Revenue by Region" tests revenue and region but not by.
                if (chosen == null && !string.IsNullOrEmpty(slide.Title))
                {
                    string[] titleWords = slide.Title.ToLowerInvariant().Split(new[] { ' ', '-', '_', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var cached in _queryCache)
                    {
                        bool match = titleWords.Any(w =>
                            w.Length > 3 && cached.Title.ToLowerInvariant().Contains(w));
                        if (match) { chosen = cached; Log(AgentLogLevel.Info, $"Keyword-matched: {cached.Title} → {slide.Title}"); break; }
                    }
                }

                // With no explicit or keyword match, the most recent cached query is used.
                var firstCached = chosen ?? _queryCache[_queryCache.Count - 1];
                slide.TableRows      = new List<string[]>();
                // Headers are always reset to Category and Value for injected data.
                slide.TableHeaders   = new List<string> { "Category", "Value" };

                // At most eight rows are injected. Values are written with the round-trip format
                // in invariant culture so they parse back without loss.
                int count = Math.Min(firstCached.Categories.Count, 8);
                for (int i = 0; i < count; i++)
                    slide.TableRows.Add(new[] { firstCached.Categories[i],
                                               firstCached.Values[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture) });

                Log(AgentLogLevel.Info, "Injected " + slide.TableRows.Count + " rows into: " + slide.Title);
            }
        }

        // ────────────────────────────────────────────────────────
        //  INJECT FULL RESULTS into DataTable slides
        // ────────────────────────────────────────────────────────
        private void InjectFullResultsIntoDataTables(AiDeckPlan plan)
        {
            // Fills DataTable slides that name a source_query_index but lack rows or headers,
            // using the full cached result. Headers are copied into a new list and the first ten
            // rows are taken, while the row arrays themselves stay shared with the cache.
            foreach (var slide in plan.Slides)
            {
                if (slide.Type != SlideType.DataTable) continue;
                if (!slide.SourceQueryIndex.HasValue) continue;
                // A slide that already has both headers and rows keeps them.
                if (slide.TableRows?.Count > 0 && slide.TableHeaders?.Count > 0) continue;

                // An index with no cached result, such as an empty query, leaves the slide
                // unchanged for validation to flag.
                if (_fullResultCache.TryGetValue(slide.SourceQueryIndex.Value, out var cached))
                {
                    slide.TableHeaders = new List<string>(cached.Columns);
                    slide.TableRows   = cached.Rows.Take(10).ToList();
                    Log(AgentLogLevel.Info, $"Injected full pivot result (query #{slide.SourceQueryIndex.Value}, {cached.Columns.Count} columns) into DataTable slide: {slide.Title}");
                }
            }
        }

        // ────────────────────────────────────────────────────────
        //  VALIDATE DECK PLAN for contract issues
        // ────────────────────────────────────────────────────────
        private List<string> ValidatePlan(AiDeckPlan plan)
        {
            // Returns one line per problem, each starting with a dash, and an empty list when the
            // plan passes. A missing or empty slide list stops the checks with a single issue.
            var issues = new List<string>();
            if (plan?.Slides == null || plan.Slides.Count == 0)
            {
                issues.Add("- Plan has no slides at all.");
                return issues;
            }

            for (int i = 0; i < plan.Slides.Count; i++)
            {
                var slide = plan.Slides[i];
                // Slide numbers in messages are one-based so the model can locate them. Example:
                // the third slide reads Slide 3 followed by its quoted title and its type.
                string id = $"Slide {i + 1} (\"{slide.Title ?? "untitled"}\", {slide.Type})";

                switch (slide.Type)
                {
                    case SlideType.KpiDashboard:
                        // The null-conditional comparison is false when the list is null, so only
                        // a present list with too few entries raises an issue.
                        if (slide.Kpis?.Count < 3)
                            issues.Add($"- {id}: KpiDashboard needs at least 3 kpis, has {slide.Kpis?.Count ?? 0}.");
                        break;

                    case SlideType.ExecutiveSummary:
                        if (slide.Kpis?.Count < 3)
                            issues.Add($"- {id}: ExecutiveSummary needs at least 3 kpis, has {slide.Kpis?.Count ?? 0}.");
                        if (slide.Insights?.Count < 1)
                            issues.Add($"- {id}: ExecutiveSummary needs at least 1 insight.");
                        break;

                    case SlideType.Insights:
                        if (slide.Insights?.Count < 2)
                            issues.Add($"- {id}: Insights slide needs at least 2 insights, has {slide.Insights?.Count ?? 0}.");
                        break;

                    case SlideType.Chart:
                        // A chart with fewer than two rows passes only if it names a
                        // source_query_index. Validation runs after injection, so injected rows
                        // count here.
                        if ((slide.TableRows?.Count ?? 0) < 2)
                        {
                            if (slide.SourceQueryIndex == null)
                                issues.Add($"- {id}: Chart slide has no table_rows and no source_query_index.");
                        }
                        break;

                    case SlideType.DataTable:
                        // These checks compare with zero through the null-conditional operator, so
                        // a present but empty list is reported and a null one is not.
                        if (slide.TableHeaders?.Count == 0)
                            issues.Add($"- {id}: DataTable slide has no table_headers.");
                        if (slide.TableRows?.Count == 0)
                            issues.Add($"- {id}: DataTable slide has no table_rows.");
                        break;

                    case SlideType.Comparison:
                        // Here a null list counts as zero, so both sides must have at least two
                        // KPIs.
                        if ((slide.LeftKpis?.Count ?? 0) < 2 || (slide.RightKpis?.Count ?? 0) < 2)
                            issues.Add($"- {id}: Comparison slide needs at least 2 left_kpis and 2 right_kpis.");
                        break;
                }
            }

            return issues;
        }

        /// <summary>
        /// Turns model text into an AiDeckPlan. Cleanup runs in order: an opening code-fence line
        /// is dropped, a closing fence is cut, then the text is narrowed to the span from the first
        /// opening brace to the last closing brace, so prose around the JSON is ignored. Invalid
        /// JSON throws, and each caller turns that into a failed result.
        /// </summary>
        private AiDeckPlan ParseDeckPlan(string planJson)
        {
            planJson = planJson?.Trim() ?? "";

            // Handle markdown code blocks first
            if (planJson.StartsWith("```"))
            {
                // Drops the whole fence line, including any language tag after the backticks.
                int nl = planJson.IndexOf('\n');
                if (nl >= 0) planJson = planJson.Substring(nl + 1);
            }
            if (planJson.EndsWith("```"))
                planJson = planJson.Substring(0, planJson.LastIndexOf("```")).TrimEnd();
            planJson = planJson.Trim();

            // Try to find JSON boundaries robustly
            int s = planJson.IndexOf('{');
            // Example: "Here is the plan: {...} Done." becomes just the braced object; without
            // such a pair the text is left as is and parsing fails.
            int e = planJson.LastIndexOf('}');
            if (s >= 0 && e > s) planJson = planJson.Substring(s, e - s + 1).Trim();

            // Escape raw non-ASCII chars inside string values before JSON.parse
            planJson = EscapeNonAsciiInJsonStrings(planJson);

            var obj  = JObject.Parse(planJson);

            // A missing deck_title defaults to Presentation and a missing subtitle to an empty
            // string.
            var plan = new AiDeckPlan
            {
                DeckTitle    = obj["deck_title"]?.ToString()    ?? "Presentation",
                DeckSubtitle = obj["deck_subtitle"]?.ToString() ?? ""
            };

            var slidesArr = obj["slides"] as JArray;
            // A plan without a slides array is returned with no slides, which ValidatePlan
            // reports.
            if (slidesArr == null) return plan;

            // Each slides element must be an object, because the cast in this loop throws
            // otherwise.
            foreach (JObject so in slidesArr)
            {
                // Missing text fields become empty strings, chart_type defaults to bar, and the
                // type string goes through MapSlideType.
                var slide = new AiSlideSpec
                {
                    Type        = MapSlideType(so["type"]?.ToString()),
                    Title       = so["title"]?.ToString()     ?? "",
                    Subtitle    = so["subtitle"]?.ToString()  ?? "",
                    ChartType   = so["chart_type"]?.ToString() ?? "bar",
                    XColumn     = so["x_column"]?.ToString()  ?? "",
                    YColumn     = so["y_column"]?.ToString()  ?? "",
                    LeftLabel   = so["left_label"]?.ToString()  ?? "",
                    RightLabel  = so["right_label"]?.ToString() ?? ""
                };

                // Preserve query_index for chart slides so we can inject query results later.
                var qiTok = so["source_query_index"];
                // Only a JSON integer is accepted; a quoted number such as "3" leaves the index
                // unset.
                if (qiTok != null && qiTok.Type == JTokenType.Integer)
                    slide.SourceQueryIndex = qiTok.Value<int>();

                // Insight tone defaults to neutral when absent.
                foreach (JObject io in (so["insights"] as JArray ?? new JArray()))
                    slide.Insights.Add(new AiInsight {
                        Title  = io["title"]?.ToString()  ?? "",
                        Detail = io["detail"]?.ToString() ?? "",
                        Tone   = io["tone"]?.ToString()   ?? "neutral"
                    });

                // KPI values go through JTokenToString, so numbers keep their JSON text and
                // explicit nulls become empty strings.
                foreach (JObject ko in (so["kpis"] as JArray ?? new JArray()))
                    slide.Kpis.Add(new AiKpi { Label = ko["label"]?.ToString() ?? "", Value = JTokenToString(ko["value"]) });

                foreach (JObject lo in (so["left_kpis"] as JArray ?? new JArray()))
                    slide.LeftKpis.Add(new AiKpi { Label = lo["label"]?.ToString() ?? "", Value = JTokenToString(lo["value"]) });

                foreach (JObject ro in (so["right_kpis"] as JArray ?? new JArray()))
                    slide.RightKpis.Add(new AiKpi { Label = ro["label"]?.ToString() ?? "", Value = JTokenToString(ro["value"]) });

                foreach (var h in (so["table_headers"] as JArray ?? new JArray()))
                    slide.TableHeaders.Add(JTokenToString(h));

                // Each table row must itself be an array; cells of any type are stored as strings.
                foreach (JArray rowArr in (so["table_rows"] as JArray ?? new JArray()))
                {
                    var cells = new List<string>();
                    foreach (var c in rowArr) cells.Add(JTokenToString(c));
                    slide.TableRows.Add(cells.ToArray());
                }

                plan.Slides.Add(slide);
            }
            return plan;
        }

        /// <summary>
        /// Treats both a missing token and a JSON null as an empty string; any other token uses its
        /// ToString form.
        /// </summary>
        private static string JTokenToString(JToken t) =>
            t == null || t.Type == JTokenType.Null ? "" : t.ToString();

        /// <summary>
        /// Lowercases the name and removes spaces and underscores before matching, so
        /// Executive_Summary, executive summary and executive all map to ExecutiveSummary. Anything
        /// unrecognised, including null or empty, becomes Insights.
        /// </summary>
        private SlideType MapSlideType(string raw)
        {
            switch ((raw ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("_", ""))
            {
                case "title":              return SlideType.Title;
                case "executivesummary":
                case "executive":          return SlideType.ExecutiveSummary;
                case "kpidashboard":
                case "kpi":                return SlideType.KpiDashboard;
                case "chart":              return SlideType.Chart;
                case "table":
                case "datatable":          return SlideType.DataTable;
                case "comparison":         return SlideType.Comparison;
                case "appendix":           return SlideType.Appendix;
                default:                   return SlideType.Insights;
            }
        }

        /// <summary>
        /// Hand-builds a JSON array with one object per row, keyed by column name. Null and DBNull
        /// become JSON null, the five numeric types are written unquoted in invariant culture, and
        /// everything else is quoted and passed through Esc. A null table gives an empty array.
        /// </summary>
        private string SerialiseDataTable(DataTable dt)
        {
            if (dt == null) return "[]";
            var sb = new StringBuilder("[");
            bool firstRow = true;
            foreach (DataRow row in dt.Rows)
            {
                if (!firstRow) sb.Append(",");
                firstRow = false;
                sb.Append("{");
                bool firstCol = true;
                foreach (DataColumn col in dt.Columns)
                {
                    if (!firstCol) sb.Append(",");
                    firstCol = false;
                    sb.Append("\"").Append(Esc(col.ColumnName)).Append("\":");
                    object val = row[col];
                    if (val == null || val == DBNull.Value) sb.Append("null");
                    else if (val is double || val is int || val is long || val is float || val is decimal)
                        sb.Append(Convert.ToString(val, CultureInfo.InvariantCulture));
                    else
                        sb.Append("\"").Append(Esc(val.ToString())).Append("\"");
                }
                sb.Append("}");
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>Same as SerialiseDataTable but wraps the data with query_index so the model knows which query this is.</summary>
        private string SerialiseDataTableWithIndex(DataTable dt, int queryIndex)
        {
            // Example: index 4 with one row gives an object with query_index 4 and a rows array
            // holding that single row object.
            return "{\"query_index\":" + queryIndex + ",\"rows\":" + SerialiseDataTable(dt) + "}";
        }

        /// <summary>
        /// Scans raw JSON text and escapes non-ASCII chars (> 127) that appear inside
        /// JSON string values as \uXXXX escapes.
        /// </summary>
        private static string EscapeNonAsciiInJsonStrings(string json)
        {
            // Walks the text once, treating an unescaped quote as toggling string state. Inside
            // strings, any character above 127 is written as a backslash-u escape with four
            // lowercase hex digits, so é becomes backslash-u00e9; characters outside strings are
            // copied unchanged.
            if (string.IsNullOrEmpty(json)) return json;
            var sb = new StringBuilder(json.Length + 32);
            bool inString  = false;
            bool prevEscape = false;

            foreach (char c in json)
            {
                // The character after a backslash is copied as is, so an escaped quote does not
                // end the string.
                if (prevEscape) { sb.Append(c); prevEscape = false; continue; }
                if (c == '\\')  { sb.Append(c); prevEscape = true;  continue; }
                if (c == '"')   { inString = !inString; sb.Append(c); continue; }
                if (inString && c > 127) { sb.AppendFormat("\\u{0:x4}", (int)c); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and newlines are not
        /// doubled again; carriage returns are removed rather than escaped.
        /// </summary>
        private static string Esc(string s) =>
            s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");

        /// <summary>
        /// Keeps at most the first 200 characters and marks a cut with three dots.
        /// </summary>
        private static string TruncateForLog(string s) =>
            s == null ? "" : (s.Length > 200 ? s.Substring(0, 200) + "..." : s);

        /// <summary>
        /// Does nothing when no log handler was supplied.
        /// </summary>
        private void Log(AgentLogLevel level, string msg) =>
            _log?.Invoke(new AgentLogEntry { Level = level, Message = msg });

        /// <summary>
        /// Every failure path returns through here with Success false and the message in Error; the
        /// deck plan and colour scheme are left unset.
        /// </summary>
        private static AgentDeckResult Fail(string msg) =>
            new AgentDeckResult { Success = false, Error = msg };
    }
}
