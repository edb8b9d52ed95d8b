/*
 * Passes chart choices between the caller and the ChartCustom window through static fields.
 * PopulateForm deserializes the configs, lists their sheet names, shows the window modally, and
 * returns the chosen config as indented JSON once the window closes. The window's handlers call
 * InsertChart, which reads these same fields, so PopulateForm must run first.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using XLRaterUI.Configs;
using System.Windows;

namespace XLRaterUI
{
    public static class ChartCustomForm
    {
        private static ChartCustom _chartCustom;
        private static List<ChartCustomConfig> _configs;
        private static ChartCustomConfig _selectedChartConfig;

        public static string PopulateForm(string json, string destinationAddress)
        {
            try
            {
                // Reset so that closing without a choice serializes null and returns the text
                // "null".
                _selectedChartConfig = null;
                _chartCustom = new ChartCustom();

                // If the JSON is the literal null, _configs becomes null and the foreach throws;
                // the catch below then returns an empty string.
                _configs = JsonConvert.DeserializeObject<List<ChartCustomConfig>>(json);
                foreach (var item in _configs)
                    _chartCustom.ListBoxSheetName.Items.Add(item.SheetName);

                _chartCustom.TextBoxDestinationAddress.Text = destinationAddress;
                _chartCustom.ShowDialog();

                return JsonConvert.SerializeObject(_selectedChartConfig, Formatting.Indented);
            }
            catch (System.Exception ex)
            {
                // Errors produce an empty string, which the caller can tell apart from the "null"
                // returned for no selection.
                MessageBox.Show(ex.Message);
                return string.Empty;
            }
        }

        public static void GetChartFromTemplate(string sheetName)
        {
            // Exact, case-sensitive match, taking the first config when sheet names repeat; with
            // no match the selection stays null.
            _selectedChartConfig = _configs.FirstOrDefault(c => c.SheetName == sheetName);
        }

        public static void Unload()
        {
            _chartCustom.Hide();
            _chartCustom.Close();
        }

        internal static void InsertChart()
        {
            // An index of -1 means nothing is selected, so Insert does nothing and the window
            // stays open.
            if (_chartCustom.ListBoxSheetName.SelectedIndex != -1)
            {
                GetChartFromTemplate(_chartCustom.ListBoxSheetName.SelectedValue.ToString());
                Unload();
            }
        }
    }
}
