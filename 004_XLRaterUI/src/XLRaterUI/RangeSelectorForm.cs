/*
 * Runs the range selector dialog and returns the user's choice as text, either 'Sheet'!Address or
 * just 'Sheet'. PopulateForm and GetRangeName each create a new window, reset the static result
 * and mode, and show it modally. The OK button and the window's closing both call Update, which
 * builds the result from the sheet combo box and the address box. PopulateForm needs both a sheet
 * and an address, while GetRangeName accepts a sheet alone and can preselect an existing value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace XLRaterUI
{
    public static class RangeSelectorForm
    {
        private static RangeSelector _rangeSelector;
        private static string _updatedText;
        /// <summary>
        /// When true, Update requires both a sheet and an address.
        /// </summary>
        private static bool _requiredRangeAddress = true;

        public static string PopulateForm(List<string> sheetNames)
        {
            _rangeSelector = new RangeSelector();
            _updatedText = string.Empty;
            _requiredRangeAddress = true;

            _rangeSelector.ComboBoxSheetName.ItemsSource = sheetNames;

            _rangeSelector.ShowDialog();
            return _updatedText;
        }


        /// <summary>
        /// Update value
        /// </summary>
        public static void Update(bool formClosed = false)
        {
            if (_requiredRangeAddress)
            {
                // Both fields are needed; otherwise the result keeps its earlier value, which is
                // empty for a new dialog.
                if (_rangeSelector.ComboBoxSheetName.Text != string.Empty &&
                    _rangeSelector.TextBoxRangeAddress.Text != string.Empty)
                {
                    _updatedText = "'" + _rangeSelector.ComboBoxSheetName.Text + "'!" + _rangeSelector.TextBoxRangeAddress.Text;
                }
            }
            else
            {
                // A sheet alone gives 'Sheet1'; with an address as well, the result is replaced by
                // 'Sheet1'!$B$2.
                if (_rangeSelector.ComboBoxSheetName.Text != string.Empty)
                {
                    _updatedText = "'" + _rangeSelector.ComboBoxSheetName.Text + "'";
                }
                if (_rangeSelector.ComboBoxSheetName.Text != string.Empty &&
                    _rangeSelector.TextBoxRangeAddress.Text != string.Empty)
                {
                    _updatedText = "'" + _rangeSelector.ComboBoxSheetName.Text + "'!" + _rangeSelector.TextBoxRangeAddress.Text;
                }
            }



            // On OK, Unload closes the window, and closing runs Update once more with the same
            // values; when called from closing, the window is already going away, so Unload is
            // skipped.
            if (!formClosed)
                Unload();
        }

        /// <summary>
        /// Unload on updation
        /// </summary>
        public static void Unload()
        {
            _rangeSelector.Hide();
            _rangeSelector.Close();
        }


        public static string GetRangeName(List<string> sheetNames, string rangeName = "")
        {
            _rangeSelector = new RangeSelector();
            _updatedText = string.Empty;
            _requiredRangeAddress = false;

            _rangeSelector.ComboBoxSheetName.ItemsSource = sheetNames;

            if(rangeName != "")
            {
                // The combo item whose text equals the sheet name is preselected; if none matches,
                // nothing is selected, but the address box is still filled.
                var sheetName = GetWorksheetName(rangeName);
                foreach (var item in _rangeSelector.ComboBoxSheetName.Items)
                {
                    if (item.ToString().Equals(sheetName))
                    {
                        _rangeSelector.ComboBoxSheetName.SelectedItem = item;
                        break;
                    }
                } 
                
                _rangeSelector.TextBoxRangeAddress.Text = GetRangeAddress(rangeName);
            }

            _rangeSelector.ShowDialog();
            return _updatedText;
        }


        /// <summary>
        /// Get worksheet name from stored format:  'Sheet1'!$B$2:$C$12
        ///                                         'Sheet1'
        /// </summary>
        /// <param name="rangeName"></param>
        /// <returns></returns>
        public static string GetWorksheetName(string rangeName)
        {
            // For example, 'Sheet1'!$B$2:$C$12 keeps 'Sheet1', and cutting the first and last
            // characters gives Sheet1; the part before any '!' must be at least two characters
            // long.
            string fromSheet = rangeName.Contains("!") ? rangeName.Split('!')[0] : rangeName;

            return fromSheet.Substring(1, fromSheet.Length - 2);
        }

        private static string GetRangeAddress(string rangeName)
        {
            // Without '!' there is no address part, so 'Sheet1' gives an empty string.
            if (!rangeName.Contains("!")) return string.Empty;

            return rangeName.Split('!')[1];
        }
    }
}
