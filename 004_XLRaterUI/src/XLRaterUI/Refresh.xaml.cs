/*
 * Shows a non-modal progress window kept in one static field: Show() creates it, and Show(text)
 * and Unload() then reuse it to change its message and close it.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for Refresh.xaml
    /// </summary>
    public partial class Refresh : Window
    {
        public Refresh()
        {
            Utilities.ResourceLoader.LoadColorsDictionary(this);
            this.InitializeComponent();
        }
    }

    public static class RefreshForm
    {
        private static Refresh _refresh;
        public static void Show()
        {
            _refresh = new Refresh();
            _refresh.Show();

        }

        public static void Show(string text)
        {
            _refresh.RefreshTextBlock.Text = text;
            // An empty delegate invoked at Render priority lets pending rendering run, so the new
            // text shows before the caller continues.
            _refresh.RefreshTextBlock.Dispatcher?.Invoke(() =>
            {
                return;
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        public static void Unload()
        {
            _refresh.Hide();
            _refresh.Close();
        }
    }
}
