/*
 * Code-behind for the join dialog, which routes every user action to the static ConfigureJoinForm,
 * where the dialog state and the join text are kept. Changing the selection in either field list,
 * or closing the join-type drop-down, rebuilds the preview text. Double-clicking the first table
 * label swaps the left-hand table and then rebuilds the preview. OK commits the text.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using XLRaterUI.Utilities;

#pragma warning disable 1591

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for ConfigureJoin.xaml
    /// </summary>
    public partial class ConfigureJoin
    {
        public ConfigureJoin()
        {
            ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();
            // Handlers are attached after InitializeComponent because that call creates the named
            // controls they hang on.
            LabelTable1.MouseDoubleClick += LabelTable1_MouseDoubleClick;
            ButtonOk.Click += ButtonOk_Click;
            ComboBoxJoinType.DropDownClosed += ComboBoxJoinType_DropDownClosed;
            ListBox1.SelectionChanged += ListBox1_SelectionChanged;
            ListBox2.SelectionChanged += ListBox2_SelectionChanged;

        }

        private void ListBox2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ConfigureJoinForm.UpdateTextBoxJoinQuery();
        }

        private void ListBox1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ConfigureJoinForm.UpdateTextBoxJoinQuery();
        }

        private void ComboBoxJoinType_DropDownClosed(object sender, EventArgs e)
        {
            ConfigureJoinForm.UpdateTextBoxJoinQuery();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            ConfigureJoinForm.UpdateJoinQuery();
        }

        private void LabelTable1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ChangeTable runs first so that the rebuilt preview uses the newly chosen left-hand
            // table and its fields.
            ConfigureJoinForm.ChangeTable();
            ConfigureJoinForm.UpdateTextBoxJoinQuery();
        }
    }
}
