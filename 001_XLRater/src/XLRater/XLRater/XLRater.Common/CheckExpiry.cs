/*
 * Decides whether licensing blocks use, keeping the latest Validate result in static fields shared
 * by every caller and reusing it for an hour. Outside that hour Expired takes one of three paths.
 * With a server key, it validates and shows the key-activation form on failure. With no license
 * file, it shows the activation form and then validates. Otherwise it validates and warns on
 * failure. Each dialog resets the cache afterwards, and LicenseGuard turns an expired result into
 * an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using XLRaterContracts.Licensing;
using XLRaterUI.Forms;

namespace XLRater.Common
{
    using Process = System.Diagnostics.Process;

    public static class CheckExpiry
    {
        /// <summary>
        /// Result of the latest Validate call; it is read only while _lastCheck is within
        /// CacheTime.
        /// </summary>
        private static bool _cachedResult;
        public static bool Expired()
        {
            // Any exception, including one from a dialog, reports expired without updating
            // _lastCheck, so the next call retries.
            try
            {
                // Return cached result if still valid
                if (DateTime.UtcNow - _lastCheck < CacheTime)
                    return !_cachedResult;

                // A server key takes precedence, so the license file check below is skipped.
                if (LicenseValidator.HasServerKey())
                {
                    _cachedResult = LicenseValidator.Validate();
                    _lastCheck = DateTime.UtcNow;
                    // The dialog resets _lastCheck, but this call still returns the failed result;
                    // a successful activation takes effect on the next call, which revalidates.
                    if (!_cachedResult) ShowNewActivationDialog();
                    return !_cachedResult;
                }

                // Step 1: Check if license file exists
                if (!File.Exists(LicensePath))
                {
                    // The dialog's cache reset runs before this validation, so the result and
                    // timestamp set next are kept.
                    ShowActivationDialog();
                    _cachedResult = LicenseValidator.Validate();
                    _lastCheck = DateTime.UtcNow;
                    return !_cachedResult;
                }

                _cachedResult = LicenseValidator.Validate();
                _lastCheck = DateTime.UtcNow;

                // Step 2: Validate license
                if (!_cachedResult)
                {
                    // Unlike the server-key path, failure here only warns and offers no activation
                    // form.
                    MessageBox.Show(
                        "XL++ license has expired or is invalid.\n\n" +
                        "Please contact support@licensing.example to renew.",
                        "XL++ License",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                return !_cachedResult;
            }
            catch
            {
                // Fail safe: block execution if validation fails
                return true;
            }
        }

        /// <summary>
        /// Shows the key-activation form modally, owned by the host's main window, then forces the
        /// next Expired call to revalidate.
        /// </summary>
        private static void ShowNewActivationDialog()
        {
            using (var form = new LicenseActivationForm(null))
            {
                form.ActivateKey = key => LicenseValidator.ActivateKeyAsync(key);
                form.ShowDialog(new WindowWrapper(
                    Process.GetCurrentProcess().MainWindowHandle));
            }
            InvalidateCache();
        }

        public static void InvalidateCache()
        {
            _lastCheck = DateTime.MinValue;
        }

        // ================= DIALOG =================
        private static void ShowActivationDialog()
        {
            using (var activationForm = new ActivationForm())
            {
                // The entered key is ignored; Validate takes no argument.
                activationForm.ValidateLicense = key => LicenseValidator.Validate();

                activationForm.ShowDialog(new WindowWrapper(
                    Process.GetCurrentProcess().MainWindowHandle));
            }
            InvalidateCache();
        }

        // ================= HELPERS =================
        private static readonly string LicensePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "XL++",
                "license.json");

        private sealed class WindowWrapper : IWin32Window
        {
            private readonly IntPtr _handle;

            public WindowWrapper(IntPtr h)
            {
                _handle = h;
            }

            public IntPtr Handle => _handle;
        }
        public static class LicenseGuard
        {
            public static void EnsureValid()
            {
                if (Expired())
                {
                    throw new Exception("XL++ license validation failed.");
                }
            }
        }

        /// <summary>
        /// Starting at MinValue makes the first Expired call always validate rather than trust the
        /// default false result.
        /// </summary>
        private static DateTime _lastCheck = DateTime.MinValue;
        private static readonly TimeSpan CacheTime = TimeSpan.FromHours(1);
    }
}
