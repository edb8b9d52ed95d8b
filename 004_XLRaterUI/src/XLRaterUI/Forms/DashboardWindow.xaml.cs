/*
 * Hosts a WebView2 browser in a borderless WPF window that shows the dashboard page at a
 * configurable URL, with its own title bar, window buttons and navigation buttons. OnLoaded
 * creates the WebView2 environment, wires the navigation events and then makes the first
 * navigation. Navigation events update the status and connection labels. When retrying is enabled,
 * a failed load starts a 500 ms timer that navigates again, up to 20 times. A window-message hook
 * turns a 6-pixel band around the edges into resize areas, because the window has no system frame.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace XLRaterUI.Forms
{
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Set once in the constructor. Used for every navigation and for the open-in-browser
        /// button.
        /// </summary>
        private readonly string  _dashboardUrl;
        /// <summary>
        /// Becomes true only after OnLoaded has attached the CoreWebView2 handlers. Every method
        /// that touches WebView.CoreWebView2 checks it first, because that object does not exist
        /// until initialisation finishes.
        /// </summary>
        private          bool    _webViewReady;

        // When true, failed page loads are retried on a short polling loop
        // instead of just showing an error message.
        private readonly bool                    _retryOnFailure;
        /// <summary>
        /// Counts failed loads while retrying is on. It is compared against MaxRetryAttempts and
        /// does not go back to zero in the shown code.
        /// </summary>
        private          int                     _retryAttempt;
        /// <summary>
        /// At 500 ms per attempt, 20 attempts give the page about 10 seconds to come up before the
        /// final error is shown.
        /// </summary>
        private const int                        MaxRetryAttempts = 20;
        /// <summary>
        /// Created lazily on the first failed load and reused after that, so only one Tick handler
        /// is ever attached.
        /// </summary>
        private          System.Windows.Threading.DispatcherTimer _retryTimer;

        /// <summary>
        /// The default address is a loopback URL. Pass retryOnFailure = true when the server may
        /// still be starting up, so a first failed load is not treated as final.
        /// </summary>
        public DashboardWindow(string dashboardUrl = "http://127.0.0.1:5000/dashboard",
                               bool retryOnFailure = false)
        {
            InitializeComponent();
            _dashboardUrl   = dashboardUrl;
            _retryOnFailure = retryOnFailure;
            // WebView2 setup waits for Loaded because the WebView control has to be in the visual
            // tree before EnsureCoreWebView2Async can run.
            Loaded         += OnLoaded;
            Closed         += OnClosed;
        }

        // ── WINDOW LIFECYCLE ─────────────────────────────────────────────

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses a per-user folder under LocalApplicationData for the browser profile, so
                // cookies and storage persist between sessions.
                var userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "XLPlusPlus", "WebView2_2");

                // Does nothing if the folder already exists, so running this again on later
                // launches is harmless.
                System.IO.Directory.CreateDirectory(userDataFolder);

                // Disable tracking prevention so cookies and storage are not
                // blocked for local content.
                var options = new CoreWebView2EnvironmentOptions
                {
                    EnableTrackingPrevention = false
                };

                // Passing null for the browser folder makes WebView2 use the installed Evergreen
                // runtime. If that runtime is missing, this call throws and the catch below shows
                // the install hint.
                var env = await CoreWebView2Environment.CreateAsync(
                    null,
                    userDataFolder,
                    options);

                // Any await here can throw. In that case the catch leaves _webViewReady false, so
                // the navigation buttons stay inert.
                await WebView.EnsureCoreWebView2Async(env);

                var coreWebView = WebView.CoreWebView2;

                coreWebView.Settings.AreDefaultContextMenusEnabled = false;
                coreWebView.Settings.AreDevToolsEnabled            = true;
                coreWebView.Settings.IsStatusBarEnabled            = false;
                coreWebView.Settings.IsZoomControlEnabled          = false;
                // Turns off WebView2's own error page. A failed load then leaves the status labels
                // as the only feedback, and they are set in OnNavigationCompleted.
                coreWebView.Settings.IsBuiltInErrorPageEnabled     = false;

                coreWebView.NavigationCompleted  += OnNavigationCompleted;
                coreWebView.NavigationStarting   += OnNavigationStarting;
                coreWebView.DocumentTitleChanged += OnTitleChanged;
                coreWebView.NewWindowRequested   += OnNewWindowRequested;
                // Set only after all handlers are attached, so the first navigation below already
                // reports its progress to them.
                _webViewReady = true;

                NavigateToDashboard();
            }
            catch (Exception ex)
            {
                // The catch covers every failure in setup, including a missing WebView2 runtime.
                StatusLabel.Text = $"WebView2 error: {ex.Message} — Install Microsoft Edge WebView2 Runtime";
                ConnLabel.Text   = "● Error";
                ConnLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x44, 0x44));
            }
        }

        private void NavigateToDashboard()
        {
            // Guards calls made before initialisation, including a retry tick that fires before
            // setup has finished.
            if (!_webViewReady) return;
            WebView.CoreWebView2.Navigate(_dashboardUrl);
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Runs the label updates synchronously on the window's dispatcher, so the UI elements
            // are changed from their own thread.
            Dispatcher.Invoke(() =>
            {
                StatusLabel.Text     = "Loading…";
                ConnLabel.Text       = "● Connecting";
                ConnLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
            });
        }

        /// <summary>
        /// Decides between three outcomes: success, which stops any pending retry; failure with
        /// retries left, which schedules another navigation; and final failure.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                if (e.IsSuccess)
                {
                    StatusLabel.Text     = "XL++ Dashboard ready";
                    ConnLabel.Text       = "● Connected";
                    ConnLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x83));
                    // Stops a timer that may still be queued from an earlier failed attempt.
                    _retryTimer?.Stop();
                    return;
                }

                // Example: with retrying on, the first failure sets the attempt count to 1 and
                // shows "attempt 1/20". The 21st failure finds the count already at 20 and falls
                // through to the final message.
                if (_retryOnFailure && _retryAttempt < MaxRetryAttempts)
                {
                    _retryAttempt++;
                    StatusLabel.Text     = $"Waiting for XL++ bridge to start… (attempt {_retryAttempt}/{MaxRetryAttempts})";
                    ConnLabel.Text       = "● Connecting";
                    ConnLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));

                    if (_retryTimer == null)
                    {
                        _retryTimer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(500)
                        };
                        // The timer is stopped before navigating, so each tick gives exactly one
                        // attempt. The next attempt is only scheduled if that navigation fails
                        // again.
                        _retryTimer.Tick += (s, args) =>
                        {
                            _retryTimer.Stop();
                            NavigateToDashboard();
                        };
                    }
                    _retryTimer.Start();
                    return;
                }

                // The wording depends on whether retrying was enabled, so the user knows whether
                // waiting was part of the attempt.
                StatusLabel.Text     = _retryOnFailure
                    ? "XL++ bridge did not become ready in time. Click Refresh to try again."
                    : "Could not load dashboard — is XL++ running?";
                ConnLabel.Text       = "● Disconnected";
                ConnLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x44, 0x44));
            });
        }

        /// <summary>
        /// On every page title change, both the window Title and the in-window title label are set
        /// to an empty string.
        /// </summary>
        private void OnTitleChanged(object sender, object e)
        {
            Dispatcher.Invoke(() =>
            {
                Title             = "";
                TitleLabel.Text   = "";
            });
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening a popup window. The request
            // is either passed to the system browser or dropped.
            e.Handled = true;
            // Only absolute http and https URIs are forwarded. Anything that fails to parse, or
            // uses another scheme, is ignored without a message.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                return;
            // UseShellExecute hands the URL to the user's default browser.
            Process.Start(new ProcessStartInfo { FileName = target.AbsoluteUri, UseShellExecute = true });
        }

        // ── TITLE BAR DRAG ───────────────────────────────────────────────

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the custom title bar toggles maximise, as a normal title bar does.
            // A single press starts a window drag.
            if (e.ClickCount == 2)
                ToggleMaximise();
            else
                DragMove();
        }

        // ── WINDOW BUTTONS ───────────────────────────────────────────────

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        /// <summary>
        /// Shares ToggleMaximise with the title bar double-click, so the button glyph stays in step
        /// with the window state.
        /// </summary>
        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
            => ToggleMaximise();

        /// <summary>
        /// Updates both the window state and the button's glyph, so the button always shows the
        /// action it will perform next.
        /// </summary>
        private void ToggleMaximise()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                BtnMaxRestore.Content = "□";
            }
            else
            {
                WindowState = WindowState.Maximized;
                BtnMaxRestore.Content = "❐";
            }
        }

        /// <summary>
        /// Close raises Closed, and OnClosed then stops the timer and disposes the WebView.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ── NAVIGATION BUTTONS ───────────────────────────────────────────

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // CanGoBack is checked first, so a press with no history does nothing.
            if (_webViewReady && WebView.CoreWebView2.CanGoBack)
                WebView.CoreWebView2.GoBack();
        }

        private void BtnForward_Click(object sender, RoutedEventArgs e)
        {
            if (_webViewReady && WebView.CoreWebView2.CanGoForward)
                WebView.CoreWebView2.GoForward();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the current page. This is the way to start again after retries have run out.
            if (_webViewReady)
                WebView.CoreWebView2.Reload();
        }

        private void BtnOpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Always opens the configured dashboard URL, not the page that is currently shown.
            Process.Start(new ProcessStartInfo { FileName = _dashboardUrl, UseShellExecute = true });
        }

        /// <summary>
        /// Stopping the timer first keeps a queued retry from navigating a disposed WebView. Any
        /// exception from Dispose is swallowed so that closing always completes.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            _retryTimer?.Stop();
            try { WebView?.Dispose(); } catch { }
        }

        // ── RESIZE BORDERS ───────────────────────────────────────────────

        private const int WM_NCHITTEST   = 0x0084;
        /// <summary>
        /// These are the standard Win32 WM_NCHITTEST return codes. Each one tells Windows which
        /// edge or corner the cursor is over, so the right resize cursor and drag behaviour apply.
        /// </summary>
        private const int HTBOTTOMRIGHT  = 17;
        private const int HTBOTTOM       = 15;
        private const int HTRIGHT        = 11;
        private const int HTLEFT         = 10;
        private const int HTTOP          = 12;
        private const int HTTOPLEFT      = 13;
        private const int HTTOPRIGHT     = 14;
        private const int HTBOTTOMLEFT   = 16;
        private const int HTCLIENT       = 1;

        /// <summary>
        /// The native window handle exists only from this point, so the message hook cannot be
        /// added earlier, for example in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = HwndSource.FromHwnd(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
        }

        /// <summary>
        /// Handles only hit-testing, and only when the window is not maximised. Every other
        /// message, and any point outside the border band, returns zero with handled left false, so
        /// normal processing continues.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_NCHITTEST && WindowState != WindowState.Maximized)
            {
                // lParam holds screen coordinates: x in the low 16 bits and y in the high 16 bits.
                // Each is cast to short so that negative positions on monitors left of or above
                // the primary display keep their sign.
                int x = unchecked((short)(lParam.ToInt64() & 0xFFFF));
                int y = unchecked((short)((lParam.ToInt64() >> 16) & 0xFFFF));
                // Converts screen pixels into the window's own device-independent units, so the
                // band width and ActualWidth/ActualHeight are compared in the same units.
                var pt = PointFromScreen(new System.Windows.Point(x, y));
                // Width of the resize band, in device-independent units, along every edge.
                double b = 6;

                // Corners are tested before edges, so a point inside both bands gets the diagonal
                // cursor. Example: with ActualWidth 800, the point (797, 3) matches the second
                // test and returns HTTOPRIGHT, not HTRIGHT.
                if (pt.X <= b && pt.Y <= b)
                { handled = true; return (IntPtr)HTTOPLEFT; }
                if (pt.X >= ActualWidth - b && pt.Y <= b)
                { handled = true; return (IntPtr)HTTOPRIGHT; }
                if (pt.X <= b && pt.Y >= ActualHeight - b)
                { handled = true; return (IntPtr)HTBOTTOMLEFT; }
                if (pt.X >= ActualWidth - b && pt.Y >= ActualHeight - b)
                { handled = true; return (IntPtr)HTBOTTOMRIGHT; }
                if (pt.X <= b)
                { handled = true; return (IntPtr)HTLEFT; }
                if (pt.X >= ActualWidth - b)
                { handled = true; return (IntPtr)HTRIGHT; }
                if (pt.Y <= b)
                { handled = true; return (IntPtr)HTTOP; }
                if (pt.Y >= ActualHeight - b)
                { handled = true; return (IntPtr)HTBOTTOM; }
            }
            // Returning zero with handled still false lets WPF and Windows apply their default
            // hit-testing.
            return IntPtr.Zero;
        }
    }
}
