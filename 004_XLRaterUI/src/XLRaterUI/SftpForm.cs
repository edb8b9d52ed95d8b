/*
 * Drives a modal SFTP settings window over a JSON list of SftpConfig records. PopulateForm
 * deserializes the list and picks the record for a worksheet row. It then shows the window and,
 * once the window closes, returns the list serialized with any edits. The other static methods act
 * on the window, current record and list that PopulateForm stores, so it must run before any of
 * them. Edits reach a record only through UpdateConfigFromForm, and NextConfig and PreviousConfig
 * move between records by consecutive Id.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class SftpForm
    {
        /// <summary>
        /// Window created anew by each PopulateForm call; the other methods read and write its
        /// controls.
        /// </summary>
        private static Sftp _sftp;
        /// <summary>
        /// Record shown in the window; NextConfig and PreviousConfig replace it.
        /// </summary>
        private static SftpConfig _config;
        private static List<SftpConfig> _configs;

        public static string PopulateForm(string json, int rw)
        {
            // Cleared first so the catch can tell whether this call got as far as deserializing,
            // rather than returning a list left by an earlier call.
            _configs = null;
            try
            {
                _sftp = new Sftp();
                _configs = JsonConvert.DeserializeObject<List<SftpConfig>>(json);

                if (_configs == null || _configs.Count <= 0)
                {
                    // A JSON "null" deserializes to null, so an empty list is put in its place for
                    // the lookup and Max below.
                    _configs ??= new List<SftpConfig>();
                }

                // Matches the record whose error-log cell ends with "$" plus the row: rw 5 matches
                // "$B$5" but not "$B$15", because "$15" does not end with "$5".
                _config = _configs.FirstOrDefault(c => c.ErrorLogCellAddress.EndsWith($"${rw}"));
                if (_config == null)
                {
                    // With no match, a row above the highest Id adds a record numbered one higher
                    // (Ids 1 and 2 with rw 7 add Id 3); any other row shows the record with Id 1.
                    var maxId = _configs.Count == 0 ? 0 : _configs.Select(x => x.Id).Max();

                    if (rw > maxId)
                    {
                        _config = new SftpConfig(maxId + 1);
                        _configs.Add(_config);
                    }
                    else
                    {
                        _config = _configs.First(c => c.Id.Equals(1));
                    }
                }

                RefreshUserForm(_config);
                // ShowDialog blocks until the window closes, so the serialization below sees every
                // change made while it was open.
                _sftp.ShowDialog();

                return JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
            catch
            {
                // If deserialization failed, the caller's JSON comes back unchanged; if the
                // failure came later, the list as it now stands is returned.
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
        }

        /// <summary>
        /// Clears the window, then loads the record's Id and values into it; errors are swallowed,
        /// leaving the window as far as it got.
        /// </summary>
        public static void RefreshUserForm(SftpConfig config)
        {
            try
            {
                ClearUserForm();

                _sftp.Title = string.Format("[{0}] - SFTP", config.Id);
                _sftp.TextBoxLocalFilePath.Text = config.LocalFilePath;
                _sftp.TextBoxServerFolderPath.Text = config.ServerFolderPath;
                _sftp.TextBoxHost.Text = config.Host;
                _sftp.TextBoxPort.Text = config.Port;
                _sftp.TextBoxUserName.Text = config.UserName;
                _sftp.TextBoxPublicKeyPath.Text = config.PublicKeyPath;
                // Disabled after the text boxes are filled, so a newly loaded record starts with
                // no pending update whatever the text changes did.
                _sftp.ButtonUpdate.IsEnabled = false;
            }
            catch
            {

            }
        }

        public static void ClearUserForm()
        {
            try
            {
                _sftp.ButtonUpdate.IsEnabled = false;

                _sftp.Title = "SFTP";
                _sftp.TextBoxLocalFilePath.Text = string.Empty;
                _sftp.TextBoxServerFolderPath.Text = string.Empty;
                _sftp.TextBoxHost.Text = string.Empty;
                _sftp.TextBoxPort.Text = string.Empty;
                _sftp.TextBoxUserName.Text = string.Empty;
                _sftp.TextBoxPublicKeyPath.Text = string.Empty;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Validates the stored record rather than the text boxes, so unsaved edits don't count. It
        /// then shows the next Id or appends a blank record: at Id 3 with Ids 1 to 3, it creates Id
        /// 4.
        /// </summary>
        public static void NextConfig()
        {
            if (!RequiredFieldsPresent())
            {
                return;
            }

            var configId = _config.Id + 1;
            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));

            if (_config != null)
            {
                RefreshUserForm(_config);

                return;
            }

            _config = new SftpConfig(configId);
            _configs.Add(_config);

            RefreshUserForm(_config);
        }

        public static void PreviousConfig()
        {
            // Stops at Id 1, since Id 0 is never looked up.
            var configId = _config.Id - 1;

            if (configId == 0)
            {
                return;
            }

            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));

            if (_config != null)
            {
                RefreshUserForm(_config);
            }
        }

        public static bool RequiredFieldsPresent()
        {
            if (string.IsNullOrWhiteSpace(_config.LocalFilePath) ||
                string.IsNullOrWhiteSpace(_config.ServerFolderPath) ||
                string.IsNullOrWhiteSpace(_config.Host) ||
                string.IsNullOrWhiteSpace(_config.Port) ||
                string.IsNullOrWhiteSpace(_config.UserName) ||
                string.IsNullOrWhiteSpace(_config.PublicKeyPath))
            {
                // Host and Port blank give " - Host - Port"; only the Local File Path entry starts
                // with a carriage return.
                var errorText = (string.IsNullOrWhiteSpace(_config.LocalFilePath)
                                    ? $"\r - Local File Path"
                                    : "") +
                                (string.IsNullOrWhiteSpace(_config.ServerFolderPath)
                                    ? " - Server Folder Path"
                                    : "") +
                                (string.IsNullOrWhiteSpace(_config.Host)
                                    ? " - Host"
                                    : "") +
                                (string.IsNullOrWhiteSpace(_config.Port)
                                    ? " - Port"
                                    : "") +
                                (string.IsNullOrWhiteSpace(_config.UserName)
                                    ? " - UserName"
                                    : "") +
                                (string.IsNullOrWhiteSpace(_config.PublicKeyPath)
                                    ? " - Public Key Path"
                                    : "");

                _sftp.TextBlockError.Text = $"Please fill the required fields {errorText}";
                return false;
            }

            // Clears any earlier message once all six values are present.
            _sftp.TextBlockError.Text = "";
            return true;
        }

        /// <summary>
        /// Only enables the update button to flag pending edits; nothing is copied yet.
        /// </summary>
        public static void UpdateConfiguration()
        {
            _sftp.ButtonUpdate.IsEnabled = true;
        }

        public static void UpdateConfigFromForm()
        {
            _config.LocalFilePath = _sftp.TextBoxLocalFilePath.Text;
            _config.ServerFolderPath = _sftp.TextBoxServerFolderPath.Text;
            _config.Host = _sftp.TextBoxHost.Text;
            _config.Port = _sftp.TextBoxPort.Text;
            _config.UserName = _sftp.TextBoxUserName.Text;
            _config.PublicKeyPath = _sftp.TextBoxPublicKeyPath.Text;
        }

        /// <summary>
        /// Returns the chosen path, or an empty string when the dialog is cancelled.
        /// </summary>
        public static string GetFileNameFromOpenFileDialog()
        {
            var openFileDialog = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "All Files|*.*",
                DefaultExt = "*.*"
            };

            return openFileDialog.ShowDialog() == true
                ? openFileDialog.FileNames.FirstOrDefault()
                : string.Empty;
        }
    }
}
