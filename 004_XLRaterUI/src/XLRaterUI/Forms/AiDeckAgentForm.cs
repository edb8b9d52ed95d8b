/*
 * Drives an AI agent that plans a PowerPoint deck from the open Excel workbook, and shows its
 * progress as a chat-style log. The Load handler builds a workbook schema, registers the
 * workbook's tables in a DuckDB registry, and lets the user choose tables in a modal checklist.
 * Run copies the chosen tables into a fresh registry, loads them into one DuckDB executor, narrows
 * the schema to matching sheets, and runs the agent on a background task. Its log entries are
 * marshalled back to the UI thread as coloured bubbles. A successful plan opens in a preview
 * dialog with a timestamped Desktop path, and the API key and provider come from the current
 * user's registry with environment-variable fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using XLRaterCore.AI;
using XLRaterCore.Analytics;
using XLRaterUI.Forms;

namespace XLRaterUI.Forms
{
    public class AiDeckAgentForm : Form
    {
        // ── colours ──────────────────────────────────────────────────────────
        private static readonly Color GreenDark = Color.FromArgb(29, 111, 66);
        private static readonly Color BgGray = Color.FromArgb(245, 247, 250);
        private static readonly Color BorderGray = Color.FromArgb(220, 224, 230);

        // ── controls ─────────────────────────────────────────────────────────
        private Panel _pnlHeader;
        private Label _lblTitle;
        private Label _lblSubtitle;
        private Button _btnClose;

        private Panel _pnlLog;
        private FlowLayoutPanel _flowLog;

        private Panel _pnlPrompt;
        private TextBox _txtPrompt;
        private ComboBox _cboScheme;
        private Button _btnRun;
        private Button _btnCancel;

        private Panel _pnlStatus;
        private ProgressBar _progressBar;
        private Label _lblStatus;

        // ── table selection panel ─────────────────────────────────────────────
        private Panel _pnlTables;
        private Label _lblTables;
        /// <summary>
        /// Exact registered DuckDB table names the agent may use; replaced by the picker's result,
        /// or by every registered name when the picker gives nothing back.
        /// </summary>
        private List<string> _selectedTables = new List<string>();

        /// <summary>
        /// Excel instance read once in the Load handler to build both the schema and the table
        /// registry.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _xlApp;

        /// <summary>
        /// Set by SetBusy and cleared by the Stop button.
        /// </summary>
        private bool _running = false;
        /// <summary>
        /// Default only; each run overwrites it with the provider resolved from the registry or
        /// environment.
        /// </summary>
        private string _provider = "Claude";
        /// <summary>
        /// Stays null until the Load handler succeeds; BtnRun_Click checks for null before using
        /// it.
        /// </summary>
        private WorkbookSchema _schema;
        /// <summary>
        /// Holds every registered table; each run copies the selected subset out of it rather than
        /// using it directly.
        /// </summary>
        private DuckDbTableRegistry _registry;
        private TextBox _txtSampleQueries;
        private Label _lblSampleQueries;
        private Button _btnToggleSamples;
        /// <summary>
        /// Drives the prompt panel height in ToggleSamplesPanel, 95 px collapsed and 205 px
        /// expanded.
        /// </summary>
        private bool _samplesVisible = false;

        // ─────────────────────────────────────────────────────────────────────

        public AiDeckAgentForm(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            _xlApp = xlApp;
            // The controls must exist before Load fires, because the handler writes to the
            // progress bar, Run button and labels.
            InitializeComponent();
            Load += AiDeckAgentForm_Load;
        }

        /// <summary>
        /// Runs on the UI thread and contains no await, so the workbook read blocks the form until
        /// it returns.
        /// </summary>
        private async void AiDeckAgentForm_Load(object sender, EventArgs e)
        {
            ShowStatus("Reading workbook…", false);
            _progressBar.Visible = true;
            // Run stays disabled until tables are known; the error path below returns without
            // re-enabling it.
            _btnRun.Enabled = false;

            try
            {
                _schema = WorkbookContextBuilder.Build(_xlApp);
                _registry = new DuckDbTableRegistry();
                ExcelAutoRegistrar.RegisterWorkbook(_xlApp, _registry);
            }
            catch (Exception ex)
            {
                _progressBar.Visible = false;
                ShowStatus($"Could not read workbook: {ex.Message}", true);
                AddLogBubble(AgentLogLevel.Error, $"Workbook read error: {ex.Message}");
                // Returning here leaves Run disabled, so the agent cannot start on a failed read.
                return;
            }

            _progressBar.Visible = false;
            AddLogBubble(AgentLogLevel.Info,
                $"Found {_schema.Sheets.Count} sheet(s): " +
                string.Join(", ", _schema.Sheets.ConvertAll(s => s.SheetName)));

            // Build the full list of table names that were actually registered
            var allTableNames = new List<string>();
            // Names come from the registry, not the schema, so the picker offers only tables that
            // actually registered.
            foreach (var t in _registry.Tables)
                allTableNames.Add(t.Name);

            // Show the picker — exact DuckDB names, no aliases needed in the UI
            _selectedTables = ShowTablePicker(allTableNames);
            // Null means the picker was cancelled or closed ("Use All"), and empty means
            // everything was unchecked before confirming. Both fall back to all tables.
            if (_selectedTables == null || _selectedTables.Count == 0)
            {
                _selectedTables = allTableNames;
                AddLogBubble(AgentLogLevel.Info, "Using all tables.");
            }
            else
            {
                AddLogBubble(AgentLogLevel.Info,
                    $"Selected {_selectedTables.Count} table(s): " +
                    string.Join(", ", _selectedTables));
            }

            _lblTables.Text = string.Join("   |   ", _selectedTables);
            _btnRun.Enabled = true;
            ShowStatus("Ready — describe your deck and click ▶ Run Agent.", false);
        }

        // ── build UI (no designer file needed) ────────────────────────────────

        private void InitializeComponent()
        {
            Text = "AI Deck Agent — XL++";
            Size = new Size(680, 780);
            MinimumSize = new Size(540, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BgGray;
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.Sizable;

            // ── Header ──
            _pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 70,
                BackColor = GreenDark,
                Padding = new Padding(16, 0, 16, 0)
            };

            _lblTitle = new Label
            {
                Text = "🪄  AI Deck Agent",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 14)
            };

            _lblSubtitle = new Label
            {
                Text = "Describe your deck — the agent analyses your data and builds it",
                ForeColor = Color.FromArgb(180, 220, 200),
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = true,
                Location = new Point(18, 42)
            };

            _btnClose = new Button
            {
                Text = "✕",
                Size = new Size(30, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10f),
                Cursor = Cursors.Hand,
                Location = new Point(Width - 52, 20)
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 0, 0);
            _btnClose.Click += (s, e) => Close();

            _pnlHeader.Controls.AddRange(new Control[] { _lblTitle, _lblSubtitle, _btnClose });

            // ── Prompt area (bottom dock) ──
            _pnlPrompt = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 95,
                BackColor = Color.White
            };
            _pnlPrompt.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(BorderGray), 0, 0, _pnlPrompt.Width, 0);

            var lblQuestion = new Label
            {
                Text = "What deck would you like to build?",
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(12, 8),
                Font = new Font("Segoe UI", 8.5f)
            };

            // Use a TableLayoutPanel for the textbox row — SplitContainer-safe
            var tblPrompt = new TableLayoutPanel
            {
                Location = new Point(12, 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Height = 34,
                Width = _pnlPrompt.Width - 24,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0)
            };
            tblPrompt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tblPrompt.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126f));
            tblPrompt.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            tblPrompt.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

            _txtPrompt = new TextBox
            {
                Multiline = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 6, 0),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f),
                Text = "Build me a board-ready executive deck from my sales data."
            };
            _txtPrompt.GotFocus += (s, e) =>
            {
                if (_txtPrompt.Text == "Build me a board-ready executive deck from my sales data.")
                    _txtPrompt.Text = "";
            };
            _txtPrompt.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtPrompt.Text))
                    _txtPrompt.Text = "Build me a board-ready executive deck from my sales data.";
            };

            _btnRun = new Button
            {
                Text = "▶  Run Agent",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 6, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = GreenDark,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnRun.FlatAppearance.BorderSize = 0;
            _btnRun.Click += BtnRun_Click;

            _btnCancel = new Button
            {
                Text = "⏹  Stop",
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(180, 50, 50),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f),
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += (s, e) => { _running = false; };

            tblPrompt.Controls.Add(_txtPrompt, 0, 0);
            tblPrompt.Controls.Add(_btnRun, 1, 0);
            tblPrompt.Controls.Add(_btnCancel, 2, 0);

            _cboScheme = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(12, 66),
                Size = new Size(180, 24),
                Font = new Font("Segoe UI", 9f)
            };
            foreach (var s in DeckColourScheme.All)
                _cboScheme.Items.Add(s);
            _cboScheme.DisplayMember = "Name";
            if (_cboScheme.Items.Count > 0) _cboScheme.SelectedIndex = 0;

            _btnToggleSamples = new Button
            {
                Text = "+ Sample SQL (optional)",
                Location = new Point(200, 66),
                Size = new Size(170, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = GreenDark,
                Font = new Font("Segoe UI", 8f),
                Cursor = Cursors.Hand
            };
            _btnToggleSamples.FlatAppearance.BorderColor = GreenDark;
            _btnToggleSamples.Click += (s, e) => ToggleSamplesPanel();

            _lblSampleQueries = new Label
            {
                Text = "Sample SQL queries (one or more — used to guide the agent's join style and aggregation patterns):",
                ForeColor = Color.DimGray,
                Font = new Font("Segoe UI", 8f),
                AutoSize = true,
                Location = new Point(12, 96),
                Visible = false
            };

            _txtSampleQueries = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(12, 114),
                Size = new Size(_pnlPrompt.Width - 24, 80),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = new Font("Consolas", 8.5f),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Text =
                    "-- Example:\r\n" +
                    "-- SELECT p.Category, SUM(s.\"Sales Price\") AS Revenue\r\n" +
                    "-- FROM \"SalesData_table_1\" s\r\n" +
                    "-- LEFT JOIN \"ProductData_table_1\" p ON s.\"Product ID\" = p.\"Product ID\"\r\n" +
                    "-- GROUP BY p.Category ORDER BY Revenue DESC"
            };
            _txtSampleQueries.GotFocus += (s, e) =>
            {
                if (_txtSampleQueries.Text.StartsWith("-- Example:")) _txtSampleQueries.Text = "";
            };

            _pnlPrompt.Controls.AddRange(new Control[]
            {
                lblQuestion, tblPrompt, _cboScheme,
                _btnToggleSamples, _lblSampleQueries, _txtSampleQueries
            });

            // ── Status bar (bottom dock, sits above prompt) ──
            _pnlStatus = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                BackColor = Color.FromArgb(235, 240, 245)
            };

            _progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Location = new Point(8, 6),
                Size = new Size(160, 16),
                Visible = false
            };

            _lblStatus = new Label
            {
                Text = "Loading workbook…",
                ForeColor = Color.DimGray,
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = true,
                Location = new Point(180, 8)
            };

            _pnlStatus.Controls.AddRange(new Control[] { _progressBar, _lblStatus });

            // ── Table selector bar (bottom dock, sits above status bar) ──
            _pnlTables = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                BackColor = Color.FromArgb(240, 248, 244),
                Padding = new Padding(12, 6, 12, 6)
            };
            _pnlTables.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(BorderGray), 0, 0, _pnlTables.Width, 0);

            var lblTablesHeader = new Label
            {
                Text = "📋  Tables selected for agent:",
                ForeColor = GreenDark,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(12, 6)
            };

            _lblTables = new Label
            {
                Text = "— loading… —",
                ForeColor = Color.DimGray,
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = false,
                Size = new Size(500, 48),
                Location = new Point(12, 26),
                AutoEllipsis = true
            };

            var btnChangeTables = new Button
            {
                Text = "Change",
                Size = new Size(64, 22),
                Location = new Point(576, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = GreenDark,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 7.5f),
                Cursor = Cursors.Hand
            };
            btnChangeTables.FlatAppearance.BorderSize = 0;
            btnChangeTables.Click += (s, ev) =>
            {
                if (_registry == null) return;
                var allNames = new List<string>();
                foreach (var t in _registry.Tables) allNames.Add(t.Name);
                var picked = ShowTablePicker(allNames);
                if (picked != null && picked.Count > 0)
                {
                    _selectedTables = picked;
                    _lblTables.Text = string.Join("   |   ", _selectedTables);
                    AddLogBubble(AgentLogLevel.Info,
                        $"Tables updated: {string.Join(", ", _selectedTables)}");
                }
            };

            _pnlTables.Controls.AddRange(new Control[] { lblTablesHeader, _lblTables, btnChangeTables });

            // ── Log panel (fills remaining space) ──
            _pnlLog = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(12)
            };

            _flowLog = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };

            _pnlLog.Controls.Add(_flowLog);

            // ── Add dock panels in correct order ──
            // WinForms docking: last added = first processed.
            // Desired visual stack (top→bottom): Header, Log(fill), Tables, Status, Prompt
            Controls.Add(_pnlLog);     // fills remaining
            Controls.Add(_pnlTables);     // above status+prompt
            Controls.Add(_pnlStatus);     // above prompt
            Controls.Add(_pnlPrompt);     // bottom-most dock
            Controls.Add(_pnlHeader);     // top-most dock

            // Welcome message
            AddLogBubble(AgentLogLevel.Info,
                "Welcome! I'm your AI Deck Agent.\n\n" +
                "I'll inspect your Excel data, run smart queries to find key insights, " +
                "and build a complete PowerPoint — without sending raw data to the AI.\n\n" +
                "Reading your workbook now…");
        }

        /// <summary>
        /// Shows or hides the sample SQL box. The box sits at y=114 with height 80, ending at 194,
        /// so the expanded 205 px panel fits it, while 95 px hides it.
        /// </summary>
        private void ToggleSamplesPanel()
        {
            _samplesVisible = !_samplesVisible;
            _lblSampleQueries.Visible = _samplesVisible;
            _txtSampleQueries.Visible = _samplesVisible;
            _btnToggleSamples.Text = _samplesVisible
                ? "- Hide Sample SQL"
                : "+ Sample SQL (optional)";
            _pnlPrompt.Height = _samplesVisible ? 205 : 95;
        }

        // ── run agent ─────────────────────────────────────────────────────────

        private async void BtnRun_Click(object sender, EventArgs e)
        {
            // The placeholder sentence is real text here, so an untouched prompt box still runs
            // with that default request.
            string prompt = _txtPrompt.Text.Trim();
            if (string.IsNullOrEmpty(prompt)) return;

            if (_schema == null || _registry == null)
            {
                ShowStatus("Workbook not loaded yet. Please wait.", true);
                return;
            }

            if (_selectedTables == null || _selectedTables.Count == 0)
            {
                ShowStatus("No tables selected. Use the Change button to select tables.", true);
                return;
            }

            // Picks the provider through the out parameter as well as the key, because an
            // Anthropic fallback can switch the provider to Claude.
            string apiKey = ResolveApiKeyAndProvider(out string provider);
            if (string.IsNullOrEmpty(apiKey))
            {
                ShowStatus("No API key found. Set it in AI Settings.", true);
                return;
            }
            _provider = provider;

            SetBusy(true);
            // Clears every earlier bubble, including the load-time summaries, so each run starts
            // with a fresh log.
            _flowLog.Controls.Clear();
            AddLogBubble(AgentLogLevel.Info, $"Provider: {_provider}");

            AddLogBubble(AgentLogLevel.Info, $"Prompt: {prompt}");

            // If nothing is selected in the scheme box, the first scheme in DeckColourScheme.All
            // is used.
            var scheme = _cboScheme.SelectedItem as DeckColourScheme ?? DeckColourScheme.All[0];

            // Register only the selected tables into a fresh registry
            var filteredRegistry = new DuckDbTableRegistry();
            // Matching is an exact, case-sensitive string match against the picker's names, and
            // each match keeps its original source type and source.
            foreach (var t in _registry.Tables)
                if (_selectedTables.Contains(t.Name))
                    filteredRegistry.Register(t.Name, t.SourceType, t.Source);

            AddLogBubble(AgentLogLevel.Info,
                $"Using {_selectedTables.Count} table(s): " +
                string.Join(", ", _selectedTables));

            // Capture sample query text on the UI thread before entering background
            string sampleQueriesSnapshot = "";
            // The "-- Example:" prefix marks the untouched placeholder. The text is read here on
            // the UI thread because the background task must not touch the TextBox.
            if (!_txtSampleQueries.Text.StartsWith("-- Example:") &&
                !string.IsNullOrWhiteSpace(_txtSampleQueries.Text))
                sampleQueriesSnapshot = _txtSampleQueries.Text;

            // Assigned only inside the background task; it stays null if that task throws, which
            // sends control to the failure branch below.
            AgentDeckResult result = null;

            // Task.Run with an async lambda returns a task that unwraps the inner one, so this
            // await covers the whole agent run. The code after it resumes on the UI thread.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // Prime a single executor with ALL tables — eliminates per-query reload
                    using (var executor = new NativeDuckDbExecutor((string)null))
                    {
                        // Every selected table is loaded once into this executor. The using block
                        // disposes the executor, so every query the agent makes must finish before
                        // RunAsync returns.
                        filteredRegistry.PrimeIntoExecutor(executor);

                        var loadedNames = new List<string>();
                        foreach (var t in filteredRegistry.Tables)
                            loadedNames.Add(t.Name);

                        UIThread(() => AddLogBubble(AgentLogLevel.Info,
                            $"Loaded {loadedNames.Count} table(s) into DuckDB: " +
                            string.Join(", ", loadedNames)));

                        // Add SQL normalisation to fix suffix mismatches (e.g. _table_1_table_1)
                        Func<string, DataTable> duckDbQuerier = sql =>
                        {
                            // Rewrites any "_table_" followed by two or more digits to "_table_1";
                            // for example "Sales_table_12" becomes "Sales_table_1".
                            sql = System.Text.RegularExpressions.Regex.Replace(
                                sql, @"_table_\d{2,}", "_table_1");
                            // Fix AS alias suffix mismatch: "Table_1" AS X_table_1 -> "Table_1" AS X
                            sql = System.Text.RegularExpressions.Regex.Replace(
                                sql, @"""(\w+)""\s+AS\s+(""[^""]+""\s+)(\w+)", "\"$1_table_1\" $3");
                            // The second rewrite drops a quoted alias and suffixes the quoted
                            // table. For example, "Sales" AS "S" s becomes "Sales_table_1" s,
                            // since group 2 ("S") is discarded.
                            var r = executor.Execute(sql);
                            // A failed query throws, carrying the executor's error plus a hint to
                            // use the names from get_schema().
                            if (!r.IsSuccess)
                                throw new Exception(r.Error + " — use exact table names from get_schema()");
                            return r.Table;
                        };

                        // Adapts each core log entry into this form's AgentLogEntry and routes it
                        // through OnAgentLog, which marshals it to the UI thread.
                        var agentLogHandler = new XLRaterCore.AI.AgentLogHandler(coreEntry =>
                            OnAgentLog(new AgentLogEntry { Level = coreEntry.Level, Message = coreEntry.Message }));

                        WorkbookSchema filteredSchema = null;
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            // Filter schema to only sheets whose tables were selected
                            filteredSchema = new WorkbookSchema { WorkbookName = _schema.WorkbookName };
                            foreach (var sheet in _schema.Sheets)
                            {
                                // Non-alphanumeric characters become underscores, so a sheet named
                                // "Sales Data" becomes "Sales_Data". It then matches
                                // "Sales_Data_table_1", "Sales_Data_table_2" or "Sales_Data",
                                // ignoring case.
                                var sanitised = System.Text.RegularExpressions.Regex.Replace(
                                    sheet.SheetName, @"[^a-zA-Z0-9_]", "_");
                                bool included = _selectedTables.Any(t =>
                                    t.Equals(sanitised + "_table_1", StringComparison.OrdinalIgnoreCase) ||
                                    t.StartsWith(sanitised + "_table_", StringComparison.OrdinalIgnoreCase) ||
                                    t.Equals(sanitised, StringComparison.OrdinalIgnoreCase));
                                // Sheets keep their original order and objects; only membership is
                                // filtered.
                                if (included) filteredSchema.Sheets.Add(sheet);
                            }

                            // If nothing matched after sanitisation, fall back to full schema
                            if (filteredSchema.Sheets.Count == 0)
                                filteredSchema = _schema;
                        });

                        UIThread(() => AddLogBubble(AgentLogLevel.Info,
                            $"Schema filtered to {filteredSchema.Sheets.Count} sheet(s): " +
                            string.Join(", ", filteredSchema.Sheets.ConvertAll(s => s.SheetName))));

                        // The sample SQL snapshot is passed as is, and is empty when the user left
                        // the placeholder or blank text.
                        var agent = new AiDeckAgent(apiKey, filteredSchema, duckDbQuerier, agentLogHandler, _provider, sampleQueriesSnapshot);
                        result = await agent.RunAsync(prompt, scheme);
                    }
                }
                catch (Exception ex)
                {
                    // Reports the exception through UIThread. The result stays null, so the code
                    // after the await treats the run as failed.
                    UIThread(() =>
                    {
                        AddLogBubble(AgentLogLevel.Error,
                            $"Agent exception [{ex.GetType().Name}]: {ex.Message}" +
                            (ex.InnerException != null ? $" | Inner: {ex.InnerException.Message}" : ""));
                        ShowStatus($"Agent error: {ex.Message}", true);
                    });
                }
            });

            // Runs on the UI thread after both success and failure, re-enabling Run and the prompt
            // controls.
            SetBusy(false);

            if (result == null || !result.Success)
            {
                // When the background task threw, there is no result, so the message falls back to
                // "Unknown error".
                ShowStatus($"Agent failed: {result?.Error ?? "Unknown error"}", true);
                return;
            }

            ShowStatus("Deck plan ready — reviewing slides…", false);

            // Open plan preview
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The timestamp format gives a name of AiDeck_, an eight-digit date, an underscore and
            // a six-digit time, so repeated runs do not share a file name.
            string outPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                $"AiDeck_{ts}.pptx");

            // Passes the plan with an empty two-dimensional string array and an empty string
            // array, plus the output path, provider and key.
            using (var dlg = new AiDeckPlanForm(
                result.DeckPlan,
                new string[0, 0],
                new string[0],
                outPath,
                _provider,
                apiKey))
            {
                // Pre-selects the same colour scheme by name in the preview, so the user's choice
                // carries over.
                var scheme2 = _cboScheme.SelectedItem as XLRaterCore.AI.DeckColourScheme;
                if (scheme2 != null) dlg.PreSelectScheme(scheme2.Name);
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.ShowDialog();
            }

            // Success is reported only if the file exists once the dialog closes. If the preview
            // saved nothing, the status stays at "Deck plan ready".
            if (System.IO.File.Exists(outPath))
            {
                AddLogBubble(AgentLogLevel.Done,
                    $"PowerPoint saved to Desktop:\n{Path.GetFileName(outPath)}");
                ShowStatus("Done! File saved to Desktop.", false);
            }
        }

        // ── log dispatcher ────────────────────────────────────────────

        private void OnAgentLog(AgentLogEntry entry)
        {
            // The disposed check runs inside the posted action because the form can close between
            // posting and execution. A ToolCall entry with a 120-character message shows as "Tool
            // call: " followed by its first 90 characters and "…".
            UIThread(() =>
            {
                if (this.IsDisposed) return;
                AddLogBubble(entry.Level, entry.Message);
                ShowStatus(SummariseLevel(entry.Level) + ": " + TruncateForStatus(entry.Message), false);
            });
        }

        // ── UI helpers ────────────────────────────────────────────────

        private void AddLogBubble(AgentLogLevel level, string message)
        {
            // Safe for background threads — marshals to UI thread
            if (this.InvokeRequired)
            {
                // Re-posts itself to the UI thread, so background callers return at once without
                // waiting for the bubble.
                this.BeginInvoke((Action)(() => AddLogBubble(level, message)));
                return;
            }
            if (this.IsDisposed) return;

            // Before layout the flow panel can be narrow, so any width of 80 or less uses 500. A
            // 600 px flow panel gives a 576 px bubble and a 552 px label limit.
            int maxWidth = _flowLog.Width > 80 ? _flowLog.Width - 24 : 500;

            var bubble = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 8),
                Padding = new Padding(10, 8, 10, 8),
                MaximumSize = new Size(maxWidth, 0),
                BackColor = BubbleColor(level)
            };
            // The rectangle is drawn one pixel inside the bounds so its right and bottom edges
            // stay visible.
            bubble.Paint += (s, e) =>
                e.Graphics.DrawRectangle(
                    new Pen(BubbleBorderColor(level)), 0, 0, bubble.Width - 1, bubble.Height - 1);

            var lbl = new Label
            {
                Text = LevelPrefix(level) + message,
                AutoSize = true,
                MaximumSize = new Size(maxWidth - 24, 0),
                Font = LevelFont(level),
                ForeColor = LevelForeColor(level),
                Padding = new Padding(0)
            };

            bubble.Controls.Add(lbl);
            // Appends below earlier bubbles because the flow panel lays out top-down without
            // wrapping.
            _flowLog.Controls.Add(bubble);

            // Scroll log to bottom
            _pnlLog.ScrollControlIntoView(bubble);
        }

        /// <summary>
        /// Levels not listed here, such as Info, get a white background; the border, text colour,
        /// font and prefix helpers below follow the same per-level switch.
        /// </summary>
        private Color BubbleColor(AgentLogLevel level)
        {
            switch (level)
            {
                case AgentLogLevel.Thinking:
                    return Color.FromArgb(240, 244, 255);
                case AgentLogLevel.ToolCall:
                    return Color.FromArgb(230, 248, 238);
                case AgentLogLevel.ToolResult:
                    return Color.FromArgb(250, 250, 235);
                case AgentLogLevel.Error:
                    return Color.FromArgb(255, 235, 235);
                case AgentLogLevel.Done:
                    return Color.FromArgb(220, 245, 230);
                default:
                    return Color.White;
            }
        }

        private Color BubbleBorderColor(AgentLogLevel level)
        {
            switch (level)
            {
                case AgentLogLevel.Thinking:
                    return Color.FromArgb(180, 200, 240);
                case AgentLogLevel.ToolCall:
                    return Color.FromArgb(100, 180, 120);
                case AgentLogLevel.ToolResult:
                    return Color.FromArgb(200, 190, 100);
                case AgentLogLevel.Error:
                    return Color.FromArgb(220, 100, 100);
                case AgentLogLevel.Done:
                    return GreenDark;
                default:
                    return BorderGray;
            }
        }

        private Color LevelForeColor(AgentLogLevel level)
        {
            switch (level)
            {
                case AgentLogLevel.Error:
                    return Color.FromArgb(180, 30, 30);
                case AgentLogLevel.Done:
                    return GreenDark;
                default:
                    return Color.FromArgb(40, 40, 60);
            }
        }

        /// <summary>
        /// Returns a new Font on each call, so every bubble label gets its own instance.
        /// </summary>
        private Font LevelFont(AgentLogLevel level)
        {
            switch (level)
            {
                case AgentLogLevel.ToolCall:
                case AgentLogLevel.ToolResult:
                    return new Font("Consolas", 8.5f);
                case AgentLogLevel.Done:
                    return new Font("Segoe UI", 9.5f, FontStyle.Bold);
                default:
                    return new Font("Segoe UI", 9f);
            }
        }

        private string LevelPrefix(AgentLogLevel level)
        {
            switch (level)
            {
                case AgentLogLevel.Thinking: return "💭  ";
                case AgentLogLevel.ToolCall: return "⚙️  ";
                case AgentLogLevel.ToolResult: return "📊  ";
                case AgentLogLevel.Error: return "❌  ";
                case AgentLogLevel.Done: return "✅  ";
                default: return "ℹ️  ";
            }
        }

        /// <summary>
        /// Supplies the short level word shown before the message in the status bar.
        /// </summary>
        private string SummariseLevel(AgentLogLevel level)
        {
            switch (level)
            {
                case AgentLogLevel.Thinking: return "Thinking";
                case AgentLogLevel.ToolCall: return "Tool call";
                case AgentLogLevel.ToolResult: return "Result";
                case AgentLogLevel.Error: return "Error";
                case AgentLogLevel.Done: return "Done";
                default: return "Info";
            }
        }

        /// <summary>
        /// Like AddLogBubble, it re-posts itself when called off the UI thread and ignores calls
        /// after disposal.
        /// </summary>
        private void ShowStatus(string msg, bool isError)
        {
            // Safe for background threads
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => ShowStatus(msg, isError)));
                return;
            }
            if (this.IsDisposed) return;
            // Messages longer than 90 characters are cut to keep the single-line status readable.
            _lblStatus.Text = TruncateForStatus(msg);
            _lblStatus.ForeColor = isError
                ? Color.FromArgb(180, 30, 30)
                : Color.DimGray;
        }

        private void SetBusy(bool busy)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => SetBusy(busy)));
                return;
            }
            if (this.IsDisposed) return;
            // Stop is enabled only while busy and Run only while idle, so both cannot be active at
            // once.
            _running = busy;
            _btnRun.Enabled = !busy;
            _btnCancel.Enabled = busy;
            _progressBar.Visible = busy;
            _txtPrompt.Enabled = !busy;
            _cboScheme.Enabled = !busy;
        }

        /// <summary>
        /// Checks the registry first, then environment variables. With no registry key, the
        /// provider stays "Claude" and only ANTHROPIC_API_KEY is consulted.
        /// </summary>
        private string ResolveApiKeyAndProvider(out string provider)
        {
            provider = "Claude";
            string key = null;
            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(@"Software\XLPlusPlus"))
                {
                    if (rk != null)
                    {
                        provider = rk.GetValue("AiProvider") as string ?? "Claude";
                        AddLogBubble(AgentLogLevel.Info, $"Registry AiProvider = {provider}");
                        switch (provider)
                        {
                            case "OpenAI":
                                key = rk.GetValue("OpenAiApiKey") as string;
                                break;
                            case "Gemini":
                                key = rk.GetValue("GeminiApiKey") as string;
                                break;
                            case "AzureOpenAI":
                                key = rk.GetValue("AzureOpenAiKey") as string;
                                break;
                            case "Offline":
                                // Offline returns the literal "offline", which is non-empty, so
                                // BtnRun_Click accepts it as a key.
                                return "offline";
                            default:
                                key = rk.GetValue("AnthropicApiKey") as string;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A registry failure is only logged; resolution continues with the environment
                // variables.
                AddLogBubble(AgentLogLevel.Error, $"Registry read error: {ex.Message}");
            }

            if (!string.IsNullOrEmpty(key)) return key;

            // OPENAI_API_KEY is tried only when the provider is OpenAI.
            if (provider == "OpenAI")
            {
                key = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
                if (!string.IsNullOrEmpty(key)) return key;
            }
            key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
            // This fallback applies to any provider. For example, Gemini with no stored key but
            // ANTHROPIC_API_KEY set runs as Claude.
            if (!string.IsNullOrEmpty(key)) { provider = "Claude"; return key; }
            return null;
        }

        /// <summary>
        /// Null becomes empty, and longer text becomes 90 characters plus "…", so results are at
        /// most 91 characters.
        /// </summary>
        private static string TruncateForStatus(string s) =>
            s == null ? "" : s.Length > 90 ? s.Substring(0, 90) + "…" : s;

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // InitializeComponent sets Size before creating the close button, which raises
            // OnResize while _btnClose is still null.
            if (_btnClose != null)
                _btnClose.Location = new Point(Width - 52, 20);
        }

        // ── safe UI dispatch ──────────────────────────────────────────
        private void UIThread(Action action)
        {
            if (this.IsDisposed) return;
            try
            {
                // Before a window handle exists, the action runs inline on the calling thread,
                // because BeginInvoke needs a handle.
                if (this.IsHandleCreated)
                    this.BeginInvoke(action);
                else
                    action();
            }
            catch (ObjectDisposedException) { /* form already closed — safe to ignore */ }
            catch (InvalidOperationException) { /* handle not ready — safe to ignore */ }
        }

        // ── table picker ─────────────────────────────────────────────────

        private List<string> ShowTablePicker(List<string> tableNames)
        {
            // Modal checklist that returns null on "Use All" or close, otherwise the checked
            // names, which may be empty. Every table starts checked.
            using (var dlg = new Form
            {
                Text = "Select Tables for Agent",
                Size = new Size(500, 500),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("Segoe UI", 9.5f),
                BackColor = Color.White
            })
            {
                var hdr = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 50,
                    BackColor = GreenDark
                };
                var lblHdr = new Label
                {
                    Text = "Select which tables the agent should analyse",
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    AutoSize = true,
                    Location = new Point(12, 15)
                };
                hdr.Controls.Add(lblHdr);

                var lblHint = new Label
                {
                    Text = "Only checked tables will be loaded into DuckDB and visible to the agent.",
                    ForeColor = Color.DimGray,
                    Font = new Font("Segoe UI", 8.5f),
                    AutoSize = true,
                    Location = new Point(12, 58)
                };

                var chkAll = new CheckBox
                {
                    Text = "Select / Deselect All",
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    AutoSize = true,
                    Location = new Point(12, 80),
                    Checked = true
                };

                var pnlList = new Panel
                {
                    Location = new Point(12, 108),
                    Size = new Size(460, 280),
                    AutoScroll = true,
                    BorderStyle = BorderStyle.FixedSingle
                };

                var checkboxes = new List<CheckBox>();
                // Rows are 26 px apart starting at 6, so ten tables end at y=240 within the 280 px
                // list; more tables scroll.
                int cy = 6;
                foreach (string tname in tableNames)
                {
                    // Strip _table_N suffix just for display label — Tag holds the real name
                    string displayLabel = System.Text.RegularExpressions.Regex.Replace(
                        tname, @"_table_\d+$", "").Replace("_", " ");
                    // "Sales_Data_table_1" is shown as "Sales Data  (Sales_Data_table_1)", while
                    // Tag keeps the exact name that is returned.
                    var cb = new CheckBox
                    {
                        Text = $"{displayLabel}  ({tname})",
                        Tag = tname, // real DuckDB name used in prompts and SQL
                        AutoSize = true,
                        Location = new Point(8, cy),
                        Checked = true
                    };
                    checkboxes.Add(cb);
                    pnlList.Controls.Add(cb);
                    cy += 26;
                }

                // Toggling this box sets every table checkbox to the same state, overwriting any
                // individual choices.
                chkAll.CheckedChanged += (s, e) =>
                {
                    foreach (var cb in checkboxes) cb.Checked = chkAll.Checked;
                };

                var btnOk = new Button
                {
                    Text = "▶  Confirm Selection",
                    Size = new Size(150, 34),
                    Location = new Point(212, 408),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = GreenDark,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    DialogResult = DialogResult.OK
                };
                btnOk.FlatAppearance.BorderSize = 0;

                var btnCancel = new Button
                {
                    Text = "Use All",
                    Size = new Size(80, 34),
                    Location = new Point(370, 408),
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.Cancel
                };

                dlg.Controls.AddRange(new Control[] { hdr, lblHint, chkAll, pnlList, btnOk, btnCancel });
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                // Passing this form as owner centres the dialog over it, as CenterParent requires.
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;

                // Return Tag values — the actual DuckDB table names
                var selected = new List<string>();
                foreach (var cb in checkboxes)
                    if (cb.Checked) selected.Add(cb.Tag as string);
                return selected;
            }
        }
    }
}
