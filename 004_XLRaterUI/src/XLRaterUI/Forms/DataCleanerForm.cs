using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using XLRaterContracts.Models.Profiler;
using XLRaterUI.Panels;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Data Cleaner window.
    /// Uses ElementHost to embed the WPF DataCleanerPanel inside a WinForms window.
    ///
    /// SIZING (WinForms):
    ///   Size          — opens at 1200 × 700.
    ///   MinimumSize   — can be shrunk to 900 × 500.
    ///   StartPosition — opens centered on screen.
    ///
    /// CALLBACKS (passed on to the panel when the form loads):
    ///   GetPythonRunner        — provides the Python runner.
    ///   ApplyRequested         — called when the user applies a cleaning result.
    ///   ReloadProfileRequested — asks for the profile to be reloaded.
    /// </summary>
    public sealed class DataCleanerForm : Form
    {
        private readonly DataCleanerPanel            _panel;
        private readonly ElementHost                 _host;

        // ── Callbacks ─────────────────────────────────────────────────────
        public Func<XLRaterCore.Python.IPythonRunner>  GetPythonRunner      { get; set; }
        public Action<XLRaterContracts.Models.Cleaning.CleaningResult> ApplyRequested      { get; set; }
        public Func<System.Threading.Tasks.Task>        ReloadProfileRequested { get; set; }

        public DataCleanerForm()
        {
            Text             = "XL++ Data Cleaner";
            Size             = new Size(1200, 700);
            MinimumSize      = new Size(900, 500);
            StartPosition    = FormStartPosition.CenterScreen;
            FormBorderStyle  = FormBorderStyle.Sizable;
            ShowInTaskbar    = false;

            _panel = new DataCleanerPanel();

            _host = new ElementHost
            {
                Child = _panel,
                Dock  = DockStyle.Fill,
            };

            Controls.Add(_host);

            // Callbacks are copied to the panel only once, on the first Load, so they must be set
            // before the form is first shown; later assignments never reach the panel.
            Load += (s, e) => WireCallbacks();
        }

        private void WireCallbacks()
        {
            _panel.GetPythonRunner         = GetPythonRunner;
            _panel.ApplyRequested          = ApplyRequested;
            _panel.ReloadProfileRequested  = ReloadProfileRequested;
        }

        // ── Public API ────────────────────────────────────────────────────

        public void BindProfile(
            DataProfileResult profile,
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> rows)
        {
            // Callers may be on a worker thread; the panel is touched only on the UI thread, and
            // Invoke waits until the bind has finished.
            if (InvokeRequired)
                Invoke(new Action(() => _panel.BindProfile(profile, rows)));
            else
                _panel.BindProfile(profile, rows);
        }

        // ── OnFormClosing ─────────────────────────────────────────────────

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing by the user only hides the form, keeping this instance and its bound profile
            // for the next Show; other close reasons, such as application exit or system shutdown,
            // pass through so they are not blocked.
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
