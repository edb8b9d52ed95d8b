/*
 * Edits a JSON list of SharePointConfig upload records through a modal SharePoint window.
 * PopulateForm deserializes the list and chooses the record for a worksheet row. It then shows the
 * window and, after the window closes, returns the list serialized with any edits. The window's
 * handlers call the remaining methods to validate, save and step between records by consecutive
 * Id. Those methods use the window, current record and list that PopulateForm stores, so it must
 * run first.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class SharePointForm
    {
        private static SharePoint _sharePoint;
        private static SharePointConfig _config;
        private static List<SharePointConfig> _configs;

        public static string PopulateForm(string json, int rw)
        {
            // Reset so the catch returns the caller's JSON unchanged when deserialization fails,
            // instead of a list from an earlier call.
            _configs = null;
            try
            {
                _sharePoint = new SharePoint();
                _configs = JsonConvert.DeserializeObject<List<SharePointConfig>>(json);

                if (_configs == null || _configs.Count <= 0)
                {
                    _configs ??= new List<SharePointConfig>();
                }

                // Looks for the record whose error-log cell ends with "$" plus the row; rw 12
                // matches "$C$12".
                _config = _configs.FirstOrDefault(c => c.ErrorLogCellAddress.EndsWith($"${rw}"));
                if (_config == null)
                {
                    // No match: a row above the highest Id adds a record with the next Id (Ids 1
                    // to 4 and rw 9 give Id 5); any other row shows Id 1.
                    var maxId = _configs.Count == 0 ? 0 : _configs.Select(x => x.Id).Max();

                    if (rw > maxId)
                    {
                        _config = new SharePointConfig(maxId + 1);
                        _configs.Add(_config);
                    }
                    else
                    {
                        _config = _configs.First(c => c.Id.Equals(1));
                    }
                }

                RefreshUserForm(_config);
                // Blocks until the window closes; changes made meanwhile are already in _configs
                // when it is serialized.
                _sharePoint.ShowDialog();

                return JsonConvert.SerializeObject(_configs, Formatting.Indented);

            }
            catch
            {
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
        }

        /// <summary>
        /// Filling the text boxes fires the window's TextChanged handlers, which enable the update
        /// button, so it is disabled again at the end. Errors are swallowed.
        /// </summary>
        public static void RefreshUserForm(SharePointConfig config)
        {
            try
            {
                ClearUserForm();

                _sharePoint.Title = $"[{config.Id}] - Upload to SharePoint";
                _sharePoint.TextBoxFilePath.Text = config.FilePath;
                _sharePoint.TextBoxSharePointUrl.Text = config.URL;
                _sharePoint.TextBoxLibraryPath.Text = config.LibraryPath;
                _sharePoint.ButtonUpdate.IsEnabled = false;
            }
            catch
            {
            }

        }

        /// <summary>
        /// Blanks the window and title but leaves the record unchanged.
        /// </summary>
        public static void ClearUserForm()
        {
            try
            {
                _sharePoint.ButtonUpdate.IsEnabled = false;

                _sharePoint.Title = "Upload to SharePoint";
                _sharePoint.TextBoxFilePath.Text = string.Empty;
                _sharePoint.TextBoxSharePointUrl.Text = string.Empty;
                _sharePoint.TextBoxLibraryPath.Text = string.Empty;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refuses to advance while the stored record lacks a required value. Otherwise it shows
        /// the next Id, appending a blank record when none has it.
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

            _config = new SharePointConfig(configId);
            _configs.Add(_config);
            RefreshUserForm(_config);
        }

        public static void PreviousConfig()
        {
            // Stops at Id 1; a missing lower Id leaves the window as it was.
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

        /// <summary>
        /// Checks stored values, not the text boxes, so edits count only after
        /// UpdateConfigFromForm. A blank URL alone gives "Please fill the required fields  -
        /// SharePoint URL".
        /// </summary>
        public static bool RequiredFieldsPresent()
        {
            if (string.IsNullOrWhiteSpace(_config.FilePath) ||
                string.IsNullOrWhiteSpace(_config.URL) ||
                string.IsNullOrWhiteSpace(_config.LibraryPath))
            {
                var errorText = (string.IsNullOrWhiteSpace(_config.FilePath)
                                    ? $"\r - FilePath of the file to be uploaded"
                                    : "") +
                                (string.IsNullOrWhiteSpace(_config.URL)
                                    ? " - SharePoint URL"
                                    : "") +
                                (string.IsNullOrWhiteSpace(_config.LibraryPath)
                                    ? " - Library Path"
                                    : "");

                _sharePoint.TextBlockError.Text = $"Please fill the required fields {errorText}";
                return false;
            }

            _sharePoint.TextBlockError.Text = "";
            return true;
        }

        /// <summary>
        /// Called on every text change; it only flags that the form differs from the record.
        /// </summary>
        public static void UpdateConfiguration()
        {
            _sharePoint.ButtonUpdate.IsEnabled = true;
        }

        /// <summary>
        /// The only path by which form edits reach the record and so the returned JSON.
        /// </summary>
        public static void UpdateConfigFromForm()
        {
            _config.FilePath = _sharePoint.TextBoxFilePath.Text;
            _config.URL = _sharePoint.TextBoxSharePointUrl.Text;
            _config.LibraryPath = _sharePoint.TextBoxLibraryPath.Text;
        }

        /// <summary>
        /// Empty string on cancel, which the Browse handler treats as keeping its current path.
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
