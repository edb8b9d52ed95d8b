/*
 * Shows the sheet names supplied by ChartCustomForm alongside a preview bitmap read from the temp
 * folder for the selected sheet. Both the Insert button and the closing handler delegate to
 * ChartCustomForm.InsertChart, which records the selection and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    public partial class ChartCustom : Window
    {
        public ChartCustom()
        {
            ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();

            // The destination address is only displayed; the user cannot edit it.
            TextBoxDestinationAddress.IsEnabled = false;
            ListBoxSheetName.SelectionChanged  += ListBoxSheetName_SelectionChanged;
            ButtonInsertChart.Click += ButtonInsertChart_Click;
        }

        private void ButtonInsertChart_Click(object sender, RoutedEventArgs e)
        {
            ChartCustomForm.InsertChart();
        }

        /// <summary>
        /// Closing with a sheet selected records it the same way the Insert button does.
        /// </summary>
        private void ChartCustom_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ChartCustomForm.InsertChart();
        }

        private void ListBoxSheetName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var sheetName = ListBoxSheetName.SelectedValue;
            // For a selected sheet named "Rates", this loads "Rates.bmp" from the user's temp
            // folder.
            var chartPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), sheetName + ".bmp");
            ImageChart.Source = LoadImageFromFile(new Uri(chartPath));
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit so the file is not left open, and
        /// IgnoreImageCache forces a re-read when a bitmap at the same path has been rewritten.
        /// Freeze makes the image immutable and usable from other threads.
        /// </summary>
        public static ImageSource LoadImageFromFile(Uri path)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource    = path;
            image.CacheOption  = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
