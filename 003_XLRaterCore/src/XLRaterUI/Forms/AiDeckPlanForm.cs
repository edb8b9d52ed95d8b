/*
 * Lets the user review and edit a slide plan before a deck is built. The list box mirrors
 * _plan.Slides: each move, remove or add first edits that list, then rebuilds the box through
 * RefreshList, so list indexes and plan indexes stay aligned. An owner-drawn scheme combo shows
 * colour swatches and drives a three-card preview painted from the chosen scheme's hex colours.
 * Generate runs AiDeckService.BuildDeck off the UI thread with the plan, grid data and scheme,
 * offers to open the output and then closes the form; on failure it reports the error and
 * re-enables the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using XLRaterCore.AI;
using System.Diagnostics;
using Label = System.Windows.Forms.Label;

namespace XLRaterUI.Forms
{
    public class AiDeckPlanForm : Form
    {
        /// <summary>
        /// Edited in place by the move, remove and add handlers, and the same object is handed to
        /// BuildDeck, so the caller's plan also carries the user's edits.
        /// </summary>
        private readonly AiDeckPlan      _plan;
        /// <summary>
        /// Grid data, headers and output path are only passed through to BuildDeck.
        /// </summary>
        private readonly string[,]       _data;
        private readonly string[]        _headers;
        private readonly string          _outputPath;
        private readonly string          _provider;
        private readonly string          _apiKey;

        /// <summary>
        /// Each item is the label of the plan slide at the same index, and the handlers use
        /// SelectedIndex directly as a plan index.
        /// </summary>
        private readonly ListBox         _lstSlides;
        private readonly ComboBox        _cboAddType;
        private readonly Label           _lblDeckTitle;
        private readonly Label           _lblStatus;
        private readonly Button          _btnGenerate;
        private readonly ComboBox        _cboScheme;
        private readonly Panel           _schemePreview;

        // ══════════════════════════════════════════════════════════════════════
        public AiDeckPlanForm(
            AiDeckPlan plan, string[,] data, string[] headers,
            string outputPath, string provider, string apiKey)
        {
            _plan       = plan;
            _data       = data;
            _headers    = headers;
            _outputPath = outputPath;
            _provider   = provider;
            _apiKey     = apiKey;

            // MinimumSize equals Size and the border is FixedDialog, so the absolute control
            // coordinates below always fit the client area.
            Text            = "XL++ AI Deck Plan";
            Size            = new Size(820, 680);
            MinimumSize     = new Size(820, 680);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = White;
            Font            = new Font("Segoe UI", 10f);

            // ── Header ────────────────────────────────────────────────────────
            var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Green };
            header.Controls.Add(new Label
            {
                Text      = "✦  XL++ AI Deck Plan — Review & Edit Before Generating",
                ForeColor = White,
                Font      = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location  = new Point(16, 16), AutoSize = true
            });
            Controls.Add(header);

            // ── Content ───────────────────────────────────────────────────────
            var body = new Panel { Dock = DockStyle.Fill, BackColor = White,
                Padding = new Padding(16) };

            _lblDeckTitle = new Label
            {
                Text      = $"Deck: {plan.DeckTitle}",
                Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Green,
                Location  = new Point(16, 16), Size = new Size(760, 28),
                AutoEllipsis = true
            };
            body.Controls.Add(_lblDeckTitle);

            // Colour scheme selector
            var lblScheme = new Label { Text = "Colour Scheme:",
                Location = new Point(16, 54), AutoSize = true,
                ForeColor = Color.FromArgb(50, 50, 50) };
            body.Controls.Add(lblScheme);

            _cboScheme = new ComboBox
            {
                Location        = new Point(140, 50),
                Size            = new Size(220, 28),
                DropDownStyle   = ComboBoxStyle.DropDownList,
                Font            = new Font("Segoe UI", 10f),
                DrawMode        = DrawMode.OwnerDrawFixed,
                ItemHeight      = 26
            };
            foreach (var sc in DeckColourScheme.All)
                _cboScheme.Items.Add(sc);
            // Requires DeckColourScheme.All to be non-empty, or setting index 0 throws; it is set
            // before the handlers are attached, so no change event fires here, and the preview
            // still paints this scheme on its first paint.
            _cboScheme.SelectedIndex = 0;
            _cboScheme.DrawItem              += OnDrawSchemeItem;
            // A selection change only invalidates the panel, because OnPaintSchemePreview reads
            // SelectedItem when it paints.
            _cboScheme.SelectedIndexChanged  += (s, e) => RefreshSchemePreview();
            body.Controls.Add(_cboScheme);

            // Colour swatch preview panel
            _schemePreview = new Panel
            {
                Location        = new Point(374, 48),
                Size            = new Size(400, 36),
                BackColor       = Grey
            };
            _schemePreview.Paint += OnPaintSchemePreview;
            body.Controls.Add(_schemePreview);

            var lblSlides = new Label { Text = "Slides — reorder with ↑↓, add/remove as needed:",
                Location = new Point(16, 98), AutoSize = true,
                ForeColor = Color.FromArgb(50, 50, 50) };
            body.Controls.Add(lblSlides);

            _lstSlides = new ListBox
            {
                Location   = new Point(16, 122),
                Size       = new Size(560, 380),
                Font       = new Font("Segoe UI", 10f),
                BorderStyle = BorderStyle.FixedSingle,
                SelectionMode = SelectionMode.One
            };
            foreach (var sl in plan.Slides)
                _lstSlides.Items.Add(SlideLabel(sl));
            body.Controls.Add(_lstSlides);

            // ── Side buttons ──────────────────────────────────────────────────
            int bx = 594, by = 122, bw = 180, bh = 36, gap = 46;

            AddSideBtn(body, bx, by,          bw, bh, "↑  Move Up",   OnMoveUp);
            AddSideBtn(body, bx, by + gap,     bw, bh, "↓  Move Down",  OnMoveDown);
            AddSideBtn(body, bx, by + gap * 2, bw, bh, "✖  Remove",    OnRemove,
                       Color.FromArgb(180, 30, 30));

            // Add new slide
            var lblAdd = new Label { Text = "Add slide type:",
                Location = new Point(bx, by + gap * 3 + 10),
                AutoSize = true, ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 9f) };
            body.Controls.Add(lblAdd);

            _cboAddType = new ComboBox
            {
                Location      = new Point(bx, by + gap * 3 + 30),
                Size          = new Size(bw, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font          = new Font("Segoe UI", 9f)
            };
            // Items are the enum names as strings, which OnAddSlide parses back into SlideType.
            foreach (SlideType st in Enum.GetValues(typeof(SlideType)))
                _cboAddType.Items.Add(st.ToString());
            // Preselects the fourth declared SlideType, which needs the enum to have at least four
            // values, or the assignment throws.
            _cboAddType.SelectedIndex = 3;
            body.Controls.Add(_cboAddType);

            AddSideBtn(body, bx, by + gap * 3 + 66, bw, bh, "✚  Add Slide", OnAddSlide);

            // Status label
            _lblStatus = new Label
            {
                Location  = new Point(16, 510), Size = new Size(760, 22),
                ForeColor = Color.FromArgb(100, 100, 100),
                Font      = new Font("Segoe UI", 9f),
                Text      = $"{plan.Slides.Count} slides planned · Select colour scheme · reorder if needed · then Generate"
            };
            body.Controls.Add(_lblStatus);

            Controls.Add(body);
            body.BringToFront();   // docked last, so the Fill body takes the space the header and footer leave

            // ── Footer ────────────────────────────────────────────────────────
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Grey };

            var btnCancel = new Button
            {
                Text = "Cancel", Size = new Size(100, 36),
                Location = new Point(16, 11),
                FlatStyle = FlatStyle.Flat, BackColor = White,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            btnCancel.Click += (s, e) => Close();

            _btnGenerate = new Button
            {
                Text      = "✦  Generate Full Deck",
                Size      = new Size(210, 36),
                Location  = new Point(594, 11),
                FlatStyle = FlatStyle.Flat, BackColor = Green,
                ForeColor = White,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            _btnGenerate.FlatAppearance.BorderSize = 0;
            _btnGenerate.Click += OnGenerateClick;

            footer.Controls.Add(btnCancel);
            footer.Controls.Add(_btnGenerate);
            // Added after the body, the footer sits behind it in z-order, so it is docked before
            // the Fill body and keeps its 58 px strip at the bottom.
            Controls.Add(footer);
        }

        // ── Colour scheme drawing helpers ─────────────────────────────────────

        /// <summary>Draw a colour swatch next to each item in the combo.</summary>
        private void OnDrawSchemeItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with index -1, for example for an empty edit portion, and
            // nothing is drawn then.
            if (e.Index < 0) return;
            e.DrawBackground();
            var sc   = (DeckColourScheme)_cboScheme.Items[e.Index];
            // A 16×16 swatch in the header colour sits 4 px in from the left; the scheme name
            // starts at x + 26, clear of the swatch and its border.
            var rcHdr = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 5, 16, 16);

            using (var b = new SolidBrush(ParseHex(sc.HeaderHex)))
                e.Graphics.FillRectangle(b, rcHdr);
            e.Graphics.DrawRectangle(Pens.LightGray, rcHdr);

            using (var b = new SolidBrush(e.ForeColor))
                e.Graphics.DrawString(sc.Name, e.Font, b,
                    e.Bounds.X + 26, e.Bounds.Y + 5);
            e.DrawFocusRectangle();
        }

        private void RefreshSchemePreview() => _schemePreview.Invalidate();

        /// <summary>
        /// Paint three miniature slides in the selected scheme:
        /// background + header bar + chart/KPI area + accent line
        /// </summary>
        private void OnPaintSchemePreview(object sender, PaintEventArgs e)
        {
            // With nothing selected the panel keeps only its grey background.
            if (_cboScheme.SelectedIndex < 0) return;
            var sc = (DeckColourScheme)_cboScheme.SelectedItem;
            Graphics g = e.Graphics;

            // 3 mini slide cards side by side
            Color hdr    = ParseHex(sc.HeaderHex);
            Color acc    = ParseHex(sc.AccentHex);
            Color bg     = ParseHex(sc.BgHex);
            Color cardBg = ParseHex(sc.CardBgHex);

            var labels = new[] { "TITLE", "CHART", "KPIs" };
            for (int k = 0; k < 3; k++)
            {
                // Cards are 128 px wide at a 132 px pitch, so x is 4, 136 and 268; the third card
                // ends at 396, inside the 400 px panel.
                int x = 4 + k * 132;
                // Slide background
                using (var b = new SolidBrush(bg)) g.FillRectangle(b, x, 2, 128, 32);
                g.DrawRectangle(Pens.LightGray, x, 2, 128, 32);
                // Header bar
                using (var b = new SolidBrush(hdr)) g.FillRectangle(b, x, 2, 128, 10);
                using (var b = new SolidBrush(Color.White))
                using (var f = new Font("Segoe UI", 6f, FontStyle.Bold))
                    g.DrawString(labels[k], f, b, x + 4, 3);
                // Card / chart area
                if (k == 1)
                {
                    // Mini chart bars
                    int[] bars = { 14, 10, 7, 4 };
                    // The bars are 14, 10, 7 and 4 px tall, and each top is placed at 34 − height
                    // − 2, so every bar rests on y 32 just above the accent line; the tallest
                    // spans y 18 to 32, below the header bar that ends at 12.
                    Color[] barC = { ParseHex(sc.HeaderHex), ParseHex(sc.AccentHex),
                                     ParseHex(sc.Accent2Hex), Color.LightGray };
                    for (int bi = 0; bi < 4; bi++)
                    {
                        using (var b = new SolidBrush(barC[bi]))
                            g.FillRectangle(b, x + 8 + bi * 16, 34 - bars[bi] - 2, 12, bars[bi]);
                    }
                }
                else if (k == 2)
                {
                    // Mini KPI rects
                    for (int ci = 0; ci < 3; ci++)
                    {
                        // Three 36 px tiles at a 40 px pitch start 6, 46 and 86 px into the card,
                        // so the last one ends at 122 of 128.
                        using (var b = new SolidBrush(cardBg))
                            g.FillRectangle(b, x + 6 + ci * 40, 16, 36, 14);
                    }
                }
                // Accent line at bottom
                using (var b = new SolidBrush(acc))
                    g.FillRectangle(b, x, 34, 128, 2);
            }
        }

        /// <summary>
        /// Reads the first six hex digits after any leading # as opaque RGB, so "#1D6F42" gives
        /// (29, 111, 66); later characters are ignored, and a null, short or non-hex string falls
        /// back to gray through the catch.
        /// </summary>
        private static Color ParseHex(string hex)
        {
            try
            {
                hex = hex.TrimStart('#');
                return Color.FromArgb(
                    Convert.ToInt32(hex.Substring(0,2),16),
                    Convert.ToInt32(hex.Substring(2,2),16),
                    Convert.ToInt32(hex.Substring(4,2),16));
            }
            catch { return Color.Gray; }
        }

        /// <summary>Pre-select scheme from the auto-detection result.</summary>
        public void PreSelectScheme(string schemeName)
        {
            // Matching is by exact, case-sensitive Name, and an unknown name leaves the current
            // selection unchanged.
            for (int i = 0; i < _cboScheme.Items.Count; i++)
            {
                var sc = _cboScheme.Items[i] as DeckColourScheme;
                if (sc != null && sc.Name == schemeName)
                { _cboScheme.SelectedIndex = i; RefreshSchemePreview(); return; }
            }
        }

        private static readonly Color Green  = Color.FromArgb(29,  111, 66);
        private static readonly Color GreenL = Color.FromArgb(232, 245, 238);
        private static readonly Color White  = Color.White;
        private static readonly Color Grey   = Color.FromArgb(245, 245, 245);

        // ── Helpers ───────────────────────────────────────────────────────────
        private static string SlideLabel(AiSlideSpec sl)
        {
            // Any SlideType not named in the chain gets the final fallback icon, and a null Title
            // shows as an empty string.
            string icon = sl.Type == SlideType.Title           ? "🎬" :
                          sl.Type == SlideType.ExecutiveSummary? "★"  :
                          sl.Type == SlideType.KpiDashboard    ? "📊" :
                          sl.Type == SlideType.Chart           ? "📈" :
                          sl.Type == SlideType.Insights        ? "✦"  :
                          sl.Type == SlideType.DataTable       ? "📋" :
                          sl.Type == SlideType.Comparison      ? "⇄"  : "📎";
            return $"  {icon}  [{sl.Type}]  {sl.Title ?? ""}";
        }

        private void OnMoveUp(object sender, EventArgs e)
        {
            int idx = _lstSlides.SelectedIndex;
            // Index 0 cannot move up, and -1 means nothing is selected.
            if (idx <= 0) return;
            var tmp = _plan.Slides[idx];
            _plan.Slides.RemoveAt(idx);
            // Removing and then inserting one place earlier swaps the slide with the one before
            // it; for example, index 2 in [A, B, C] gives [A, C, B] and the selection follows to
            // index 1.
            _plan.Slides.Insert(idx - 1, tmp);
            RefreshList(idx - 1);
        }

        private void OnMoveDown(object sender, EventArgs e)
        {
            int idx = _lstSlides.SelectedIndex;
            // The last slide, at Count − 1, cannot move down.
            if (idx < 0 || idx >= _plan.Slides.Count - 1) return;
            var tmp = _plan.Slides[idx];
            _plan.Slides.RemoveAt(idx);
            _plan.Slides.Insert(idx + 1, tmp);
            RefreshList(idx + 1);
        }

        private void OnRemove(object sender, EventArgs e)
        {
            int idx = _lstSlides.SelectedIndex;
            // The only remaining slide cannot be removed, so this handler never empties the plan.
            if (idx < 0 || _plan.Slides.Count <= 1) return;
            _plan.Slides.RemoveAt(idx);
            // The selection stays at the same position or moves back to the new last slide;
            // removing index 4 of 5 leaves 4 slides and selects index 3.
            RefreshList(Math.Min(idx, _plan.Slides.Count - 1));
        }

        private void OnAddSlide(object sender, EventArgs e)
        {
            if (_cboAddType.SelectedIndex < 0) return;
            // Parses the enum name shown in the combo back into its value; the title is just that
            // name followed by " Slide".
            var st = (SlideType)Enum.Parse(typeof(SlideType), _cboAddType.SelectedItem.ToString());
            var sl = new AiSlideSpec { Type = st, Title = st.ToString() + " Slide" };
            // Inserts right after the selected slide, or appends when nothing is selected; with
            // index 1 selected in a 3-slide plan, the new slide goes to index 2.
            int insertAt = _lstSlides.SelectedIndex >= 0
                         ? _lstSlides.SelectedIndex + 1
                         : _plan.Slides.Count;
            _plan.Slides.Insert(insertAt, sl);
            RefreshList(insertAt);
        }

        private void RefreshList(int selectIdx)
        {
            // Rebuilds every label from the plan after each edit, so the list order always matches
            // the plan; the range guard covers an empty plan and a stale index.
            _lstSlides.Items.Clear();
            foreach (var sl in _plan.Slides)
                _lstSlides.Items.Add(SlideLabel(sl));
            if (selectIdx >= 0 && selectIdx < _lstSlides.Items.Count)
                _lstSlides.SelectedIndex = selectIdx;
            // Replaces the initial instructions with a plain count once the user has edited the
            // plan.
            _lblStatus.Text = $"{_plan.Slides.Count} slides · ready to generate";
        }

        private async void OnGenerateClick(object sender, EventArgs e)
        {
            _btnGenerate.Enabled     = false;
            _lblStatus.ForeColor     = Color.FromArgb(100, 100, 100);
            _lblStatus.Text          = "Building deck — please wait...";
            // DoEvents lets the disabled button and the wait message paint before the build
            // starts.
            Application.DoEvents();

            try
            {
                // Falls back to the first scheme when nothing is selected.
                var scheme = _cboScheme.SelectedIndex >= 0
                    ? (DeckColourScheme)_cboScheme.SelectedItem
                    : DeckColourScheme.All[0];

                // BuildDeck runs on a thread-pool thread so the window keeps painting; await
                // resumes on the UI thread, so the controls below can be updated directly.
                await System.Threading.Tasks.Task.Run(() =>
                    AiDeckService.BuildDeck(_plan, _data, _headers, _outputPath, scheme, null, null, null));

                _lblStatus.ForeColor = Color.FromArgb(29, 111, 66);
                _lblStatus.Text      = $"✓ Deck generated — {System.IO.Path.GetFileName(_outputPath)}";

                var result2 = MessageBox.Show(
                    $"Full deck generated!\n\n" +
                    $"{_plan.Slides.Count} slides · {scheme.Name} scheme\n\n" +
                    $"Open now?",
                    "XL++ AI Deck", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result2 == DialogResult.Yes)
                    Process.Start(_outputPath);

                // The form closes only after a successful build, whether or not the file is
                // opened.
                Close();
            }
            catch (Exception ex)
            {
                // On failure the form stays open and the button is re-enabled, so the user can
                // adjust the plan or scheme and try again.
                _btnGenerate.Enabled = true;
                _lblStatus.ForeColor = Color.FromArgb(180, 30, 30);
                _lblStatus.Text      = "Error: " + ex.Message;
                MessageBox.Show("Failed to generate deck:\n\n" + ex.Message,
                    "XL++ AI Deck", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates a flat side button in the app's green unless bgOverride is given, as with the
        /// red Remove button, and wires handler to its Click event.
        /// </summary>
        private static void AddSideBtn(Panel parent,
            int x, int y, int w, int h, string text, EventHandler handler,
            Color? bgOverride = null)
        {
            var b = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                BackColor = bgOverride ?? Color.FromArgb(29, 111, 66),
                ForeColor = White, Font = new Font("Segoe UI", 9f)
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += handler;
            parent.Controls.Add(b);
        }
    }
}
