/*
 * Code-behind for the window that edits one Excel-to-PowerPoint placement entry at a time. It is a
 * thin view over the static PowerpointForm, which owns the data. Editing any field or the chart
 * checkbox only enables the Update button, which serves as the unsaved-changes flag. Update copies
 * the fields into the current entry and clears that flag once the entry validates. Prev and Next
 * first offer to save pending edits, then ask PowerpointForm to move to a neighbouring entry and
 * repaint the fields.
 */
using System;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for Powerpoint.xaml
    /// </summary>
    public partial class Powerpoint
    {
        public Powerpoint()
        {
            // Runs before InitializeComponent, so whatever it loads into this window is in place
            // when the markup builds the controls.
            Utilities.ResourceLoader.LoadColorsDictionary(this);

            InitializeComponent();

            // Handlers are attached after InitializeComponent, so values set by the markup do not
            // enable Update. Values written later by PowerpointForm.RefreshUserForm do, which is
            // why that method disables Update again at its end.
            TextBoxExcelFilePath.TextChanged += TextBoxExcelFilePath_TextChanged;
            TextBoxSheetName.TextChanged += TextBoxSheetName_TextChanged;
            CheckBoxIsChart.Click += CheckBoxIsChart_Click;
            TextBoxRange.TextChanged += TextBoxRange_TextChanged;
            TextBoxPowerPointFilePath.TextChanged += TextBoxPowerPointFilePath_TextChanged;
            TextBoxSlideNumber.TextChanged += TextBoxSlideNumber_TextChanged;
            TextBoxLeft.TextChanged += TextBoxLeft_TextChanged;
            TextBoxTop.TextChanged += TextBoxTop_TextChanged;
            TextBoxHeight.TextChanged += TextBoxHeight_TextChanged;
            TextBoxWidth.TextChanged += TextBoxWidth_TextChanged;
            ButtonBrowseExcelFile.Click += ButtonBrowseExcelFile_Click;
            ButtonBrowsePowerPointFile.Click += ButtonBrowsePowerPointFile_Click;
            ButtonUpdate.Click += ButtonUpdate_Click;
            ButtonPrev.Click += ButtonPrev_Click;
            ButtonNext.Click += ButtonNext_Click;
        }

        private void ButtonBrowseExcelFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string fileName = PowerpointForm.GetExcelFileNameFromOpenFileDialog();
            // An empty result means the dialog was cancelled, and the current path is kept.
            TextBoxExcelFilePath.Text = fileName.Equals(string.Empty) ? TextBoxExcelFilePath.Text : fileName;
        }

        private void ButtonBrowsePowerPointFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string fileName = PowerpointForm.GetPowerpointFileNameFromOpenFileDialog();
            TextBoxPowerPointFilePath.Text = fileName.Equals(string.Empty) ? TextBoxPowerPointFilePath.Text : fileName;
        }

        private void CheckBoxIsChart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A null IsChecked is treated like unchecked, so the shared text box is labelled as a
            // range.
            if (CheckBoxIsChart.IsChecked.HasValue)
            {
                if (CheckBoxIsChart.IsChecked.Value)
                {
                    LabelRangeChartName.Content = "Chart Name";
                }
                else
                {
                    LabelRangeChartName.Content = "Range";
                }
            }
            else
            {
                LabelRangeChartName.Content = "Range";
            }

            // Toggling only flags a pending change; the stored entry keeps its old IsChart until
            // Update is pressed.
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxExcelFilePath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxSheetName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxRange_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxPowerPointFilePath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxSlideNumber_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxLeft_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxTop_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxHeight_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void TextBoxWidth_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PowerpointForm.UpdateConfiguration();
        }

        private void ButtonUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The entry is overwritten before validation, so invalid values are stored anyway. In
            // that case Update stays enabled and RequiredFieldsPresent writes the missing fields
            // into the error text.
            PowerpointForm.UpdateConfigFromForm();
            if (PowerpointForm.RequiredFieldsPresent())
            {
                ButtonUpdate.IsEnabled = false;
            }
        }

        private void ButtonNext_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Must run before the move, because RefreshUserForm overwrites every field with the
            // next entry's values; answering No discards the edits.
            CheckIfConfigurationUpdated();
            PowerpointForm.NextConfig();
        }

        private void ButtonPrev_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckIfConfigurationUpdated();
            PowerpointForm.PreviousConfig();
        }

        private void CheckIfConfigurationUpdated()
        {
            // An enabled Update button is the only record of unsaved edits. Answering Yes saves
            // without running the required-field check.
            if (ButtonUpdate.IsEnabled)
            {
                System.Windows.MessageBoxResult res = System.Windows.MessageBox.Show("Update configuration?", "Configuration change not updated       ", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (res == System.Windows.MessageBoxResult.Yes)
                {
                    PowerpointForm.UpdateConfigFromForm();

                    ButtonUpdate.IsEnabled = false;
                }
            }
        }
    }
}
