/*
 * Window for picking columns to slice on and filtering their values. It has three selected-column
 * panels, each with a search box, a checkbox list, a select-all toggle and a remove button.
 * Handlers are attached only once the window has loaded. Most of them forward to SlicerForm, which
 * does the filtering, adding, removing and reloading. The window itself only shows or hides search
 * boxes and toggles every checkbox in a panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XLRaterUI.Configs;
using XLRaterUI.Utilities;

namespace XLRaterUI;

/// <summary>
/// Interaction logic for Slicer.xaml
/// </summary>
public partial class Slicer : Window
{
    public Slicer()
    {
        ResourceLoader.LoadColorsDictionary(this);
        InitializeComponent();
        Loaded += Slicer_Loaded;
    }

    private async void Slicer_Loaded(object sender, RoutedEventArgs e)
    {
        // LoadData starts on a worker thread, but its whole body is marshalled back to the UI
        // thread, which owns the controls.
        await Task.Run(LoadData);
    }

    private void LoadData()
    {
        // Handlers are attached here, so events raised before loading finishes go unhandled.
        Dispatcher.Invoke(() =>
        {
            ListBoxColumnName.KeyDown += ListBoxColumnName_KeyDown;
            ListBoxColumnName.MouseDoubleClick += ListBoxColumnName_MouseDoubleClick;

            ButtonRemoveSelectedColumn1.Click += ButtonRemoveSelectedColumn1_Click;
            ButtonRemoveSelectedColumn2.Click += ButtonRemoveSelectedColumn2_Click;
            ButtonRemoveSelectedColumn3.Click += ButtonRemoveSelectedColumn3_Click;

            ButtonSearchColumn1.Click += ButtonSearchColumn1_Click;
            ButtonSearchColumn2.Click += ButtonSearchColumn2_Click;
            ButtonSearchColumn3.Click += ButtonSearchColumn3_Click;

            TextBoxSearch1.TextChanged += TextBoxSearch1_TextChanged;
            TextBoxSearch2.TextChanged += TextBoxSearch2_TextChanged;
            TextBoxSearch3.TextChanged += TextBoxSearch3_TextChanged;

            ButtonSelectAll1.Click += ButtonSelectAll1_Click;
            ButtonSelectAll2.Click += ButtonSelectAll2_Click;
            ButtonSelectAll3.Click += ButtonSelectAll3_Click;

            ButtonExecute.Click += ButtonExecute_Click;
        });
    }

    private void ButtonSearchColumn1_Click(object sender, RoutedEventArgs e)
    {
        ResetFilterUI();
        ToggleSearchBox(TextBoxSearch1, ListBoxSelectedColumn1);
    }

    private void ButtonSearchColumn2_Click(object sender, RoutedEventArgs e)
    {
        ResetFilterUI();
        ToggleSearchBox(TextBoxSearch2, ListBoxSelectedColumn2);
    }

    private void ButtonSearchColumn3_Click(object sender, RoutedEventArgs e)
    {
        ResetFilterUI();
        ToggleSearchBox(TextBoxSearch3, ListBoxSelectedColumn3);
    }

    /// <summary>
    /// Showing the search box moves the list to grid row 2, beneath it, and hiding it moves the
    /// list back to row 1. Either way the text is cleared, which raises TextChanged and reruns that
    /// panel's filter with an empty search.
    /// </summary>
    private static void ToggleSearchBox(TextBox searchBox, ListBox listBox)
    {
        if (searchBox.Visibility == Visibility.Visible)
        {
            searchBox.Text = "";
            searchBox.Visibility = Visibility.Collapsed;

            Grid.SetRow(listBox, 1);
            listBox.Visibility = Visibility.Visible;
        }
        else
        {
            searchBox.Visibility = Visibility.Visible;
            searchBox.Text = "";
            // Puts the caret in the box; the bool that Focus returns is ignored.
            _ = searchBox.Focus();
            Grid.SetRow(listBox, 2);
        }
    }

    private void ResetFilterUI()
    {
    }

    private void TextBoxSearch1_TextChanged(object sender, TextChangedEventArgs e)
    {
        SlicerForm.FilterList1();
    }

    private void TextBoxSearch2_TextChanged(object sender, TextChangedEventArgs e)
    {
        SlicerForm.FilterList2();
    }

    private void TextBoxSearch3_TextChanged(object sender, TextChangedEventArgs e)
    {
        SlicerForm.FilterList3();
    }

    private void ButtonExecute_Click(object sender, RoutedEventArgs e)
    {
        SlicerForm.ReloadForm();
    }

    private void ButtonRemoveSelectedColumn3_Click(object sender, RoutedEventArgs e)
    {
        // Passes the label's Content object, not a string.
        SlicerForm.RemoveSlicer(LabelSelectedColumn3.Content);
        ResetFilterUI();
    }

    private void ButtonRemoveSelectedColumn2_Click(object sender, RoutedEventArgs e)
    {
        SlicerForm.RemoveSlicer(LabelSelectedColumn2.Content);
        ResetFilterUI();
    }

    private void ButtonRemoveSelectedColumn1_Click(object sender, RoutedEventArgs e)
    {
        SlicerForm.RemoveSlicer(LabelSelectedColumn1.Content);
        ResetFilterUI();
    }


    private void ListBoxColumnName_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ResetFilterUI();
        SlicerForm.AddSlicer();
    }

    /// <summary>
    /// Runs for every key press; no key is checked.
    /// </summary>
    private void ListBoxColumnName_KeyDown(object sender, KeyEventArgs e)
    {
        ResetFilterUI();
        SlicerForm.AddSlicer();
    }

    /// <summary>
    /// Toggles a whole panel: if every item is selected all are cleared, otherwise all are
    /// selected, so two of three ticked becomes all three ticked. An empty list counts as all
    /// selected and changes nothing. Lists whose ItemsSource is not ListBoxCheckBoxDetail items are
    /// left alone.
    /// </summary>
    private void ButtonSelectAll_Click(ListView listView)
    {
        if (listView.ItemsSource is not IEnumerable<ListBoxCheckBoxDetail> checkBoxDetails)
        {
            return;
        }

        bool allSelected = checkBoxDetails.All(item => item.IsSelected);

        foreach (var item in checkBoxDetails)
        {
            item.IsSelected = !allSelected;
        }

        // Redraws the items so the changed IsSelected values appear.
        listView.Items.Refresh();
    }

    private void ButtonSelectAll1_Click(object sender, RoutedEventArgs e)
    {
        ButtonSelectAll_Click(ListBoxSelectedColumn1);
    }

    private void ButtonSelectAll2_Click(object sender, RoutedEventArgs e)
    {
        ButtonSelectAll_Click(ListBoxSelectedColumn2);
    }

    private void ButtonSelectAll3_Click(object sender, RoutedEventArgs e)
    {
        ButtonSelectAll_Click(ListBoxSelectedColumn3);
    }

}
