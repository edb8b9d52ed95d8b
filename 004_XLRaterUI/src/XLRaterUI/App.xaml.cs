using System.Windows;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Adds no setup of its own beyond the base Application constructor.
        /// </summary>
        public App()
        {
        }
    }
}
