using System.Windows;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only builds the markup; this window has no logic of its own.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }


    }
}
