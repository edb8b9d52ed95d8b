/*
 * Modal prompt for a template name: Save or Enter closes it with a true result only when the text
 * is not blank, and TemplateName returns the raw, untrimmed text.
 */
using System.Windows;
using System.Windows.Input;

namespace XLRaterUI.Panels
{
    public partial class TemplateNameDialog : Window
    {
        public string TemplateName => TextBoxName.Text;

        public TemplateNameDialog()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TextBoxName.Text)) return;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void TextBoxName_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the save logic, so a blank name keeps the dialog open.
            if (e.Key == Key.Return) Save_Click(null, null);
        }
    }
}
