/*
 * Dialog that reads the stored provider choice and five stored strings into a drop-down and text
 * boxes when it is built. Save writes all six values and then reloads the provider factory. If the
 * reload throws InvalidOperationException, the values read just before are written back and the
 * dialog stays open with a warning. Cancel closes the dialog without writing anything.
 */
using System;
using System.Windows.Forms;
using XLRaterCore.AI.Providers;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// AI Settings — chooses the AI provider and keeps each provider's key (and the Azure endpoint).
    /// </summary>
    public sealed class AiSettingsForm : Form
    {
        private readonly ComboBox _cmbProvider;
        private readonly TextBox  _txtAnthropicKey;
        private readonly TextBox  _txtOpenAiKey;
        private readonly TextBox  _txtGeminiKey;
        private readonly TextBox  _txtAzureKey;
        private readonly TextBox  _txtAzureEndpoint;

        public AiSettingsForm()
        {
            Text = "XL++ AI Settings";
            Size = new System.Drawing.Size(480, 330);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new System.Drawing.Font("Segoe UI", 9.5f);

            _cmbProvider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbProvider.Items.AddRange(new object[] { "Claude", "OpenAI", "Gemini", "AzureOpenAI", "Offline" });
            // The stored provider name has to equal one of the listed items to show as selected.
            _cmbProvider.SelectedItem = AiProviderSettings.GetProvider();

            // Keys are masked and a null stored value shows as empty text; the endpoint box is
            // left unmasked.
            _txtAnthropicKey  = new TextBox { UseSystemPasswordChar = true, Text = AiProviderSettings.GetAnthropicKey() ?? "" };
            _txtOpenAiKey     = new TextBox { UseSystemPasswordChar = true, Text = AiProviderSettings.GetOpenAiKey() ?? "" };
            _txtGeminiKey     = new TextBox { UseSystemPasswordChar = true, Text = AiProviderSettings.GetGeminiKey() ?? "" };
            _txtAzureKey      = new TextBox { UseSystemPasswordChar = true, Text = AiProviderSettings.GetAzureKey() ?? "" };
            _txtAzureEndpoint = new TextBox { Text = AiProviderSettings.GetAzureEndpoint() ?? "" };

            var rows = new (string label, Control input)[]
            {
                ("Provider", _cmbProvider),
                ("Anthropic API key", _txtAnthropicKey),
                ("OpenAI API key", _txtOpenAiKey),
                ("Gemini API key", _txtGeminiKey),
                ("Azure OpenAI key", _txtAzureKey),
                ("Azure OpenAI endpoint", _txtAzureEndpoint)
            };
            // Rows start 20 pixels down and are spaced 34 apart; labels sit 3 pixels lower so they
            // line up with the inputs at x = 180. After six rows y is 224, which puts the buttons
            // at 234.
            int y = 20;
            foreach (var (label, input) in rows)
            {
                Controls.Add(new Label { Text = label, Location = new System.Drawing.Point(20, y + 3), AutoSize = true });
                input.Location = new System.Drawing.Point(180, y);
                input.Size = new System.Drawing.Size(260, 24);
                Controls.Add(input);
                y += 34;
            }

            var btnSave = new Button { Text = "Save", Location = new System.Drawing.Point(260, y + 10), Size = new System.Drawing.Size(85, 28) };
            // With DialogResult set on the Cancel button, clicking it closes a modal dialog
            // without going through OnSave.
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(355, y + 10), Size = new System.Drawing.Size(85, 28) };
            btnSave.Click += OnSave;
            Controls.Add(btnSave);
            Controls.Add(btnCancel);
            // Enter runs OnSave and Esc presses Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private void OnSave(object sender, EventArgs e)
        {
            // The snapshot order must match the indexes Store uses. The provider is coalesced to
            // "", but keys may still be null and are written back as null.
            var before = new[] { AiProviderSettings.GetProvider() ?? "", AiProviderSettings.GetAnthropicKey(), AiProviderSettings.GetOpenAiKey(),
                                 AiProviderSettings.GetGeminiKey(), AiProviderSettings.GetAzureKey(), AiProviderSettings.GetAzureEndpoint() };
            // SelectedItem as string is null when nothing is selected; the text values are trimmed
            // before being stored.
            Store(_cmbProvider.SelectedItem as string, _txtAnthropicKey.Text.Trim(), _txtOpenAiKey.Text.Trim(),
                  _txtGeminiKey.Text.Trim(), _txtAzureKey.Text.Trim(), _txtAzureEndpoint.Text.Trim());

            // the next AI call uses the new choice
            try { AiProviderFactory.Reload(); }
            catch (InvalidOperationException ex)
            {
                // The factory is not reloaded again after the restore.
                Store(before);   // a refused choice leaves the settings as they were
                MessageBox.Show(ex.Message, "XL++ AI Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // DialogResult OK is set only after the reload succeeds.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Expects exactly this order: provider, Anthropic, OpenAI, Gemini, Azure key, Azure
        /// endpoint. Fewer than six values throws IndexOutOfRangeException.
        /// </summary>
        private static void Store(params string[] values)
        {
            AiProviderSettings.SetProvider(values[0]);
            AiProviderSettings.SetAnthropicKey(values[1]);
            AiProviderSettings.SetOpenAiKey(values[2]);
            AiProviderSettings.SetGeminiKey(values[3]);
            AiProviderSettings.SetAzureKey(values[4]);
            AiProviderSettings.SetAzureEndpoint(values[5]);
        }
    }
}
