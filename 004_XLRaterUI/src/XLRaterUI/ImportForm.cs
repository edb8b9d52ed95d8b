/*
 * Drives the Import dialog over a JSON list of InputConfig entries that are numbered by Id.
 * PopulateForms deserializes the list, picks the entry for a worksheet row and shows the dialog
 * modally. While the dialog is open, NextConfig and PreviousConfig move between entries,
 * RefreshUserForm copies an entry into the controls and UpdateConfigFromForm copies the controls
 * back into it. When the dialog closes, the whole list is serialized back. All methods share the
 * static dialog, list and current entry, so PopulateForms must run first. The _enableEvent flag
 * stops column reloading while the code itself is filling controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.IO;
using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class ImportForm
    {
        private static Import _import;
        private static InputConfig _config;
        private static List<InputConfig> _configs;
        /// <summary>
        /// While false, PopulateAvailableColumnListView returns at once, so control changes made by
        /// the code do not reload columns or enable Update.
        /// </summary>
        private static bool _enableEvent;

        public static string PopulateForms(string json, int rw)
        {
            // Reset first so that a failure during deserialization makes the catch return the
            // caller's original JSON unchanged.
            _configs = null;
            try
            {
                _import = new Import();
                _configs = JsonConvert.DeserializeObject<List<InputConfig>>(json);
                if (_configs == null || _configs.Count <= 0)
                    _configs = _configs ?? new List<InputConfig> { };

                // The "$" anchors the row number, so rw 5 matches an address ending "$5", such as
                // one in column C, but not one ending "$15".
                _config = _configs.FirstOrDefault(c => c.ErrorLogCellAddress.EndsWith($"${rw}"));
                if (_config == null)
                {
                    // With no match, the highest Id decides. With Ids 1 to 3 and rw 7, a new entry
                    // with Id 4 (not 7) is appended. With rw 2, entry 1 is shown.
                    int configId = _configs.Count == 0 ? 0 : _configs.Select(x => x.Id).Max();
                    if (rw > configId)
                    {
                        _config = new InputConfig(configId + 1);
                        _configs.Add(_config);
                    }
                    else
                        _config = _configs.First(c => c.Id.Equals(1));
                }
                RefreshUserForm(_config);
                _import.ShowDialog();

                // Edits were made in place on the list's objects, so serializing the list captures
                // them.
                return JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
            catch 
            {
                // If the list exists, any entries edited or added before the failure are still
                // returned.
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Formatting.Indented);
              
            }
        }

        public static void NextConfig()
        {
            if (RequiredFieldsPresent() == false)
                return;

            // A blank path means the user left the current entry unfilled.
            bool configEdited = !(_config.FilePath.Equals(string.Empty) || _config.FilePath.Trim().Equals(""));
            int configId = _config.Id + 1;

            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            // An existing next entry is shown. Otherwise a new one is appended only if the current
            // entry has a file. If not, the view falls back to the last entry, so at most one
            // blank entry is added at the end.
            if (_config != null)
                RefreshUserForm(_config);
            else
            {
                if (configEdited)
                {
                    _config = new InputConfig(configId);
                    _configs.Add(_config);
                    RefreshUserForm(_config);
                    _enableEvent = true;
                }
                else
                {
                    _config = _configs.LastOrDefault();
                    RefreshUserForm(_config);
                }

            }
        }

        public static void PreviousConfig()
        {
            // Id 1 is the first entry, so there is nothing before it.
            int configId = _config.Id - 1;
            if (configId == 0)
                return;

            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            if (_config != null)
                RefreshUserForm(_config);
        }

        public static bool RequiredFieldsPresent()
        {
            if (string.IsNullOrEmpty(_config.FilePath) || string.IsNullOrEmpty(_config.OutputSheet))
            {
                // The message names each empty required field, for example " - Database/File Type
                // - Destination sheet" when both are empty.
                string text = (_config.FilePath == "" ? " - Database/File Type " : "") +
                                            (_config.OutputSheet == "" ? " - Destination sheet" : "");
                _import.TextBlockError.Text = $"Please fill the required fields {text}";
                return false;
            }
            else
                _import.TextBlockError.Text = "";

            return true;
        }

        /// <summary>
        /// Resets every input control and the error line with events suppressed. The catch still
        /// re-enables events so the form is not left unresponsive.
        /// </summary>
        public static void ClearUserForm()
        {
            try
            {
                _enableEvent = false;
                _import.ButtonUpdate.IsEnabled = false;
                _import.TextBoxFilePath.Text = "";
                _import.GridExcel.Visibility = Visibility.Hidden;
                _import.GridText.Visibility = Visibility.Collapsed;
                _import.ComboBoxSheetName.Items.Clear();
                _import.TextBoxRange.Text = "";
                _import.TextBoxDelimiter.Text = "";
                _import.CheckBoxImportAsText.IsChecked = false;
                _import.TextBoxDestinationSheet.Text = "";

                _import.ListViewAvailableColumn.ItemsSource = null;
                _import.ListBoxSelectedColumn.Items.Clear();
                _import.ListBoxGroupBy.Items.Clear();

                _import.TextBoxUniqueKey.Text = "";
                _import.TextBoxCondition.Text = "";
                _import.TextBlockError.Text = "";
                _enableEvent = true;
            }
            catch
            {
                _import.TextBlockError.Text = "";
                _enableEvent = true;
            }
        }

        public static void RefreshUserForm(InputConfig config)
        {
            try
            {
                // Clearing first keeps values from the previously shown entry from carrying over
                // when the new entry has none.
                ClearUserForm();
                _enableEvent = false;
                _import.Title = $"[{config.Id}] - Import";

                // An entry without a file path is shown as an empty form.
                if (config.FilePath != null)
                {
                    EnableGridBasedOnFileType(config.FilePath);
                    _import.TextBoxFilePath.Text = config.FilePath;
                    if (Path.GetExtension(config.FilePath).ToLowerInvariant().Contains("xls"))
                    {
                        // The sheet list must be loaded before the saved sheet name can be
                        // selected in it.
                        GetAllExcelSheetName(config.FilePath);
                        _import.ComboBoxSheetName.Text = config.SheetName;
                    }
                    _import.TextBoxRange.Text = config.Range;
                    // For text files the delimiter is stored in SheetName (see
                    // UpdateConfigFromForm), so the same field fills the delimiter box.
                    _import.TextBoxDelimiter.Text = config.SheetName;
                    _import.CheckBoxImportAsText.IsChecked = config.ImportAsText;
                    _import.ComboBoxHasHeader.Text = config.Header;
                    _import.TextBoxDestinationSheet.Text = config.OutputSheet;

                    GetSelectedColumnName(config.Columns);
                    foreach (string item in config.GroupBy)
                        _import.ListBoxGroupBy.Items.Add(item);

                    _import.TextBoxUniqueKey.Text = config.UniqueKey;
                    // The condition box holds Where when GroupBy has items and Conditions
                    // otherwise, mirroring UpdateConfigFromForm.
                    _import.TextBoxCondition.Text = config.GroupBy.Any() ? config.Where : config.Conditions;

                    GetAvailableColumnName(config.FilePath, config.SheetName, config.Range, config.SheetName, true, config.Header ?? "Yes");
                    // A freshly loaded entry has no pending edits, so Update stays off until a
                    // change calls UpdateConfiguration.
                    _import.ButtonUpdate.IsEnabled = false;
                }
                _enableEvent = true;
                _import.TextBlockError.Text = string.Empty;
            }
            catch(Exception ex)
            {
                _import.TextBlockError.Text = ex.Message;
                _enableEvent = true;
            }
        }

        /// <summary>
        /// Rebuilds the sheet dropdown from the workbook and tries to keep the current choice. Only
        /// names that still end in "$" once quotes are stripped are listed, with that "$" removed,
        /// so "'Sales 2$'" becomes "Sales 2".
        /// </summary>
        private static void GetAllExcelSheetName(string filePath)
        {
            string extension = Path.GetExtension(filePath)?.ToLowerInvariant();
            if (extension != null && extension.Contains("xls"))
            {
                string[] sheetNames = Connection.GetExcelSheetNames(filePath);
                var item = _import.ComboBoxSheetName.Text;
                _import.ComboBoxSheetName.Items.Clear();

                foreach (string sheetName in sheetNames)
                {
                    if (sheetName != null)
                    {
                        string sheet = GetSheetName(sheetName);
                        if (sheet.Substring(sheet.Length - 1, 1) == "$")
                        {
                            sheet = sheet.Substring(0, sheet.Length - 1);
                            _import.ComboBoxSheetName.Items.Add(sheet);
                        }
                    }
                }
                // The earlier selection is kept if that sheet still exists; otherwise the first
                // listed sheet is selected.
                _import.ComboBoxSheetName.Text = _import.ComboBoxSheetName.Items.Contains(item) ?
                                                                        item : _import.ComboBoxSheetName.Items[0].ToString();
            }
        }

        /// <summary>
        /// Removes one pair of enclosing single quotes, so "'My Data$'" becomes "My Data$". Any
        /// other name is returned as given.
        /// </summary>
        public static string GetSheetName(string sheetName)
        {
            string f = sheetName.Substring(0, 1);
            string l = sheetName.Substring(sheetName.Length - 1, 1);
            if (f == "'" && l == "'")
            {
                return sheetName.Substring(1, sheetName.Length - 2);
            }

            return sheetName;
        }


        /// <summary>
        /// Closing the modal dialog lets PopulateForms continue past ShowDialog and return the
        /// list.
        /// </summary>
        public static void Unload()
        {
            _import.Hide();
            _import.Close();
        }

        /// <summary>
        /// Shows at most one option panel. A "xls" match covers .xls, .xlsx and .xlsm, .txt and
        /// .csv show the text panel, and any other extension shows neither.
        /// </summary>
        public static void EnableGridBasedOnFileType(string filePath)
        {
            _import.GridExcel.Visibility = Visibility.Collapsed;
            _import.GridText.Visibility = Visibility.Collapsed;

            string extn = Path.GetExtension(filePath)?.ToLowerInvariant();
            if (extn != null && extn.Contains("xls"))
            {
                _import.GridExcel.Visibility = Visibility.Visible;
                return;
            }

            if (extn != null && (extn.Contains("txt") || extn.Contains("csv")))
            {

                _import.GridText.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Splits the saved column list on commas but rejoins pieces until parentheses balance, so
        /// commas inside a function stay in one item. "A , SUM(B, C) , D" gives "A", "SUM(B , C)"
        /// and "D". Pieces still unbalanced at the end are not added.
        /// </summary>
        public static void GetSelectedColumnName(string columns)
        {
            _import.ListBoxSelectedColumn.Items.Clear();
            if (string.IsNullOrWhiteSpace(columns) || columns == "*")
                return;

            int numberOfOpenBrace = 0;
            int numberOfClosedBrace = 0;
            string currentColumn = string.Empty;
            string[] columnName = columns.Split(',');
            foreach (string col in columnName)
            {
                numberOfOpenBrace += col.ToCharArray().Count(x => x.ToString().Equals("("));
                numberOfClosedBrace += col.ToCharArray().Count(x => x.ToString().Equals(")"));
                currentColumn = currentColumn.Equals(string.Empty) ? col.Trim() : currentColumn + " , " + col.Trim();

                if (numberOfOpenBrace.Equals(numberOfClosedBrace))
                {
                    _import.ListBoxSelectedColumn.Items.Add(currentColumn);
                    numberOfOpenBrace = 0;
                    numberOfClosedBrace = 0;
                    currentColumn = string.Empty;

                }
            }

        }

        /// <summary>
        /// Returns the chosen path, or an empty string when the user cancels.
        /// </summary>
        public static string GetFileNameFromOpenFileDialog()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "All Files|*.*|Excel Files|*.xls*|Text Files|*.txt|Csv Files|*.csv",
                DefaultExt = "*.*"
            };

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                return dlg.FileNames.FirstOrDefault();
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads a single row to learn the source's column names and types for the Available list.
        /// An extension that is neither Excel nor text yields an empty table and so no columns.
        /// </summary>
        public static void GetAvailableColumnName(string filePath, string sheetName, string range,
                                                string delimiter, bool importAsText, string hasHeader)
        {
            string extn = Path.GetExtension(filePath)?.ToLowerInvariant();

            _import.ListViewAvailableColumn.ItemsSource = null;

            if (extn == null)
                return;

            DataTable dt;
            string query;

            if (extn.Contains("xls"))
            {
                // Sheet "Data" with range "A1:D20" queries [Data$A1:D20]. An empty range queries
                // the whole sheet, [Data$].
                string newSheetName = sheetName + "$" + range;
                query = "SELECT TOP 1 * FROM [" + newSheetName + "]";
                // Any header value containing "y", such as "Yes", means the first row holds column
                // names.
                dt = Connection.GetDataFromExcelFile(filePath, query, hasHeader.ToLower().Contains("y"));
            }
            else if (extn.Contains("txt") || extn.Contains("csv"))
            {
                string file = Path.GetFileName(filePath);
                // For text sources the file name itself serves as the table name.
                query = "SELECT TOP 1 * FROM [" + file + "]";
                dt = Connection.GetDataFromTextFile(filePath, query, delimiter, importAsText, 0, hasHeader.ToLower().Contains("y"));
            }
            else
                dt = new DataTable();

            var columns = new List<ColumnDetail>();
            foreach (DataColumn col in dt.Columns)
            {
                var column = new ColumnDetail
                {
                    ColumnName = col.ColumnName,
                    DataType = col.DataType.ToString().Replace(col.DataType.Namespace + ".", string.Empty)
                };
                columns.Add(column);
            }
            _import.ListViewAvailableColumn.ItemsSource = columns;
        }

        /// <summary>
        /// Runs on user edits to reload the available columns and mark the entry as changed.
        /// Returns at once while the code is filling controls.
        /// </summary>
        public static void PopulateAvailableColumnListView(bool filePathChanged = false)
        {
            if (_enableEvent == false)
                return;

            _import.TextBlockError.Text = "";
            string filePath = _import.TextBoxFilePath.Text;

            if (filePathChanged)
            {
                EnableGridBasedOnFileType(filePath);
                if (Path.GetExtension(filePath).ToLowerInvariant().Contains("xls"))
                {
                    // Reloading the sheet list changes the dropdown, so events are off to avoid a
                    // nested reload.
                    _enableEvent = false;
                    GetAllExcelSheetName(filePath);
                    _enableEvent = true;
                }
            }
            string hasHeader = ((System.Windows.Controls.ComboBoxItem)_import.ComboBoxHasHeader.SelectedItem).Content.ToString();
            string sheetName = string.Empty;

            if (Path.GetExtension(filePath).ToLowerInvariant().Contains("xls"))
            {
                sheetName = _import.ComboBoxSheetName.SelectedItem.ToString();
            }
            GetAvailableColumnName(filePath, sheetName, _import.TextBoxRange.Text,
                _import.TextBoxDelimiter.Text, _import.CheckBoxImportAsText.IsChecked.GetValueOrDefault(), hasHeader);
            // Any user-driven reload counts as an edit, so Update is enabled.
            UpdateConfiguration();

        }

        public static void UpdateConfiguration()
        {
            _import.ButtonUpdate.IsEnabled = true;
        }

        /// <summary>
        /// Copies the controls back into the current entry, the reverse of RefreshUserForm.
        /// </summary>
        public static void UpdateConfigFromForm()
        {
            _config.FilePath = _import.TextBoxFilePath.Text;
            // Tests the whole path for "xls", while other methods test only the extension.
            if (_config.FilePath.ToLower().Contains("xls"))
            {
                _config.SheetName = _import.ComboBoxSheetName.Text;
                _config.Range = _import.TextBoxRange.Text;
            }
            else
            {
                // Text sources have no sheet, so the delimiter is stored in SheetName.
                _config.SheetName = _import.TextBoxDelimiter.Text;
                _config.ImportAsText = _import.CheckBoxImportAsText.IsChecked.GetValueOrDefault();
            }
            _config.Header = _import.ComboBoxHasHeader.Text;
            _config.OutputSheet = _import.TextBoxDestinationSheet.Text;
            // The " , " separator matches the one that GetSelectedColumnName uses when it rejoins
            // split pieces.
            _config.Columns = string.Join(" , ", _import.ListBoxSelectedColumn.Items.Cast<object>().Select(item => item.ToString()).ToList());

            _config.GroupBy = _import.ListBoxGroupBy.Items.Cast<object>().Select(item => item.ToString()).ToList();
            _config.UniqueKey = _import.TextBoxUniqueKey.Text;

            // Only one of Where and Conditions holds the condition text, depending on whether
            // GroupBy has items; the other is cleared.
            if (_config.GroupBy.Count > 0)
            {
                _config.Where = _import.TextBoxCondition.Text;
                _config.Conditions = string.Empty;
            }
            else
            {
                _config.Where = string.Empty;
                _config.Conditions = _import.TextBoxCondition.Text;
            }
        }
    }
}
