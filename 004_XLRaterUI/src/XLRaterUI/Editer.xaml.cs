/*
 * Text-editing window whose single button hands control to EditerForm.Update, which reads the text
 * and closes the window.
 */
using System.Windows;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
	/// <summary>
	/// Interaction logic for Editer.xaml
	/// </summary>
	public partial class Editer : Window
	{
		public Editer()
		{
			ResourceLoader.LoadColorsDictionary(this);
			InitializeComponent();

			ButtonUpdate.Click += ButtonUpdate_Click;
		}

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            EditerForm.Update();
        }
    }
}
