/*
 * The range selector window; its OK button and its closing both pass the entered sheet and address
 * to RangeSelectorForm.Update.
 */
using System.ComponentModel;
using System.Windows;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for RangeSelector.xaml
    /// </summary>
    public partial class RangeSelector : Window
    {
        public RangeSelector()
        {
            Utilities.ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();

            //// events
            ButtonOk.Click += (sender, args) =>
            {
                RangeSelectorForm.Update();
            };
        }


        /// <summary>
        /// Passes true so Update does not close the window again while it is already closing.
        /// </summary>
        private void RangeSelector_OnClosing(object sender, CancelEventArgs e)
        {
            // Update text when closed
            RangeSelectorForm.Update(true);
        }
    }
}
