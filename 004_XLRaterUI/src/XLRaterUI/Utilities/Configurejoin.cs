/*
 * Shows the join dialog as a modal window and returns the SQL join fragment the user confirms.
 * GetJoinQuery stores the join index and table list in static fields, fills the window and blocks
 * in ShowDialog. While it waits, the window's handlers call UpdateTextBoxJoinQuery, ChangeTable
 * and UpdateJoinQuery, all of which read the same static fields. GetJoinQuery must therefore run
 * before the others, and only one dialog can be in use at a time.
 */
using System;
using System.Windows;

#pragma warning disable 1591

namespace XLRaterUI
{
    public static class ConfigureJoinForm
    {
        private static ConfigureJoin _configureJoin;
        private static int _joinIndex;
        private static TableDetails[] _tableDetails;
        private static string _joinQuery;



        /// <summary>
        /// joinIndex is 1-based. For joinIndex 2, the left table t2 is element 1 and the right
        /// table t3 is element 2, so tableDetails needs at least joinIndex+1 entries.
        /// </summary>
        public static string GetJoinQuery(int joinIndex, TableDetails[] tableDetails,string database)
        {
            _joinIndex = joinIndex;
            _tableDetails = tableDetails;

            _configureJoin = new ConfigureJoin();


            // Reset so that closing the window without OK returns an empty string rather than an
            // earlier query.
            _joinQuery = "";
            PopulateJoinTypeComboBox(database);

            _configureJoin.LabelTable1.Content = String.Format("t{0}", joinIndex);
            // Tag keeps the numeric index that ChangeTable parses back when it toggles the table.
            _configureJoin.LabelTable1.Tag = joinIndex;
            _configureJoin.TextBlockName1.Text = _tableDetails[joinIndex - 1].Name;
            _configureJoin.ListBox1.ItemsSource = _tableDetails[joinIndex - 1].Fields;

            _configureJoin.LabelTable2.Content = String.Format("t{0}", (joinIndex + 1));
            _configureJoin.TextBlockName2.Text = tableDetails[joinIndex].Name;
            _configureJoin.ListBox2.ItemsSource = tableDetails[joinIndex].Fields;

            // Blocks until the window closes; UpdateJoinQuery sets _joinQuery before that happens.
            _configureJoin.ShowDialog();

            return _joinQuery;
        }

        private static void PopulateJoinTypeComboBox(string database)
        {
            // "oracle" in any letter case gets the OUTER JOIN spellings. Every other value gets
            // the short forms. Both select LEFT as the default.
            if (database.ToLower().Equals("oracle"))
            {
                _configureJoin.ComboBoxJoinType.Items.Clear();
                _configureJoin.ComboBoxJoinType.Items.Add("LEFT OUTER JOIN");
                _configureJoin.ComboBoxJoinType.Items.Add("INNER JOIN");
                _configureJoin.ComboBoxJoinType.Items.Add("RIGHT OUTER JOIN");
                _configureJoin.ComboBoxJoinType.SelectedIndex = 0;
            }
            else
            {
                _configureJoin.ComboBoxJoinType.Items.Clear();
                _configureJoin.ComboBoxJoinType.Items.Add("LEFT JOIN");
                _configureJoin.ComboBoxJoinType.Items.Add("INNER JOIN");
                _configureJoin.ComboBoxJoinType.Items.Add("RIGHT JOIN");
                _configureJoin.ComboBoxJoinType.SelectedIndex = 0;
            }
        }


        public static void UpdateTextBoxJoinQuery()
        {
            var removeJoin =
                String.Format(
                    "{0} [{1}] AS {2}", _configureJoin.ComboBoxJoinType.Text,
                    _configureJoin.TextBlockName2.Text,
                    _configureJoin.LabelTable2.Content);

            var transactionJoin = removeJoin + String.Format(" ON {0}.[{1}] = {2}.[{3}]",
                               _configureJoin.LabelTable1.Content,
                               _configureJoin.ListBox1.SelectedItem,
                               _configureJoin.LabelTable2.Content,
                               _configureJoin.ListBox2.SelectedItem);

            var fromTableTransactionJoin = String.Format("[{0}] AS {1} {2}",
                                                         _configureJoin.TextBlockName1.Text,
                                                         _configureJoin.LabelTable1.Content,
                                                         transactionJoin);

            // With LEFT JOIN, tables Policy and Rates, and fields Id and RateId, joinIndex 1 gives
            // "[Policy] AS t1 LEFT JOIN [Rates] AS t2 ON t1.[Id] = t2.[RateId]". Any other index
            // gives only the part from "LEFT JOIN" onward.
            _configureJoin.TextBoxJoinQuery.Text = _joinIndex.Equals(1) ? fromTableTransactionJoin : transactionJoin;
        }

        public static void ChangeTable()
        {
            // Only the second join can switch its left table, toggling between t1 and t2 (Tag 2
            // becomes 1, Tag 1 becomes 2). A Tag that parses to 0 leaves the table unchanged.
            if (_joinIndex.Equals(2))
            {
                int tableIndex;
                int.TryParse(_configureJoin.LabelTable1.Tag.ToString(),out tableIndex);

                if (tableIndex != 0)
                {
                    tableIndex = tableIndex > 1 ? 1 : 2;
                    _configureJoin.LabelTable1.Content = String.Format("t{0}", tableIndex);
                    _configureJoin.LabelTable1.Tag = tableIndex;

                    _configureJoin.TextBlockName1.Text = _tableDetails[tableIndex - 1].Name;
                    _configureJoin.ListBox1.ItemsSource = _tableDetails[tableIndex - 1].Fields;
                }
            }
        }

        public static void UpdateJoinQuery()
        {
            // The textbox is read, not rebuilt, so any hand edits the user made to the query are
            // kept.
            _joinQuery = _configureJoin.TextBoxJoinQuery.Text;

            _configureJoin.Hide();
            _configureJoin.Close();
        }
    }
}
