/*
 * Code-behind for an SFTP settings window that forwards each edit to SftpForm and lets the user
 * step between configurations. Every watched text box change calls SftpForm.UpdateConfiguration,
 * the Update button saves through UpdateConfigFromForm, and Prev and Next first offer to save
 * pending edits. An enabled Update button stands for unsaved changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for Sftp.xaml
    /// </summary>
    public partial class Sftp : Window
    {
        public Sftp()
        {
            ResourceLoader.LoadColorsDictionary(this);
            this.InitializeComponent();
            TextBoxLocalFilePath.TextChanged += TextBoxLocalFilePath_TextChanged;
            TextBoxServerFolderPath.TextChanged += TextBoxServerFolderPath_TextChanged;
            TextBoxHost.TextChanged += TextBoxHost_TextChanged;
            TextBoxPort.TextChanged += TextBoxPort_TextChanged;
            TextBoxUserName.TextChanged += TextBoxUserName_TextChanged;
            TextBoxPublicKeyPath.TextChanged += TextBoxPublicKeyPath_TextChanged;
            ButtonBrowseLocalFilePath.Click += ButtonBrowseLocalFilePath_Click;
            ButtonBrowsePublicKeyPath.Click += ButtonBrowsePublicKeyPath_Click;
            ButtonUpdate.Click += ButtonUpdate_Click;
            ButtonPrev.Click += ButtonPrev_Click;
            ButtonNext.Click += ButtonNext_Click;
        }

        /// <summary>
        /// Each text box handler only forwards to UpdateConfiguration, so every edit in these six
        /// fields reaches SftpForm.
        /// </summary>
        private void TextBoxLocalFilePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            SftpForm.UpdateConfiguration();
        }

        private void TextBoxServerFolderPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            SftpForm.UpdateConfiguration();
        }

        private void TextBoxHost_TextChanged(object sender, TextChangedEventArgs e)
        {
            SftpForm.UpdateConfiguration();
        }

        private void TextBoxPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            SftpForm.UpdateConfiguration();
        }

        private void TextBoxUserName_TextChanged(object sender, TextChangedEventArgs e)
        {
            SftpForm.UpdateConfiguration();
        }

        private void TextBoxPublicKeyPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            SftpForm.UpdateConfiguration();
        }

        /// <summary>
        /// An empty name from the file dialog keeps the current path; a new path changes the text
        /// and so raises TextChanged.
        /// </summary>
        private void ButtonBrowseLocalFilePath_Click(object sender, RoutedEventArgs e)
        {
            var fileName = SftpForm.GetFileNameFromOpenFileDialog();
            TextBoxLocalFilePath.Text = fileName.Equals(string.Empty)
                ? TextBoxLocalFilePath.Text
                : fileName;
        }

        private void ButtonBrowsePublicKeyPath_Click(object sender, RoutedEventArgs e)
        {
            var fileName = SftpForm.GetFileNameFromOpenFileDialog();
            TextBoxPublicKeyPath.Text = fileName.Equals(string.Empty)
                ? TextBoxPublicKeyPath.Text
                : fileName;
        }

        /// <summary>
        /// The button is disabled only when RequiredFieldsPresent is true after the save, so it
        /// stays enabled while a required field is missing and Prev or Next will prompt again.
        /// </summary>
        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            SftpForm.UpdateConfigFromForm();
            if (SftpForm.RequiredFieldsPresent()) ButtonUpdate.IsEnabled = false;
        }

        /// <summary>
        /// Pending changes are offered for saving before PreviousConfig moves away, so the current
        /// form can be saved first.
        /// </summary>
        private void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            CheckIfConfigurationUpdated();
            SftpForm.PreviousConfig();
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            CheckIfConfigurationUpdated();
            SftpForm.NextConfig();
        }

        /// <summary>
        /// Does nothing when Update is disabled; otherwise asks, and only a Yes saves and disables
        /// the button, any other answer lets navigation go on with it still enabled.
        /// </summary>
        private void CheckIfConfigurationUpdated()
        {
            if (!ButtonUpdate.IsEnabled) return;

            var messageBoxResult = MessageBox.Show("Update configuration?", "Configuration change not updated       ",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (messageBoxResult != MessageBoxResult.Yes) return;

            SftpForm.UpdateConfigFromForm();
            ButtonUpdate.IsEnabled = false;
        }
    }
}
