/*
 * Holds the state behind the Powerpoint window in static fields shared by every method: the list
 * of placement entries parsed from JSON, the entry being shown, and the single window instance.
 * PopulateForms is the entry point. It parses the list, picks or creates the entry for a worksheet
 * row, shows the window modally, and returns the list re-serialized once the window closes. While
 * the window is open, its handlers call back into the methods here to copy fields into the current
 * entry, validate it, and step between entries by consecutive Id. RefreshUserForm and
 * ClearUserForm move data the other way, from entry to form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WinForms = System.Windows.Forms;

using Microsoft.Win32;
using Newtonsoft.Json;

using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class PowerpointForm
    {
        #region private member variables
        private static Powerpoint _powerpoint;
        /// <summary>
        /// Entry currently shown and edited. It is one of the objects in _configs, so changes made
        /// to it are what PopulateForms serializes.
        /// </summary>
        private static PowerpointConfig _config;
        private static List<PowerpointConfig> _configs;
        #endregion

        #region user interface methods
        public static string PopulateForms(string json, int rw, string fileName)
        {
            // Reset first so the catch below can tell a failed parse (null, return the input
            // unchanged) from a later failure (return what was parsed).
            _configs = null;
            try
            {
                _powerpoint = new Powerpoint();

                _configs = JsonConvert.DeserializeObject<List<PowerpointConfig>>(json);
                // Only the null case needs action; an empty list is left as is and gets its first
                // entry below.
                if (_configs == null || _configs.Count <= 0)
                {
                    if (_configs == null)
                    {
                        _configs = new List<PowerpointConfig>();
                    }
                }

                // The '$' before the row stops row 5 from matching an address such as $A$15, since
                // only addresses ending in exactly "$5" qualify.
                _config = _configs.FirstOrDefault(c => c.ErrorLogCellAddress.EndsWith(string.Format("${0}", rw)));
                if (_config == null)
                {
                    // Example: with Ids 1 to 3, rw 7 and no match, a new entry with Id 4 is added.
                    // With rw 2 and no match, the entry with Id 1 is used instead, and First
                    // throws into the catch if no entry has Id 1. An empty list gives a new entry
                    // with Id 1.
                    int configId = _configs.Count == 0 ? 0 : _configs.Select(x => x.Id).Max();
                    if (rw > configId)
                    {
                        _config = new PowerpointConfig(configId + 1);
                       _configs.Add(_config);
                    }
                    else
                    {
                        _config = _configs.First(c => c.Id.Equals(1));
                    }
                }

                RefreshUserForm(_config);
                // Blocks until the window closes; edits saved meanwhile have already been applied
                // to the objects in _configs.
                _powerpoint.ShowDialog();

                return JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
            catch
            {
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
        }

        public static void RefreshUserForm(PowerpointConfig config)
        {
            try
            {
                ClearUserForm();

                // The title takes its Id from the argument while the fields read _config; every
                // caller here passes _config.
                _powerpoint.Title = string.Format("[{0}] - Powerpoint", config.Id);
                _powerpoint.TextBoxExcelFilePath.Text = _config.ExcelFullFileName;
                _powerpoint.TextBoxSheetName.Text = _config.SheetName;
                _powerpoint.CheckBoxIsChart.IsChecked = _config.IsChart;
                // One text box serves both names, and the IsChart flag decides which stored value
                // it shows.
                _powerpoint.TextBoxRange.Text = _config.IsChart ? _config.ChartName : _config.RangeName;
                _powerpoint.TextBoxPowerPointFilePath.Text = _config.PptFullFileName;
                _powerpoint.TextBoxSlideNumber.Text = _config.SlideNumber.ToString();
                // Invariant culture keeps '.' as the decimal separator whatever the machine
                // locale, so 12.5 never shows as 12,5.
                _powerpoint.TextBoxLeft.Text = _config.Left.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _powerpoint.TextBoxTop.Text = _config.Top.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _powerpoint.TextBoxHeight.Text = _config.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _powerpoint.TextBoxWidth.Text = _config.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Assigning Text above fires the window's TextChanged handlers, which enable
                // Update. Disabling it last marks the freshly loaded entry as unchanged.
                _powerpoint.ButtonUpdate.IsEnabled = false;
            }
            catch
            { }
        }

        public static void ClearUserForm()
        {
            try
            {
                _powerpoint.ButtonUpdate.IsEnabled = false;
                _powerpoint.TextBlockError.Text = "";

                // Clearing a non-empty box fires TextChanged, which enables Update again, so a
                // caller that needs a clean state must disable it afterwards, as RefreshUserForm
                // does.
                _powerpoint.TextBoxExcelFilePath.Text = string.Empty;
                _powerpoint.TextBoxSheetName.Text = string.Empty;
                _powerpoint.TextBoxRange.Text = string.Empty;
                _powerpoint.CheckBoxIsChart.IsChecked = false;
                _powerpoint.TextBoxPowerPointFilePath.Text = string.Empty;
                _powerpoint.TextBoxSlideNumber.Text = string.Empty;
                _powerpoint.TextBoxLeft.Text = string.Empty;
                _powerpoint.TextBoxTop.Text = string.Empty;
                _powerpoint.TextBoxHeight.Text = string.Empty;
                _powerpoint.TextBoxWidth.Text = string.Empty;
            }
            catch
            { }
        }

        #endregion

        public static void NextConfig()
        {
            // Validation reads the stored entry, not the text boxes, so unsaved edits do not
            // count. A failing check leaves the form on the current entry with the error text set.
            if (!RequiredFieldsPresent())
            {
                return;
            }

            // Ids are treated as consecutive: from Id 3 the next is Id 4, reused if present and
            // otherwise created and appended.
            int configId = _config.Id + 1;

            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            if (_config != null)
            {
                RefreshUserForm(_config);
            }
            else
            {
                _config = new PowerpointConfig(configId);
                _configs.Add(_config);
                RefreshUserForm(_config);
            }
        }

        public static void PreviousConfig()
        {
            // Id 1 is the first entry, so stepping back from it does nothing; stepping backwards
            // never creates an entry.
            int configId = _config.Id - 1;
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
            // Empty when the name matching the IsChart setting is filled, otherwise a label for
            // the missing one; the other name is not checked.
            string chartNameOrRange = _config.IsChart ? (string.IsNullOrWhiteSpace(_config.ChartName) ? " - Chart Name" : "") :
                                                          (string.IsNullOrWhiteSpace(_config.RangeName) ? " - Source Range" : "");
            if (string.IsNullOrWhiteSpace(_config.ExcelFullFileName) ||
                string.IsNullOrWhiteSpace(_config.SheetName) ||
                chartNameOrRange != "" ||
                string.IsNullOrWhiteSpace(_config.PptFullFileName) ||
                _config.SlideNumber <= 0)
            {
                // Example: an entry with no Excel path and slide 0 yields "Please fill the
                // required fields \r - Excel file path\r - Slide Number should be greater than
                // zero".
                string messagePart = (string.IsNullOrWhiteSpace(_config.ExcelFullFileName) ? "\r - Excel file path" : "") +
                                     (string.IsNullOrWhiteSpace(_config.SheetName) ? " - Sheet Name" : "") +
                                     chartNameOrRange +
                                     (string.IsNullOrWhiteSpace(_config.PptFullFileName) ? "\r - Powerpoint file path" : "") +
                                     (_config.SlideNumber <= 0 ? "\r - Slide Number should be greater than zero" : "");

                _powerpoint.TextBlockError.Text = "Please fill the required fields " + messagePart;
                return false;
            }
            else
            {
                _powerpoint.TextBlockError.Text = "";
            }

            return true;
        }

        public static void UpdateConfiguration()
        {
            // Only flags a pending change; the entry itself is untouched until
            // UpdateConfigFromForm runs.
            _powerpoint.ButtonUpdate.IsEnabled = true;
        }

        public static void UpdateConfigFromForm()
        {
            _config.ExcelFullFileName = _powerpoint.TextBoxExcelFilePath.Text;
            _config.SheetName = _powerpoint.TextBoxSheetName.Text;
            // A null IsChecked counts as false.
            _config.IsChart = _powerpoint.CheckBoxIsChart.IsChecked.GetValueOrDefault();
            // Only the name matching the checkbox is written, so switching between chart and range
            // keeps the other stored name.
            if (_config.IsChart)
            {
                _config.ChartName = _powerpoint.TextBoxRange.Text;
            }
            else
            {
                _config.RangeName = _powerpoint.TextBoxRange.Text;
            }
            _config.PptFullFileName = _powerpoint.TextBoxPowerPointFilePath.Text;
            _config.SlideNumber = PowerpointConfig.CInt(_powerpoint.TextBoxSlideNumber.Text);
            _config.Left = PowerpointConfig.CFloat(_powerpoint.TextBoxLeft.Text);
            _config.Top = PowerpointConfig.CFloat(_powerpoint.TextBoxTop.Text);
            _config.Height = PowerpointConfig.CFloat(_powerpoint.TextBoxHeight.Text);
            _config.Width = PowerpointConfig.CFloat(_powerpoint.TextBoxWidth.Text);
        }

        public static string GetExcelFileNameFromOpenFileDialog()
        {
            // This OpenFileDialog comes from Microsoft.Win32, and its ShowDialog returns a
            // nullable bool.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = false;
            // "*.xls*" matches .xls, .xlsx, .xlsm and similar extensions.
            openFileDialog.Filter = "Excel Files|*.xls*|Text Files|*.txt|Csv Files|*.csv|All Files|*.*";
            openFileDialog.DefaultExt = "*.xls*";

            bool? dialogResult = openFileDialog.ShowDialog();
            if (dialogResult != null && dialogResult.Value)
            {
                return openFileDialog.FileNames.FirstOrDefault<string>();
            }

            // Cancelling returns an empty string, which the browse handlers read as "keep the
            // current path".
            return string.Empty;
        }

        public static string GetPowerpointFileNameFromOpenFileDialog()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "Powerpoint Files|*.ppt*|All Files|*.*";
            openFileDialog.DefaultExt = "*.ppt*";

            bool? dialogResult = openFileDialog.ShowDialog();
            if (dialogResult != null && dialogResult.Value)
            {
                return openFileDialog.FileNames.FirstOrDefault<string>();
            }

            return string.Empty;
        }
    }
}
