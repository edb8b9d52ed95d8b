/*
 * Shows past pivot runs in a read-only WinForms grid, one row per history entry. Each grid row's
 * Tag holds its index into the history list, and the Copy SQL button uses it to put that entry's
 * SQL on the clipboard. Clear History calls PivotHistoryStore.Clear and then empties the grid.
 * Rows are tinted green for "Success" and red for statuses that start with "Error".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using XLRaterCore.Pivot;

namespace XLRaterUI.Forms
{
    public sealed class PivotHistoryForm : Form
    {
        private readonly DataGridView _grid;
        private readonly List<PivotHistoryStore.PivotRunEntry> _history;

        public PivotHistoryForm(List<PivotHistoryStore.PivotRunEntry> history)
        {
            // A null history becomes an empty list, so the loops and index checks below need no
            // null test.
            _history = history ?? new List<PivotHistoryStore.PivotRunEntry>();

            Text = "XL++ Pivot History";
            Size = new Size(900, 500);
            MinimumSize = new Size(700, 350);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            Font = new Font("Segoe UI", 10F);

            // Header
            var headerStrip = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(33, 115, 70) };
            var headerLabel = new Label
            {
                Text = "Pivot Run History",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(12, 10)
            };
            var clearButton = new Button
            {
                Text = "Clear History",
                ForeColor = Color.White,
                BackColor = Color.FromArgb(29, 111, 66),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(110, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            clearButton.FlatAppearance.BorderSize = 0;
            // The strip is not laid out yet, so this uses the Panel's default width. The Top and
            // Right anchor then keeps the button at that distance from the right edge as the strip
            // resizes.
            clearButton.Location = new Point(headerStrip.Width - clearButton.Width - 16, 8);
            clearButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The lambda reads _grid, which is assigned later in this constructor; it runs only on
            // click, by which time the field is set. _history itself is not cleared.
            clearButton.Click += (s, e) =>
            {
                PivotHistoryStore.Clear();
                _grid.Rows.Clear();
            };
            headerStrip.Controls.Add(headerLabel);
            headerStrip.Controls.Add(clearButton);

            // Toolbar
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(240, 248, 244), Padding = new Padding(8, 6, 8, 0) };
            var copyButton = new Button
            {
                Text = "Copy SQL",
                Size = new Size(90, 26),
                Location = new Point(8, 5),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(33, 115, 70),
                FlatStyle = FlatStyle.Flat
            };
            copyButton.FlatAppearance.BorderColor = Color.FromArgb(198, 224, 180);
            copyButton.Click += (s, e) =>
            {
                if (_grid.SelectedRows.Count == 0) return;
                // Tag holds the history index set when rows are added. The range check stops an
                // out-of-range value from reaching the list.
                int idx = (int)_grid.SelectedRows[0].Tag;
                if (idx >= 0 && idx < _history.Count)
                {
                    string sql = _history[idx].Sql;
                    // Clipboard.SetText rejects null or empty text, so entries without SQL copy
                    // nothing.
                    if (!string.IsNullOrEmpty(sql))
                        Clipboard.SetText(sql);
                }
            };
            toolbar.Controls.Add(copyButton);

            // Grid
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                ColumnHeadersHeight = 30,
                Font = new Font("Segoe UI", 10F)
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(33, 115, 70);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            _grid.EnableHeadersVisualStyles = false;

            // FillWeight values are relative shares under Fill autosizing. These six sum to 100,
            // so AI Prompt gets about 28% of the width.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RanAt", HeaderText = "Ran At", FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Table", HeaderText = "Table", FillWeight = 16 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Prompt", HeaderText = "AI Prompt", FillWeight = 28 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Rows", HeaderText = "Rows", FillWeight = 8 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sheet", HeaderText = "Output Sheet", FillWeight = 14 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Status", FillWeight = 16 });

            foreach (var entry in _history)
            {
                // Rows.Add returns the new row's index, which equals the entry's position in
                // _history because nothing is sorted or removed during this loop. N0 adds group
                // separators, so 12345 shows as "12,345" under en-US.
                int r = _grid.Rows.Add(
                    entry.RanAt.ToString("dd/MM/yyyy HH:mm"),
                    entry.Table,
                    entry.AiPrompt,
                    entry.RowCount.ToString("N0"),
                    entry.OutputSheet,
                    entry.Status);
                _grid.Rows[r].Tag = r;
            }

            // Color rows
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // The comparison is case-sensitive: only exactly "Success", or text beginning with
                // "Error", is tinted. Any other status keeps the default background.
                string status = row.Cells["Status"].Value?.ToString() ?? "";
                if (status == "Success")
                    row.DefaultCellStyle.BackColor = Color.FromArgb(240, 248, 244);
                else if (status.StartsWith("Error"))
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 240, 240);
            }

            // Docked controls are laid out in reverse order of adding. Adding the Fill grid first
            // and the header last puts the header on top and the toolbar under it, and the grid
            // fills the rest.
            Controls.Add(_grid);
            Controls.Add(toolbar);
            Controls.Add(headerStrip);
        }
    }
}
