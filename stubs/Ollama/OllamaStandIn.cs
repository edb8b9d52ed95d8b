// Stands in for the Ollama server on localhost:11434 (the local AI runtime of XL++'s Offline provider).
// IT IS NO LANGUAGE MODEL. It answers from the request's own content with plain rules, in the format the
// caller's prompt asks for: a SQL request (DATABASE SCHEMA + question) gets a SELECT over the named
// table/columns; a "KEY: value" format request gets those lines filled from the named columns; the deck
// agent's tool loop gets get_schema -> run_query -> finish_deck with a plan built from the query result;
// anything else gets a plain text reply saying what was asked (and restating the rows and column ranges of
// a data profile the request carries). Endpoints: GET / and /api/tags,
// POST /api/pull (no weights: it only records the model as present), POST /v1/chat/completions.
// Run: mono OllamaStandIn.exe [model ...]   (the models named count as already pulled)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OllamaStandIn
{
    public sealed class OllamaServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _models = new HashSet<string>();
        // one server holds localhost:11434 at a time: a second Start in the process waits for the first to end
        private static readonly SemaphoreSlim Port = new SemaphoreSlim(1);

        public static void Main(string[] args)
        {
            using (var server = Start(args))
            {
                Console.WriteLine("Ollama stand-in (no language model) listening on http://localhost:11434/");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }

        public static OllamaServer Start(params string[] models)
        {
            Port.Wait();
            var server = new OllamaServer();
            foreach (var m in models) server._models.Add(m);
            server._listener.Prefixes.Add("http://localhost:11434/");
            try { server._listener.Start(); }
            catch { Port.Release(); throw; }
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose()
        {
            _listener.Close();
            Port.Release();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }   // listener closed
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // Routing looks only at the path, so any HTTP method reaches each endpoint; Ollama
                // registers GET and POST handlers separately.
                if (path == "")
                    Write(res, 200, "text/plain", "Ollama is running");
                else if (path == "/api/tags")
                    Write(res, 200, "application/json", Tags());
                else if (path == "/api/pull")
                    Pull(res, JObject.Parse(body));
                else if (path == "/v1/chat/completions")
                    Chat(res, JObject.Parse(body));
                else
                    Write(res, 404, "text/plain", "404 page not found");
            }
            catch (Exception ex)
            {
                Write(res, 500, "application/json", new JObject { ["error"] = ex.Message }.ToString(Formatting.None));
            }
        }

        private static void Write(HttpListenerResponse res, int status, string type, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        private string Tags()
        {
            // Each model is listed with size 0 and only name and model fields; Ollama also reports
            // the stored size in bytes, a digest, a modification time and model details.
            lock (_models)
                return new JObject
                {
                    ["models"] = new JArray(_models.Select(m => new JObject { ["name"] = m, ["model"] = m, ["size"] = 0 }))
                }.ToString(Formatting.None);
        }

        // Ollama streams one JSON status per line and ends with "success".
        private void Pull(HttpListenerResponse res, JObject req)
        {
            string model = (string)req["model"] ?? (string)req["name"];
            if (string.IsNullOrWhiteSpace(model)) { Write(res, 400, "application/json", "{\"error\":\"model is required\"}"); return; }
            lock (_models) _models.Add(model);
            var lines = new[] { "pulling manifest", "no weights to download (stand-in)", "writing manifest", "success" };
            // With stream set to false, Ollama answers a pull with one JSON object; here the
            // single success status still goes out as an ndjson line.
            if (req["stream"]?.Type == JTokenType.Boolean && !(bool)req["stream"])
                lines = new[] { "success" };
            Write(res, 200, "application/x-ndjson",
                  string.Concat(lines.Select(l => new JObject { ["status"] = l }.ToString(Formatting.None) + "\n")));
        }

        private void Chat(HttpListenerResponse res, JObject req)
        {
            string model = (string)req["model"] ?? "";
            bool known;
            lock (_models) known = _models.Contains(model);
            if (!known)
            {
                Write(res, 404, "application/json", new JObject
                {
                    ["error"] = new JObject { ["message"] = $"model \"{model}\" not found, try pulling it first", ["type"] = "api_error" }
                }.ToString(Formatting.None));
                return;
            }

            // A stream flag and tool_choice in the request are ignored: the answer always comes
            // back as one chat.completion object, where Ollama's OpenAI-compatible endpoint would
            // send server-sent chunks when streaming is asked for.
            var messages = req["messages"] as JArray ?? new JArray();
            var message = req["tools"] is JArray tools && tools.Count > 0
                ? DeckAgent.Next(messages)
                : new JObject { ["role"] = "assistant", ["content"] = Responder.Answer(messages) };

            // The reply carries no usage block; Ollama's OpenAI-compatible endpoint also reports
            // prompt and completion token counts.
            Write(res, 200, "application/json", new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = model,
                ["choices"] = new JArray
                {
                    new JObject { ["index"] = 0, ["message"] = message,
                                  ["finish_reason"] = message["tool_calls"] != null ? "tool_calls" : "stop" }
                }
            }.ToString(Formatting.None));
        }
    }

    /// <summary>What a request names: tables with their columns (and types when given) and the question.</summary>
    internal sealed class Ask
    {
        public readonly List<(string Table, List<(string Col, string Type)> Cols)> Tables =
            new List<(string, List<(string, string)>)>();
        public string Question = "";

        public static Ask Read(string prompt)
        {
            var ask = new Ask();
            string table = null;
            foreach (var raw in prompt.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                var col = Regex.Match(line, "^\\s*- \"([^\"]+)\"\\s*\\(?([A-Za-z][\\w ,()]*?)?\\)?\\s*$");
                var named = Regex.Match(line, "^Table:\\s*(.+)$");
                if (col.Success)
                {
                    if (ask.Tables.Count == 0 || ask.Tables[ask.Tables.Count - 1].Table != table)
                        ask.Tables.Add((table ?? "data", new List<(string, string)>()));
                    ask.Tables[ask.Tables.Count - 1].Cols.Add((col.Groups[1].Value, col.Groups[2].Value.Trim()));
                }
                else if (named.Success) table = named.Groups[1].Value.Trim();
                else if (Regex.IsMatch(line, "^[^\\s=\\-][^:]*$") && line.Trim().Length > 0 && line.Trim() != "VALID TABLES AND COLUMNS")
                    table = line.Trim();
            }

            var q = Regex.Match(prompt, "USER (?:REQUEST|QUESTION)\\s*\\n=+\\s*\\n(.*?)\\n\\s*=+", RegexOptions.Singleline);
            var q2 = Regex.Match(prompt, "(?:User wants|User request):\\s*(.+)");
            ask.Question = q.Success ? q.Groups[1].Value.Trim() : q2.Success ? q2.Groups[1].Value.Trim() : "";
            return ask;
        }

        private static string Norm(string s) => Regex.Replace(s.ToLowerInvariant().Replace('_', ' '), "\\s+", " ");

        public static bool IsNumeric(string type) =>
            Regex.IsMatch(type ?? "", "^(NUMERIC|number|DOUBLE|FLOAT|REAL|DECIMAL|INTEGER|BIGINT|SMALLINT|HUGEINT|TINYINT|INT|numeric|double precision|integer|bigint)", RegexOptions.IgnoreCase);

        public static bool IsDate(string type) => Regex.IsMatch(type ?? "", "^(DATE|TIMESTAMP)", RegexOptions.IgnoreCase);

        /// <summary>The question read into table, group column, measure, aggregate and top-N.</summary>
        public Plan Interpret()
        {
            string q = Norm(Question);
            var t = Tables.OrderByDescending(x => q.Contains(Norm(x.Table)) ? 1000 : x.Cols.Count(c => q.Contains(Norm(c.Col))))
                          .FirstOrDefault();
            var plan = new Plan { Table = t.Table ?? "data", Cols = t.Cols ?? new List<(string, string)>() };

            // the group column follows "by"/"per"/"each", or "top N"
            plan.Group = Regex.Matches(q, "\\b(?:by|per|for each|each|across|top \\d+)\\s+(?=(.+)$)").Cast<Match>()
                              .SelectMany(m => plan.Cols.Where(c => m.Groups[1].Value.StartsWith(Norm(c.Col)))
                                                        .OrderByDescending(c => c.Col.Length))
                              .Select(c => c.Col).FirstOrDefault();

            var agg = Regex.Match(q, "\\b(total|sum|average|avg|mean|how many|count|number of|max|maximum|highest|largest|min|minimum|lowest|smallest)\\b");
            plan.Agg = !agg.Success ? null
                : Regex.IsMatch(agg.Value, "total|sum") ? "SUM"
                : Regex.IsMatch(agg.Value, "average|avg|mean") ? "AVG"
                : Regex.IsMatch(agg.Value, "how many|count|number of") ? "COUNT"
                : Regex.IsMatch(agg.Value, "max|highest|largest") ? "MAX" : "MIN";

            var mentioned = plan.Cols.Where(c => c.Col != plan.Group && q.Contains(Norm(c.Col)))
                                     .OrderByDescending(c => IsNumeric(c.Type)).Select(c => c.Col).ToList();
            plan.Measure = mentioned.FirstOrDefault();
            if (plan.Measure == null && plan.Agg != null && plan.Agg != "COUNT")
                plan.Measure = plan.Cols.Where(c => IsNumeric(c.Type) && c.Col != plan.Group).Select(c => c.Col).FirstOrDefault();
            if (plan.Group != null && plan.Agg == null) plan.Agg = plan.Measure != null ? "SUM" : "COUNT";
            plan.Shown = mentioned;

            var top = Regex.Match(q, "\\btop (\\d+)\\b");
            if (top.Success) plan.Top = int.Parse(top.Groups[1].Value);
            return plan;
        }
    }

    internal sealed class Plan
    {
        public string Table, Group, Measure, Agg;
        public List<(string Col, string Type)> Cols;
        public List<string> Shown;
        public int? Top;

        public string TypeOf(string col) => Cols.FirstOrDefault(c => c.Col == col).Type;
    }

    internal static class Responder
    {
        public static string Answer(JArray messages)
        {
            string prompt = string.Join("\n", messages.Select(m => (string)m["content"] ?? ""));
            var ask = Ask.Read(prompt);

            if (prompt.Contains("DATABASE SCHEMA") && Regex.IsMatch(prompt, "\\bSQL\\b"))
                return Sql(ask.Interpret(), prompt);

            // "... this exact format:" followed by KEY: lines
            var format = Regex.Match(prompt, "format[^\\n]*\\n((?:[A-Z_]+:[^\\n]*\\n?)+)");
            if (format.Success)
                return KeyLines(ask.Interpret(), Regex.Matches(format.Groups[1].Value, "^([A-Z_]+):", RegexOptions.Multiline)
                                                      .Cast<Match>().Select(m => m.Groups[1].Value));

            string user = (string)messages.LastOrDefault(m => (string)m["role"] == "user")?["content"] ?? "";
            string first = Regex.Split(user.Trim(), "(?<=[.?!])\\s|\\n").FirstOrDefault(s => s.Trim().Length > 0) ?? "";
            // a data profile in the request (the email body's context) is restated: its rows and each column's range
            var rows = Regex.Match(user, "^Rows\\s*:\\s*(\\S+)", RegexOptions.Multiline);
            var ranges = Regex.Matches(user, "^\\[(.+?)\\].*\\n.*\\n\\s*Min: (\\S+)\\s+Max: (\\S+)", RegexOptions.Multiline)
                              .Cast<Match>().Select(m => $"{m.Groups[1].Value} from {m.Groups[2].Value} to {m.Groups[3].Value}");
            return "[Offline stand-in, no language model] You asked: " + first.Trim()
                   + (rows.Success ? $" The data: {rows.Groups[1].Value} rows; {string.Join("; ", ranges)}." : "");
        }

        /// <summary>A SELECT in the dialect the prompt names (LIMIT, or FETCH FIRST for Oracle).</summary>
        private static string Sql(Plan p, string prompt)
        {
            bool cast = prompt.Contains("TRY_CAST");
            bool oracle = prompt.Contains("Oracle SQL generator");
            string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
            string Measure() => p.Measure == null ? "*"
                : cast && !Ask.IsNumeric(p.TypeOf(p.Measure)) ? $"TRY_CAST({Q(p.Measure)} AS DOUBLE)" : Q(p.Measure);

            var sb = new StringBuilder("SELECT ");
            string value = null;
            if (p.Agg != null)
            {
                value = (p.Agg + "_" + (p.Measure ?? "rows")).ToLowerInvariant();
                value = Regex.Replace(value, "[^a-z0-9_]", "_");
                string expr = $"{p.Agg}({(p.Agg == "COUNT" && p.Measure == null ? "*" : Measure())}) AS {value}";
                sb.Append(p.Group != null ? Q(p.Group) + ", " + expr : expr);
            }
            else
                sb.Append(p.Shown.Count > 0 ? string.Join(", ", p.Shown.Select(Q)) : "*");

            sb.Append(" FROM ").Append(Q(p.Table));
            if (p.Group != null) sb.Append(" GROUP BY ").Append(Q(p.Group));
            if (p.Top != null && value != null) sb.Append(" ORDER BY ").Append(value).Append(" DESC");
            else if (p.Group != null) sb.Append(" ORDER BY ").Append(Q(p.Group));
            if (p.Top != null) sb.Append(oracle ? $" FETCH FIRST {p.Top} ROWS ONLY" : $" LIMIT {p.Top}");
            return sb.ToString();
        }

        /// <summary>Fills the "KEY: ..." lines the prompt asks for (chart and pivot set-ups).</summary>
        private static string KeyLines(Plan p, IEnumerable<string> keys)
        {
            string group = p.Group ?? p.Cols.Where(c => !Ask.IsNumeric(c.Type)).Select(c => c.Col).FirstOrDefault() ?? "";
            string measure = p.Measure ?? p.Cols.Where(c => Ask.IsNumeric(c.Type)).Select(c => c.Col).FirstOrDefault() ?? "";
            var lines = new List<string>();
            foreach (var key in keys)
            {
                string v;
                switch (key)
                {
                    case "CHART_TYPE": v = Ask.IsDate(p.TypeOf(group)) ? "line" : "bar"; break;
                    case "X": case "ROWS": v = group; break;
                    case "Y": v = measure; break;
                    case "VALUES": v = measure == "" ? "" : measure + " " + (p.Agg ?? "SUM"); break;
                    case "SERIES": v = "none"; break;
                    default: v = ""; break;
                }
                lines.Add(key + ": " + v);
            }
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// The deck agent's tool loop (AiDeckAgent, OpenAI-style tools): get_schema, then one run_query
    /// from the request, then finish_deck with a plan whose numbers come from that query's rows.
    /// </summary>
    internal static class DeckAgent
    {
        public static JObject Next(JArray messages)
        {
            var toolResults = messages.Where(m => (string)m["role"] == "tool").Select(m => (string)m["content"] ?? "").ToList();
            string schema = toolResults.FirstOrDefault(c => c.StartsWith("{\"workbook\""));
            string result = toolResults.LastOrDefault(c => c.StartsWith("{\"query_index\""));
            string request = (string)messages.LastOrDefault(m => (string)m["role"] == "user" && !((string)m["content"] ?? "").StartsWith("Please call"))?["content"] ?? "";

            if (schema == null)
                return Call("get_schema", new JObject());
            if (result == null)
                return Call("run_query", new JObject { ["sql"] = Query(JObject.Parse(schema), request, toolResults.Count(c => c.StartsWith("{\"error\"")),
                    messages.Any(m => (string)m["role"] == "system" && ((string)m["content"] ?? "").Contains("registered as a DuckDB table named SheetName_table_N"))) });
            return Call("finish_deck", new JObject { ["plan_json"] = DeckPlan(JObject.Parse(result)).ToString(Formatting.None) });
        }

        private static JObject Call(string name, JObject args) => new JObject
        {
            ["role"] = "assistant",
            ["content"] = null,
            ["tool_calls"] = new JArray
            {
                new JObject
                {
                    ["id"] = "call_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    ["type"] = "function",
                    ["function"] = new JObject { ["name"] = name, ["arguments"] = args.ToString(Formatting.None) }
                }
            }
        };

        // One breakdown: the request's group/measure columns when it names them, else the first text and number columns.
        // sheetTables: the system prompt says each sheet is queried as the table SheetName_table_N
        private static string Query(JObject schema, string request, int failures, bool sheetTables)
        {
            var ask = new Ask { Question = request };
            foreach (JObject s in schema["sheets"] as JArray ?? new JArray())
            {
                var cols = (s["columns"] as JArray ?? new JArray()).Select(c => (string)c).ToList();
                var types = (s["types"] as JArray ?? new JArray()).Select(c => (string)c).ToList();
                string name = sheetTables ? Regex.Replace((string)s["name"], "[^a-zA-Z0-9_]", "_") + "_table_1" : (string)s["name"];
                ask.Tables.Add((name, cols.Select((c, i) => (c, i < types.Count ? types[i] : "")).ToList()));
            }
            var p = ask.Interpret();
            string Q(string x) => "\"" + x.Replace("\"", "\"\"") + "\"";
            if (failures > 0 || p.Cols.Count == 0)
                return $"SELECT COUNT(*) AS row_count FROM {Q(p.Table)}";

            string group = p.Group ?? p.Cols.Where(c => !Ask.IsNumeric(c.Type)).Select(c => c.Col).FirstOrDefault() ?? p.Cols[0].Col;
            string measure = p.Measure ?? p.Cols.Where(c => Ask.IsNumeric(c.Type) && c.Col != group).Select(c => c.Col).FirstOrDefault();
            string value = measure == null ? "COUNT(*)" : $"{(p.Agg == null || p.Agg == "COUNT" ? "SUM" : p.Agg)}(TRY_CAST(t.{Q(measure)} AS DOUBLE))";
            return $"SELECT t.{Q(group)} AS category, {value} AS value FROM {Q(p.Table)} t GROUP BY 1 ORDER BY 2 DESC LIMIT 10";
        }

        private static JObject DeckPlan(JObject result)
        {
            int index = (int)result["query_index"];
            var rows = (result["rows"] as JArray ?? new JArray()).Cast<JObject>().ToList();
            var headers = rows.Count > 0 ? rows[0].Properties().Select(x => x.Name).ToList() : new List<string> { "value" };
            var table = new JArray(rows.Select(r => new JArray(headers.Select(h => (string)r[h] ?? ""))));
            var points = rows.Select(r => (Label: (string)r[headers[0]] ?? "", Value: ToDouble(r[headers[headers.Count - 1]]))).ToList();

            double total = points.Sum(x => x.Value);
            var top = points.FirstOrDefault();
            var last = points.LastOrDefault();
            string N(double d) => d.ToString("#,0.##", CultureInfo.InvariantCulture);
            string Pct(double d) => total == 0 ? "0%" : (d * 100 / total).ToString("0.#", CultureInfo.InvariantCulture) + "%";
            JObject Kpi(string l, string v) => new JObject { ["label"] = l, ["value"] = v };
            JObject Insight(string t, string d, string tone) => new JObject { ["title"] = t, ["detail"] = d, ["tone"] = tone };

            return new JObject
            {
                ["deck_title"] = points.Count > 1 ? $"{top.Label} leads with {N(top.Value)} ({Pct(top.Value)} of total)" : $"Total {N(total)}",
                ["deck_subtitle"] = $"{points.Count} groups, query {index}",
                ["slides"] = new JArray
                {
                    new JObject { ["type"] = "Title", ["title"] = "Breakdown by " + headers[0], ["subtitle"] = "Total " + N(total) },
                    new JObject
                    {
                        ["type"] = "KpiDashboard", ["title"] = "Headline numbers",
                        ["kpis"] = new JArray(Kpi("Total", N(total)), Kpi("Groups", points.Count.ToString()),
                                              Kpi("Largest: " + top.Label, N(top.Value)),
                                              Kpi("Average per group", N(points.Count == 0 ? 0 : total / points.Count)))
                    },
                    new JObject
                    {
                        ["type"] = "Chart", ["title"] = headers[headers.Count - 1] + " by " + headers[0], ["chart_type"] = "bar",
                        ["source_query_index"] = index, ["table_headers"] = new JArray(headers), ["table_rows"] = table
                    },
                    new JObject
                    {
                        ["type"] = "Insights", ["title"] = "What the numbers say",
                        ["insights"] = new JArray(
                            Insight(top.Label + " is the largest", $"{N(top.Value)}, {Pct(top.Value)} of the total {N(total)}.", "positive"),
                            Insight(last.Label + " is the smallest", $"{N(last.Value)}, {Pct(last.Value)} of the total.", "negative"),
                            Insight("Spread", $"The largest group is {N(top.Value - last.Value)} above the smallest.", "warning"),
                            Insight("Average", $"{N(points.Count == 0 ? 0 : total / points.Count)} per group across {points.Count} groups.", "neutral"))
                    },
                    new JObject { ["type"] = "DataTable", ["title"] = "Query result", ["table_headers"] = new JArray(headers), ["table_rows"] = table }
                }
            };
        }

        private static double ToDouble(JToken t) =>
            double.TryParse((string)t, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0;
    }
}
