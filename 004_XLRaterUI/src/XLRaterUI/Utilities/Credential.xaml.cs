/*
 * Code-behind that loads the colors dictionary, builds the XAML, and sends OK to
 * CredentialForm.UpdateCredential, which stores the entered values and closes the window.
 */
using System.Windows;
using System.Windows.Interop;
using XLRaterUI.Utilities;

#pragma warning disable 1591

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for Credential.xaml
    /// </summary>
    public partial class Credential
    {
        public Credential()
        {
            ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();
            ResourceLoader.LoadColorsDictionary(this);

            ButtonOk.Click += ButtonOk_Click;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            CredentialForm.UpdateCredential();
        }
    }
}
