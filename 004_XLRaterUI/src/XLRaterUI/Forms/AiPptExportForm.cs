/*
 * Builds a fixed-size dialog that collects Excel range addresses, a slide description, tone,
 * theme, save path and colour scheme, then hands them to AI services to produce a single
 * PowerPoint slide or a deck plan. Range addresses come from Excel's own range picker and are
 * turned into a string grid only when a Generate button is clicked. That read happens on the UI
 * thread because it goes through the host Excel object. The AI request and file build then run on
 * a worker task, and their results and errors are posted back through SafeBeginInvoke to update
 * the status label and progress bar. API keys are looked up per provider, first in environment
 * variables and then in the current user's registry.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using Task = System.Threading.Tasks.Task;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using XLRaterCore.AI;

namespace XLRaterUI.Forms
{
    public class AiPptExportForm : Form
    {
        /// <summary>
        /// Shared palette for header, buttons, hint box and status text; TextMuted also serves as
        /// the marker that a text box still shows its placeholder, so changing it changes GetVal's
        /// behaviour.
        /// </summary>
        private static readonly Color GreenDark = Color.FromArgb(29, 111, 66);
        private static readonly Color GreenDeep = Color.FromArgb(20, 90, 50);
        private static readonly Color GreenLight = Color.FromArgb(232, 245, 238);
        private static readonly Color GreenBord = Color.FromArgb(180, 220, 195);
        private static readonly Color White = Color.White;
        private static readonly Color GreyBg = Color.FromArgb(248, 249, 250);
        private static readonly Color GreyLine = Color.FromArgb(220, 225, 228);
        private static readonly Color TextDark = Color.FromArgb(30, 30, 30);
        private static readonly Color TextMuted = Color.FromArgb(110, 120, 130);
        private static readonly Color RedBtn = Color.FromArgb(180, 30, 30);

        // Controls
        private ComboBox _cboProvider;
        /// <summary>
        /// Holds sheet-qualified address strings such as "Sheet1!A1:D15"; ReadRanges treats the
        /// first entry as the source of column headers and column count.
        /// </summary>
        private ListBox _lstRanges;
        private TextBox _txtPrompt;
        private ComboBox _cboTone;
        private ComboBox _cboStyle;
        /// <summary>
        /// Save path box; while its text is the greyed placeholder, GetVal returns an empty string,
        /// so validation rejects it.
        /// </summary>
        private TextBox _txtOutput;
        /// <summary>
        /// Items are DeckColourScheme objects rather than strings, which is why it is owner-drawn
        /// and why the generate handlers cast SelectedItem.
        /// </summary>
        private ComboBox _cboScheme;
        /// <summary>
        /// Only this button is toggled by SetBusy; the deck button is a local in BuildUI and has no
        /// field.
        /// </summary>
        private Button _btnGenerate;
        private Label _lblStatus;
        private ProgressBar _progress;

        /// <summary>
        /// Host Excel instance, used for the range picker and for resolving the listed addresses
        /// back into ranges.
        /// </summary>
        private readonly Excel.Application _excel;

        /// <summary>
        /// Takes the running Excel application; provider auto-selection is deferred to Load so it
        /// runs after BuildUI has filled the provider combo.
        /// </summary>
        public AiPptExportForm(Excel.Application excelApp)
        {
            _excel = excelApp;
            Text = "XL++ AI PowerPoint Export";
            Size = new Size(780, 630);
            MinimumSize = new Size(780, 630);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = White;
            Font = new Font("Segoe UI", 10);
            BuildUI();
            Load += (s, e) => AutoSelectProvider();
        }

        /// <summary>
        /// Lays out three docked panels (header, footer, fill body) and positions body controls by
        /// hand with a running curY offset, so inserting a row means shifting every later curY
        /// step.
        /// </summary>
        private void BuildUI()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = GreenDark };
            header.Paint += (s, e) =>
            {
                // Paints a horizontal gradient over the whole header on each repaint, covering the
                // flat BackColor.
                using (var br = new LinearGradientBrush(header.ClientRectangle,
                    Color.FromArgb(33, 125, 75), GreenDark, LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(br, header.ClientRectangle);
            };
            header.Controls.Add(new Label
            {
                Text = "✦  XL++ AI PowerPoint Export",
                ForeColor = White,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(18, 11),
                AutoSize = true,
                BackColor = Color.Transparent
            });
            Controls.Add(header);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                BackColor = GreyBg
            };
            // Draws a one-pixel separator along the footer's top edge.
            footer.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(GreyLine), 0, 0, footer.Width, 0);

            var btnClose = new Button
            {
                Text = "Close",
                Location = new Point(14, 13),
                Size = new Size(80, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = TextDark,
                Font = new Font("Segoe UI", 9)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            // Kept as a field so SetBusy can disable it while a slide request is in flight.
            _btnGenerate = new Button
            {
                Text = "✦  Generate Slide",
                Location = new Point(396, 13),
                Size = new Size(170, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = TextDark,
                Font = new Font("Segoe UI", 9)
            };
            _btnGenerate.FlatAppearance.BorderSize = 0;
            _btnGenerate.Click += OnGenerateClick;

            var btnGenerateDeck = new Button
            {
                Text = "✦  Generate Deck",
                Location = new Point(578, 13),
                Size = new Size(170, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = GreenDark,
                ForeColor = White,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnGenerateDeck.FlatAppearance.BorderSize = 0;
            btnGenerateDeck.Click += OnGenerateDeckClick;

            footer.Controls.Add(btnClose);
            footer.Controls.Add(_btnGenerate);
            footer.Controls.Add(btnGenerateDeck);
            Controls.Add(footer);

            var body = new Panel { Dock = DockStyle.Fill, BackColor = White, Padding = new Padding(0) };
            // Labels start at MARGIN and inputs at CTRL_X; CTRL_W is the full input width that row
            // controls and dividers are sized from.
            int MARGIN = 28;
            int CTRL_X = 160;
            int CTRL_W = 564;
            int curY = 20;

            AddSectionLabel(body, "DATA SOURCE", MARGIN, curY);
            curY += 28;
            AddFieldLabel(body, "AI Provider", MARGIN, curY + 5);
            // Item order here matches the preference order in AutoSelectProvider, and the
            // displayed text is passed straight through as the provider name.
            _cboProvider = MakeCombo(body, CTRL_X, curY, 200, new[] { "Claude", "OpenAI", "Gemini" });
            curY += 42;
            AddFieldLabel(body, "Data Ranges", MARGIN, curY + 5);
            // The list is narrower than CTRL_W by 122 pixels to leave room for the Add and Remove
            // buttons stacked to its right.
            _lstRanges = new ListBox
            {
                Location = new Point(CTRL_X, curY),
                Size = new Size(CTRL_W - 122, 60),
                Font = new Font("Segoe UI", 9.5f),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = GreyBg,
                ForeColor = TextDark,
                SelectionMode = SelectionMode.One
            };
            body.Controls.Add(_lstRanges);
            // Placed at CTRL_X + CTRL_W - 114, the right edge of the input column, with Remove 32
            // pixels below it.
            var btnAdd = MakeBtn("+ Add Range", CTRL_X + CTRL_W - 114, curY, 112, 28, GreenDark, White);
            btnAdd.Font = new Font("Segoe UI", 9);
            btnAdd.Click += OnPickRange;
            body.Controls.Add(btnAdd);
            var btnRem = MakeBtn("Remove", CTRL_X + CTRL_W - 114, curY + 32, 112, 28, RedBtn, White);
            btnRem.Font = new Font("Segoe UI", 9);
            // Removes only the selected address; with nothing selected (index -1) the click does
            // nothing.
            btnRem.Click += (s, e) => { if (_lstRanges.SelectedIndex >= 0) _lstRanges.Items.RemoveAt(_lstRanges.SelectedIndex); };
            body.Controls.Add(btnRem);
            // 92 covers the 60-pixel list plus the spacing before the next section.
            curY += 92;

            // Divider width CTRL_W + CTRL_X - MARGIN spans from the label column to the right edge
            // of the inputs: 564 + 160 - 28 = 696 pixels.
            AddDivider(body, MARGIN, curY, CTRL_W + CTRL_X - MARGIN);
            curY += 20;
            AddSectionLabel(body, "SLIDE CONTENT", MARGIN, curY);
            curY += 28;
            AddFieldLabel(body, "Describe slide", MARGIN, curY + 5);
            _txtPrompt = new TextBox
            {
                Location = new Point(CTRL_X, curY),
                Size = new Size(CTRL_W, 28),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10),
                BackColor = GreyBg,
                ForeColor = TextMuted
            };
            // Placeholder text; the muted foreground colour, not the text itself, is what GetVal
            // and the focus handlers use to recognise it.
            _txtPrompt.Text = "e.g. Q1 sales summary for board meeting — highlight top category";
            // On focus, clears the box only while it shows the placeholder, so typed text survives
            // repeated focus changes.
            _txtPrompt.GotFocus += (s, e) => { if (_txtPrompt.ForeColor == TextMuted) { _txtPrompt.Text = ""; _txtPrompt.ForeColor = TextDark; } };
            // On leaving an empty or whitespace-only box, restores the placeholder and muted
            // colour, which makes GetVal treat it as empty again.
            _txtPrompt.LostFocus += (s, e) => { if (string.IsNullOrWhiteSpace(_txtPrompt.Text)) { _txtPrompt.Text = "e.g. Q1 sales summary for board meeting — highlight top category"; _txtPrompt.ForeColor = TextMuted; } };
            body.Controls.Add(_txtPrompt);
            curY += 42;

            AddFieldLabel(body, "Tone", MARGIN, curY + 5);
            _cboTone = MakeCombo(body, CTRL_X, curY, 180, new[] { "Executive", "Operational", "Detailed" });
            AddFieldLabel(body, "Theme", CTRL_X + 196, curY + 5);
            // Theme choice is lower-cased before it is passed to the slide builder, so "Dark"
            // arrives as "dark".
            _cboStyle = MakeCombo(body, CTRL_X + 256, curY, 120, new[] { "Light", "Dark" });
            curY += 42;

            AddDivider(body, MARGIN, curY, CTRL_W + CTRL_X - MARGIN);
            curY += 20;
            AddSectionLabel(body, "OUTPUT", MARGIN, curY);
            curY += 28;
            AddFieldLabel(body, "Save to", MARGIN, curY + 5);
            _txtOutput = new TextBox
            {
                Location = new Point(CTRL_X, curY),
                Size = new Size(CTRL_W - 110, 28),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10),
                BackColor = GreyBg,
                ForeColor = TextMuted
            };
            // Verbatim string, so the doubled backslashes show literally in the placeholder.
            _txtOutput.Text = @"C:\\...\\output.pptx";
            _txtOutput.GotFocus += (s, e) => { if (_txtOutput.ForeColor == TextMuted) { _txtOutput.Text = ""; _txtOutput.ForeColor = TextDark; } };
            _txtOutput.LostFocus += (s, e) => { if (string.IsNullOrWhiteSpace(_txtOutput.Text)) { _txtOutput.Text = @"C:\\...\\output.pptx"; _txtOutput.ForeColor = TextMuted; } };
            body.Controls.Add(_txtOutput);
            var btnBrowse = MakeBtn("Browse...", CTRL_X + CTRL_W - 102, curY, 100, 28, GreenDark, White);
            btnBrowse.Click += OnBrowseOutput;
            body.Controls.Add(btnBrowse);
            curY += 42;

            AddFieldLabel(body, "Colour Scheme", MARGIN, curY + 5);
            // Owner-drawn with fixed 26-pixel items so each entry has room for a 16-pixel swatch
            // beside the name.
            _cboScheme = new ComboBox
            {
                Location = new Point(CTRL_X, curY),
                Size = new Size(240, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10),
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 26
            };
            foreach (var scheme in DeckColourScheme.All) _cboScheme.Items.Add(scheme);
            // Selecting index 0 assumes DeckColourScheme.All is not empty; with no schemes this
            // assignment would throw during construction.
            _cboScheme.SelectedIndex = 0;
            _cboScheme.DrawItem += OnDrawSchemeItem;
            body.Controls.Add(_cboScheme);
            curY += 42;

            var hint = new Panel { Location = new Point(MARGIN, curY), Size = new Size(CTRL_W + CTRL_X - MARGIN, 50), BackColor = GreenLight };
            hint.Paint += (s, e) => e.Graphics.DrawRectangle(new Pen(GreenBord), 0, 0, hint.Width - 1, hint.Height - 1);
            var hintLbl = new Label
            {
                Text = "✦  AI analyses your data, picks the best chart, writes insight bullets, and produces a gold-standard branded slide or full deck.",
                ForeColor = GreenDark,
                Font = new Font("Segoe UI", 9),
                Location = new Point(10, 8),
                Size = new Size(CTRL_W + CTRL_X - MARGIN - 20, 36),
                AutoSize = false
            };
            hint.Controls.Add(hintLbl);
            body.Controls.Add(hint);
            curY += 60;

            // Marquee bar stays hidden until SetBusy shows it, since the AI calls report no
            // progress amount.
            _progress = new ProgressBar
            {
                Location = new Point(MARGIN, curY),
                Size = new Size(CTRL_W + CTRL_X - MARGIN, 4),
                Style = ProgressBarStyle.Marquee,
                Visible = false
            };
            body.Controls.Add(_progress);
            // Status line shared by validation messages, busy text and final results; SetBusy and
            // ShowStatus each set both colour and text.
            _lblStatus = new Label
            {
                Location = new Point(MARGIN, curY + 8),
                Size = new Size(CTRL_W + CTRL_X - MARGIN, 20),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 9),
                Text = ""
            };
            body.Controls.Add(_lblStatus);

            Controls.Add(body);
            body.BringToFront();   // docked last, so the Fill body takes the space the header and footer leave
        }

        /// <summary>
        /// Draws each scheme entry as a colour swatch taken from HeaderHex followed by the scheme
        /// name.
        /// </summary>
        private void OnDrawSchemeItem(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when there is no item to draw, such as the empty edit area; indexing
            // Items then would throw.
            if (e.Index < 0) return;

            e.DrawBackground();
            var scheme = (DeckColourScheme)_cboScheme.Items[e.Index];

            // Draw color swatch
            var swatchRect = new Rectangle(e.Bounds.X + 5, e.Bounds.Y + 5, 16, 16);
            try
            {
                // Reads HeaderHex as six hex digits in RR GG BB order; for example "FF8000" gives
                // r=255, g=128, b=0.
                int r = Convert.ToInt32(scheme.HeaderHex.Substring(0, 2), 16);
                int g = Convert.ToInt32(scheme.HeaderHex.Substring(2, 2), 16);
                int b = Convert.ToInt32(scheme.HeaderHex.Substring(4, 2), 16);
                using (var brush = new SolidBrush(Color.FromArgb(r, g, b)))
                {
                    e.Graphics.FillRectangle(brush, swatchRect);
                }
            }
            catch { /* Fallback if hex is invalid */ }
            e.Graphics.DrawRectangle(Pens.LightGray, swatchRect);

            // Draw scheme name
            using (var brush = new SolidBrush(e.ForeColor))
            {
                // Falls back to the form font if the event supplies none, and offsets the text 28
                // pixels to clear the swatch.
                e.Graphics.DrawString(scheme.Name, e.Font ?? this.Font, brush, e.Bounds.X + 28, e.Bounds.Y + 5);
            }

            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Small bold green caps-style heading for each section.
        /// </summary>
        private void AddSectionLabel(Panel p, string text, int x, int y)
            => p.Controls.Add(new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = GreenDark
            });

        /// <summary>
        /// Appends the colon so callers pass bare field names.
        /// </summary>
        private void AddFieldLabel(Panel p, string text, int x, int y)
            => p.Controls.Add(new Label
            {
                Text = text + ":",
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 9.5f)
            });

        private void AddDivider(Panel p, int x, int y, int w)
        {
            var d = new Panel { Location = new Point(x, y), Size = new Size(w, 1), BackColor = GreyLine };
            p.Controls.Add(d);
        }

        /// <summary>
        /// Returns the button without adding it, so callers set extra properties and add it to a
        /// panel themselves.
        /// </summary>
        private Button MakeBtn(string text, int x, int y, int w, int h, Color bg, Color fg)
            => new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                BackColor = bg,
                ForeColor = fg,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };

        /// <summary>
        /// Unlike MakeBtn, adds the combo to the panel and preselects the first item, so
        /// SelectedIndex is never -1 for these combos.
        /// </summary>
        private ComboBox MakeCombo(Panel p, int x, int y, int w, string[] items)
        {
            var cb = new ComboBox
            {
                Location = new Point(x, y),
                Size = new Size(w, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10),
                BackColor = GreyBg
            };
            cb.Items.AddRange(items);
            cb.SelectedIndex = 0;
            p.Controls.Add(cb);
            return cb;
        }

        /// <summary>
        /// Selects the first provider in fixed preference order that has a key, so a user with only
        /// an OpenAI key starts on OpenAI instead of Claude.
        /// </summary>
        private void AutoSelectProvider()
        {
            var order = new[] { "Claude", "OpenAI", "Gemini" };
            foreach (var p in order)
                if (!string.IsNullOrEmpty(GetApiKey(p)))
                {
                    for (int i = 0; i < _cboProvider.Items.Count; i++)
                        if (_cboProvider.Items[i].ToString() == p)
                        {
                            _cboProvider.SelectedIndex = i;
                            return;
                        }

                    // A key was found but no combo item matched the name, so the search stops and
                    // the current selection is kept rather than trying later providers.
                    return;
                }
            // No key found — user will see the error dialog on Generate
        }

        /// <summary>
        /// Opens Excel's range picker and adds the chosen range's sheet-qualified address to the
        /// list, skipping exact duplicates.
        /// </summary>
        private void OnPickRange(object sender, EventArgs e)
        {
            try
            {
                // Type 8 makes Excel's InputBox return a Range; on Cancel it returns False, which
                // the as-cast turns into null.
                var picked = _excel.InputBox(
                    "Select a data range (include header row). Add multiple ranges for richer AI analysis.",
                    "XL++ — Select Data Range",
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, (object)8) as Excel.Range;
                if (picked == null) return;

                // Strip workbook name, keep the sheet-qualified address, e.g. "Sheet1!A1:D15"
                string addr = picked.Address[false, false, Excel.XlReferenceStyle.xlA1, true];
                // Everything up to the closing bracket is the workbook part; for
                // "[Book1]Sheet1!A1:D15" this leaves "Sheet1!A1:D15".
                int bookEnd = addr.LastIndexOf(']');
                if (bookEnd >= 0) addr = addr.Substring(bookEnd + 1);
                // A quoted external address like "'[My Book]My Sheet'!A1:B5" loses its opening
                // quote with the workbook part, leaving "My Sheet'!A1:B5"; the quote is put back
                // so the address parses again later.
                if (addr.Length > 0 && addr[0] != '\'' && addr.Contains("'!")) addr = "'" + addr;

                // Contains compares strings exactly, so the same range picked twice is stored
                // once.
                if (!_lstRanges.Items.Contains(addr))
                    _lstRanges.Items.Add(addr);
            }
            catch { }
        }

        /// <summary>
        /// Lets the user pick a .pptx path, suggesting a timestamped name such as
        /// XLPlusPlus_AI_20240101_0930.pptx.
        /// </summary>
        private void OnBrowseOutput(object sender, EventArgs e)
        {
            using (var dlg = new System.Windows.Forms.SaveFileDialog())
            {
                dlg.Title = "Save AI-Generated PowerPoint";
                dlg.Filter = "PowerPoint Files (*.pptx)|*.pptx";
                dlg.DefaultExt = "pptx";
                dlg.FileName = $"XLPlusPlus_AI_{DateTime.Now:yyyyMMdd_HHmm}.pptx";
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // Colour must switch before the text is set, otherwise GetVal would still see the
                // muted placeholder colour and return an empty path.
                _txtOutput.ForeColor = TextDark;
                _txtOutput.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Validates inputs on the UI thread, reads the ranges, then requests a slide spec and
        /// builds the .pptx on a worker task.
        /// </summary>
        private async void OnGenerateClick(object sender, EventArgs e)
        {
            string prompt = GetVal(_txtPrompt);
            string outPath = GetVal(_txtOutput);
            // Checks run in order of ranges, description, save path, then API key, and only the
            // first failure is reported.
            if (_lstRanges.Items.Count == 0)
            {
                ShowStatus("Please add at least one data range", true);
                return;
            }

            if (string.IsNullOrWhiteSpace(prompt))
            {
                ShowStatus("Please describe the slide", true);
                return;
            }

            if (string.IsNullOrWhiteSpace(outPath))
            {
                ShowStatus("Please choose a save location", true);
                return;
            }

            string provider = _cboProvider.Text;
            string apiKey = GetApiKey(provider);
            string tone = _cboTone.Text;
            // Lower-cased so the builder receives "light" or "dark".
            string style = _cboStyle.Text.ToLower();
            if (string.IsNullOrEmpty(apiKey))
            {
                ShowApiKeyError(provider);
                return;
            }

            // Range values are read here, before Task.Run, so the Excel calls stay on the UI
            // thread; a null grid means the read failed or the first range has no data row.
            var (data, headers) = ReadRanges();
            if (data == null)
            {
                MessageBox.Show("Could not read the selected range.", "XL++ AI PPT",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true, "AI is designing your slide...");
            // Tone is folded into the prompt text instead of being passed separately, e.g. "Q1
            // sales [Tone: Executive]".
            string enrichedPrompt = $"{prompt} [Tone: {tone}]";
            // The scheme is captured on the UI thread because the worker must not touch the combo;
            // All[0] is the fallback when nothing is selected.
            var selectedScheme = _cboScheme != null && _cboScheme.SelectedIndex >= 0
                ? (DeckColourScheme)_cboScheme.SelectedItem
                : DeckColourScheme.All[0];

            // Exceptions are caught inside the task, so awaiting it never throws into this async
            // void handler.
            await Task.Run(async () =>
            {
                try
                {
                    var spec = await AiPptService.GenerateSpecAsync(enrichedPrompt, data, headers, provider, apiKey);
                    // Posts the status change while the file build keeps running on the worker
                    // thread.
                    SafeBeginInvoke((Action)(() => SetBusy(true, "Building slide...")));
                    AiPptService.BuildPptx(spec, data, headers, outPath, style, selectedScheme);

                    SafeBeginInvoke((Action)(() =>
                    {
                        SetBusy(false, "");
                        ShowStatus($"✓ Slide saved — {Path.GetFileName(outPath)}", false);
                        // The message box is shown from the posted UI callback, so it belongs to
                        // the form's thread; Yes opens the saved file with its associated program.
                        if (MessageBox.Show(
                            $"Slide generated!\n\nHeadline: \"{spec.Headline}\"\n\nOpen now?",
                            "XL++ AI PPT", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            System.Diagnostics.Process.Start(outPath);
                    }));
                }
                catch (Exception ex)
                {
                    // Any failure from spec generation or the build shows its message in the
                    // status line and clears the busy state.
                    SafeBeginInvoke((Action)(() =>
                    {
                        SetBusy(false, "");
                        ShowStatus($"Error: {ex.Message}", true);
                    }));
                }
            });
        }

        /// <summary>
        /// Same validation and range read as the single-slide handler, but requests a deck plan and
        /// opens a review form with it instead of writing a file here.
        /// </summary>
        private async void OnGenerateDeckClick(object sender, EventArgs e)
        {
            string prompt = GetVal(_txtPrompt);
            string outPath = GetVal(_txtOutput);
            if (_lstRanges.Items.Count == 0)
            {
                ShowStatus("Please add at least one data range", true);
                return;
            }

            if (string.IsNullOrWhiteSpace(prompt))
            {
                ShowStatus("Please describe the deck", true);
                return;
            }

            if (string.IsNullOrWhiteSpace(outPath))
            {
                ShowStatus("Please choose a save location", true);
                return;
            }

            // No theme or colour scheme is read for this path; only provider, key and tone travel
            // with the prompt.
            string provider = _cboProvider.Text;
            string apiKey = GetApiKey(provider);
            string tone = _cboTone.Text;
            if (string.IsNullOrEmpty(apiKey))
            {
                ShowApiKeyError(provider);
                return;
            }

            var (data, headers) = ReadRanges();
            if (data == null)
            {
                MessageBox.Show("Could not read the selected range.", "XL++ AI Deck",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetBusy(true, "AI is planning your deck...");
            string enrichedPrompt = $"{prompt} [Tone: {tone}]";
            await Task.Run(async () =>
            {
                try
                {
                    var plan = await AiDeckService.GenerateDeckPlanAsync(enrichedPrompt, data, headers, provider, apiKey);

                    // The review dialog is created and shown from the UI thread, modal to this
                    // form, and receives the same data, output path and key.
                    SafeBeginInvoke((Action)(() =>
                    {
                        SetBusy(false, "");
                        var reviewForm = new AiDeckPlanForm(plan, data, headers, outPath, provider, apiKey);
                        reviewForm.ShowDialog(this);
                    }));
                }
                catch (Exception ex)
                {
                    SafeBeginInvoke((Action)(() =>
                    {
                        SetBusy(false, "");
                        ShowStatus($"Error: {ex.Message}", true);
                    }));
                }
            });
        }

        /// <summary>
        /// Posts work to the UI thread, dropping it when the form is closed or has no handle yet,
        /// as happens if the user closes the dialog mid-request.
        /// </summary>
        private void SafeBeginInvoke(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            // The form can be disposed between the check and the call; BeginInvoke then throws
            // InvalidOperationException, which is swallowed.
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Returns an empty string for a box still showing its muted placeholder, otherwise the
        /// trimmed text.
        /// </summary>
        private string GetVal(TextBox tb)
        {
            if (tb.ForeColor == TextMuted) return "";
            return tb.Text.Trim();
        }

        /// <summary>
        /// Resets the status to the muted colour; passing busy=false with an empty message clears
        /// the line.
        /// </summary>
        private void SetBusy(bool busy, string msg = "")
        {
            _btnGenerate.Enabled = !busy;
            _progress.Visible = busy;
            _lblStatus.ForeColor = TextMuted;
            _lblStatus.Text = msg;
        }

        private void ShowStatus(string msg, bool isError)
        {
            // Red for errors, matching RedBtn, and dark green for success.
            _lblStatus.ForeColor = isError ? Color.FromArgb(180, 30, 30) : GreenDark;
            _lblStatus.Text = msg;
        }

        /// <summary>
        /// Explains the missing key and lists which providers do have keys, so the user can switch
        /// providers.
        /// </summary>
        private void ShowApiKeyError(string provider)
        {
            var available = new List<string>();
            foreach (var p in new[] { "Claude", "OpenAI", "Gemini" })
                if (!string.IsNullOrEmpty(GetApiKey(p))) available.Add(p);
            string hint = available.Count > 0
                ? $"Keys found for: {string.Join(", ", available)}\nSelect one of those from the AI Provider dropdown."
                : "No API keys found. Go to XL++ → AI Settings.";
            MessageBox.Show($"No API key for {provider}.\n\n{hint}",
                "XL++ AI PPT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Reads all listed ranges into one string grid, taking headers and column count from the
        /// first range and skipping each range's first row as its header.
        /// </summary>
        private (string[,] data, string[] headers) ReadRanges()
        {
            try
            {
                var ranges = new List<string>();
                foreach (var i in _lstRanges.Items) ranges.Add(i.ToString());
                if (ranges.Count == 0) return (null, null);

                // The first range needs a header row plus at least one data row; a single-row
                // range makes the whole read fail.
                var firstSel = (Excel.Range)_excel.ActiveWorkbook.Application.Range[ranges[0], Type.Missing];
                int cols = firstSel.Columns.Count;
                if (firstSel.Rows.Count < 2) return (null, null);

                // Read headers from the first range only
                string[] headers = new string[cols];
                for (int c = 1; c <= cols; c++)
                    headers[c - 1] = (string)((dynamic)firstSel.Cells[1, c])?.Value2?.ToString() ?? $"Col{c}";

                // Sums data rows across ranges; for A1:D15 and F1:H6 this is 14 + 5 = 19 rows,
                // with 4 columns from the first range.
                int totalDataRows = 0;
                foreach (var r in ranges)
                {
                    var rSel = (Excel.Range)_excel.ActiveWorkbook.Application.Range[r, Type.Missing];
                    if (rSel.Rows.Count > 1) totalDataRows += rSel.Rows.Count - 1;
                }

                string[,] data = new string[totalDataRows, cols];
                int currentRow = 0;

                // Read data from all ranges
                foreach (var r in ranges)
                {
                    var rSel = (Excel.Range)_excel.Range[r, Type.Missing];
                    // Extra columns in later ranges are cut to the first range's width; narrower
                    // ranges leave their missing cells null, so in the example above column 4 of
                    // rows 15 to 19 stays null.
                    int rCols = Math.Min(rSel.Columns.Count, cols);
                    for (int row = 2; row <= rSel.Rows.Count; row++)
                    {
                        for (int c = 1; c <= rCols; c++)
                        {
                            // Empty cells become empty strings; other values use Value2's text
                            // form.
                            data[currentRow, c - 1] = (string)((dynamic)rSel.Cells[row, c])?.Value2?.ToString() ?? "";
                        }
                        currentRow++;
                    }
                }
                return (data, headers);
            }
            catch { return (null, null); }
        }

        /// <summary>
        /// Finds the key for a provider, checking its environment variable first and then a value
        /// under HKCU\Software\XLPlusPlus; unknown names give null.
        /// </summary>
        private string GetApiKey(string provider)
        {
            try
            {
                string env = provider == "Claude" ? "ANTHROPIC_API_KEY"
                           : provider == "OpenAI" ? "OPENAI_API_KEY"
                           : provider == "Gemini" ? "GEMINI_API_KEY" : null;
                if (env != null)
                {
                    string e = Environment.GetEnvironmentVariable(env);
                    // A non-empty environment variable wins, so it overrides any stored registry
                    // value.
                    if (!string.IsNullOrEmpty(e)) return e;
                }
                string regKey = provider == "Claude" ? "AnthropicApiKey"
                              : provider == "OpenAI" ? "OpenAiApiKey"
                              : provider == "Gemini" ? "GeminiApiKey" : null;
                if (regKey != null)
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\XLPlusPlus"))
                        return k?.GetValue(regKey)?.ToString();
                }
            }
            catch { }
            return null;
        }
    }
}
