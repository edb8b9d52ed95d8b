/*
 * Shows a static export dialog that edits a JSON list of export configurations one at a time, and
 * returns the edited list as indented JSON. PopulateForms sets up the shared dialog, list and
 * current entry, then blocks on ShowDialog while the other methods act as handlers. NextConfig and
 * PreviousConfig move the current entry by Id, and RefreshUserForm and UpdateConfigFromForm copy
 * fields between that entry and the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class ExportForm
    {
        /// <summary>
        /// Shared by every method, so PopulateForms must run first to create it.
        /// </summary>
        private static Export _export;
        private static ExcelConfig _config;
        private static List<ExcelConfig> _configs;

        /// <summary>
        /// Picks the entry whose ErrorLogCellAddress ends in "$" plus rw. For example, rw 7 matches
        /// "$B$7".
        /// </summary>
        public static string PopulateForms(string json, int rw, string fileName)
        {
            // Reset so the catch below can tell whether deserialization got as far as producing a
            // list.
            _configs = null;
            try
            {
                _export = new Export();
                // Loads the sheet list before the dialog is shown.
                GetSheetName(fileName);
                _configs = JsonConvert.DeserializeObject<List<ExcelConfig>>(json);
                if (_configs == null || _configs.Count <= 0)
                    if (_configs == null)
                        _configs = new List<ExcelConfig>();
                _config = _configs.FirstOrDefault(c => c.ErrorLogCellAddress.EndsWith($"${rw}"));
                if (_config == null)
                {
                    // If there is no match, a row past the highest Id gets a new entry. For
                    // example, with Ids 1–3 and rw 5, the new entry gets Id 4. Otherwise the entry
                    // with Id 1 is used.
                    var max = _configs.Count == 0 ? 0 : _configs.Select(x => x.Id).Max();
                    if (rw > max)
                    {
                        _config = new ExcelConfig(max + 1);
                        _configs.Add(_config);
                    }
                    else
                    {
                        _config = _configs.First(c => c.Id.Equals(1));
                    }
                }

                RefreshUserForm(_config);
                _export.ShowDialog();
                // Serialized only after the dialog closes, so it includes every entry added or
                // edited while it was open.
                return JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
            catch
            {
                // On failure, returns the parsed list if there is one, otherwise the input JSON
                // unchanged.
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
        }

        public static void RefreshUserForm(ExcelConfig config)
        {
            try
            {
                ClearUserForm();
                // The title shows the entry's Id, for example "[3] - Export".
                _export.Title = $"[{config.Id}] - Export";

                _export.ComboBoxSheetName.Text = _config.SourceSheetName;

                _export.TextBoxSourceRange.Text = _config.SourceRangeName;
                _export.ComboBoxCreateNewFile.Text = _config.CreateFile ? "Yes" : "No";
                _export.TextBoxDestinationFilePath.Text = _config.OutputFullFileName;

                _export.TextBoxDestinationSheetName.Text = _config.OutputSheetName;
                _export.TextBoxDestinationRange.Text = _config.OutputRangeName;
                // Update stays disabled until UpdateConfiguration re-enables it after an edit.
                _export.ButtonUpdate.IsEnabled = false;
            }
            catch
            {
                // ignored
            }
        }

        public static void ClearUserForm()
        {
            try
            {
                _export.ButtonUpdate.IsEnabled = false;
                _export.TextBlockError.Text = "";

                _export.ComboBoxSheetName.Text = "";
                _export.TextBoxSourceRange.Text = "";
                _export.TextBoxDestinationFilePath.Text = "";

                _export.TextBoxDestinationSheetName.Text = "";
                _export.TextBoxDestinationRange.Text = "";
            }
            catch
            {
                // ignored
            }
        }

        private static void GetSheetName(string fileName)
        {
            var sheetNames = Connection.GetExcelSheetNames(fileName);

            //remove auto generated sheets
            try
            {
                // Keeps names that are neither the exact lock name nor prefixed "XL_", but always
                // keeps names ending "_XLDataSheet".
                sheetNames = sheetNames.Where(c =>
                    (!c.Equals("'-+lock+-$'") && !c.StartsWith("XL_")) ||
                    c.EndsWith("_XLDataSheet")).ToArray();

                // Keep sheet names only (range names carry no $) and strip the trailing $
                sheetNames = sheetNames.Where(c => c.Contains("$")).ToArray();
                // Drops the final character, for example "Data$" becomes "Data".
                sheetNames = sheetNames.Select(c => c.Substring(0, c.Length - 1)).ToArray();
            }
            catch
            {
                // ignored
            }

            _export.ComboBoxSheetName.Items.Clear();
            _export.ComboBoxSheetName.ItemsSource = sheetNames;
        }

        public static void NextConfig()
        {
            // Checks the stored entry, not the form text, so unsaved edits do not count.
            if (!RequiredFieldsPresent())
                return;

            // Ids run consecutively. Moving past the last one appends a new empty entry, so an
            // existing entry can't be skipped.
            var configId = _config.Id + 1;
            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            if (_config != null)
            {
                RefreshUserForm(_config);
                return;
            }

            _config = new ExcelConfig(configId);

            _configs.Add(_config);
            RefreshUserForm(_config);
        }

        public static void PreviousConfig()
        {
            var configId = _config.Id - 1;

            // Id 1 is the lowest, so navigation stops there.
            if (configId == 0)
                return;
            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            if (_config != null) RefreshUserForm(_config);
        }

        public static bool RequiredFieldsPresent()
        {
            if (string.IsNullOrWhiteSpace(_config.SourceSheetName) ||
                string.IsNullOrWhiteSpace(_config.OutputFullFileName))
            {
                // Lists each missing field on its own line after the prompt.
                var message =
                    $"{(string.IsNullOrWhiteSpace(_config.SourceSheetName) ? "\r - Source Sheet Name" : "")}{(string.IsNullOrWhiteSpace(_config.OutputFullFileName) ? "\r - Destination File Path" : "")}";
                _export.TextBlockError.Text = $"Please fill the required fields {message}";

                return false;
            }

            _export.TextBlockError.Text = "";
            return true;
        }


        public static void UpdateConfiguration()
        {
            _export.ButtonUpdate.IsEnabled = true;
        }

        public static void UpdateConfigFromForm()
        {
            _config.SourceSheetName = _export.ComboBoxSheetName.Text;

            _config.SourceRangeName = _export.TextBoxSourceRange.Text;

            // Any text starting with "y" or "Y" means true, and everything else, including an
            // empty box, means false.
            _config.CreateFile = _export.ComboBoxCreateNewFile.Text.ToLower().StartsWith("y");
            _config.OutputFullFileName = _export.TextBoxDestinationFilePath.Text;

            _config.OutputSheetName = _export.TextBoxDestinationSheetName.Text;
            _config.OutputRangeName = _export.TextBoxDestinationRange.Text;
        }
    }
}
