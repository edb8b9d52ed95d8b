/*
 * Shows a modal dialog where the user types a license key, formats it live into the
 * XLPP-XXXX-XXXX-XXXX-XXXX shape, and hands it to a caller-supplied ActivateKey delegate. Build
 * creates the controls once from the constructor. The Activate button, which is also the Enter-key
 * default, runs BtnActivate_Click: it checks the input, shows a busy state and awaits the
 * delegate. On success it copies the delegate's results into the Activated* properties and closes
 * with DialogResult.OK. The caller must set ActivateKey before the user clicks Activate, then read
 * ActivationSuccess and the Activated* values after the dialog returns.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// License key entry and activation dialog.
    /// </summary>
    public class LicenseActivationForm : Form
    {
        /// <summary>
        /// Shared colours: Green fills the header, the banner text, the Activate button and the
        /// success status, and BgGray is the form background.
        /// </summary>
        private static readonly Color Green  = Color.FromArgb(29, 111, 66);
        private static readonly Color BgGray = Color.FromArgb(245, 247, 250);

        private Panel    _pnlHeader;
        private Label    _lblTitle;
        private Label    _lblSub;
        private Label    _lblKeyHint;
        private Label    _lblStatus;
        private TextBox  _txtKey;
        private Button   _btnActivate;
        private Button   _btnClose;
        private ProgressBar _progress;

        /// <summary>
        /// Set by caller — function that activates the key asynchronously.
        /// Returns (success, message, edition, daysLeft, type).
        /// </summary>
        public Func<string, Task<(bool ok, string message, string edition, int daysLeft, string type)>> ActivateKey { get; set; }

        /// <summary>True if the user successfully activated.</summary>
        public bool ActivationSuccess { get; private set; }
        /// <summary>
        /// These three are set only on a successful activation, from the delegate's edition,
        /// daysLeft and type; otherwise they keep their defaults of null, 0 and null.
        /// </summary>
        public string ActivatedEdition { get; private set; }
        public int    ActivatedDaysLeft { get; private set; }
        public string ActivatedType { get; private set; }

        /// <summary>
        /// The optional message is shown in the status area as a neutral, non-error note, which is
        /// why Build must run first to create the status label.
        /// </summary>
        public LicenseActivationForm(string message = null)
        {
            Build();
            if (!string.IsNullOrEmpty(message))
                ShowStatus(message, isError: false);
        }

        /// <summary>
        /// Lays out a fixed-size dialog with absolute positions; FixedDialog and no maximize box
        /// keep the window at the size these coordinates assume.
        /// </summary>
        private void Build()
        {
            Text = "XL++ License Activation";
            Size = new Size(520, 430);
            MinimumSize = new Size(480, 400);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BgGray;
            Font = new Font("Segoe UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            // ── Header ──────────────────────────────────────────────────────
            _pnlHeader = new Panel
            {
                Dock = DockStyle.Top, Height = 80,
                BackColor = Green
            };
            _lblTitle = new Label
            {
                Text = "🔑  Activate XL++",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                AutoSize = true, Location = new Point(20, 14)
            };
            _lblSub = new Label
            {
                Text = "Enter your license key to activate XL++",
                ForeColor = Color.FromArgb(180, 220, 200),
                Font = new Font("Segoe UI", 9f),
                AutoSize = true, Location = new Point(22, 46)
            };
            _pnlHeader.Controls.AddRange(new Control[] { _lblTitle, _lblSub });

            // ── Trial info banner ────────────────────────────────────────────
            var pnlTrial = new Panel
            {
                Location = new Point(20, 100), Size = new Size(462, 64),
                BackColor = Color.FromArgb(232, 245, 238),
                BorderStyle = BorderStyle.FixedSingle
            };
            var lblTrial = new Label
            {
                Text = "Get a free 30-day trial key at licensing.example\nYour key will be emailed instantly — format: XLPP-XXXX-XXXX-XXXX-XXXX",
                ForeColor = Green,
                Font = new Font("Segoe UI", 8.5f),
                AutoSize = false,
                Size = new Size(440, 46),
                Location = new Point(10, 10)
            };
            pnlTrial.Controls.Add(lblTrial);

            // ── Key input ───────────────────────────────────────────────────
            _lblKeyHint = new Label
            {
                Text = "License Key:",
                AutoSize = true, Location = new Point(20, 182),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            // MaxLength 24 fits the full key exactly: the 5-character XLPP- prefix, 16 key
            // characters and 3 separating dashes (5 + 16 + 3 = 24). CharacterCasing.Upper
            // uppercases typed input.
            _txtKey = new TextBox
            {
                Location = new Point(20, 202), Size = new Size(462, 30),
                Font = new Font("Consolas", 12f),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 24,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Reformats on every change: it strips dashes and XLPP, keeps at most 16 characters
            // and puts a dash after each group of four behind the XLPP- prefix. For example,
            // typing xlpp-abcde gives raw ABCDE and the text XLPP-ABCD-E, and clearing the box
            // gives just XLPP-.
            _txtKey.TextChanged += (s, e) =>
            {
                string raw = _txtKey.Text.Replace("-","").Replace("XLPP","").ToUpperInvariant();
                if (raw.Length > 16) raw = raw.Substring(0, 16);
                string formatted = "";
                for (int i = 0; i < raw.Length; i++)
                {
                    if (i > 0 && i % 4 == 0) formatted += "-";
                    formatted += raw[i];
                }
                string result = string.IsNullOrEmpty(formatted) ? "XLPP-" : "XLPP-" + formatted;
                // Text is written back only when it differs. Assigning Text raises TextChanged
                // again, but that second pass produces the same string and stops here, so the
                // handler does not recurse. The caret is then placed at the end so typing
                // continues after the last character.
                if (_txtKey.Text != result)
                {
                    _txtKey.TextChanged -= null;
                    _txtKey.Text = result;
                    _txtKey.SelectionStart = _txtKey.Text.Length;
                }
            };

            // ── Progress / status ────────────────────────────────────────────
            _progress = new ProgressBar
            {
                Location = new Point(20, 244), Size = new Size(462, 8),
                Style = ProgressBarStyle.Marquee, Visible = false
            };
            _lblStatus = new Label
            {
                Location = new Point(20, 258), Size = new Size(462, 50),
                Font = new Font("Segoe UI", 8.5f), ForeColor = Color.DimGray,
                Text = ""
            };

            // ── Buttons ─────────────────────────────────────────────────────
            _btnActivate = new Button
            {
                Text = "Activate", Location = new Point(20, 320),
                Size = new Size(352, 42),
                FlatStyle = FlatStyle.Flat, BackColor = Green, ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnActivate.FlatAppearance.BorderSize = 0;
            _btnActivate.Click += BtnActivate_Click;

            _btnClose = new Button
            {
                Text = "Cancel", Location = new Point(380, 320),
                Size = new Size(102, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 224, 230),
                Font = new Font("Segoe UI", 9f),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            // Cancel closes with DialogResult.Cancel and leaves ActivationSuccess false.
            _btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // ── Machine ID display ───────────────────────────────────────────
            var lblMid = new Label
            {
                Text = "Machine ID: " + GetMachineIdPreview(),
                Location = new Point(20, 374), Size = new Size(462, 18),
                Font = new Font("Consolas", 7.5f), ForeColor = Color.LightGray
            };

            // The header is docked to the top, while every other control keeps its absolute
            // location.
            Controls.AddRange(new Control[]
            {
                _pnlHeader, pnlTrial, _lblKeyHint, _txtKey,
                _progress, _lblStatus, _btnActivate, _btnClose, lblMid
            });

            // Pressing Enter in the key box triggers the Activate click.
            AcceptButton = _btnActivate;
        }

        /// <summary>
        /// This async event handler resumes on the UI thread after each await, so it can touch
        /// controls directly. It checks the input and the delegate, shows the busy state, awaits
        /// ActivateKey, reports the outcome and always clears the busy state in finally.
        /// </summary>
        private async void BtnActivate_Click(object sender, EventArgs e)
        {
            // Only a box that was never edited is empty and stops here; after any edit the
            // formatter leaves at least XLPP-, which passes this check and reaches the delegate.
            string key = _txtKey.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(key))
            {
                ShowStatus("Please enter your license key.", isError: true);
                return;
            }

            // With no delegate there is nothing to call, so the user sees an error instead.
            if (ActivateKey == null)
            {
                ShowStatus("Activation not configured. Contact support@licensing.example", isError: true);
                return;
            }

            // The button and key box are disabled while waiting, so a second click or an edit
            // cannot start another activation.
            SetBusy(true);
            ShowStatus("Contacting license server…", false);

            try
            {
                // An exception from the delegate, whether thrown directly or from the awaited
                // task, lands in the catch below and its message is shown.
                var (ok, message, edition, daysLeft, type) = await ActivateKey(key);
                if (ok)
                {
                    ActivationSuccess  = true;
                    ActivatedEdition   = edition;
                    ActivatedDaysLeft  = daysLeft;
                    ActivatedType      = type;
                    // A type of licensed in any letter case reads Licensed, and any other type,
                    // including null, is shown as a trial. For example, daysLeft 12 gives Trial —
                    // 12 days remaining.
                    string expiryNote  = string.Equals(type, "licensed", StringComparison.OrdinalIgnoreCase)
                        ? "Licensed"
                        : string.Format("Trial — {0} days remaining", daysLeft);
                    // A null edition is shown as BASE. For example, edition pro with type licensed
                    // gives Edition: PRO · Licensed.
                    ShowStatus("✅  Activated! Edition: " + (edition ?? "base").ToUpperInvariant()
                        + " · " + expiryNote, isError: false);
                    // ShowStatus picked dim gray for this non-error message, so the colour is
                    // overridden with green afterwards.
                    _lblStatus.ForeColor = Green;
                    // The success message stays on screen for 1.8 seconds before the dialog closes
                    // with OK.
                    await Task.Delay(1800);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // A failed result keeps the dialog open so the user can correct the key, and a
                    // null message falls back to a generic hint.
                    ShowStatus("❌  " + (message ?? "Activation failed. Check your key and try again."),
                               isError: true);
                }
            }
            catch (Exception ex)
            {
                ShowStatus("❌  Error: " + ex.Message, isError: true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The marquee progress bar is visible exactly while the button and key box are disabled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _btnActivate.Enabled = !busy;
            _txtKey.Enabled      = !busy;
            _progress.Visible    = busy;
        }

        /// <summary>
        /// Picks dark red for errors and dim gray otherwise; a caller that wants another colour
        /// sets it after this call.
        /// </summary>
        private void ShowStatus(string msg, bool isError)
        {
            _lblStatus.Text      = msg;
            _lblStatus.ForeColor = isError ? Color.FromArgb(180, 30, 30) : Color.DimGray;
        }

        /// <summary>
        /// Shows a truncated hash of the machine ID.
        /// </summary>
        private static string GetMachineIdPreview()
        {
            // Builds XLPP|ProductId|MachineGuid from two registry values and hashes it with
            // SHA-256. The first 20 of the 64 hex digits are shown in four dash-separated groups
            // of five. Any exception, such as a failed registry read, yields UNKNOWN.
            try
            {
                // The as string cast with a ?? fallback turns a null or non-string registry result
                // into an empty string, so the hash input can always be built.
                string productId = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ProductId", "") as string ?? "";
                string machineGuid = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", "") as string ?? "";
                string raw = "XLPP|" + productId + "|" + machineGuid;
                using (var sha = SHA256.Create())
                {
                    var bytes  = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    // BitConverter yields uppercase hex pairs joined by dashes; removing the
                    // dashes leaves 64 characters, of which the first 20 are kept.
                    string hex = BitConverter.ToString(bytes).Replace("-", "").Substring(0, 20);
                    return hex.Substring(0,5) + "-" + hex.Substring(5,5) + "-"
                         + hex.Substring(10,5) + "-" + hex.Substring(15,5);
                }
            }
            catch { return "UNKNOWN"; }
        }
    }
}
