/*
 * Builds a borderless, always-on-top chat window that sends typed questions to one of four AI
 * providers and shows the replies as chat bubbles. Every send runs through OnSend: it records the
 * question in _history, builds a provider from the combo box choice, and sends a fixed system
 * prompt plus the last eight history entries off the UI thread. It then marshals the reply back
 * with Invoke to append a bubble, store the exchange and scan the reply for feature keywords.
 * Keyword hits and the quick-action bar call the public Action properties, which the host assigns
 * to open other tools. Chat items are stacked by hand inside _chatPanel, each placed below the
 * summed heights of those already there. The header is both a drag handle and a collapse toggle,
 * and the close button only hides the form.
 */
#nullable disable
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using XLRaterCore.AI;
using XLRaterCore.AI.Providers;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// XL++ AI Assistant (WinForms).
    /// </summary>
    public sealed class AgentForm : Form
    {
        /// <summary>
        /// Win32 imports used by the resize grip: releasing mouse capture and then sending a
        /// non-client button-down message hands the drag over to the system's own window-resize
        /// loop.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Holds every chat item (bubble containers, feedback rows, action buttons) inside the
        /// scrolling _scroll panel; its child list is also what the stacking code sums to find the
        /// next free Y position.
        /// </summary>
        private readonly Panel _chatPanel;
        private readonly TextBox _txtInput;
        private readonly Button _btnSend, _btnMic, _btnMinimize, _btnClose;
        private readonly ComboBox _cboProvider;
        private readonly Label _lblTyping, _lblStatus;
        /// <summary>
        /// Scroll host for _chatPanel; the chat code writes AutoScrollPosition on it to jump to the
        /// newest item.
        /// </summary>
        private readonly Panel _scroll;
        private Panel _inputPanel, _providerBar, _quickActionsPanel;

        /// <summary>
        /// Hooks the host assigns to open other tools; each is called with ?.Invoke, so an unset
        /// hook makes its button do nothing. Quick buttons and keyword action buttons share them.
        /// </summary>
        public Action OnOpenDataProfiler { get; set; }
        public Action OnOpenDataCleaner { get; set; }
        public Action OnOpenPivotBuilder { get; set; }
        public Action OnOpenAiSettings { get; set; }
        public Action OnOpenOllamaSetup { get; set; }
        public Action OnOpenAdvancedSql { get; set; }
        public Action OnOpenChartBuilder { get; set; }
        public Action OnOpenAiDeck { get; set; }
        public Action OnOpenVoiceCommand { get; set; }
        public Action OnOpenRemoveDupes { get; set; }

        /// <summary>
        /// Timeout source for the request in flight; OnSend replaces it on every send and
        /// OnFormClosed cancels whichever one is current.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// _isMinimized tells OnMinimizeClick which way to toggle; _restoredHeight keeps the height
        /// from before collapsing so restore can return to it.
        /// </summary>
        private bool _isMinimized;
        private int _restoredHeight;

        // ── Resizable (keep WS_THICKFRAME) ───────────────────────────────────
        protected override void WndProc(ref Message m)
        {
            // 0x0021 is WM_MOUSEACTIVATE and 0x0003 is MA_NOACTIVATE: clicking the window does not
            // activate it, while the click itself still reaches the control, so whichever window
            // was active stays active.
            if (m.Msg == 0x0021) { m.Result = (IntPtr)0x0003; return; }
            base.WndProc(ref m);
        }
        protected override CreateParams CreateParams
        {
            // 0x00040000 is WS_THICKFRAME; adding it gives the FormBorderStyle.None window a
            // sizing frame, so it can still be resized.
            get { var c = base.CreateParams; c.Style |= 0x00040000; return c; }
        }

        // ── Drag ──────────────────────────────────────────────────────────────
        private bool _dragging;
        /// <summary>
        /// Mouse position inside the header at the moment the left button went down; MouseMove
        /// shifts the form by the current offset from it.
        /// </summary>
        private Point _dragStart;

        /// <summary>
        /// Builds the whole layout in code (header, provider bar, quick actions, scrolling chat
        /// area, typing label and input row), docks it, and queues the welcome message for first
        /// display.
        /// </summary>
        public AgentForm()
        {
            Text = "XL++ AI Assistant";
            Size = new Size(390, 640);
            MinimumSize = new Size(320, 450);
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            // Starts above other windows; SetTopMost lets callers change this later from any
            // thread.
            TopMost = true;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;

            // Places the window in the lower-right corner of the primary screen's working area
            // with a 20 px gap. For a 1920×1040 working area at the 390×640 size, this gives
            // (1510, 380).
            var wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 20, wa.Bottom - Height - 20);

            // Draws a 2 px green frame just inside the client edge, since FormBorderStyle.None
            // draws no border of its own.
            Paint += (s, e) =>
            {
                e.Graphics.DrawRectangle(
                    new Pen(Color.FromArgb(29, 111, 66), 2), 1, 1, Width - 2, Height - 2);
            };

            // ── Header ────────────────────────────────────────────────────────
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = Color.FromArgb(29, 111, 66)
            };

            var iconPanel = new Panel
            {
                Size = new Size(32, 32),
                Location = new Point(10, 10),
                BackColor = Color.Transparent
            };
            // Paints the header logo as a translucent white circle with a centered emoji.
            iconPanel.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillEllipse(new SolidBrush(Color.FromArgb(80, 255, 255, 255)), 0, 0, 31, 31);
                var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                e.Graphics.DrawString("🪄",
                    new Font("Segoe UI Emoji", 14), Brushes.White,
                    new RectangleF(0, 0, 32, 32), sf);
            };

            var lblTitle = new Label
            {
                Text = "XL++ AI Assistant",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(50, 8),
                AutoSize = true
            };

            _lblStatus = new Label
            {
                Text = "● Online",
                ForeColor = Color.FromArgb(110, 231, 183),
                Font = new Font("Segoe UI", 8),
                Location = new Point(50, 30),
                AutoSize = true
            };

            _btnMinimize = MakeHeaderBtn("─");
            _btnMinimize.Click += OnMinimizeClick;

            _btnClose = MakeHeaderBtn("✕");
            _btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 220, 50, 50);
            // The ✕ button only hides the form, so the chat history, the layout state and any
            // running request survive; SendContextMessage shows it again when needed.
            _btnClose.Click += (s, e) => Hide();

            header.Controls.AddRange(new Control[] { iconPanel, lblTitle, _lblStatus, _btnMinimize, _btnClose });
            // Keeps the two header buttons pinned to the right edge whenever the header width
            // changes; the fixed locations set just below apply until the first resize.
            header.Resize += (s, e) =>
            {
                _btnClose.Location = new Point(header.Width - 38, 10);
                _btnMinimize.Location = new Point(header.Width - 76, 10);
            };
            _btnClose.Location = new Point(346, 10);
            _btnMinimize.Location = new Point(308, 10);

            // Only presses on the header's own background start a drag, because child controls
            // such as the title label receive their own mouse events.
            header.MouseDown += (s, e) =>
            { if (e.Button == MouseButtons.Left) { _dragging = true; _dragStart = e.Location; } };
            // Because the form moves with the cursor, e.Location stays close to _dragStart; adding
            // the difference on each move keeps the grab point under the mouse.
            header.MouseMove += (s, e) =>
            { if (_dragging) Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y); };
            header.MouseUp += (s, e) => { _dragging = false; };

            // ── Provider bar ──────────────────────────────────────────────────
            _providerBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(240, 249, 244)
            };

            var lblP = new Label
            {
                Text = "AI",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(120, 120, 120),
                Location = new Point(12, 12),
                AutoSize = true
            };

            // Item order is a contract with BuildProvider, which switches on SelectedIndex: 0
            // Claude, 1 OpenAI, 2 Gemini, 3 Offline. Inserting or reordering items changes which
            // provider gets built.
            _cboProvider = new ComboBox
            {
                Location = new Point(38, 8),
                Width = 230,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9)
            };
            _cboProvider.Items.AddRange(new object[]
            {
                "Claude (Anthropic)", "OpenAI (ChatGPT)", "Gemini (Google)", "Offline (phi3:mini)"
            });
            // Preselects the saved provider; any value other than the three named strings,
            // including null, falls to the default case and selects index 0.
            switch (AiProviderSettings.GetProvider())
            {
                case "OpenAI": _cboProvider.SelectedIndex = 1; break;
                case "Gemini": _cboProvider.SelectedIndex = 2; break;
                case "Offline": _cboProvider.SelectedIndex = 3; break;
                default: _cboProvider.SelectedIndex = 0; break;
            }
            _providerBar.Controls.AddRange(new Control[] { lblP, _cboProvider });

            // ── Quick action buttons ──────────────────────────────────────────
            _quickActionsPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.FromArgb(248, 252, 250)
            };
            // Thin separator lines along the panel's top and bottom edges.
            _quickActionsPanel.Paint += (s, e) =>
            {
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 235, 225)),
                    0, 0, _quickActionsPanel.Width, 0);
                e.Graphics.DrawLine(new Pen(Color.FromArgb(220, 235, 225)),
                    0, _quickActionsPanel.Height - 1, _quickActionsPanel.Width, _quickActionsPanel.Height - 1);
            };

            // Label, emoji and callback for each quick button; Voice shows a chat notice instead
            // of calling a hook.
            var quickBtns = new (string, string, Action)[]
            {
                ("SQL",     "🗄", () => OnOpenAdvancedSql?.Invoke()),
                ("Pivot",   "🔄", () => OnOpenPivotBuilder?.Invoke()),
                ("Chart",   "📊", () => OnOpenChartBuilder?.Invoke()),
                ("Deck",    "📑", () => OnOpenAiDeck?.Invoke()),
                ("Profile", "🔍", () => OnOpenDataProfiler?.Invoke()),
                ("Voice",   "🎙", () => AddAgentMessage(
                    "🎙 Voice commands are coming soon in the next update!", null))
            };

            // Buttons are laid out left to right by hand, 54 px wide with a 3 px gap. That puts x
            // at 8, 65, 122 and so on, and the sixth button ends at 347 px, inside the default 390
            // px width.
            int qx = 8;
            foreach (var (label, emoji, action) in quickBtns)
            {
                var btn = new Button
                {
                    Text = $"{emoji} {label}",
                    Size = new Size(54, 30),
                    Location = new Point(qx, 7),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 7.5f),
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(29, 111, 66),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(200, 230, 215);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 245, 238);
                // Per-button copy of the callback for the click closure; the try turns a throwing
                // hook into a "Could not open" chat message instead of an unhandled UI exception.
                var capturedAction = action;
                btn.Click += (s, e) =>
                {
                    try { capturedAction?.Invoke(); }
                    catch (Exception ex) { AddAgentMessage("Could not open: " + ex.Message, null); }
                };
                _quickActionsPanel.Controls.Add(btn);
                qx += 57;
            }

            // ── Chat scroll area ──────────────────────────────────────────────
            _scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.FromArgb(245, 246, 248),
                Padding = new Padding(8, 8, 8, 4)
            };

            // AutoSize with GrowAndShrink makes the panel's height follow its stacked children,
            // which is what gives _scroll its scroll range.
            _chatPanel = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent
            };
            _scroll.Controls.Add(_chatPanel);

            // Keeps the chat panel as wide as the scroll area minus its 8 px left and right
            // padding, clamped at 0 while the window is very narrow.
            _scroll.Resize += (s, e) =>
                _chatPanel.Width = Math.Max(0, _scroll.ClientSize.Width - 16);

            // Focusing on hover lets the panel receive MouseWheel events without a click first.
            _scroll.MouseEnter += (s, e) => _scroll.Focus();
            // AutoScrollPosition reads back negative but is set with positive values, hence the
            // sign flips. Example: scrolled 300 px down (Y = -300), a wheel notch down (Delta
            // -120) sets 420 and a notch up (+120) sets 180; the result never goes below 0.
            _scroll.MouseWheel += (s, e) =>
            {
                var cur = _scroll.AutoScrollPosition;
                _scroll.AutoScrollPosition = new Point(-cur.X,
                    Math.Max(0, -cur.Y - e.Delta));
            };

            // ── Typing indicator ──────────────────────────────────────────────
            _lblTyping = new Label
            {
                Text = "  Thinking...",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                Dock = DockStyle.Bottom,
                Height = 26,
                BackColor = Color.FromArgb(240, 249, 244),
                Padding = new Padding(14, 5, 0, 0),
                Visible = false
            };

            // ── Input area ────────────────────────────────────────────────────
            _inputPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = Color.White,
                Padding = new Padding(10, 10, 10, 10)
            };

            // Pill wrapper holds the text box
            var inputWrapper = new Panel
            {
                Size = new Size(258, 42),
                Location = new Point(10, 11),
                BackColor = Color.Transparent
            };
            // Paints the rounded grey pill behind the borderless text box; the box's own back
            // color matches the fill so the two blend.
            inputWrapper.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var r = new Rectangle(0, 0, inputWrapper.Width - 1, inputWrapper.Height - 1);
                e.Graphics.FillRoundedRectangle(
                    new SolidBrush(Color.FromArgb(242, 242, 242)), r, 21);
                e.Graphics.DrawRoundedRectangle(
                    new Pen(Color.FromArgb(200, 200, 200)), r, 21);
            };

            _txtInput = new TextBox
            {
                Location = new Point(14, 11),
                Size = new Size(230, 20),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(242, 242, 242),
                Font = new Font("Segoe UI", 9.5f),
                Multiline = false
            };
            // Enter sends, while Shift+Enter is let through; SuppressKeyPress keeps the Enter
            // keystroke from reaching the text box after OnSend has cleared it.
            _txtInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && !e.Shift)
                { e.SuppressKeyPress = true; OnSend(); }
            };
            // The text box is parented to the pill, so its Location of (14, 11) is relative to the
            // wrapper, not the input panel.
            inputWrapper.Controls.Add(_txtInput);

            // Mic button — 38×42, same height as input pill wrapper
            _btnMic = new Button
            {
                Size = new Size(38, 42),
                Location = new Point(274, 11),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Text = ""
            };
            _btnMic.FlatAppearance.BorderSize = 0;
            // Custom-painted round mic button; its click only shows a "coming soon" notice in the
            // chat.
            _btnMic.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillEllipse(
                    new SolidBrush(Color.FromArgb(232, 245, 238)), 1, 1, 35, 35);
                var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                e.Graphics.DrawString("🎙",
                    new Font("Segoe UI Emoji", 13), Brushes.DarkGreen,
                    new RectangleF(1, 1, 35, 35), sf);
            };
            _btnMic.Click += (s, e) =>
                AddAgentMessage("🎙 Voice commands are coming soon in the next update!", null);

            new ToolTip().SetToolTip(_btnMic, "Open Voice Command");

            // Send button — 42×42, same height as wrapper
            _btnSend = new Button
            {
                Size = new Size(42, 42),
                Location = new Point(316, 11),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Text = ""
            };
            _btnSend.FlatAppearance.BorderSize = 0;
            // Paints the round green send button with a ">" glyph; clicking it and pressing Enter
            // both go through OnSend.
            _btnSend.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillEllipse(
                    new SolidBrush(Color.FromArgb(29, 111, 66)), 1, 1, 39, 39);
                var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                e.Graphics.DrawString(">",
                    new Font("Segoe UI", 14, FontStyle.Bold), Brushes.White,
                    new RectangleF(1, 1, 39, 39), sf);
            };
            _btnSend.Click += (s, e) => OnSend();

            _inputPanel.Controls.AddRange(new Control[] { inputWrapper, _btnMic, _btnSend });

            // ── Resize grip ───────────────────────────────────────────────────
            var resizeGrip = new Label
            {
                Text = "//",
                Size = new Size(16, 16),
                ForeColor = Color.Silver,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 7),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Cursor = Cursors.SizeNWSE
            };
            // Starts at the form's lower-right corner; the Bottom|Right anchor keeps it there as
            // the form resizes.
            resizeGrip.Location = new Point(Width - 18, Height - 18);
            // 0x00A1 is WM_NCLBUTTONDOWN and 17 is HTBOTTOMRIGHT. After ReleaseCapture frees the
            // mouse from the label, this makes Windows run its normal bottom-right resize drag,
            // still bounded by MinimumSize.
            resizeGrip.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0x00A1, (IntPtr)17, IntPtr.Zero);
                }
            };

            // Order matters because WinForms docks controls from the end of the collection back.
            // The header ends up topmost with the provider bar and quick actions below it, the
            // input panel takes the very bottom with the typing label above it, and _scroll,
            // docked last as Fill, gets the space in between.
            Controls.AddRange(new Control[]
                { _scroll, _lblTyping, _inputPanel, _quickActionsPanel, _providerBar, header });
            Controls.Add(resizeGrip);

            // Show all panels
            _scroll.Visible = true;
            // Sets an explicit expanded starting state, which is the state OnMinimizeClick first
            // toggles away from.
            _inputPanel.Visible = true;
            _providerBar.Visible = true;
            _quickActionsPanel.Visible = true;
            _isMinimized = false;
            _btnMinimize.Text = "─";

            // Shown fires only on the form's first display, so the welcome bubble is added once
            // even when the form is later hidden and shown again.
            Shown += (s, e) =>
            {
                Size = new Size(390, 640);
                AddWelcomeMessage();
            };
        }

        // ── Public API ────────────────────────────────────────────────────────
        public void SendContextMessage(string context)
        {
            // Callable from any thread. It returns silently if the window has no handle yet or has
            // been disposed; otherwise it marshals onto the UI thread with Invoke.
            if (IsDisposed || !IsHandleCreated) return;
            Invoke((Action)(() =>
            {
                // A hidden form is shown owned by the current process's main window, wrapped as
                // IWin32Window; the context text is then added as an agent bubble with no feedback
                // row.
                if (!Visible)
                    Show(new WindowWrapper(
                        System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle));
                BringToFront();
                AddAgentMessage(context, null);
            }));
        }

        public void SetTopMost(bool value)
        {
            if (IsDisposed) return;
            // Any exception from Invoke, for example once the handle is gone, is swallowed, so
            // callers never see a failure.
            try { Invoke((Action)(() => TopMost = value)); } catch { }
        }

        // ── Minimize ──────────────────────────────────────────────────────────
        private void OnMinimizeClick(object sender, EventArgs e)
        {
            if (_isMinimized)
            {
                // Restore raises the minimum again and returns to the saved height, which was at
                // least 450 when recorded, then shows the panels. The typing label stays hidden
                // even if a request is still running.
                MinimumSize = new Size(320, 450);
                Size = new Size(Width, _restoredHeight);
                _scroll.Visible = true;
                _lblTyping.Visible = false;
                _inputPanel.Visible = true;
                _providerBar.Visible = true;
                _quickActionsPanel.Visible = true;
                _btnMinimize.Text = "─";
                _isMinimized = false;
            }
            else
            {
                // Collapse keeps only the 52 px header. The height is saved first, and MinimumSize
                // is lowered before Size is set, because setting Size to 52 while the 450 minimum
                // is in force would be clamped back up.
                _restoredHeight = Height;
                _scroll.Visible = false;
                _lblTyping.Visible = false;
                _inputPanel.Visible = false;
                _providerBar.Visible = false;
                _quickActionsPanel.Visible = false;
                MinimumSize = new Size(320, 52);
                Size = new Size(Width, 52);
                _btnMinimize.Text = "+";
                _isMinimized = true;
            }
        }

        // ── Chat ──────────────────────────────────────────────────────────────
        private void AddWelcomeMessage()
        {
            // Fixed greeting with no user question, so it gets no feedback row.
            AddAgentMessage(
                "Hi! I'm your XL++ AI Assistant.\n\n" +
                "Use the quick buttons above for one-click access to:\n" +
                "SQL · Pivot · Chart Builder · AI Deck · Data Profile · Voice\n\n" +
                "Or just ask me anything — I'll guide you step by step.",
                null);
        }

        /// <summary>
        /// Conversation log as (role, text) pairs with roles "user" and "assistant"; entries are
        /// only appended, and BuildPrompt reads just the last eight.
        /// </summary>
        private readonly System.Collections.Generic.List
            <(string Role, string Text)> _history =
            new System.Collections.Generic.List<(string, string)>();

        /// <summary>
        /// Async void handler shared by the Enter key and the send button. The question is logged
        /// to _history before the prompt is built, so the prompt always ends with it, and the send
        /// button stays disabled until the finally block re-enables it.
        /// </summary>
        private async void OnSend()
        {
            var userQuestion = _txtInput.Text.Trim();
            // Blank or whitespace-only input returns before anything in the UI changes.
            if (string.IsNullOrWhiteSpace(userQuestion)) return;

            _txtInput.Clear();
            _btnSend.Enabled = false;
            _lblTyping.Visible = true;
            AddUserMessage(userQuestion);
            _history.Add(("user", userQuestion));

            try
            {
                // Each request gets a 90-second timeout. When cancellation surfaces as
                // OperationCanceledException (TaskCanceledException included), the timeout message
                // below is shown.
                _cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                // BuildProvider throws when the chosen provider has no key; that exception lands
                // in the general catch and shows, for example, as "Error: OpenAI key not set. Open
                // AI Settings."
                var provider = BuildProvider();
                var prompt = BuildPrompt();

                // Runs the provider call on the thread pool. ConfigureAwait(false) lets the code
                // after the await continue off the UI thread, which is why every UI update below
                // goes through Invoke.
                var response = await System.Threading.Tasks.Task.Run(
                    () => provider.CompleteAsync(BuildSystemPrompt(), prompt, _cts.Token),
                    _cts.Token).ConfigureAwait(false);

                if (!IsDisposed)
                    Invoke((Action)(() =>
                    {
                        // On the UI thread, the reply is logged and shown with a feedback row
                        // keyed to the question. It is then saved to memory, with failures
                        // ignored, and scanned for feature keywords that add action buttons under
                        // it.
                        _history.Add(("assistant", response));
                        AddAgentMessage(response, userQuestion);
                        try { XLRaterCore.AI.AgentMemoryStore.SaveConversation(userQuestion, response); } catch { }
                        CheckForActions(response);
                    }));
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed) Invoke((Action)(() => AddAgentMessage("Request timed out. Please try again.", null)));
            }
            catch (Exception ex)
            {
                if (!IsDisposed) Invoke((Action)(() => AddAgentMessage("Error: " + ex.Message, null)));
            }
            finally
            {
                // Runs on success, timeout and error alike: it restores the send button, hides the
                // typing label and puts focus back in the input.
                if (!IsDisposed) Invoke((Action)(() =>
                {
                    _btnSend.Enabled = true;
                    _lblTyping.Visible = false;
                    _txtInput.Focus();
                }));
            }
        }

        /// <summary>
        /// Maps the combo box index to a provider. Indices 1 and 2 and the default need a non-blank
        /// key from AiProviderSettings and throw otherwise, while index 3 (offline) needs none. The
        /// default branch covers index 0 and also -1 if nothing is selected.
        /// </summary>
        private IAiProvider BuildProvider()
        {
            switch (_cboProvider.SelectedIndex)
            {
                case 1:
                    {
                        var k = AiProviderSettings.GetOpenAiKey();
                        if (string.IsNullOrWhiteSpace(k))
                            throw new Exception("OpenAI key not set. Open AI Settings.");
                        return new OpenAiProvider(k);
                    }
                case 2:
                    {
                        var k = AiProviderSettings.GetGeminiKey();
                        if (string.IsNullOrWhiteSpace(k))
                            throw new Exception("Gemini key not set. Open AI Settings.");
                        return new GeminiProvider(k);
                    }
                case 3:
                    return new LocalLlmProvider();
                default:
                    {
                        var k = AiProviderSettings.GetAnthropicKey();
                        if (string.IsNullOrWhiteSpace(k))
                            throw new Exception("Anthropic key not set. Open AI Settings.");
                        return new ClaudeProvider(k);
                    }
            }
        }

        // ── System prompt (memory + feature knowledge) ────────────────────────
        private static string BuildSystemPrompt()
        {
            string memory = "";
            // Memory context from past conversations is optional; any failure leaves it empty, and
            // the prompt then falls back to the feature text alone.
            try { memory = XLRaterCore.AI.AgentMemoryStore.BuildMemoryContext(); } catch { }

            // Fixed instructions plus a feature catalogue. Once lowercased, the feature names the
            // model is told to repeat are the phrases CheckForActions searches for, so edits to
            // one side should be matched on the other.
            string features =
                "You are the XL++ AI Assistant — an expert guide built into the XL++ Excel add-in. " +
                "You know every feature in detail and guide users step by step. " +
                "Always be concise (3-5 sentences max per reply). " +
                "Mention exact feature names so action buttons appear automatically. " +
                "Never invent features not listed below.\n\n" +

                "=== XL++ FEATURES ===\n\n" +

                "IMPORT FROM FILE: Get Data -> Browse -> auto-detects headers. " +
                "F2 to edit columns with IIF(). Drag to Group By or use '1=1 GROUP BY col'. " +
                "Set Unique Key. Click Import.\n\n" +

                "IMPORT FROM DATABASE: Get Data (From Database) -> choose type -> Browse -> " +
                "Query Builder -> click columns -> SQL auto-generated. Supports SQL Server, Oracle, PostgreSQL, MySQL, CSV.\n\n" +

                "PROCESS AUTOMATION / DATASHEET: Process Config -> select/insert DataSheet -> " +
                "link to SQL query. Query Builder joins up to 3 files (GUI) or unlimited via direct SQL. " +
                "Refresh Active or Refresh All.\n\n" +

                "DASHBOARD / DATA TABLE: config in Dashboard group -> Data Table Form -> " +
                "select range or Query Builder. Set destination, group by, sort, WHERE filter. " +
                "Add Slicer for interactive filters.\n\n" +

                "AI CHART BUILDER: ML Tool Box -> Chart Builder -> select chart type from list " +
                "(Gantt, Waterfall, Variance, Gauge, Funnel, Progress Circle, Tornado, " +
                "Multi-Layer Doughnut, Bullet Graph, Score Meter, Stream Graph) -> " +
                "Select Range -> Insert Chart. All charts are native Excel objects, " +
                "fully editable after insertion.\n\n" +

                "ADVANCED SQL WORKSPACE: ML Tool Box -> Advanced SQL -> load CSV, Parquet, PDF or " +
                "Excel sheets. Write SQL (DuckDB engine — handles millions of rows). " +
                "AI generates SQL from plain English. Preview results before writing to sheet. " +
                "Supports CTEs, PIVOT, window functions.\n\n" +

                "AI DECK BUILDER: ML Tool Box -> AI Deck -> select data range -> describe the deck " +
                "you want -> the AI agent analyses your data using SQL queries, detects trends, " +
                "outliers and anomalies, then builds a full PowerPoint deck with KPI slides, " +
                "charts, insight slides, and a methodology appendix. Supports Claude, GPT-4, and Gemini.\n\n" +

                "VOICE COMMANDS: ML Tool Box -> Voice Command -> click the mic button -> " +
                "speak a command -> the AI responds instantly. Works for SQL queries, data " +
                "questions, and feature guidance. Type in the text box as a fallback if " +
                "microphone is unavailable.\n\n" +

                "PIVOT BUILDER: ML Tool Box -> PivotTable -> select table. " +
                "AI: type prompt -> Generate -> review SQL -> Preview -> Run to Sheet. " +
                "Manual: ROWS/COLUMNS/VALUES + Calculated Fields + Filter + Order By. " +
                "Save to XL_Pivot.\n\n" +

                "DATA PROFILE: ML Tool Box -> Data Profile -> select range (include headers). " +
                "Shows type, nulls, missing%, distinct, min/max/mean/std/skew/kurtosis/outliers. " +
                ">50% missing = red. Run BEFORE Data Cleaner.\n\n" +

                "DATA CLEANER: ML Tool Box -> Data Cleaner -> select range -> choose strategy " +
                "per column (Mean/Median/Mode/Forward Fill/Drop Row/Custom) -> Apply. " +
                "Data Profile must run first.\n\n" +

                "REMOVE DUPLICATES: ML Tool Box -> Remove Duplicates -> select range -> key columns " +
                "-> aggregation (SUM/AVG/MIN/MAX/COUNT or Keep First/Last) -> Execute.\n\n" +

                "AI SETTINGS: AI Settings ribbon -> select Claude/OpenAI/Gemini/Offline -> " +
                "enter key -> Save. Offline: Offline AI Setup -> install Ollama -> download phi3:mini.\n\n" +

                "EXPORT TO POWERPOINT: config -> Excel to PPT -> Source -> Destination " +
                "(PPT path, slide, Left/Top/Width/Height in inches).\n\n" +

                "EXPORT TO EXCEL: config -> Excel to Excel -> Source (sheet, range) -> Destination.\n\n" +

                "DRAFT/SEND EMAIL: config -> set recipients/subject/body/attachment -> Draft/Send.\n\n" +

                "TASK & SCHEDULER: Task = run sequence now. Scheduler = run automatically on schedule.\n\n" +

                "SHAREPOINT: config -> set site URL/library/credentials -> Upload.\n\n" +

                "LOCK/UNLOCK: Lock/Unlock ribbon -> set password to protect config sheets.\n\n" +

                "SYSTEM SHEETS (do not delete): XL_Process, XL_Pivot, XL_AdvSQL, XL_Export, *_Profile, *_Pivot.\n\n" +

                "TIPS: DuckDB handles 13M+ rows easily. Sheet spaces become underscores in SQL. " +
                "Run Data Profile before Data Cleaner. For the AI Deck, more data = better insights. " +
                "Voice Command works with any configured AI provider.\n\n" +

                "RULES: 3-5 sentences max. HOW = numbered steps. WHAT = one sentence. Never invent features.";

            // Memory, when present, goes before the feature text, separated by a newline.
            return string.IsNullOrWhiteSpace(memory) ? features : memory + "\n" + features;
        }

        /// <summary>
        /// Flattens the last eight history entries into "User: …" and "Assistant: …" lines, oldest
        /// first. With 11 entries, start is 3 and entries 3 to 10 are sent; with 5 entries, all are
        /// sent. Any role other than "user" is labelled Assistant.
        /// </summary>
        private string BuildPrompt()
        {
            var sb = new System.Text.StringBuilder();
            int start = Math.Max(0, _history.Count - 8);
            for (int i = start; i < _history.Count; i++)
            {
                var (role, text) = _history[i];
                sb.AppendLine(role == "user" ? "User: " + text : "Assistant: " + text);
            }
            // Trim drops the trailing line break that AppendLine leaves after the last entry.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Adds one action button per feature whose keywords appear anywhere in the lowercased
        /// reply. The checks are independent, so one reply can add several buttons, in the order of
        /// these checks rather than the order in the text. Example: "Run Data Profile before Data
        /// Cleaner" adds Open Data Profiler, then Open Data Cleaner. Matching is plain substring
        /// search, so words such as "presentation" or "offline" add a button in any context.
        /// </summary>
        private void CheckForActions(string response)
        {
            var t = response.ToLowerInvariant();

            if (t.Contains("data profile") || t.Contains("data profiler"))
                AddActionButton("Open Data Profiler", () => OnOpenDataProfiler?.Invoke());
            if (t.Contains("data cleaner") || t.Contains("cleaner"))
                AddActionButton("Open Data Cleaner", () => OnOpenDataCleaner?.Invoke());
            if (t.Contains("remove duplicate") || t.Contains("deduplicat"))
                AddActionButton("Open Remove Duplicates", () => OnOpenRemoveDupes?.Invoke());
            if (t.Contains("pivot") || t.Contains("pivot builder"))
                AddActionButton("Open Pivot Builder", () => OnOpenPivotBuilder?.Invoke());
            if (t.Contains("advanced sql") || t.Contains("duckdb") || t.Contains("sql workspace"))
                AddActionButton("Open Advanced SQL", () => OnOpenAdvancedSql?.Invoke());
            if (t.Contains("chart builder") || t.Contains("gantt") || t.Contains("waterfall") ||
                t.Contains("funnel") || t.Contains("gauge") || t.Contains("tornado") ||
                t.Contains("stream graph") || t.Contains("bullet graph"))
                AddActionButton("Open Chart Builder", () => OnOpenChartBuilder?.Invoke());
            if (t.Contains("ai deck") || t.Contains("powerpoint") ||
                t.Contains("deck builder") || t.Contains("presentation"))
                AddActionButton("Open AI Deck Builder", () => OnOpenAiDeck?.Invoke());
            if (t.Contains("voice command") || t.Contains("speak") || t.Contains("microphone"))
                AddActionButton("🎙 Voice Commands (Coming Soon)", () =>
                    AddAgentMessage("🎙 Voice commands are coming soon in the next update!", null));
            if (t.Contains("ai settings") || t.Contains("api key") ||
                t.Contains("anthropic key") || t.Contains("openai key"))
                AddActionButton("Open AI Settings", () => OnOpenAiSettings?.Invoke());
            if (t.Contains("offline") || t.Contains("ollama"))
                AddActionButton("Offline AI Setup", () => OnOpenOllamaSetup?.Invoke());
        }

        // ── Message bubbles ───────────────────────────────────────────────────
        private void AddUserMessage(string text) =>
            AppendToChat(MakeBubble(text,
                Color.FromArgb(29, 111, 66), Color.White, isUser: true));

        /// <summary>
        /// Agent bubbles are white with dark text. A feedback row follows only when a user question
        /// is passed, which in this class happens only for model replies from OnSend.
        /// </summary>
        private void AddAgentMessage(string text, string userQuestion = null)
        {
            AppendToChat(MakeBubble(text,
                Color.White, Color.FromArgb(30, 30, 30), isUser: false));
            if (!string.IsNullOrWhiteSpace(userQuestion))
                AppendFeedbackButtons(userQuestion);
        }

        /// <summary>
        /// Builds one chat row: a painted avatar circle ("You" or "AI") beside an auto-sizing
        /// rounded bubble that holds the text. Both sit inside a transparent container whose 4 px
        /// top and bottom margins the stacking code counts.
        /// </summary>
        private Panel MakeBubble(string text, Color bg, Color fg, bool isUser)
        {
            var avatar = new Panel { Size = new Size(30, 30), BackColor = Color.Transparent };
            avatar.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var circleBg = isUser
                    ? Color.FromArgb(219, 234, 254)
                    : Color.FromArgb(209, 250, 229);
                var circleTx = isUser
                    ? Color.FromArgb(30, 64, 175)
                    : Color.FromArgb(6, 78, 59);
                e.Graphics.FillEllipse(new SolidBrush(circleBg), 0, 0, 29, 29);
                var label = isUser ? "You" : "AI";
                var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                e.Graphics.DrawString(label,
                    new Font("Segoe UI", isUser ? 7f : 9f, FontStyle.Bold),
                    new SolidBrush(circleTx),
                    new RectangleF(0, 0, 30, 30), sf);
            };

            // A MaximumSize width of 240 with height 0 makes the AutoSize label wrap long text at
            // 240 px and grow downward without a limit.
            var lbl = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(240, 0),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = fg,
                BackColor = Color.Transparent,
                Padding = new Padding(10, 8, 10, 8)
            };

            var bgColor = bg;
            var bubble = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = bg,
                MinimumSize = new Size(40, 30)
            };
            // Paints the rounded fill in the bubble's color; agent bubbles also get a light grey
            // outline.
            bubble.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var r = new Rectangle(0, 0, bubble.Width - 1, bubble.Height - 1);
                e.Graphics.FillRoundedRectangle(
                    new SolidBrush(bgColor), r, 12);
                if (!isUser)
                    e.Graphics.DrawRoundedRectangle(
                        new Pen(Color.FromArgb(220, 220, 220)), r, 12);
            };
            lbl.Location = new Point(0, 0);
            bubble.Controls.Add(lbl);

            var container = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 4, 0, 4)
            };

            if (isUser)
            {
                // User: right-aligned — avatar on right side
                bubble.SizeChanged += (s, e) =>
                {
                    // User rows are right-aligned against a fixed 318 px line rather than the
                    // panel's actual width. The bubble ends 34 px left of that line, leaving a 2
                    // px gap before the avatar at x 286. Example: a 150 px bubble goes to x = 318
                    // − 150 − 34 = 134 and ends at 284, and bubbles wider than 284 px clamp to x
                    // 0. SizeChanged reruns this as the bubble auto-sizes.
                    bubble.Location = new Point(
                        Math.Max(0, 318 - bubble.Width - 34), 0);
                    avatar.Location = new Point(
                        Math.Max(0, 286), 2);
                };
                // Starting positions, used until the first SizeChanged places the bubble.
                avatar.Location = new Point(286, 2);
                bubble.Location = new Point(0, 0);
            }
            else
            {
                // Agent: left-aligned — avatar on left
                avatar.Location = new Point(0, 2);
                // Agent bubbles start 36 px in: the 30 px avatar plus a 6 px gap.
                bubble.Location = new Point(36, 0);
            }

            container.Controls.Add(avatar);
            container.Controls.Add(bubble);
            return container;
        }

        /// <summary>
        /// Adds a "Helpful?" row with Yes and No buttons under a reply. Each button's Tag starts
        /// false and flips to true on the first click, so each records feedback at most once; Yes
        /// and No keep separate flags.
        /// </summary>
        private void AppendFeedbackButtons(string userQuestion)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.Transparent,
                Margin = new Padding(36, 0, 0, 6)
            };

            var lbl = new Label
            {
                Text = "Helpful?",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 8),
                AutoSize = true,
                Margin = new Padding(0, 5, 6, 0)
            };
            var btnY = new Button
            {
                Text = "Yes",
                Size = new Size(42, 24),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(29, 111, 66),
                Cursor = Cursors.Hand,
                Tag = false
            };
            btnY.FlatAppearance.BorderColor = Color.FromArgb(29, 111, 66);
            var btnN = new Button
            {
                Text = "No",
                Size = new Size(42, 24),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8),
                BackColor = Color.White,
                ForeColor = Color.Gray,
                Cursor = Cursors.Hand,
                Tag = false
            };
            btnN.FlatAppearance.BorderColor = Color.LightGray;

            btnY.Click += (s, e) =>
            {
                if ((bool)btnY.Tag) return;
                btnY.Tag = true;
                btnY.BackColor = Color.FromArgb(220, 240, 228);
                lbl.Text = "Thanks!";
                // Feedback is keyed by the question text; memory store failures are ignored so the
                // label change still shows.
                try { XLRaterCore.AI.AgentMemoryStore.MarkFeedback(userQuestion, true); } catch { }
            };
            btnN.Click += (s, e) =>
            {
                if ((bool)btnN.Tag) return;
                btnN.Tag = true;
                btnN.BackColor = Color.FromArgb(255, 235, 235);
                lbl.Text = "Noted.";
                try { XLRaterCore.AI.AgentMemoryStore.MarkFeedback(userQuestion, false); } catch { }
            };

            row.Controls.AddRange(new Control[] { lbl, btnY, btnN });

            // Placed below every existing chat item by summing heights plus vertical margins;
            // unlike AppendToChat, this sum starts at 0 rather than 4.
            int yPos = 0;
            foreach (Control c in _chatPanel.Controls) yPos += c.Height + c.Margin.Vertical;
            row.Top = yPos;
            row.Left = 0;

            _chatPanel.Controls.Add(row);
            // Setting a large positive scroll position jumps to the bottom, because WinForms
            // clamps it to the real maximum.
            _scroll.AutoScrollPosition = new Point(0, _chatPanel.Height);
        }

        /// <summary>
        /// Adds a green action button under the latest reply; a throwing callback becomes an
        /// "Error:" chat message instead of escaping the click handler.
        /// </summary>
        private void AddActionButton(string label, Action action)
        {
            var btn = new Button
            {
                Text = "  " + label,
                AutoSize = true,
                BackColor = Color.FromArgb(236, 253, 245),
                ForeColor = Color.FromArgb(29, 111, 66),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(36, 2, 4, 4),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(167, 243, 208);
            btn.Click += (s, e) =>
            {
                try { action(); }
                catch (Exception ex) { AddAgentMessage("Error: " + ex.Message, null); }
            };

            int yPos = 0;
            foreach (Control c in _chatPanel.Controls) yPos += c.Height + c.Margin.Vertical;
            btn.Top = yPos;
            // Indent action buttons under avatar, not under the full bubble
            btn.Left = 36;

            _chatPanel.Controls.Add(btn);
            _scroll.AutoScrollPosition = new Point(0, _chatPanel.Height);
        }

        /// <summary>
        /// Places a control under the existing ones: yPos starts at 4 and adds each child's Height
        /// plus Margin.Vertical. Example: after one bubble container 50 px tall with 4 + 4 margins,
        /// the next item goes at 4 + 58 = 62.
        /// </summary>
        private void AppendToChat(Control control)
        {
            int yPos = 4;
            foreach (Control c in _chatPanel.Controls)
                yPos += c.Height + c.Margin.Vertical;
            control.Top = yPos;
            control.Left = 0;
            // Added after its Top is computed, so it does not count itself in the sum; then the
            // view scrolls to the bottom.
            _chatPanel.Controls.Add(control);
            _scroll.AutoScrollPosition = new Point(0, _chatPanel.Height);
        }

        /// <summary>
        /// Flat, transparent 32 px header button with a faint white hover tint; the header's Resize
        /// handler sets its position explicitly on top of the Top|Right anchor.
        /// </summary>
        private Button MakeHeaderBtn(string text) => new Button
        {
            Text = text,
            Size = new Size(32, 32),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(40, 255, 255, 255) }
        };

        /// <summary>
        /// Cancels the most recent request's token when the form is actually closed, which the ✕
        /// button never does, since it only hides the form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Adapts a raw window handle to IWin32Window so it can be passed as the owner to Show.
        /// </summary>
        private sealed class WindowWrapper : IWin32Window
        {
            private readonly IntPtr _handle;
            public WindowWrapper(IntPtr h) { _handle = h; }
            public IntPtr Handle => _handle;
        }
    }
}
