/*
 * Wraps a caller-supplied WPF query panel in a resizable WinForms dialog, using an ElementHost
 * that fills the window, and forwards saved queries to the panel for preloading.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using XLRaterContracts.Models.Sql;
using XLRaterUI.Panels;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Advanced SQL dialog.
    /// DuckDbQueryPanel is hosted in a non-dockable floating dialog.
    /// </summary>
    public sealed class AdvancedSqlForm : Form
    {
        private readonly DuckDbQueryPanel _panel;

        public AdvancedSqlForm(DuckDbQueryPanel panel)
        {
            // The panel is required because both the host and Preload use it; a null argument
            // throws here instead of failing later.
            _panel = panel ?? throw new ArgumentNullException(nameof(panel));

            Text = "XL++ Advanced SQL";
            Size = new Size(1100, 750);
            MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;

            var host = new ElementHost
            {
                Child = _panel,
                Dock = DockStyle.Fill
            };
            Controls.Add(host);
        }

        public void Preload(SavedQuery query)
        {
            // A null query is ignored, leaving the panel's current contents as they are.
            if (query == null) return;
            _panel.Preload(query);
        }
    }
}
