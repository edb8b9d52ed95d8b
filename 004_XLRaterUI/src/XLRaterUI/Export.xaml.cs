/*
 * The code-behind for a WPF export window, which leaves the config work to ExportForm. Every edit
 * control calls ExportForm.UpdateConfiguration. Update saves the form and disables itself once the
 * required fields are present. Prev/Next first offer to save edits that are pending, judged by
 * whether Update is enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    public partial class Export : Window
    {
        public Export()
        {
            // The colour resources are merged before the XAML is built.
            ResourceLoader.LoadColorsDictionary(this);

            InitializeComponent();
            // The two combo boxes report a change when their drop-down closes, not when the
            // selection changes.
            ComboBoxSheetName.DropDownClosed += ComboBoxSheetName_DropDownClosed;
            TextBoxSourceRange.TextChanged += TextBoxSourceRange_TextChanged;
            ComboBoxCreateNewFile.DropDownClosed += ComboBoxCreateNewFile_DropDownClosed;
            TextBoxDestinationFilePath.TextChanged += TextBoxDestinationFilePath_TextChanged;
            TextBoxDestinationSheetName.TextChanged += TextBoxDestinationSheetName_TextChanged;
            TextBoxDestinationRange.TextChanged += TextBoxDestinationRange_TextChanged;
            ButtonBrowse.Click += ButtonBrowse_Click;
            ButtonNext.Click += ButtonNext_Click;
            ButtonPrev.Click += ButtonPrev_Click;
            ButtonUpdate.Click += ButtonUpdate_Click;
        }

        #region Control Events

        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The file dialog is borrowed from ImportForm, and an empty result (cancel) keeps the
            // current destination path.
            var fileName = ImportForm.GetFileNameFromOpenFileDialog();
            TextBoxDestinationFilePath.Text = fileName.Equals(string.Empty) ? TextBoxDestinationFilePath.Text : fileName;
        }

        #region TextChanged and Configuration Checks

        private void ComboBoxSheetName_DropDownClosed(object sender, EventArgs e)
        {
            ExportForm.UpdateConfiguration();
        }

        private void TextBoxSourceRange_TextChanged(object sender, TextChangedEventArgs e)
        {
            ExportForm.UpdateConfiguration();
        }

        private void ComboBoxCreateNewFile_DropDownClosed(object sender, EventArgs e)
        {
            ExportForm.UpdateConfiguration();
        }

        private void TextBoxDestinationFilePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            ExportForm.UpdateConfiguration();
        }

        private void TextBoxDestinationSheetName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ExportForm.UpdateConfiguration();
        }

        private void TextBoxDestinationRange_TextChanged(object sender, TextChangedEventArgs e)
        {
            ExportForm.UpdateConfiguration();
        }

        #endregion

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The form is saved first, and Update stays enabled unless ExportForm reports that the
            // required fields are present.
            ExportForm.UpdateConfigFromForm();
            if (ExportForm.RequiredFieldsPresent())
            {
                ButtonUpdate.IsEnabled = false;
            }
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            // Edits that are pending are offered for saving before ExportForm moves to the next
            // config.
            CheckIfConfigurationUpdated();
            ExportForm.NextConfig();
        }

        private void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            CheckIfConfigurationUpdated();
            ExportForm.PreviousConfig();
        }

        private void CheckIfConfigurationUpdated()
        {
            // An enabled Update button stands for unsaved edits. If the user answers No, the
            // button stays enabled and navigation goes on.
            if (ButtonUpdate.IsEnabled)
            {
                var result = System.Windows.MessageBox.Show("Update configuration?", "Configuration change not updated       ", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    ExportForm.UpdateConfigFromForm();
                    ButtonUpdate.IsEnabled = false;
                }
            }
        }

        #endregion
    }
}
