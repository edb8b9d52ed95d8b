/*
 * Code-behind for the SharePoint upload window. It forwards text changes, button clicks and file
 * browsing to SharePointForm, which holds the records being edited. Any text change enables the
 * update button to mark unsaved edits. The Update button and the prompt before navigating are the
 * only ways those edits are copied into the current record.
 */
using System.Windows;
using System.Windows.Controls;
using XLRaterUI.Utilities;

namespace XLRaterUI;

/// <summary>
/// Interaction logic for SharePoint.xaml
/// </summary>
public partial class SharePoint : Window
{
    public SharePoint()
    {
        ResourceLoader.LoadColorsDictionary(this);
        InitializeComponent();

        ButtonBrowse.Click += ButtonBrowse_Click;
        ButtonNext.Click += ButtonNext_Click;
        ButtonPrev.Click += ButtonPrev_Click;
        ButtonUpdate.Click += ButtonUpdate_Click;

        TextBoxFilePath.TextChanged += TextBoxFilePath_TextChanged;
        TextBoxSharePointUrl.TextChanged += TextBoxSharePointUrl_TextChanged;
        TextBoxLibraryPath.TextChanged += TextBoxLibraryPath_TextChanged;
    }

    private void TextBoxLibraryPath_TextChanged(object sender, TextChangedEventArgs e)
    {
        SharePointForm.UpdateConfiguration();
    }

    private void TextBoxSharePointUrl_TextChanged(object sender, TextChangedEventArgs e)
    {
        SharePointForm.UpdateConfiguration();
    }

    private void TextBoxFilePath_TextChanged(object sender, TextChangedEventArgs e)
    {
        SharePointForm.UpdateConfiguration();
    }

    private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Copies first so validation checks the new values; on failure the button stays enabled
        // and SharePointForm shows the error text.
        SharePointForm.UpdateConfigFromForm();

        if (SharePointForm.RequiredFieldsPresent())
        {
            ButtonUpdate.IsEnabled = false;
        }
    }

    private void ButtonPrev_Click(object sender, RoutedEventArgs e)
    {
        CheckIfConfigurationUpdated();
        SharePointForm.PreviousConfig();
    }

    private void ButtonNext_Click(object sender, RoutedEventArgs e)
    {
        CheckIfConfigurationUpdated();
        SharePointForm.NextConfig();
    }

    private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
    {
        var fileName = SharePointForm.GetFileNameFromOpenFileDialog();
        // An empty result means the dialog was cancelled, so the existing path is kept.
        TextBoxFilePath.Text = fileName.Equals(string.Empty) ? TextBoxFilePath.Text : fileName;
    }

    /// <summary>
    /// Runs before Prev and Next change the current record. Answering No leaves the edits uncopied,
    /// and the next refresh overwrites them in the text boxes.
    /// </summary>
    private void CheckIfConfigurationUpdated()
    {
        if (ButtonUpdate.IsEnabled &&
            MessageBox.Show("Update configuration?", "Configuration change not updated       ",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            SharePointForm.UpdateConfigFromForm();
            ButtonUpdate.IsEnabled = false;
        }
    }
}
