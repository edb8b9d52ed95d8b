/*
 * Shows a fixed-size activation dialog that derives a short machine ID from two registry values,
 * lets the user pick a license file, and installs that file into a shared application-data folder.
 * The constructor builds every control first and then fills in the machine ID and the license
 * status, because both of those steps write into controls that exist only after layout. Activating
 * copies the chosen file to the fixed install path, runs the optional ValidateLicense callback on
 * the installed copy, and deletes that copy again if the callback rejects it. The caller reads
 * IsActivated after the dialog closes, and it becomes true only through a successful activation.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Activation form showing machine ID, instructions, and license file installation.
    /// </summary>
    public sealed class ActivationForm : Form
    {
        /// <summary>
        /// Install location under the all-users application-data folder, so the installed license
        /// is shared by every account on the machine; Activate_Click creates the parent folders
        /// before copying.
        /// </summary>
        private static readonly string LicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "XL++", "license.json");

        /// <summary>
        /// Theme colours reused by the header, buttons, borders and footer; GreenBorder also draws
        /// the machine ID frame and the footer's top rule.
        /// </summary>
        private static readonly Color Green = Color.FromArgb(33, 115, 70);
        private static readonly Color GreenDark = Color.FromArgb(29, 111, 66);
        private static readonly Color GreenLight = Color.FromArgb(240, 248, 244);
        private static readonly Color GreenBorder = Color.FromArgb(198, 224, 180);

        /// <summary>
        /// Controls created in BuildUi and later updated by PopulateMachineId,
        /// CheckExistingLicense, Browse_Click and ShowError; they are null until BuildUi has run.
        /// </summary>
        private Label _lblMachineId;
        private TextBox _txtFilePath;
        private Button _btnBrowse;
        private Button _btnActivate;
        private Label _lblStatus;
        private Label _lblError;

        /// <summary>
        /// Optional check run on the installed license path. Returning false rejects the file and
        /// removes it, while leaving this null accepts any file that exists and copies
        /// successfully.
        /// </summary>
        public Func<string, bool> ValidateLicense { get; set; }
        /// <summary>
        /// Stays false unless Activate_Click completes without rejection or exception; the exit
        /// button resets it to false before closing.
        /// </summary>
        public bool IsActivated { get; private set; }

        public ActivationForm()
        {
            // Order matters: the two following calls assign to labels, the text box and the
            // Activate button that are created here.
            BuildUi();
            PopulateMachineId();
            CheckExistingLicense();
        }

        private void BuildUi()
        {
            Text = "XL++ Activation";
            Size = new Size(560, 460);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(245, 245, 245);
            Font = new Font("Segoe UI", 10F);

            // Header
            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Green };
            header.Controls.Add(new Label
            {
                Text = "XL++ Activation",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                Location = new Point(16, 10),
                AutoSize = true
            });
            header.Controls.Add(new Label
            {
                Text = "Install your license file to activate XL++",
                ForeColor = Color.FromArgb(198, 224, 180),
                Font = new Font("Segoe UI", 9F),
                Location = new Point(16, 38),
                AutoSize = true
            });
            Controls.Add(header);

            // Running vertical cursor for the absolutely positioned content. It starts at 80 to
            // clear the 60-pixel header docked at the top, and each block adds its own height plus
            // spacing.
            int y = 80;

            // Machine ID
            AddLabel("YOUR MACHINE ID", 16, y, bold: true, muted: true);
            y += 22;
            var machinePanel = new Panel
            {
                Location = new Point(16, y),
                Size = new Size(460, 32),
                BackColor = Color.White
            };
            // Draws a one-pixel frame inside the panel bounds; width and height are reduced by one
            // so the right and bottom edges stay visible.
            machinePanel.Paint += (s, e) =>
            {
                e.Graphics.DrawRectangle(new Pen(GreenBorder), 0, 0, machinePanel.Width - 1, machinePanel.Height - 1);
            };
            _lblMachineId = new Label
            {
                Location = new Point(8, 7),
                Size = new Size(360, 20),
                Font = new Font("Consolas", 11F, FontStyle.Bold),
                ForeColor = Green
            };
            machinePanel.Controls.Add(_lblMachineId);

            var copyBtn = new Button
            {
                Text = "Copy",
                Location = new Point(376, 4),
                Size = new Size(76, 24),
                BackColor = GreenDark,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                Cursor = Cursors.Hand
            };
            copyBtn.FlatAppearance.BorderSize = 0;
            copyBtn.Click += (s, e) =>
            {
                // Clipboard access can throw when another process holds the clipboard, so a failed
                // copy is ignored silently.
                try { Clipboard.SetText(_lblMachineId.Text); } catch { }
            };
            machinePanel.Controls.Add(copyBtn);
            Controls.Add(machinePanel);

            y += 38;
            AddLabel("Send this ID to support@licensing.example to receive your license file.", 16, y, small: true, muted: true);

            y += 24;
            _lblStatus = new Label
            {
                Location = new Point(16, y),
                Size = new Size(520, 20),
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.FromArgb(150, 150, 150)
            };
            Controls.Add(_lblStatus);

            y += 28;
            AddLabel("HOW TO ACTIVATE", 16, y, bold: true, muted: true);
            y += 22;
            AddLabel("1.  Email your Machine ID above to receive your license.json file.", 16, y, small: true);
            y += 18;
            AddLabel("2.  Click Browse to locate and install your license file.", 16, y, small: true);
            y += 18;
            AddLabel("3.  Click Activate then restart Excel.", 16, y, small: true);

            y += 28;
            // Read-only, so the path can only come from Browse_Click or CheckExistingLicense. The
            // placeholder text is what Activate_Click sees when nothing was chosen, and its
            // existence check rejects it unless a file of that name exists.
            _txtFilePath = new TextBox
            {
                Location = new Point(16, y),
                Size = new Size(360, 27),
                ReadOnly = true,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(150, 150, 150),
                Text = "No file selected"
            };
            Controls.Add(_txtFilePath);

            _btnBrowse = new Button
            {
                Text = "Browse…",
                Location = new Point(384, y),
                Size = new Size(92, 27),
                BackColor = GreenDark,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _btnBrowse.FlatAppearance.BorderSize = 0;
            _btnBrowse.Click += Browse_Click;
            Controls.Add(_btnBrowse);

            y += 36;
            // Hidden until ShowError sets a message; Browse_Click hides it again after a new file
            // is picked.
            _lblError = new Label
            {
                Location = new Point(16, y),
                Size = new Size(460, 20),
                ForeColor = Color.FromArgb(192, 0, 0),
                Font = new Font("Segoe UI", 9F),
                Visible = false
            };
            Controls.Add(_lblError);

            // Footer
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 55, BackColor = GreenLight };
            footer.Paint += (s, e) =>
            {
                e.Graphics.DrawLine(new Pen(GreenBorder), 0, 0, footer.Width, 0);
            };

            // Starts disabled and is enabled only once a path is available, either an already
            // installed license or a file picked in Browse_Click.
            _btnActivate = new Button
            {
                Text = "Activate",
                Location = new Point(270, 12),
                Size = new Size(100, 32),
                BackColor = Green,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Enabled = false,
                Cursor = Cursors.Hand
            };
            _btnActivate.FlatAppearance.BorderSize = 0;
            _btnActivate.Click += Activate_Click;
            footer.Controls.Add(_btnActivate);

            var cancelBtn = new Button
            {
                Text = "Exit Excel",
                Location = new Point(378, 12),
                Size = new Size(100, 32),
                BackColor = Color.FromArgb(100, 100, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            cancelBtn.FlatAppearance.BorderSize = 0;
            // Closes without activating; IsActivated is forced to false so the caller treats the
            // dialog as declined.
            cancelBtn.Click += (s, e) =>
            {
                IsActivated = false;
                Close();
            };
            footer.Controls.Add(cancelBtn);
            Controls.Add(footer);
        }

        /// <summary>
        /// Adds an auto-sized label at an absolute position. small picks 8.5 pt instead of 9.5 pt,
        /// bold sets the weight, and muted switches the colour from near-black to grey.
        /// </summary>
        private void AddLabel(string text, int x, int y, bool bold = false, bool muted = false, bool small = false)
        {
            var lbl = new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                Font = new Font("Segoe UI", small ? 8.5f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = muted ? Color.FromArgb(136, 136, 136) : Color.FromArgb(33, 33, 33)
            };
            Controls.Add(lbl);
        }

        private void PopulateMachineId()
        {
            // Any failure while reading the registry or hashing falls back to the text UNKNOWN,
            // which the Copy button still copies.
            try
            {
                // Both values are read through the 64-bit registry view, so a 32-bit host process
                // sees the same keys as a 64-bit one. A missing key or value becomes an empty
                // string instead of failing.
                string productId = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion")?.GetValue("ProductId") as string ?? "";
                string machineGuid = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string ?? "";
                // A fixed prefix and pipe separators combine both values, so the ID changes if
                // either value changes.
                string raw = "XLPP|" + productId + "|" + machineGuid;
                using (var sha = SHA256.Create())
                {
                    // BitConverter yields upper-case byte pairs joined by dashes. After the dashes
                    // are removed, the 64-character SHA-256 hex string is cut to its first 20
                    // characters, which is 10 bytes of the hash.
                    string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                        .Replace("-", "").Substring(0, 20).ToUpperInvariant();
                    // Groups the 20 characters into four blocks of five; for example, hex
                    // 0123456789ABCDEF0123 becomes 01234-56789-ABCDE-F0123.
                    _lblMachineId.Text = hex.Substring(0, 5) + "-" + hex.Substring(5, 5)
                        + "-" + hex.Substring(10, 5) + "-" + hex.Substring(15, 5);
                }
            }
            catch { _lblMachineId.Text = "UNKNOWN"; }
        }

        private void CheckExistingLicense()
        {
            // Only checks that a file exists at the install path, not whether it is valid. If one
            // exists, it pre-fills that path and enables Activate, leaving validation to
            // Activate_Click.
            if (File.Exists(LicensePath))
            {
                _lblStatus.Text = "✓ License file found — click Activate to continue.";
                _lblStatus.ForeColor = Green;
                _txtFilePath.Text = LicensePath;
                _txtFilePath.ForeColor = Color.Black;
                _btnActivate.Enabled = true;
            }
            else
            {
                _lblStatus.Text = "No license file found.";
            }
        }

        private void Browse_Click(object sender, EventArgs e)
        {
            // The filter's first entry matches only files literally named license.json; the second
            // entry allows any name.
            using (var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Select XL++ License File",
                Filter = "License file|license.json|All files|*.*",
                FileName = "license.json"
            })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _txtFilePath.Text = dlg.FileName;
                    _txtFilePath.ForeColor = Color.Black;
                    // Picking a file enables Activate and clears any earlier error; cancelling the
                    // dialog leaves the previous selection untouched.
                    _btnActivate.Enabled = true;
                    _lblError.Visible = false;
                }
            }
        }

        private void Activate_Click(object sender, EventArgs e)
        {
            string sourcePath = _txtFilePath.Text;
            // Rejects a blank field, the placeholder text, or a file deleted since it was chosen,
            // before anything in the install folder is touched.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                ShowError("Please select a valid license.json file.");
                return;
            }

            try
            {
                // CreateDirectory does nothing when the folder already exists, and overwrite
                // replaces any earlier license, so repeated activations reuse the same path.
                Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
                File.Copy(sourcePath, LicensePath, overwrite: true);

                // Validation runs on the installed copy, not the source, so the callback sees
                // exactly what will stay on disk.
                if (ValidateLicense != null && !ValidateLicense(LicensePath))
                {
                    ShowError("License validation failed — wrong machine or expired. Contact support@licensing.example.");
                    // Removes the rejected copy so CheckExistingLicense does not report it as
                    // found next time; a failed delete is ignored and the error message still
                    // shows.
                    try { File.Delete(LicensePath); } catch { }
                    return;
                }

                IsActivated = true;
                MessageBox.Show("XL++ activated successfully!\n\nPlease restart Excel.",
                    "XL++ Activated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                // IO errors from creating the folder or copying, such as missing write permission
                // on the shared folder, and exceptions thrown by the callback all end here with
                // the exception message shown. IsActivated stays unchanged.
                ShowError("Activation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the message in the red label under the file picker; it stays until Browse_Click
        /// hides it or another error replaces it.
        /// </summary>
        private void ShowError(string msg)
        {
            _lblError.Text = msg;
            _lblError.Visible = true;
        }
    }
}
