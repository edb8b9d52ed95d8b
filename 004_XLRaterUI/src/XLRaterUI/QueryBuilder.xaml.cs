/*
 * Wires the query builder window's controls to QueryBuilderForm, which holds the shared state and
 * builds the SQL. Double-clicking a sheet name fills the next free table slot. Clicking a slot's
 * address label asks Excel for a range and reloads that slot's columns. Picking a column adds it
 * to the selected-fields list, and clicking a join label asks for a join. After most changes the
 * handlers call UpdateTextBoxQuery so the query text box follows the controls. There are three
 * table slots, and removing one also removes every later slot, so the visible slots stay
 * contiguous from T1.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace XLRaterUI
{
    public partial class QueryBuilder : Window
    {
        public QueryBuilder()
        {
            // Colors are loaded before InitializeComponent so any of them the markup refers to are
            // available while it is built.
            Utilities.ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();

            // Hide tables
            HideT1();
            // These calls, with HideT1 before them, start every slot empty and hidden; each one
            // also clears that slot's selected fields and its TableDetails entry through
            // QueryBuilderForm.
            HideT2();
            HideT3();

            // Events
            ListBoxWorksheets.MouseDoubleClick += (sender, args) =>
            {
                // A double-click with nothing selected has no table to insert.
                if (ListBoxWorksheets.SelectedItem == null) return;
                QueryBuilderForm.InsertTableInListBox(ListBoxWorksheets.SelectedItem.ToString());
            };
            TextBlockT1.MouseDown += (sender, args) =>
            {
                // The old text is kept so columns reload only when the picked range differs.
                // GetRangeAddress returns an empty string when the Excel selection is cancelled or
                // fails, and that empty value is written to the label as well.
                string origRange = TextBlockT1.Text;
                TextBlockT1.Text = QueryBuilderForm.GetRangeAddress();
                string newRange = TextBlockT1.Text;
                bool rangeChanged = !origRange.Equals(newRange);
                if (rangeChanged)
                    QueryBuilderForm.UpdateListBoxT1();
            };
            TextBlockT2.MouseDown += (sender, args) =>
            {
                // Same steps as T1, for the second slot.
                string origRange = TextBlockT2.Text;
                TextBlockT2.Text = QueryBuilderForm.GetRangeAddress();
                string newRange = TextBlockT2.Text;
                bool rangeChanged = !origRange.Equals(newRange);
                if (rangeChanged)
                    QueryBuilderForm.UpdateListBoxT2();
            };
            TextBlockT3.MouseDown += (sender, args) =>
            {
                // Same steps as T1, for the third slot.
                string origRange = TextBlockT3.Text;
                TextBlockT3.Text = QueryBuilderForm.GetRangeAddress();
                string newRange = TextBlockT3.Text;
                bool rangeChanged = !origRange.Equals(newRange);
                if (rangeChanged)
                    QueryBuilderForm.UpdateListBoxT3();
            };

            // Removing T1 also clears T2 and T3, and with them Join1 and Join2.
            // InsertTableInListBox fills the first hidden slot, so the remaining slots must stay
            // in order.
            ButtonRemoveT1.Click += (sender, args) =>
            {
                HideT1();
                HideT2();
                HideT3();
            };
            ButtonRemoveT2.Click += (sender, args) =>
            {
                HideT2();
                HideT3();
            };
            ButtonRemoveT3.Click += (sender, args) => { HideT3(); };

            
            TextBlockJoin1.MouseDown += (sender, args) =>
            {
                // An empty result means no join was produced, so the label keeps its current text,
                // which may still be the 'configure join' placeholder that GetFormClause checks
                // for.
                string joinQuery = QueryBuilderForm.GetJoinQuery(1);
                if (joinQuery == "") return;
                TextBlockJoin1.Text = joinQuery;
                QueryBuilderForm.UpdateTextBoxQuery();
            };
            TextBlockJoin2.MouseDown += (sender, args) =>
            {
                string joinQuery = QueryBuilderForm.GetJoinQuery(2);
                if (joinQuery == "") return;
                TextBlockJoin2.Text = joinQuery;
                QueryBuilderForm.UpdateTextBoxQuery();
            };

            ListBoxT1.SelectionChanged += (sender, args) =>
            {
                // SelectedIndex is -1 when the selection is cleared, for example when HideT1 sets
                // ItemsSource to null, and that must not add a field.
                if(ListBoxT1.SelectedIndex == -1) return;
                // The field is stored with a 't1' prefix, and RemoveFieldsOfTable matches on that
                // prefix.
                QueryBuilderForm.AddToListBoxSelectedFields("t1", ListBoxT1.SelectedItem.ToString());
                QueryBuilderForm.UpdateTextBoxQuery();
            };
            ListBoxT2.SelectionChanged += (sender, args) =>
            {
                if (ListBoxT2.SelectedIndex == -1) return;
                QueryBuilderForm.AddToListBoxSelectedFields("t2", ListBoxT2.SelectedItem.ToString());
                QueryBuilderForm.UpdateTextBoxQuery();
            };
            ListBoxT3.SelectionChanged += (sender, args) =>
            {
                if (ListBoxT3.SelectedIndex == -1) return;
                QueryBuilderForm.AddToListBoxSelectedFields("t3", ListBoxT3.SelectedItem.ToString());
                QueryBuilderForm.UpdateTextBoxQuery();
            };
            ListBoxSelectedFields.KeyDown += (sender, args) =>
            {
                // The index is read before any change, so the move checks below use the item's
                // original position.
                int selectedIndex = ListBoxSelectedFields.SelectedIndex;
                if (args.Key == Key.Delete)
                {
                    DeleteSelectedItemInListBox(ListBoxSelectedFields);
                }
                // NumPad8 moves the selected field up one place: it is removed, reinserted at
                // index-1 and reselected, so repeated presses keep moving the same item. An item
                // at index 0 can't move up.
                if (args.Key == Key.NumPad8 && selectedIndex > 0)
                {
                    var item = ListBoxSelectedFields.SelectedItem;
                    ListBoxSelectedFields.Items.Remove(item);
                    ListBoxSelectedFields.Items.Insert(selectedIndex-1, item);
                    ListBoxSelectedFields.SelectedItem = item;
                    ListBoxSelectedFields.ScrollIntoView(item);
                }
                // NumPad2 moves the field down one place. The upper bound stops the last item from
                // moving, and selectedIndex >= 0 stops a move when nothing is selected.
                if (args.Key == Key.NumPad2 && selectedIndex >= 0 && selectedIndex < ListBoxSelectedFields.Items.Count-1)
                {
                    var item = ListBoxSelectedFields.SelectedItem;
                    ListBoxSelectedFields.Items.Remove(item);
                    ListBoxSelectedFields.Items.Insert(selectedIndex + 1, item);
                    ListBoxSelectedFields.SelectedItem = item;
                    ListBoxSelectedFields.ScrollIntoView(item);
                }
                // Runs after every key, so the query text also picks up the new field order.
                QueryBuilderForm.UpdateTextBoxQuery();
            };


            ButtonDone.Click += (sender, args) =>
            {
                QueryBuilderForm.UpdateQuery();
            };
        }

        /// <summary>
        /// Removes the selected item and selects the one above it. When the first item was removed
        /// and others remain, index 0 stays selected. For example, removing index 2 of [a,b,c]
        /// selects b. Focus goes back to the list so Delete and the numpad keys keep working.
        /// </summary>
        private void DeleteSelectedItemInListBox(ListBox listBox)
        {
            int selectedIndex = listBox.SelectedIndex;
            listBox.Items.Remove(listBox.SelectedItem);
            if (selectedIndex > 0)
            {
                listBox.SelectedIndex = selectedIndex - 1;
            }
            if (selectedIndex == 0 && listBox.Items.Count>0)
            {
                listBox.SelectedIndex = selectedIndex;
            }
            listBox.UpdateLayout();
            listBox.Focus();
        }


        /// <summary>
        /// Hide controls of T1
        /// </summary>
        private void HideT1()
        {
            // Text and items are cleared before hiding, so a reopened slot starts empty.
            TextBlockT1.Text = "";
            ListBoxT1.ItemsSource = null;
            GridTable1.Visibility = Visibility.Hidden;
            TextBlockT1.Visibility = Visibility.Hidden;
            ListBoxT1.Visibility = Visibility.Hidden;
            // Drops this table's fields from the selected list, then refreshes the query.
            // ClearTableDetails takes the zero-based slot (0 for T1), unlike UpdateTableDetails,
            // which is 1-based.
            QueryBuilderForm.RemoveFieldsOfTable("t1");
            QueryBuilderForm.UpdateTextBoxQuery();
            QueryBuilderForm.ClearTableDetails(0);
        }

        /// <summary>
        /// Hide controls of T2
        /// </summary>
        private void HideT2()
        {
            TextBlockT2.Text = "";
            ListBoxT2.ItemsSource = null;
            GridTable2.Visibility = Visibility.Hidden;
            TextBlockT2.Visibility = Visibility.Hidden;
            ListBoxT2.Visibility = Visibility.Hidden;

            // 'configure join' is the placeholder GetFormClause compares against to tell whether
            // Join1 is set. Resetting it makes the FROM clause ignore the old join.
            TextBlockJoin1.Text = "configure join";
            TextBlockJoin1.Visibility = Visibility.Hidden;
            QueryBuilderForm.RemoveFieldsOfTable("t2");
            QueryBuilderForm.UpdateTextBoxQuery();
            QueryBuilderForm.ClearTableDetails(1);
        }

        /// <summary>
        /// Hide controls of T3
        /// </summary>
        private void HideT3()
        {
            TextBlockT3.Text = "";
            ListBoxT3.ItemsSource = null;
            GridTable3.Visibility = Visibility.Hidden;
            TextBlockT3.Visibility = Visibility.Hidden;
            ListBoxT3.Visibility = Visibility.Hidden;
            // Resets Join2 to the placeholder, so GetFormClause falls back to Join1 or T1.
            TextBlockJoin2.Text = "configure join";
            TextBlockJoin2.Visibility = Visibility.Hidden;
            
            QueryBuilderForm.RemoveFieldsOfTable("t3");
            QueryBuilderForm.UpdateTextBoxQuery();
            QueryBuilderForm.ClearTableDetails(2);
        }
    }
}
