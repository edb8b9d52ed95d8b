/*
 * Code-behind for the window that edits process entries, each tied to a data sheet picked in a
 * combo box, with the static ProcessForm holding the data. Edits to the query, refresh method,
 * clear method or row/column count call ProcessForm.UpdateConfiguration. Update writes the form
 * into the entry and disables the button, whose enabled state is then checked as the
 * unsaved-changes flag. Switching data sheets or closing the window first offers to save those
 * edits, and a switch then repaints the form from ProcessForm.
 */
using System;
using System.Linq;
using WinForms = System.Windows.Forms;

using XLRaterUI.Configs;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for Process.xaml
    /// </summary>
    public partial class ProcessWindow
    {
        public ProcessWindow()
        {
            Utilities.ResourceLoader.LoadColorsDictionary(this);

            InitializeComponent();

            ComboBoxDataSheet.DropDownClosed += ComboBoxDataSheet_DropDownClosed;
            ButtonInsertNewDataSheet.Click += ButtonInsertNewDataSheet_Click;
            TextBoxQuery.TextChanged += TextBoxQuery_TextChanged;
            ComboBoxRefreshMethod.DropDownClosed += ComboBoxRefreshMethod_DropDownClosed;
            ComboBoxClearMethod.DropDownClosed += ComboBoxClearMethod_DropDownClosed;
            TextBoxNumberOfRowsColumnsToBeRefreshed.TextChanged += TextBoxNumberOfRowsColumnsToBeRefreshed_TextChanged;
            ButtonQueryBuilder.Click += ButtonQueryBuilder_Click;
            ButtonUpdate.Click += ButtonUpdate_Click;
            // Closed fires after the window has closed, so this prompt is the last chance to keep
            // pending edits.
            Closed += Process_Closed;
        }

        private void Process_Closed(object sender, EventArgs e)
        {
            CheckIfConfigurationUpdated();
        }

        private void CheckIfConfigurationUpdated()
        {
            if (ButtonUpdate.IsEnabled)
            {
                // Yes saves without any required-field check; No leaves the edits out of the
                // entry.
                System.Windows.MessageBoxResult res = System.Windows.MessageBox.Show("Update configuration?", "Configuration change not updated       ", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (res == System.Windows.MessageBoxResult.Yes)
                {
                    ProcessForm.UpdateConfigFromForm();

                    ButtonUpdate.IsEnabled = false;
                }
            }
        }

        private void ButtonUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ProcessForm.UpdateConfigFromForm();

            // Unlike the Powerpoint window, Update is cleared here without any validation step.
            ButtonUpdate.IsEnabled = false;
        }

        private void TextBoxNumberOfRowsColumnsToBeRefreshed_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateConfiguration();
        }

        private void ComboBoxClearMethod_DropDownClosed(object sender, EventArgs e)
        {
            UpdateConfiguration();
        }

        private void ComboBoxRefreshMethod_DropDownClosed(object sender, EventArgs e)
        {
            UpdateConfiguration();
        }

        private void TextBoxQuery_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateConfiguration();
        }

        private void ButtonInsertNewDataSheet_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string newDataSheet = TextBoxNewDataSheetName.Text;

            // These characters are rejected before the duplicate and empty checks, so a name made
            // only of them reports the character error.
            if (new string[] { "*", "[", "]", "/", "\\" }.Any(s => newDataSheet.Contains(s)))
            {
                System.Windows.MessageBox.Show("Data Sheet name contains invalid character like * [ ] / \\ ");
                TextBoxNewDataSheetName.Text = string.Empty;
            }
            else if (ComboBoxDataSheet.Items.Contains(newDataSheet))
            {
                // A taken name clears the box so a different one can be typed.
                System.Windows.MessageBox.Show("[" + newDataSheet + "] is present. Please enter new data sheet name");
                TextBoxNewDataSheetName.Text = string.Empty;
            }
            else if (!newDataSheet.Trim().Equals(string.Empty))
            {
                // Whitespace-only names are refused, but an accepted name is passed on untrimmed.
                ProcessForm.AddNewConfiguration(newDataSheet);
            }
            else
            {
                System.Windows.MessageBox.Show("Please provide the new dataSheet name");
            }
        }

        private void ComboBoxDataSheet_DropDownClosed(object sender, EventArgs e)
        {
            // DropDownClosed fires even when the selection did not change, so the prompt and
            // repaint run on every close of the list.
            CheckIfConfigurationUpdated();
            RefreshUserForm();
        }

        private void ButtonQueryBuilder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                string queryFromQueryBuilder = ProcessForm.GetQueryFromQueryBuilder();
                // An empty result means nothing was built, so the current query is kept;
                // exceptions are shown in the error text instead of propagating.
                if (queryFromQueryBuilder.Equals(string.Empty)) return;

                TextBoxQuery.Text = queryFromQueryBuilder;
            }
            catch (Exception ex)
            {
                TextBlockError.Text = ex.Message;
            }
        }
  
        private void UpdateConfiguration()
        {
            ProcessForm.UpdateConfiguration();
        }

        private void RefreshUserForm()
        {
            ProcessForm.RefreshUserForm();
        }
    }
}
