/*
 * A WPF window edits a list of mail configurations. EmailForm deserializes the list from JSON,
 * shows the window modally and serializes the list back when it closes. EmailForm keeps the
 * window, the current config, the list and the sheet names in static fields, so PopulateForms must
 * run before any other EmailForm call that touches them. Every edit enables the Update button,
 * Update copies the form into the current config, and Prev/Next offer to save pending edits before
 * moving by Id. The window can also draft the body through AiEmailOrchestrator, optionally with
 * rows read through the row-reader hook.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XLRaterUI.Configs;
using XLRaterCore.AI.Email;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for Email.xaml
    /// </summary>
    public partial class Email : Window
    {
        /// <summary>
        /// Shown in gray while the prompt box is empty, and treated as "no prompt" by
        /// ButtonGenerate_Click.
        /// </summary>
        private const string PromptPlaceholder = "e.g. Write a professional summary of the attached sales data";

        private readonly AiEmailOrchestrator _aiOrchestrator = new AiEmailOrchestrator();

        public Email()
        {
            // The colour resources are merged before InitializeComponent, so they are in place
            // while the XAML is built.
            Utilities.ResourceLoader.LoadColorsDictionary(this);

            InitializeComponent();

            // Each of these handlers only marks the form as changed by enabling Update, so any
            // text assignment counts as an edit, including those made by code.
            TextBoxTo.TextChanged += TextBoxTo_TextChanged;
            TextBoxCc.TextChanged += TextBoxCc_TextChanged;
            TextBoxBcc.TextChanged += TextBoxBcc_TextChanged;
            TextBoxSubject.TextChanged += TextBoxSubject_TextChanged;
            TextBoxBody.TextChanged += TextBoxBody_TextChanged;
            TextBoxRange.TextChanged += TextBoxRange_TextChanged;
            TextBoxAttachments.TextChanged += TextBoxAttachments_TextChanged;
            TextBoxBody.KeyDown += TextBoxBody_KeyDown;
            ButtonAddRange.Click += ButtonAddRange_Click;
            ButtonAddAttachment.Click += ButtonAddAttachment_Click;
            CheckBoxSendMail.Click += CheckBoxSendMail_Click;
            CheckBoxSendIndividually.Click += CheckBoxSendIndividually_Click;
            ButtonUpdate.Click += ButtonUpdate_Click;
            ButtonPrev.Click += ButtonPrev_Click;
            ButtonNext.Click += ButtonNext_Click;

            InitAiControls();
            ButtonGenerate.Click += ButtonGenerate_Click;
        }

        private void InitAiControls()
        {
            // The first provider in the list is the default.
            ComboBoxAiProvider.ItemsSource = EmailProviderOptions.All;
            ComboBoxAiProvider.SelectedIndex = 0;

            TextBoxAiPrompt.Text = PromptPlaceholder;
            TextBoxAiPrompt.Foreground = System.Windows.Media.Brushes.Gray;
            // On focus the placeholder is cleared and the text turns black, but only if the box
            // still holds the placeholder.
            TextBoxAiPrompt.GotFocus += (s, e) =>
            {
                if (TextBoxAiPrompt.Text == PromptPlaceholder)
                {
                    TextBoxAiPrompt.Text = string.Empty;
                    TextBoxAiPrompt.Foreground = System.Windows.Media.Brushes.Black;
                }
            };
            // On leaving a blank box, the gray placeholder comes back.
            TextBoxAiPrompt.LostFocus += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(TextBoxAiPrompt.Text))
                {
                    TextBoxAiPrompt.Text = PromptPlaceholder;
                    TextBoxAiPrompt.Foreground = System.Windows.Media.Brushes.Gray;
                }
            };
        }

        private async void ButtonGenerate_Click(object sender, RoutedEventArgs e)
        {
            string prompt = TextBoxAiPrompt.Text.Trim();
            // A prompt that is blank or still the placeholder stops generation here.
            if (string.IsNullOrWhiteSpace(prompt) || prompt == PromptPlaceholder)
            {
                ShowAiStatus("Please enter a prompt first.", isError: true);
                return;
            }

            // Read the optional range rows for context.
            List<Dictionary<string, object>> rows = null;
            string sourceName = TextBoxRange.Text.Trim();
            // Rows are read only when the include box is checked and a range is given. The whole
            // text is passed as one key, so "A1:B2;C3" goes to the reader as it stands.
            if (CheckBoxIncludeRange.IsChecked == true && !string.IsNullOrWhiteSpace(sourceName))
            {
                try
                {
                    rows = EmailForm.GetRangeRows(sourceName);
                }
                catch { /* swallow — generate without data */ }

                // A null or empty result only produces a notice, and generation goes on with rows
                // that are null or empty.
                if (rows == null || rows.Count == 0)
                    ShowAiStatus("Range could not be read — generating without data context.", isError: false);
            }

            // The display text of the selected item is mapped to the provider name that the
            // orchestrator expects.
            string selectedProvider = EmailProviderOptions.ToProviderName(
                ComboBoxAiProvider.SelectedItem as string);

            // Disabled so that a second click can't start another draft while one runs. The
            // finally block turns it back on, whether the call succeeds or fails.
            ButtonGenerate.IsEnabled = false;
            // rows?.Count > 0 is false when rows is null, so that case also gets the plain
            // "Generating…" text.
            ShowAiStatus(rows?.Count > 0
                ? "Profiling data locally, then generating…"
                : "Generating…", isError: false);

            try
            {
                // LongRunning runs the orchestrator call on a dedicated thread rather than the UI
                // thread. StartNew returns a task that wraps the inner task, and Unwrap awaits
                // that inner task to get the string.
                var body = await Task.Factory.StartNew(
                    () => _aiOrchestrator.GenerateBodyAsync(prompt, selectedProvider, rows, sourceName),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

                await Dispatcher.InvokeAsync(() =>
                {
                    // Setting the body fires TextBoxBody_TextChanged, which enables Update. The
                    // draft is not stored until the user presses Update.
                    TextBoxBody.Text = body;
                    ShowAiStatus("Draft generated — review before sending.", isError: false);
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the orchestrator, is shown as red status
                // text instead of escaping the async void handler.
                await Dispatcher.InvokeAsync(() => ShowAiStatus(ex.Message, isError: true));
            }
            finally
            {
                ButtonGenerate.IsEnabled = true;
            }
        }

        private void ShowAiStatus(string message, bool isError)
        {
            AiStatusPanel.Visibility = Visibility.Visible;
            TextBlockAiStatus.Text = message;
            // Errors are shown in dark red and other messages in a green brush.
            TextBlockAiStatus.Foreground = isError
                ? System.Windows.Media.Brushes.DarkRed
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 115, 70));
        }

        private void ButtonAddRange_Click(object sender, RoutedEventArgs e)
        {
            EmailForm.GetRangeAddress();
        }

        private void ButtonAddAttachment_Click(object sender, RoutedEventArgs e)
        {
            var fileName = EmailForm.GetFileNameFromOpenFileDialog();

            // A cancelled dialog returns an empty name and leaves the list unchanged. Otherwise
            // the name is appended after ";\r", so "a.txt" then "b.txt" gives "a.txt;\rb.txt".
            TextBoxAttachments.Text = fileName.Equals(string.Empty)
                ? TextBoxAttachments.Text
                : (TextBoxAttachments.Text.Equals(string.Empty) ? fileName : TextBoxAttachments.Text + ";\r" + fileName);
        }

        private void TextBoxBody_KeyDown(object sender, KeyEventArgs e)
        {
            // On Enter, a line break is appended at the end of the text, whatever the caret
            // position, and the caret is then moved to the end.
            if (e.Key == Key.Enter)
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append(TextBoxBody.Text);
                stringBuilder.AppendLine("");

                TextBoxBody.Text = stringBuilder.ToString();
                TextBoxBody.CaretIndex = TextBoxBody.Text.Length;
            }
        }

        #region TextChanged and Configuration Checks

        private void TextBoxTo_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void TextBoxCc_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void TextBoxBcc_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void TextBoxSubject_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void TextBoxBody_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void TextBoxRange_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void TextBoxAttachments_TextChanged(object sender, TextChangedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void CheckBoxSendMail_Click(object sender, RoutedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        private void CheckBoxSendIndividually_Click(object sender, RoutedEventArgs e)
        {
            EmailForm.UpdateConfiguration();
        }

        #endregion

        #region Control Events

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The form is saved into the config before the check, so values are kept even when To
            // or Subject is blank. In that case Update stays enabled and the error text is shown.
            EmailForm.UpdateConfigFromForm();
            if (EmailForm.RequiredFieldsPresent())
            {
                ButtonUpdate.IsEnabled = false;
            }
        }

        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            // Pending edits are offered for saving before NextConfig checks required fields on the
            // saved config.
            CheckIfConfigurationUpdated();
            EmailForm.NextConfig();
        }

        private void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            CheckIfConfigurationUpdated();
            EmailForm.PreviousConfig();
        }

        private void CheckIfConfigurationUpdated()
        {
            // An enabled Update button means edits that have not been saved. If the user answers
            // No, navigation still goes ahead and those edits are lost when the form is refreshed.
            if (!ButtonUpdate.IsEnabled)
                return;

            var result = MessageBox.Show("Update configuration?", "Configuration change not updated       ", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                EmailForm.UpdateConfigFromForm();
                ButtonUpdate.IsEnabled = false;
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds the shared state behind the Email window and moves the form between configs, which are
    /// matched by Id.
    /// </summary>
    public static class EmailForm
    {
        static Email _email;
        static MailConfig _config;
        static List<MailConfig> _configs;
        static List<string> _sheets;

        /// <summary>
        /// Optional hook used to read the rows of a named range — returns null when unavailable.
        /// </summary>
        private static Func<string, List<Dictionary<string, object>>> _rowReader;

        public static void SetRowReader(Func<string, List<Dictionary<string, object>>> reader)
        {
            _rowReader = reader;
        }

        public static List<Dictionary<string, object>> GetRangeRows(string rangeAddress)
        {
            // Both a blank address and a missing reader give null. An exception from the reader is
            // also turned into null, so callers only need to check for null or empty.
            if (string.IsNullOrWhiteSpace(rangeAddress) || _rowReader == null)
                return null;
            try { return _rowReader(rangeAddress); }
            catch { return null; }
        }

        /// <summary>
        /// rw is a row number matched against each config's ErrorLogCellAddress. The call blocks
        /// until the window closes and returns the list as indented JSON.
        /// </summary>
        public static string PopulateForms(string json, int rw, List<string> sheets)
        {
            _configs = null;
            try
            {
                // The window is created before deserialization, so its constructor has already
                // wired every handler before the fields are filled.
                _email = new Email();
                _sheets = sheets;
                _configs = JsonConvert.DeserializeObject<List<MailConfig>>(json);
                // JSON that deserializes to null, such as "null", is replaced by an empty list. An
                // empty list is kept as it is.
                if (_configs is null || _configs.Count <= 0)
                    _configs = _configs ?? new List<MailConfig>();

                // Finds the config whose address ends with "$" plus the row, so rw 5 matches
                // "$B$5". A null address throws, and the catch below handles it.
                _config = _configs.FirstOrDefault(c => c.ErrorLogCellAddress.EndsWith($"${rw}").Equals(true));
                if (_config is null)
                {
                    // If there is no match, rw is compared with the highest Id. For example, with
                    // Ids 1 to 3, rw 10 creates and appends Id 4, while rw 2 opens Id 1. First
                    // throws if there is no Id 1.
                    int val = _configs.Count == 0 ? 0 : _configs.Select(x => x.Id).Max();
                    if (rw > val)
                    {
                        _config = new MailConfig(val + 1);
                        _configs.Add(_config);
                    }
                    else
                        _config = _configs.First(c => c.Id.Equals(1));
                }

                RefreshUserForm(_config);
                _email.ShowDialog();
                // The whole list is serialized, including configs added by navigating past the
                // last one.
                return JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Email", MessageBoxButton.OK, MessageBoxImage.Error);
                // If deserialization failed, _configs is still null and the JSON passed in is
                // returned unchanged. Otherwise whatever the list now holds is returned.
                return _configs is null ? json : JsonConvert.SerializeObject(_configs, Formatting.Indented);
            }
        }

        public static void RefreshUserForm(MailConfig config)
        {
            try
            {
                ClearUserForm();

                // Only the title uses the argument. The fields are read from _config, so callers
                // pass the current config.
                _email.Title = $"[{config.Id}] - Email";
                _email.TextBoxTo.Text = _config.To;
                _email.TextBoxCc.Text = _config.Cc;
                _email.TextBoxBcc.Text = _config.Bcc;
                _email.TextBoxSubject.Text = _config.Subject;
                _email.TextBoxBody.Text = _config.Body;
                _email.TextBoxRange.Text = _config.RangeNames;
                _email.TextBoxAttachments.Text = _config.Attachments;
                _email.CheckBoxSendMail.IsChecked = _config.SendMail;
                _email.CheckBoxSendIndividually.IsChecked = _config.SendIndividualMail;

                // Each text assignment above fired TextChanged and enabled Update. Disabling it
                // last marks the freshly loaded form as unchanged.
                _email.ButtonUpdate.IsEnabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Only the text boxes are cleared. The check boxes keep their state until RefreshUserForm
        /// sets them.
        /// </summary>
        public static void ClearUserForm()
        {
            try
            {
                _email.ButtonUpdate.IsEnabled = false;

                _email.Title = "Email";
                _email.TextBoxTo.Text = string.Empty;
                _email.TextBoxCc.Text = string.Empty;
                _email.TextBoxBcc.Text = string.Empty;
                _email.TextBoxSubject.Text = string.Empty;
                _email.TextBoxBody.Text = string.Empty;
                _email.TextBoxRange.Text = string.Empty;
                _email.TextBoxAttachments.Text = string.Empty;
            }
            catch { }
        }

        #region Navigation Callbacks

        public static void NextConfig()
        {
            // Moving forward is blocked while the saved config lacks To or Subject.
            if (!RequiredFieldsPresent())
                return;

            // Ids are treated as consecutive. For example, from Id 3 the form opens Id 4, creating
            // and appending it if it does not exist.
            int configId = _config.Id + 1;
            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));

            if (_config != null)
            {
                RefreshUserForm(_config);
                return;
            }

            _config = new MailConfig(configId);
            _configs.Add(_config);
            RefreshUserForm(_config);
        }

        public static void PreviousConfig()
        {
            int configId = _config.Id - 1;
            // Id 1 is the first config, so Prev does nothing there.
            if (configId == 0)
                return;

            _config = _configs.FirstOrDefault(c => c.Id.Equals(configId));
            if (_config != null)
                RefreshUserForm(_config);
        }

        #endregion

        public static bool RequiredFieldsPresent()
        {
            // Checks the saved config, not the text boxes, so unsaved edits don't count.
            if (string.IsNullOrWhiteSpace(_config.To) || string.IsNullOrWhiteSpace(_config.Subject))
            {
                // With both fields empty, the message reads "Please fill the required fields \r -
                // To - Subject".
                var emptyFields = (string.IsNullOrWhiteSpace(_config.To) ? "\r - To" : "");
                emptyFields += (string.IsNullOrWhiteSpace(_config.Subject) ? " - Subject" : "");

                _email.TextBlockError.Text = $"Please fill the required fields {emptyFields}";
                return false;
            }

            _email.TextBlockError.Text = string.Empty;
            return true;
        }

        public static void UpdateConfiguration()
        {
            // The enabled state of Update is the only unsaved-changes flag, and
            // CheckIfConfigurationUpdated reads it.
            _email.ButtonUpdate.IsEnabled = true;
        }

        public static void UpdateConfigFromForm()
        {
            _config.To = _email.TextBoxTo.Text;
            _config.Cc = _email.TextBoxCc.Text;
            _config.Bcc = _email.TextBoxBcc.Text;
            _config.Subject = _email.TextBoxSubject.Text;
            _config.Body = _email.TextBoxBody.Text;
            _config.RangeNames = _email.TextBoxRange.Text;
            _config.Attachments = _email.TextBoxAttachments.Text;
            // A check box that is unchecked or indeterminate (null) is stored as false.
            _config.SendMail = _email.CheckBoxSendMail.IsChecked.GetValueOrDefault();
            _config.SendIndividualMail = _email.CheckBoxSendIndividually.IsChecked.GetValueOrDefault();
        }

        public static string GetFileNameFromOpenFileDialog()
        {
            var dlg = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "All Files|*.*",
                DefaultExt = "*.*"
            };

            bool result = dlg.ShowDialog().GetValueOrDefault();
            // Only one file can be chosen. Cancelling or closing the dialog gives an empty string.
            return result ? dlg.FileNames.FirstOrDefault() : string.Empty;
        }

        public static void GetRangeAddress()
        {
            // The range selector lists the sheet names given to PopulateForms. A blank result
            // leaves the range text unchanged.
            string rangeAddress = RangeSelectorForm.PopulateForm(_sheets);
            if (rangeAddress.Trim().Equals(string.Empty))
                return;

            var customRangeText = _email.TextBoxRange.Text.Trim();
            // New addresses are joined with ";", so "A1:B2" then "C3" gives "A1:B2;C3". Setting
            // the text enables Update.
            _email.TextBoxRange.Text = string.IsNullOrEmpty(customRangeText)
                ? $"{rangeAddress.Trim()}"
                : _email.TextBoxRange.Text + ";" + rangeAddress.Trim();
        }
    }
}
