/*
 * A hidden-on-close WinForms window that embeds the WPF DeduplicatePanel through an ElementHost.
 * Callers set the panel's data through BindViewModel, and the same instance can be shown again
 * after the user closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using XLRaterUI.Panels;
using XLRaterUI.ViewModels;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Remove Duplicates window.
    ///
    /// SIZING (WinForms):
    ///   Size          — opens at 900 × 600.
    ///   MinimumSize   — can be shrunk to 600 × 400.
    ///   StartPosition — opens centered on screen.
    /// </summary>
    public sealed class DeduplicateForm : Form
    {
        /// <summary>
        /// Created once in the constructor and kept for the life of the form. Its DataContext is
        /// the only thing that BindViewModel changes.
        /// </summary>
        private readonly DeduplicatePanel _panel;
        private readonly ElementHost      _host;

        public DeduplicateForm()
        {
            Text             = "XL++ Remove Duplicates";
            Size             = new Size(900, 600);
            MinimumSize      = new Size(600, 400);
            StartPosition    = FormStartPosition.CenterScreen;
            FormBorderStyle  = FormBorderStyle.Sizable;
            ShowInTaskbar    = false;

            _panel = new DeduplicatePanel();

            _host = new ElementHost
            {
                Child = _panel,
                Dock  = DockStyle.Fill,
            };

            Controls.Add(_host);
        }

        // ── Public API ────────────────────────────────────────────────────

        public void BindViewModel(DeduplicatePanelVM vm)
        {
            // Marshals onto the form's UI thread when called from another thread, because the
            // hosted WPF panel belongs to that thread.
            if (InvokeRequired)
                Invoke(new Action(() => _panel.DataContext = vm));
            else
                _panel.DataContext = vm;
        }

        // ── OnFormClosing ─────────────────────────────────────────────────

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the form, so it can be reshown with its state intact. Closes
            // for other reasons, such as application exit, go through normally and dispose the
            // form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                base.OnFormClosing(e);
            }
        }
    }
}
