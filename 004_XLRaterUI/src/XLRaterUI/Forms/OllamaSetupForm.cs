/*
 * Guides the user through two steps for local AI: opening the Ollama download page, then pulling
 * the phi3:mini model through XLRaterCore.AI.LocalAiRuntime. RefreshStatus reads whether the
 * runtime is running and whether the model is present, then sets the status line to one of three
 * states. It enables the pull button only while the runtime runs, and it is called when the form
 * is first shown, on Refresh and after a successful pull. OnPullModel streams progress text into a
 * label and keeps a CancellationTokenSource that OnFormClosed cancels, so closing the dialog
 * signals an in-flight pull to stop.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Offline AI Setup — guides installation of Ollama and download of phi3:mini.
    /// </summary>
    public sealed class OllamaSetupForm : Form
    {
        private readonly Label    _lblStatus;
        private readonly Label    _lblProgress;
        private readonly Button   _btnInstall;
        private readonly Button   _btnPullModel;
        private readonly Button   _btnRefresh;
        private readonly Button   _btnClose;
        private readonly Panel    _stepOllama;
        private readonly Panel    _stepModel;
        /// <summary>
        /// A new source is created for each pull and cancelled in OnFormClosed. It is null until
        /// the first pull, hence the null-conditional there.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;

        public OllamaSetupForm()
        {
            Text = "XL++ Offline AI Setup";
            Size = new System.Drawing.Size(520, 450);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            BackColor = System.Drawing.Color.White;

            var lblTitle = new Label
            {
                Text      = "Offline AI Setup",
                Font      = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46),
                Location  = new System.Drawing.Point(20, 16),
                AutoSize  = true
            };

            var divider = new Panel
            {
                BackColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46),
                Location  = new System.Drawing.Point(20, 44),
                Size      = new System.Drawing.Size(462, 2)
            };

            // ── Step 1: Install Ollama ──────────────────────────────────────
            _stepOllama = new Panel
            {
                Location    = new System.Drawing.Point(20, 60),
                Size        = new System.Drawing.Size(462, 112),
                BorderStyle = BorderStyle.FixedSingle
            };

            var lblStep1 = new Label
            {
                Text      = "Step 1 — Install Ollama",
                Font      = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46),
                Location  = new System.Drawing.Point(10, 10),
                AutoSize  = true
            };

            var lblStep1Desc = new Label
            {
                Text     = "Ollama is the local AI runtime that runs the model.\nClick below to open the Ollama download page.",
                Location = new System.Drawing.Point(10, 32),
                Size     = new System.Drawing.Size(440, 42)
            };

            _btnInstall = new Button
            {
                Text      = "Download Ollama \u2192",
                Location  = new System.Drawing.Point(10, 78),
                Size      = new System.Drawing.Size(160, 26),
                BackColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnInstall.FlatAppearance.BorderSize = 0;
            // This only opens the download page; installing and starting the runtime happens
            // outside the dialog, so the status must be re-read with Refresh afterwards.
            _btnInstall.Click += (s, e) =>
            {
                Process.Start("https://ollama.com/download");
            };

            _stepOllama.Controls.AddRange(new Control[] { lblStep1, lblStep1Desc, _btnInstall });

            // ── Step 2: Pull model ──────────────────────────────────────────
            _stepModel = new Panel
            {
                Location    = new System.Drawing.Point(20, 184),
                Size        = new System.Drawing.Size(462, 122),
                BorderStyle = BorderStyle.FixedSingle
            };

            var lblStep2 = new Label
            {
                Text      = "Step 2 — Download phi3:mini Model (~2GB)",
                Font      = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46),
                Location  = new System.Drawing.Point(10, 10),
                AutoSize  = true
            };

            var lblStep2Desc = new Label
            {
                Text     = "Once Ollama is installed and running, click below\nto download the phi3:mini model automatically.",
                Location = new System.Drawing.Point(10, 32),
                Size     = new System.Drawing.Size(440, 42)
            };

            _btnPullModel = new Button
            {
                Text      = "Download phi3:mini",
                Location  = new System.Drawing.Point(10, 88),
                Size      = new System.Drawing.Size(160, 26),
                BackColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnPullModel.FlatAppearance.BorderSize = 0;
            // OnPullModel performs the pull, while RefreshStatus decides whether this button can
            // be clicked.
            _btnPullModel.Click += OnPullModel;

            _stepModel.Controls.AddRange(new Control[] { lblStep2, lblStep2Desc, _btnPullModel });

            // ── Status area ─────────────────────────────────────────────────
            _lblStatus = new Label
            {
                Text      = "Checking status...",
                Location  = new System.Drawing.Point(20, 318),
                Size      = new System.Drawing.Size(340, 22),
                ForeColor = System.Drawing.Color.Gray,
                Font      = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold)
            };

            // Holds free-form progress or error text from a pull, so it is sized for two lines and
            // cleared on Refresh.
            _lblProgress = new Label
            {
                Text      = "",
                Location  = new System.Drawing.Point(20, 342),
                Size      = new System.Drawing.Size(462, 36),
                ForeColor = System.Drawing.Color.Gray,
                Font      = new System.Drawing.Font("Segoe UI", 8.5f)
            };

            _btnRefresh = new Button
            {
                Text      = "↻ Refresh",
                Location  = new System.Drawing.Point(366, 314),
                Size      = new System.Drawing.Size(116, 26),
                FlatStyle = FlatStyle.Flat,
                Font      = new System.Drawing.Font("Segoe UI", 9f)
            };
            // Refresh resets both labels to a neutral checking state before re-reading the
            // runtime, so old progress or error text from an earlier pull does not remain.
            _btnRefresh.Click += (s, e) => { _lblStatus.Text = "Checking..."; _lblStatus.ForeColor = System.Drawing.Color.Gray; _lblProgress.Text = ""; RefreshStatus(); };

            _btnClose = new Button
            {
                Text      = "Close",
                Location  = new System.Drawing.Point(404, 390),
                Size      = new System.Drawing.Size(80, 30),
                FlatStyle = FlatStyle.Flat
            };
            // Closing raises OnFormClosed, which cancels any running pull.
            _btnClose.Click += (s, e) => Close();

            Controls.AddRange(new Control[]
            {
                lblTitle, divider,
                _stepOllama, _stepModel,
                _lblStatus, _lblProgress,
                _btnRefresh, _btnClose
            });

            // Initial check on load
            Shown += (s, e) => RefreshStatus();
        }

        /// <summary>
        /// The model is queried only when the runtime is running, because &amp;&amp;
        /// short-circuits. That leaves three outcomes: ready in green, running without the model in
        /// orange, and not running in red.
        /// </summary>
        private void RefreshStatus()
        {
            bool ollamaRunning  = XLRaterCore.AI.LocalAiRuntime.IsRunning;
            bool modelAvailable = ollamaRunning && XLRaterCore.AI.LocalAiRuntime.IsModelAvailable;

            // Pulling needs a running runtime, so the button follows that state; this is also what
            // re-enables it after a successful pull.
            _btnPullModel.Enabled = ollamaRunning;

            if (modelAvailable)
            {
                _lblStatus.Text      = "✓ Offline AI is ready — phi3:mini is installed.";
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(0x21, 0x73, 0x46);
            }
            else if (ollamaRunning)
            {
                _lblStatus.Text      = "Ollama is running. Download the model to continue.";
                _lblStatus.ForeColor = System.Drawing.Color.DarkOrange;
            }
            else
            {
                _lblStatus.Text      = "Ollama is not running. Install it and restart Excel.";
                _lblStatus.ForeColor = System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// This async void handler keeps the button disabled for the whole pull and then restores
        /// it according to the outcome. Success hands control back to RefreshStatus, cancellation
        /// restores the original label and state, and any other error offers Retry with the
        /// exception message.
        /// </summary>
        private async void OnPullModel(object sender, EventArgs e)
        {
            _btnPullModel.Enabled = false;
            _btnPullModel.Text    = "Downloading...";
            _lblProgress.Text     = "Starting download — this may take several minutes...";
            // Each pull gets a fresh token source, and the close handler cancels whichever one is
            // current.
            _cts = new System.Threading.CancellationTokenSource();

            try
            {
                // Each progress update is marshalled to the UI thread through Invoke. The callback
                // returns early once the form is disposed, since a disposed control cannot be
                // invoked on.
                await XLRaterCore.AI.LocalAiRuntime.PullModelAsync(progress =>
                {
                    if (IsDisposed) return;
                    Invoke(new Action(() => _lblProgress.Text = progress));
                }, _cts.Token);

                // This runs back on the UI thread after the await, so the labels are set directly.
                _lblProgress.Text = "Download complete!";
                _btnPullModel.Text = "Downloaded \u2713";
                RefreshStatus();
            }
            catch (OperationCanceledException)
            {
                // Reached when the pull ends with OperationCanceledException, for example after
                // the token is cancelled on close; the button returns to its starting text and
                // becomes clickable.
                _lblProgress.Text = "Download cancelled.";
                _btnPullModel.Text = "Download phi3:mini";
                _btnPullModel.Enabled = true;
            }
            catch (Exception ex)
            {
                // Any other failure shows its message and offers Retry, which runs OnPullModel
                // again with a new token source.
                _lblProgress.Text = "Error: " + ex.Message;
                _btnPullModel.Text = "Retry";
                _btnPullModel.Enabled = true;
            }
        }

        /// <summary>
        /// Cancels the current pull's token, if one was ever created, before the base close
        /// handling, so a running pull is signalled to stop when the dialog goes away.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _cts?.Cancel();
            base.OnFormClosed(e);
        }
    }
}
