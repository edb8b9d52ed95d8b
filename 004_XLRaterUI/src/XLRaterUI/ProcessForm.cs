/*
 * Lets the user edit a list of per-data-sheet process configurations in a modal window and returns
 * the edited list as JSON. PopulateForm must run first: it fills the static fields that every
 * other method relies on, picks a starting configuration and blocks on ShowDialog. While the
 * window is open, its handlers call back into RefreshUserForm, AddNewConfiguration and
 * UpdateConfigFromForm. These either change the selected configuration in place or add new ones,
 * so the list serialized once the window closes carries every edit.
 */
using Microsoft.Web.WebView2.Wpf;

using Newtonsoft.Json;

using XLRaterUI.Configs;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI
{
    /// <summary>
    /// XL++ Process form — edits the per-data-sheet process configurations
    /// (query, refresh method, clear method, rows/columns to refresh).
    /// </summary>
    public static class ProcessForm
    {
        private static ProcessWindow _process;
        private static XLRaterUI.Configs.ProcessConfig _config;
        private static List<XLRaterUI.Configs.ProcessConfig> _configs;
        private static string _activeFilePath;
        private static Excel.Application _excelApplication;

        // ─── Entry point ──────────────────────────────────────────────────

        public static string PopulateForm(Excel.Application app, string json, int rw, string filePath)
        {
            // Cleared first so the catch block can tell whether parsing succeeded; if anything
            // fails before the list exists, the caller gets its own JSON back unchanged.
            _configs = null;
            try
            {
                _excelApplication = app;
                _activeFilePath   = filePath;
                _process          = new ProcessWindow();
                _configs          = JsonConvert.DeserializeObject<List<XLRaterUI.Configs.ProcessConfig>>(json);

                // A null or empty list is replaced by one new configuration with Id 1, and the
                // data-sheet combo box is left empty in this case.
                if (_configs == null || _configs.Count == 0)
                {
                    _configs ??= new List<XLRaterUI.Configs.ProcessConfig>();
                    _configs.Add(new XLRaterUI.Configs.ProcessConfig(1));
                }
                else
                {
                    // Names are added in list order, so a repeated sheet name appears twice in the
                    // combo box.
                    foreach (string dataSheet in _configs.Select(x => x.DataSheetName).ToArray())
                        _process.ComboBoxDataSheet.Items.Add(dataSheet);
                }

                // The inner try guards the address lookup, for example against a null
                // ErrorLogCellAddress; any failure falls back to the first configuration.
                try
                {
                    // Matches the configuration whose error-log cell sits on row rw: with rw = 5
                    // the suffix is "$5", which "$B$5" matches and "$B$15" does not.
                    _config = _configs.FirstOrDefault(c =>
                                c.ErrorLogCellAddress.EndsWith(string.Format("${0}", rw)))
                              ?? _configs.First();
                }
                catch
                {
                    _config = _configs.First();
                }

                RefreshUserForm(_config);
                // Blocks until the window closes; every edit made through the callbacks happens
                // during this call.
                _process.ShowDialog();

                return JsonConvert.SerializeObject(_configs, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                // Any failure is reported in a message box rather than thrown, and the caller
                // still gets JSON back.
                MessageBox.Show(ex.Message);
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Newtonsoft.Json.Formatting.Indented);
            }
        }

        // ─── Form callbacks ───────────────────────────────────────────────

        public static void RefreshUserForm()
        {
            // Looks the selection up by the combo box text with an exact, case-sensitive
            // comparison, taking the first match.
            string dataSheet = _process.ComboBoxDataSheet.Text;
            _config = _configs.FirstOrDefault(c => c.DataSheetName.Equals(dataSheet));
            if (_config == null)
            {
                MessageBox.Show("No configuration present for dataSheet " + dataSheet);
                return;
            }
            RefreshUserForm(_config);
        }

        private static void RefreshUserForm(XLRaterUI.Configs.ProcessConfig config)
        {
            try
            {
                // Clearing first means any field the steps below fail to set is left at its
                // cleared default.
                ClearUserForm();

                _process.ComboBoxDataSheet.Text               = config.DataSheetName;
                _process.TextBoxNewDataSheetName.Text         = "";
                _process.TextBoxQuery.Text                    = config.Query;

                // Only the first character of the stored method is used: "Append" gives "a", and
                // the first item whose text contains "a" is chosen. An empty method makes
                // Substring throw, and the message lands in TextBlockError.
                string refMethod = config.RefreshMethod.ToLower().Trim().Substring(0, 1);
                foreach (ComboBoxItem item in _process.ComboBoxRefreshMethod.Items)
                {
                    if (item.Content.ToString().ToLower().Contains(refMethod))
                    {
                        _process.ComboBoxRefreshMethod.Text = item.Content.ToString();
                        break;
                    }
                }

                // Unlike the refresh-method loop there is no break, so the last item containing
                // the letter wins.
                string clrMethod = config.ClearMethod.ToLower().Trim().Substring(0, 1);
                foreach (ComboBoxItem item in _process.ComboBoxClearMethod.Items)
                {
                    if (item.Content.ToString().ToLower().Contains(clrMethod))
                        _process.ComboBoxClearMethod.Text = item.Content.ToString();
                }

                _process.TextBoxNumberOfRowsColumnsToBeRefreshed.Text =
                    config.NumberOfRowsColumnsToBeRefreshed.ToString();

                // A freshly loaded configuration starts with Update disabled; UpdateConfiguration
                // turns it back on.
                _process.ButtonUpdate.IsEnabled    = false;
                _process.TextBlockError.Text       = string.Empty;
            }
            catch (Exception ex)
            {
                _process.TextBlockError.Text = ex.Message;
            }
        }

        public static void ClearUserForm()
        {
            try
            {
                _process.TextBoxNewDataSheetName.Text                 = "";
                _process.TextBoxQuery.Text                            = "";
                _process.TextBoxNumberOfRowsColumnsToBeRefreshed.Text = "";
                _process.TextBlockError.Text                          = "";
                // Resets both combo boxes to their first item; any exception here, such as an
                // empty item list, is swallowed.
                _process.ComboBoxRefreshMethod.Text = ((ComboBoxItem)_process.ComboBoxRefreshMethod.Items[0]).Content.ToString();
                _process.ComboBoxClearMethod.Text   = ((ComboBoxItem)_process.ComboBoxClearMethod.Items[0]).Content.ToString();
            }
            catch { }
        }

        public static void AddNewConfiguration(string dataSheet)
        {
            // The highest existing Id is taken, and the next line's First throws if no
            // configuration has Id 1.
            int oId               = _configs.Select(c => c.Id).Max();
            string oEmptySheetName = _configs
                                     .Where(c => c.Id.Equals(1))
                                     .Select(d => d.DataSheetName)
                                     .First();

            // A lone Id-1 configuration with an empty sheet name is treated as a placeholder and
            // renamed instead of having a new entry added.
            if (oId == 1 && oEmptySheetName.Equals(string.Empty))
            {
                _config             = _configs.First(c => c.Id.Equals(1));
                _config.DataSheetName = dataSheet;
            }
            else
            {
                // A new entry gets one more than the current maximum: Ids 1, 2 and 4 produce 5.
                oId++;
                _config                = new XLRaterUI.Configs.ProcessConfig(oId) { DataSheetName = dataSheet };
                _configs.Add(_config);
            }

            // The combo box text is set before the refresh so the form shows the new sheet as
            // selected.
            _process.ComboBoxDataSheet.Items.Add(dataSheet);
            _process.ComboBoxDataSheet.Text    = dataSheet;
            RefreshUserForm(_config);
            _process.ButtonUpdate.IsEnabled    = false;
        }

        public static void UpdateConfiguration()
        {
            // Only enables the button; nothing is copied until UpdateConfigFromForm runs.
            _process.ButtonUpdate.IsEnabled = true;
        }

        public static void UpdateConfigFromForm()
        {
            // _config is an element of _configs, so these assignments change the list that
            // PopulateForm later serializes.
            _config.Query       = _process.TextBoxQuery.Text;
            _config.RefreshMethod = _process.ComboBoxRefreshMethod.Text;
            // Text that is not a whole number is stored as 0.
            _ = int.TryParse(_process.TextBoxNumberOfRowsColumnsToBeRefreshed.Text, out int rows);
            _config.NumberOfRowsColumnsToBeRefreshed = rows;
            _config.ClearMethod = _process.ComboBoxClearMethod.Text;
        }

        public static string GetQueryFromQueryBuilder()
        {
            // Hands the stored Excel application and file path to the query builder and returns
            // whatever query text it produces.
            return QueryBuilderForm.PopulateForms(_excelApplication, _activeFilePath, "Excel", "Yes", "");
        }
    }
}
