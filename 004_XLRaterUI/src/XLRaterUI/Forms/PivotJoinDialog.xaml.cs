/*
 * Lets the user pick two tables, a key column from each and a join type. The choices are exposed
 * through the Selected properties once the dialog closes with DialogResult true. Choosing a table
 * reloads that side's key list from DuckDbPivotEngine.GetColumns through the shared executor and
 * selects the first column. The Join button validates the choices; on failure it shows a message
 * in TextStatus and keeps the dialog open.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using XLRaterCore.Analytics;

namespace XLRaterUI.Forms
{
    public partial class PivotJoinDialog : Window
    {
        private readonly NativeDuckDbExecutor _executor;
        private readonly List<string> _tables;

        /// <summary>
        /// These are set only by a successful Join click and stay null after Cancel.
        /// </summary>
        public string SelectedTable1 { get; private set; }
        public string SelectedTable2 { get; private set; }
        public string SelectedKey1  { get; private set; }
        public string SelectedKey2  { get; private set; }
        public string SelectedJoinType { get; private set; }

        public PivotJoinDialog(List<string> tables, NativeDuckDbExecutor executor)
        {
            InitializeComponent();
            _tables   = tables;
            _executor = executor;

            ComboTable1.ItemsSource = tables;
            ComboTable2.ItemsSource = tables;

            // Preselects the first two tables when there are enough of them. With one table only
            // the first combo gets a selection, and with none both stay empty.
            if (tables.Count > 0) ComboTable1.SelectedIndex = 0;
            if (tables.Count > 1) ComboTable2.SelectedIndex = 1;
        }

        private void ComboTable1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var table = ComboTable1.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(table)) return;
            try
            {
                // A failed lookup is swallowed and leaves the key list as it was.
                var cols = DuckDbPivotEngine.GetColumns(_executor, table);
                ComboKey1.ItemsSource  = cols;
                ComboKey1.SelectedIndex = 0;
            }
            catch { /* ignore schema errors here */ }
        }

        private void ComboTable2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var table = ComboTable2.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(table)) return;
            try
            {
                var cols = DuckDbPivotEngine.GetColumns(_executor, table);
                ComboKey2.ItemsSource  = cols;
                ComboKey2.SelectedIndex = 0;
            }
            catch { /* ignore schema errors here */ }
        }

        private void ButtonJoin_Click(object sender, RoutedEventArgs e)
        {
            var t1 = ComboTable1.SelectedItem as string;
            var t2 = ComboTable2.SelectedItem as string;
            var k1 = ComboKey1.SelectedItem  as string;
            var k2 = ComboKey2.SelectedItem  as string;

            // The checks run in order and stop at the first failure: both tables are chosen, the
            // tables differ, then both keys are chosen. The table comparison is ordinal and
            // case-sensitive.
            if (string.IsNullOrWhiteSpace(t1) || string.IsNullOrWhiteSpace(t2))
            {
                ShowError("Please select both tables.");
                return;
            }
            if (t1 == t2)
            {
                ShowError("Please select two different tables.");
                return;
            }
            if (string.IsNullOrWhiteSpace(k1) || string.IsNullOrWhiteSpace(k2))
            {
                ShowError("Please select join keys for both tables.");
                return;
            }

            // Falls back to "LEFT JOIN" when nothing is selected or the selection is not a
            // ComboBoxItem. Otherwise the item's content text is used as given.
            var joinType = (ComboJoinType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "LEFT JOIN";
            SelectedTable1   = t1;
            SelectedTable2   = t2;
            SelectedKey1     = k1;
            SelectedKey2     = k2;
            SelectedJoinType = joinType;
            // On a window opened with ShowDialog, setting DialogResult closes it, and ShowDialog
            // returns this value.
            DialogResult     = true;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ShowError(string msg)
        {
            TextStatus.Text       = msg;
            TextStatus.Visibility = Visibility.Visible;
        }
    }
}
