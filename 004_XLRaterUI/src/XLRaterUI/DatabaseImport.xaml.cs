/*
 * Code-behind for the database import dialog, which shows one import configuration at a time. The
 * constructor hides the Excel/text option grids and wires every control to a handler. Nearly every
 * handler forwards to the static DatabaseImportForm, which holds the configuration list and the
 * current configuration. Edits to fields only enable the Update button, which serves as an
 * "unsaved changes" flag. Update, Next and Prev read that flag to decide whether to save the form
 * back into the current configuration.
 */
using System.Windows;
using XLRaterUI;
using System.Windows.Controls;
using System;
using System.IO;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for DatabaseImport.xaml
    /// </summary>
    public partial class DatabaseImport : Window
    {
        public DatabaseImport()
        {
            Utilities.ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();

            // Both grids stay hidden until DatabaseSelectionChanged shows the ones that fit the
            // chosen database type.
            GridHeader.Visibility = Visibility.Hidden;
            GridText.Visibility = Visibility.Hidden;

            ComboBoxDatabase.DropDownClosed += ComboBoxDatabase_DropDownClosed;
            TextBoxDestinationSheet.TextChanged += TextBoxDestinationSheet_TextChanged;
            ComboBoxHeader.DropDownClosed += ComboBoxHeader_DropDownClosed;
            TextBoxDelimiter.TextChanged += TextBoxDelimiter_TextChanged;
            CheckBoxImportAsText.Click += CheckBoxImportAsText_Click;
            TextBoxDataSource.TextChanged += TextBoxDataSource_TextChanged;
            TextBoxQuery.TextChanged += TextBoxQuery_TextChanged;
            ButtonBrowse.Click += ButtonBrowse_Click;
            ButtonAddCredential.Click += ButtonAddCredential_Click;
            ButtonQueryBuilder.Click += ButtonQueryBuilder_Click;
            ButtonGenerateAiQuery.Click += ButtonGenerateAiQuery_Click;
            ButtonNext.Click += ButtonNext_Click;
            ButtonPrev.Click += ButtonPrev_Click;
            ButtonUpdate.Click += ButtonUpdate_Click;
        }

        /// <summary>
        /// An empty string from the query builder means no query was produced, so the existing
        /// query text is left unchanged. Any exception is shown on the form and is not thrown.
        /// </summary>
        private void ButtonQueryBuilder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string query = DatabaseImportForm.GetQueryFromQueryBuilder();
                if (query.Equals(String.Empty))
                    return;
                TextBoxQuery.Text = query;
            }
            catch (Exception ex)
            {
                TextBlockError.Text = ex.Message;
            }
        }

        /// <summary>
        /// GenerateAiQueryAsync catches its own exceptions and reports them in TextBlockError, so
        /// this async void handler does not let exceptions escape.
        /// </summary>
        private async void ButtonGenerateAiQuery_Click(object sender, RoutedEventArgs e)
        {
            await DatabaseImportForm.GenerateAiQueryAsync();
        }

        #region Event Handler

        private void ButtonAddCredential_Click(object sender, RoutedEventArgs e)
        {
            DatabaseImportForm.AddCredential();
        }

        /// <summary>
        /// Setting these fields from code, as RefreshUserForm does, also raises these events. That
        /// is why RefreshUserForm disables Update again as its last step.
        /// </summary>
        private void TextBoxQuery_TextChanged(object sender, TextChangedEventArgs e)
        {
            DatabaseImportForm.UpdateConfiguration();
        }

        private void TextBoxDataSource_TextChanged(object sender, TextChangedEventArgs e)
        {
            DatabaseImportForm.UpdateConfiguration();
        }

        private void CheckBoxImportAsText_Click(object sender, RoutedEventArgs e)
        {
            DatabaseImportForm.UpdateConfiguration();
        }

        private void TextBoxDelimiter_TextChanged(object sender, TextChangedEventArgs e)
        {
            DatabaseImportForm.UpdateConfiguration();
        }

        private void ComboBoxHeader_DropDownClosed(object sender, EventArgs e)
        {
            DatabaseImportForm.UpdateConfiguration();
        }

        private void TextBoxDestinationSheet_TextChanged(object sender, TextChangedEventArgs e)
        {
            DatabaseImportForm.UpdateConfiguration();
        }

        /// <summary>
        /// If the file dialog returns an empty string, the current data source is kept. The
        /// extension of whichever path ends up in the box then selects the database type. For
        /// example, "rates.accdb" selects "Access". An unlisted extension, or one in different case
        /// such as ".CSV", leaves the combo box as it is. Any exception is ignored.
        /// </summary>
        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            string fileName = ImportForm.GetFileNameFromOpenFileDialog();
            TextBoxDataSource.Text = fileName.Equals(String.Empty) ? TextBoxDataSource.Text : fileName;
            fileName = TextBoxDataSource.Text;
            try
            {
                switch (Path.GetExtension(fileName))
                {
                    case ".xls":
                    case ".xlsx":
                    case ".xlsm":
                    case ".xlsb":
                        ComboBoxDatabase.Text = "Excel";
                        break;
                    case ".txt":
                        ComboBoxDatabase.Text = "Text";
                        break;
                    case ".csv":
                        ComboBoxDatabase.Text = "CSV";
                        break;
                    case ".xml":
                        ComboBoxDatabase.Text = "XML";
                        break;
                    case ".mdb":
                    case ".mde":
                    case ".accdb":
                    case ".accde":
                        ComboBoxDatabase.Text = "Access";
                        break;
                }
                DatabaseImportForm.DatabaseSelectionChanged();
                DatabaseImportForm.UpdateConfiguration();
            }
            catch {}
        }

        /// <summary>
        /// Update stays enabled when required fields are missing, so the unsaved flag survives and
        /// RequiredFieldsPresent shows which fields are missing.
        /// </summary>
        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            DatabaseImportForm.UpdateConfigFromForm();
            if (DatabaseImportForm.RequiredFieldsPresent())
                ButtonUpdate.IsEnabled = false;
        }

        private void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            CheckIfConfigurationUpdated();
            DatabaseImportForm.PreviousConfig();
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            CheckIfConfigurationUpdated();
            DatabaseImportForm.NextConfig();
        }

        /// <summary>
        /// If the user answers No, the edits are not saved. The navigation that follows refreshes
        /// the form from the stored configuration, which discards them.
        /// </summary>
        private void CheckIfConfigurationUpdated()
        {
            if (ButtonUpdate.IsEnabled)
            {
                if (MessageBox.Show("Update configuration?", "Configuration change not updated       ", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    DatabaseImportForm.UpdateConfigFromForm();
                    ButtonUpdate.IsEnabled = false;
                }
            }
        }

        private void ComboBoxDatabase_DropDownClosed(object sender, EventArgs e)
        {
            DatabaseImportForm.DatabaseSelectionChanged();
            DatabaseImportForm.UpdateConfiguration();
        }

        #endregion Event Handler
    }
}
