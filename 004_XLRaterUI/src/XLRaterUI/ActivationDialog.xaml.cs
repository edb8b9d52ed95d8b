/*
 * Lets the user pick a license file, copies it to a fixed location under the common application
 * data folder, and reports the outcome through IsActivated. The constructor shows a machine
 * identifier built from registry values and pre-selects a license already at the fixed location if
 * one exists. Activation overwrites the fixed copy first, then runs the optional ValidateLicense
 * callback against that copy and deletes it again when the callback returns false. Callers read
 * IsActivated after the window closes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    public partial class ActivationDialog : Window
    {
        /// <summary>
        /// Fixed destination shared by CheckExistingLicense and Activate_Click; the chosen file is
        /// always copied here before it is validated.
        /// </summary>
        private static readonly string LicensePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "XL++", "license.json");

        /// <summary>
        /// Set by Browse_Click or pre-filled by CheckExistingLicense; it stays null until one of
        /// them runs, which Activate_Click checks for.
        /// </summary>
        private string _selectedFile;

        /// <summary>
        /// Becomes true only after both the copy and the validation succeed; Exit_Click sets it
        /// back to false.
        /// </summary>
        public bool IsActivated { get; private set; }

        /// <summary>
        /// Receives the path of the copied license, not the path the user picked; when it is null,
        /// any file that copies successfully is accepted.
        /// </summary>
        public Func<string, bool> ValidateLicense { get; set; }

        public ActivationDialog()
        {
            ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();
            TxtMachineId.Text = GetMachineId();
            CheckExistingLicense();
        }

        /// <summary>
        /// Joins a fixed prefix, the Windows product id and the machine GUID with "|", hashes the
        /// result with SHA-256 and keeps the first 20 hex digits in four dash-separated groups of
        /// five, such as "ABCDE-FGHIJ-KLMNO-PQRST". A missing registry value becomes an empty
        /// string, so an id is still produced. Any exception yields "UNKNOWN".
        /// </summary>
        private static string GetMachineId()
        {
            try
            {
                string productId   = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ProductId", "") as string ?? "";
                string machineGuid = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", "") as string ?? "";

                string raw = "XLPP|" + productId + "|" + machineGuid;
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    // BitConverter produces "AB-CD-…" for the 32-byte hash, which gives 64 hex
                    // digits once the dashes are removed; only the first 20 are kept.
                    string hex  = BitConverter.ToString(hash).Replace("-", "")
                                              .Substring(0, 20).ToUpperInvariant();
                    return hex.Substring(0,  5) + "-" +
                           hex.Substring(5,  5) + "-" +
                           hex.Substring(10, 5) + "-" +
                           hex.Substring(15, 5);
                }
            }
            catch { return "UNKNOWN"; }
        }

        private void CopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are ignored, so the click simply does nothing.
            try { Clipboard.SetText(TxtMachineId.Text); } catch { }
        }

        /// <summary>
        /// Changes the UI only when the file exists; in that case the current license itself
        /// becomes the selection.
        /// </summary>
        private void CheckExistingLicense()
        {
            bool found = File.Exists(LicensePath);
            if (found)
            {
                StatusIcon.Text       = "✓";
                StatusIcon.Foreground = Brushes.Green;
                StatusText.Text       = "License file found.";
                _selectedFile         = LicensePath;
                TxtFilePath.Text      = LicensePath;
                TxtFilePath.Foreground = Brushes.Black;
                BtnActivate.IsEnabled = true;
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title  = "Select XL++ License File",
                Filter = "License file|license.json|All files|*.*",
                FileName = "license.json"
            };
            // Cancelling leaves any earlier selection and the Activate button as they were.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            _selectedFile         = dlg.FileName;
            TxtFilePath.Text      = dlg.FileName;
            TxtFilePath.Foreground = Brushes.Black;
            BtnActivate.IsEnabled = true;
            HideError();
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Checks existence again because the file may have been moved or deleted after it was
            // selected.
            if (string.IsNullOrWhiteSpace(_selectedFile) || !File.Exists(_selectedFile))
            {
                ShowError("Please select a valid license.json file.");
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
                // Overwrites any license already at the fixed path.
                File.Copy(_selectedFile, LicensePath, true);

                // On rejection the copy is deleted, so when the selection was the existing
                // license, that license is removed too.
                if (ValidateLicense != null && !ValidateLicense(LicensePath))
                {
                    ShowError("License validation failed. The license may be for a different " +
                              "machine or may have expired. Please contact support.");
                    try { File.Delete(LicensePath); } catch { }
                    return;
                }

                IsActivated = true;
                MessageBox.Show(
                    "XL++ has been successfully activated!\n\nPlease restart Excel.",
                    "XL++ Activated", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Directory creation, copy and callback exceptions all end here, and the dialog
                // stays open.
                ShowError("Activation failed: " + ex.Message);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            IsActivated = false;
            Close();
        }

        private void ShowError(string msg)
        {
            ErrorText.Text       = msg;
            ErrorBorder.Visibility = Visibility.Visible;
        }
        private void HideError() { ErrorBorder.Visibility = Visibility.Collapsed; }
    }
}
