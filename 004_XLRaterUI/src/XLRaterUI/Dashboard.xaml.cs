/*
 * A WPF dialog edits a JSON-stored list of dashboard query configurations tied to Excel cells.
 * DashboardForm.PopulateForm deserializes the list and picks the entry whose destination matches
 * the active cell, or appends a new one. It then shows the Dashboard window modally and, once the
 * window closes, serializes the whole list back. The window's handlers let the user drag field
 * names from ListBoxFields into the selected-column, group-by, order-by and where inputs, then
 * reorder, edit or cycle them with keys. An enabled ButtonUpdate marks unsaved edits, and
 * UpdateConfig copies the controls into the current config. All state lives in DashboardForm's
 * static fields, so PopulateForm must run before any other DashboardForm member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XLRaterUI.Configs;
using XLRaterUI.Utilities;

namespace XLRaterUI;

/// <summary>
///     Interaction logic for Dashboard.xaml
/// </summary>
public partial class Dashboard
{
    public Dashboard()
    {
        // Runs before InitializeComponent, so the colour resources it adds are already present
        // when the XAML markup is loaded.
        ResourceLoader.LoadColorsDictionary(this);

        InitializeComponent();

        // The destination cell comes from the active cell when the dialog opens, so the user
        // cannot type it.
        TextBoxDestinationAddress.IsEnabled = false;
        BtnOpenQueryBuilder.Click += BtnOpenQueryBuilder_Click;
        ListBoxSelectedColumn.AllowDrop = true;
        ListBoxGroupBy.AllowDrop = true;
        ListBoxOrderBy.AllowDrop = true;
        TextBoxWhere.AllowDrop = true;
        // ListBoxFields is the only drag source; the four handlers below read the dragged field
        // name back as a string stored under the FileDrop format.
        ListBoxFields.MouseMove += ListBoxFields_MouseMove;
        ListBoxSelectedColumn.Drop += ListBoxSelectedColumn_Drop;
        ListBoxGroupBy.Drop += ListBoxGroupBy_Drop;
        ListBoxOrderBy.Drop += ListBoxOrderBy_Drop;
        ListBoxOrderBy.MouseDoubleClick += ListBoxOrderBy_MouseDoubleClick;
        ListBoxSelectedColumn.KeyDown += ListBoxSelectedColumn_KeyDown;
        ListBoxGroupBy.KeyDown += ListBoxGroupBy_KeyDown;
        ListBoxOrderBy.KeyDown += ListBoxOrderBy_KeyDown;
        // Marking the preview drag-over as handled stops TextBox's built-in text drag logic from
        // refusing the drop, so TextBoxWhere_Drop can receive the field name.
        TextBoxWhere.PreviewDragOver += TextBoxWhere_PreviewDragOver;
        TextBoxWhere.Drop += TextBoxWhere_Drop;
        TextBoxWhere.TextChanged += TextBoxWhere_TextChanged;
        CheckBoxTranspose.Click += CheckBoxTranspose_Click;
        TextBoxRefRange.TextChanged += TextBoxRefRange_TextChanged;
        TextBoxRefRange.MouseDoubleClick += TextBoxRefRange_MouseDoubleClick;
        ButtonUpdate.Click += ButtonUpdate_Click;
        ButtonPrev.Click += ButtonPrev_Click;
        ButtonNext.Click += ButtonNext_Click;
        ButtonDeleteTable.Click += ButtonDeleteTable_Click;
        TextBoxFirst.TextChanged += TextBoxFirst_TextChanged;
    }

    /// <summary>
    /// An empty result from the query builder returns early, leaving the range and the Update
    /// button untouched. An exception is swallowed and still falls through to reload the fields.
    /// </summary>
    private void BtnOpenQueryBuilder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var query = DashboardForm.GetQueryFromQueryBuilder();
            if (query.Equals(string.Empty))
                return;
            // Setting the text also fires TextBoxRefRange_TextChanged, which reloads the field
            // list before the explicit call below.
            TextBoxRefRange.Text = query;
        }
        catch
        {
            // ignored
        }

        DashboardForm.UpdateDataRange();
        ButtonUpdate.IsEnabled = true;
    }

    private void CheckBoxTranspose_Click(object sender, RoutedEventArgs e)
    {
        ButtonUpdate.IsEnabled = true;
    }

    private void TextBoxWhere_TextChanged(object sender, TextChangedEventArgs e)
    {
        ButtonUpdate.IsEnabled = true;
    }

    private void TextBoxFirst_TextChanged(object sender, TextChangedEventArgs e)
    {
        ButtonUpdate.IsEnabled = true;
    }

    private void ButtonDeleteTable_Click(object sender, RoutedEventArgs e)
    {
        DashboardForm.DeleteConfig();
    }

    private void ButtonNext_Click(object sender, RoutedEventArgs e)
    {
        // Offers to save pending edits before _config moves, because RefreshUserForm overwrites
        // the controls with the next config.
        CheckIfConfigurationUpdated();
        DashboardForm.NextConfig();
    }

    private void ButtonPrev_Click(object sender, RoutedEventArgs e)
    {
        CheckIfConfigurationUpdated();
        DashboardForm.PreviousConfig();
    }

    private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
    {
        DashboardForm.UpdateConfig();
    }

    private void TextBoxRefRange_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Hides the dialog while the user picks a range in Excel; the picked address arrives
        // through TextBoxRefRange.Text.
        DashboardForm.GetRangeAddress();
    }

    /// <summary>
    /// Any change to the source range or query re-reads its column headers into ListBoxFields and
    /// marks the config as changed.
    /// </summary>
    private void TextBoxRefRange_TextChanged(object sender, TextChangedEventArgs e)
    {
        DashboardForm.UpdateDataRange();
        ButtonUpdate.IsEnabled = true;
    }

    /// <summary>
    /// Toggles the sort marker of the double-clicked entry, for example "&lt;asc&gt; [Price]"
    /// becomes "&lt;desc&gt; [Price]". Entries with neither marker are reinserted unchanged. Items
    /// are plain strings, so the entry is replaced by removing it and inserting at the same index.
    /// </summary>
    private void ListBoxOrderBy_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListBoxOrderBy.Items.Count <= 0 || ListBoxOrderBy.SelectedIndex < 0)
            return;
        var selectedIndex = ListBoxOrderBy.SelectedIndex;
        var textInListBox = ListBoxOrderBy.SelectedValue.ToString();
        textInListBox = textInListBox.Contains("<asc>") ? textInListBox.Replace("<asc>", "<desc>") :
            textInListBox.Contains("<desc>") ? textInListBox.Replace("<desc>", "<asc>") : textInListBox;
        ListBoxOrderBy.Items.RemoveAt(selectedIndex);
        ListBoxOrderBy.Items.Insert(selectedIndex, textInListBox);
    }

    /// <summary>
    /// Delete removes the selected entry, NumPad8 moves it up one place and NumPad2 moves it down
    /// one place. The entry is reselected and scrolled into view, so repeated presses keep moving
    /// the same item.
    /// </summary>
    private void ListBoxOrderBy_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            DeleteSelectedItemInListBox(ListBoxOrderBy);
            ButtonUpdate.IsEnabled = true;
        }

        // Read after any deletion above, so the move checks use the selection
        // DeleteSelectedItemInListBox left behind.
        var selectedIndex = ListBoxOrderBy.SelectedIndex;
        if (e.Key == Key.NumPad8 && selectedIndex > 0)
        {
            var item = ListBoxOrderBy.SelectedItem;
            ListBoxOrderBy.Items.Remove(item);
            ListBoxOrderBy.Items.Insert(selectedIndex - 1, item);
            ListBoxOrderBy.SelectedItem = item;
            ListBoxOrderBy.ScrollIntoView(item);
        }

        if (e.Key == Key.NumPad2 && selectedIndex >= 0 && selectedIndex < ListBoxOrderBy.Items.Count - 1)
        {
            var item = ListBoxOrderBy.SelectedItem;
            ListBoxOrderBy.Items.Remove(item);
            ListBoxOrderBy.Items.Insert(selectedIndex + 1, item);
            ListBoxOrderBy.SelectedItem = item;
            ListBoxOrderBy.ScrollIntoView(item);
        }
    }

    /// <summary>
    /// Cycles the aggregate wrapped around a column entry through the functions list, where the
    /// empty string means no function. A direction of 1 steps forward and -1 steps back. For
    /// example "SUM([Price]) AS [Total]" with 1 becomes "COUNT([Price]) AS [Total]". Text whose
    /// prefix is not in the list is returned unchanged.
    /// </summary>
    private static string ChangeAggregateFunction(string text, int direction = 1)
    {
        var functions = new[]
        {
            "FIRST", "LAST", "SUM", "COUNT", "MIN", "MAX", "AVG", ""
        };

        var funcName = GetFunctionName(text);
        // For "[Price] AS [Total]" this gives "Price", the first bracketed name.
        var columnName = GetSubStringBetweenString(text, "[", "]");

        var newColumnName = columnName;
        // Without " AS ", the alias defaults to the column name. "[Price]" stepped forward from
        // the empty entry (index 7) wraps to 0 and becomes "FIRST([Price]) AS [Price]".
        if (text.ToUpper().Contains(" AS "))
        {
            newColumnName = text.Substring(text.ToUpper().IndexOf(" AS ", StringComparison.Ordinal) + 4);
            newColumnName = string.IsNullOrWhiteSpace(newColumnName)
                ? columnName
                : GetSubStringBetweenString(newColumnName, "[", "]");
        }


        if (functions.Contains(funcName))
        {
            // C# remainder keeps the sign, so stepping back from FIRST gives (0 - 1) % 8 = -1.
            // That is mapped to the last entry, the empty string, which yields "[Price] AS
            // [Price]".
            var newFunc = (Array.IndexOf(functions, funcName) + direction) % functions.Count();
            if (newFunc < 0)
                newFunc = functions.Count() - 1;

            var isFunctionEmptyString = functions.ElementAt(newFunc) == "";

            var newFunctionName = functions.ElementAt(newFunc);
            var newTextWithoutFunction = newFunctionName + "([" + columnName + "]) AS [" + newColumnName + "]";

            text = isFunctionEmptyString ? $"[{columnName}] AS [{newColumnName}]" : newTextWithoutFunction;
        }

        return text;
    }

    /// <summary>
    /// Returns the text before the first '('. Without one, IndexOf gives -1 and Substring throws,
    /// so the result is empty. Empty is itself an entry in the functions list, which lets plain
    /// columns be cycled.
    /// </summary>
    private static string GetFunctionName(string text)
    {
        try
        {
            return text.Substring(0, text.IndexOf('('));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the text between the first start marker and the first end marker. When a marker is
    /// missing, the computed length goes negative and Substring throws. The catch then returns the
    /// whole text, for example "Price" stays "Price".
    /// </summary>
    private static string GetSubStringBetweenString(string text, string startCharacter, string endCharacter)
    {
        try
        {
            if (text.Equals(string.Empty))
                return string.Empty;
            return text.Substring(text.IndexOf(startCharacter, StringComparison.Ordinal) + startCharacter.Length,
                text.IndexOf(endCharacter, StringComparison.Ordinal) - text.IndexOf(startCharacter,
                    StringComparison.Ordinal) - startCharacter.Length);
        }
        catch
        {
            return text;
        }
    }

    /// <summary>
    /// Same Delete, NumPad8 and NumPad2 behaviour as the order-by list, applied to the group-by
    /// list.
    /// </summary>
    private void ListBoxGroupBy_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            DeleteSelectedItemInListBox(ListBoxGroupBy);
            ButtonUpdate.IsEnabled = true;
        }

        var selectedIndex = ListBoxGroupBy.SelectedIndex;
        if (e.Key == Key.NumPad8 && selectedIndex > 0)
        {
            var item = ListBoxGroupBy.SelectedItem;
            ListBoxGroupBy.Items.Remove(item);
            ListBoxGroupBy.Items.Insert(selectedIndex - 1, item);
            ListBoxGroupBy.SelectedItem = item;
            ListBoxGroupBy.ScrollIntoView(item);
        }

        if (e.Key == Key.NumPad2 && selectedIndex >= 0 && selectedIndex < ListBoxGroupBy.Items.Count - 1)
        {
            var item = ListBoxGroupBy.SelectedItem;
            ListBoxGroupBy.Items.Remove(item);
            ListBoxGroupBy.Items.Insert(selectedIndex + 1, item);
            ListBoxGroupBy.SelectedItem = item;
            ListBoxGroupBy.ScrollIntoView(item);
        }
    }

    /// <summary>
    /// The guard means every branch below has a valid selection. textInListBox is captured once,
    /// before any branch changes the list.
    /// </summary>
    private void ListBoxSelectedColumn_KeyDown(object sender, KeyEventArgs e)
    {
        if (ListBoxSelectedColumn.Items.Count <= 0 || ListBoxSelectedColumn.SelectedIndex < 0)
            return;
        var selectedIndex = ListBoxSelectedColumn.SelectedIndex;
        var textInListBox = ListBoxSelectedColumn.SelectedValue.ToString();
        // F2 replaces the entry with the text returned by EditerForm.Edit.
        if (e.Key == Key.F2)
        {
            ListBoxSelectedColumn.Items.RemoveAt(selectedIndex);
            ListBoxSelectedColumn.Items.Insert(selectedIndex, EditerForm.Edit(textInListBox));
            ButtonUpdate.IsEnabled = true;
        }

        if (e.Key == Key.Delete)
        {
            DeleteSelectedItemInListBox(ListBoxSelectedColumn);
            ButtonUpdate.IsEnabled = true;
        }

        // Keyboard.IsKeyDown reads the live key state rather than e.Key. Right Ctrl+Left or
        // NumPad4 steps the aggregate backward, and Right Ctrl+Right or NumPad6 steps it forward.
        if ((Keyboard.IsKeyDown(Key.Left) && Keyboard.IsKeyDown(Key.RightCtrl)) ||
            Keyboard.IsKeyDown(Key.NumPad4))
        {
            ListBoxSelectedColumn.Items.RemoveAt(selectedIndex);
            ListBoxSelectedColumn.Items.Insert(selectedIndex, ChangeAggregateFunction(textInListBox, -1));
            ButtonUpdate.IsEnabled = true;
        }

        if ((Keyboard.IsKeyDown(Key.Right) && Keyboard.IsKeyDown(Key.RightCtrl)) ||
            Keyboard.IsKeyDown(Key.NumPad6))
        {
            ListBoxSelectedColumn.Items.RemoveAt(selectedIndex);
            ListBoxSelectedColumn.Items.Insert(selectedIndex, ChangeAggregateFunction(textInListBox));
            ButtonUpdate.IsEnabled = true;
        }

        // Restores the selection at the original index, since replacing an item by RemoveAt and
        // Insert leaves it unselected.
        ListBoxSelectedColumn.SelectedIndex = selectedIndex;
        if (e.Key == Key.NumPad8 && selectedIndex > 0)
        {
            var item = ListBoxSelectedColumn.SelectedItem;
            ListBoxSelectedColumn.Items.Remove(item);
            ListBoxSelectedColumn.Items.Insert(selectedIndex - 1, item);
            ListBoxSelectedColumn.SelectedItem = item;
            ListBoxSelectedColumn.ScrollIntoView(item);
        }

        // No lower-bound check is needed here, because the guard at the top has already returned
        // when nothing is selected.
        if (e.Key == Key.NumPad2 && selectedIndex < ListBoxSelectedColumn.Items.Count - 1)
        {
            var item = ListBoxSelectedColumn.SelectedItem;
            ListBoxSelectedColumn.Items.Remove(item);
            ListBoxSelectedColumn.Items.Insert(selectedIndex + 1, item);
            ListBoxSelectedColumn.SelectedItem = item;
            ListBoxSelectedColumn.ScrollIntoView(item);
        }
    }

    /// <summary>
    /// After removing the selected item, keeps the selection at the same position, or moves it to
    /// the previous one when the last item went. For example, deleting index 2 of 3 leaves 2 items,
    /// so index 1 is selected. Focus returns to the list so further key presses reach it.
    /// </summary>
    private void DeleteSelectedItemInListBox(ListBox listBox)
    {
        var selectedIndex = listBox.SelectedIndex;
        listBox.Items.Remove(listBox.SelectedItem);
        if (selectedIndex > 0 && selectedIndex >= listBox.Items.Count)
            listBox.SelectedIndex = selectedIndex - 1;
        else
            listBox.SelectedIndex = selectedIndex;
        listBox.UpdateLayout();
        listBox.Focus();
    }

    private void TextBoxWhere_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string draggedItem)
            try
            {
                // The field name is appended to the end of the existing where text, not at the
                // caret.
                TextBoxWhere.Text = TextBoxWhere.Text + draggedItem;
                ButtonUpdate.IsEnabled = true;
            }
            catch
            {
                // ignored
            }
    }

    private void TextBoxWhere_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
    }

    private void ListBoxOrderBy_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string draggedItem)
            try
            {
                // New sort entries start with the "<asc> " marker that the double-click handler
                // toggles.
                ListBoxOrderBy.Items.Add("<asc> " + draggedItem);
                ListBoxOrderBy.SelectedIndex = ListBoxOrderBy.Items.Count - 1;
                ListBoxOrderBy.ScrollIntoView(ListBoxOrderBy.SelectedItem);
                ButtonUpdate.IsEnabled = true;
            }
            catch
            {
                // ignored
            }
    }

    private void ListBoxGroupBy_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string draggedItem)
            try
            {
                ListBoxGroupBy.Items.Add(draggedItem);
                ListBoxGroupBy.SelectedIndex = ListBoxGroupBy.Items.Count - 1;
                ListBoxGroupBy.ScrollIntoView(ListBoxGroupBy.SelectedItem);
                ButtonUpdate.IsEnabled = true;
            }
            catch
            {
                // ignored
            }
    }

    private void ListBoxSelectedColumn_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string draggedItem)
            try
            {
                // A column that is already listed is added again under a numbered alias instead of
                // as an exact duplicate.
                var columnName =
                    RenameColumnNameIfPresent(draggedItem, ListBoxSelectedColumn.Items.OfType<string>().ToList());
                ListBoxSelectedColumn.Items.Add(columnName);
                ListBoxSelectedColumn.SelectedIndex = ListBoxSelectedColumn.Items.Count - 1;
                ListBoxSelectedColumn.ScrollIntoView(ListBoxSelectedColumn.SelectedItem);
                ButtonUpdate.IsEnabled = true;
            }
            catch
            {
                // ignored
            }
    }

    /// <summary>
    /// Returns the name unchanged if no identical entry exists. Otherwise it strips the brackets
    /// and tries "[name] AS [nameN]" from N = 1 until unused. For example "[Price]", with "[Price]"
    /// and "[Price] AS [Price1]" listed, gives "[Price] AS [Price2]".
    /// </summary>
    private string RenameColumnNameIfPresent(string columnName, List<string> columns)
    {
        if (!columns.Contains(columnName))
            return columnName;
        var n = 1;
        columnName = columnName.Replace("[", string.Empty).Replace("]", string.Empty);
        var tempColumnName = $"[{columnName}] AS [{columnName}{n}]";
        while (columns.Contains(tempColumnName))
        {
            n++;
            tempColumnName = $"[{columnName}] AS [{columnName}{n}]";
        }

        return tempColumnName;
    }

    private void ListBoxFields_MouseMove(object sender, MouseEventArgs e)
    {
        try
        {
            var mpos = e.GetPosition(null);
            // The pointer position is measured from the window's origin, not from where the press
            // began, and is compared with the system drag thresholds.
            if (e.LeftButton == MouseButtonState.Pressed &&
                Math.Abs(mpos.X) > SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(mpos.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // The selected field string is wrapped in a DataObject under the FileDrop format,
                // which each Drop handler reads back with GetData.
                var draggedItem = (string)ListBoxFields.SelectedItem;
                var dragDropEffects = DragDrop.DoDragDrop(this, new DataObject(DataFormats.FileDrop, draggedItem),
                    DragDropEffects.Copy);
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// An enabled ButtonUpdate serves as the unsaved-changes flag. Answering No leaves the edits
    /// out of the config, and they are lost when the form is refilled.
    /// </summary>
    private void CheckIfConfigurationUpdated()
    {
        if (ButtonUpdate.IsEnabled)
        {
            var messageBoxResult = MessageBox.Show(
                @"Update configuration?",
                @"Configuration change not updated       ",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (messageBoxResult == MessageBoxResult.Yes)
            {
                DashboardForm.UpdateConfig();
                ButtonUpdate.IsEnabled = false;
            }
        }
    }

    private void Dashboard_OnClosing(object sender, CancelEventArgs e)
    {
        // Lets DashboardForm drop an unsaved new config before the list is serialized.
        DashboardForm.OnClosing();
    }
}

public static class DashboardForm
{
    /// <summary>
    /// The window created by PopulateForm; every DashboardForm method reads and writes its controls
    /// directly.
    /// </summary>
    private static Dashboard _dashboard;
    /// <summary>
    /// The config shown in the form. Navigation and deletion find it in _configs by IndexOf, so it
    /// must be an element of that list.
    /// </summary>
    private static DashboardConfig _config;
    /// <summary>
    /// The full list returned as JSON by PopulateForm, including any edits made during the dialog.
    /// </summary>
    private static List<DashboardConfig> _configs;
    private static Microsoft.Office.Interop.Excel.Application _excelApplication;
    private static List<string> _sheets;
    private static string _activeFilePath;

    public static string PopulateForm(string json, string activeCellAddress,
        Microsoft.Office.Interop.Excel.Application app,
        List<string> sheets, string activeFilePath)
    {
        _sheets = sheets;
        _excelApplication = app;
        _activeFilePath = activeFilePath;
        _dashboard = new Dashboard();
        _configs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DashboardConfig>>(json);
        // Matches by exact string equality between DestinationAddress and the active cell address;
        // the first match wins.
        _config = _configs.FirstOrDefault(x => x.DestinationAddress.Equals(activeCellAddress));
        if (_config != null)
        {
            RefreshUserForm();
        }
        else
        {
            // A new config is appended immediately, and its null RefRange marks it as never saved
            // for UpdateConfig and OnClosing.
            _config = new DashboardConfig();
            _config.Slicers = null;
            _configs.Add(_config);
            ClearUserForm();
            _dashboard.TextBoxDestinationAddress.Text = activeCellAddress;
            _config.DestinationAddress = _dashboard.TextBoxDestinationAddress.Text;
            // Disabled after the text assignments, because clearing and filling the text boxes
            // fires TextChanged handlers that enable it.
            _dashboard.ButtonUpdate.IsEnabled = false;
        }

        // Blocks until the window closes; navigation, update and delete all run inside this call.
        _dashboard.ShowDialog();

        return Newtonsoft.Json.JsonConvert.SerializeObject(_configs, Newtonsoft.Json.Formatting.Indented);
    }

    public static void UpdateDataRange()
    {
        var dataRange = _dashboard.TextBoxRefRange.Text;
        try
        {
            // Text containing "select" in any case is treated as a SQL query; anything else is
            // treated as a range address. Data-source errors are swallowed, leaving the field list
            // as the called method left it.
            if (dataRange.ToLower().Contains("select"))
            {
                PopulateQueryHeader(_activeFilePath, dataRange);
            }
            else
            {
                PopulateListBoxFields(_activeFilePath, dataRange);
            }
        }
        catch
        {
            // ignored
        }
    }

    private static void PopulateQueryHeader(string fileName, string query)
    {
        var columns = new List<string>();
        _dashboard.ListBoxFields.Items.Clear();
        // Replace is case-sensitive, so only a lowercase "select" gets "top 1" added.
        var query2 = query.Replace("select", "select top 1 ");
        var dt = Connection.GetDataFromExcelFile(fileName, query2, true);
        foreach (System.Data.DataColumn cl in dt.Columns)
        {
            // Each column of the one-row result becomes a bracketed field name, for example
            // "[Price]".
            _dashboard.ListBoxFields.Items.Add($"[{cl}]");
        }
    }

    private static void PopulateListBoxFields(string fileName, string rangeAddress)
    {
        var columns = new List<string>();
        _dashboard.ListBoxFields.Items.Clear();
        var convertRange = ConvertToQuotedSheetName(rangeAddress);
        // For "Q1 Sales!B2:C9", ConvertToQuotedSheetName gives "'Q1 Sales'!B2:C9". Removing the
        // quotes and turning "!" into "$" then yields "SELECT TOP 1 * FROM [Q1 Sales$B2:C9]".
        var query = "SELECT TOP 1 * FROM [" + convertRange.Replace("'", "").Replace("!", "$") + "]";
        var dt = Connection.GetDataFromExcelFile(fileName, query, true);
        foreach (System.Data.DataColumn cl in dt.Columns)
        {
            _dashboard.ListBoxFields.Items.Add($"[{cl}]");
        }
    }

    public static void GetRangeAddress()
    {
        // The modal window is hidden so Excel can take the range selection, then shown modally
        // again.
        _dashboard.Hide();
        // Assigning the text fires TextBoxRefRange_TextChanged, which reloads the fields; a
        // cancelled pick sets it to empty.
        _dashboard.TextBoxRefRange.Text = GetSelectedInputRange();
        _dashboard.ShowDialog();
    }

    public static string GetSelectedInputRange()
    {
        try
        {
            Microsoft.Office.Interop.Excel.Range twoCellsRange = null;
            // Type 8 asks Excel's InputBox for a cell reference, returned as a Range. Cancelling
            // returns a non-Range value, so the method falls through to the empty string.
            var selectedOption = _excelApplication.InputBox("",
                "Select Range",
                Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, 8);

            if (selectedOption is Microsoft.Office.Interop.Excel.Range)
                twoCellsRange = (Microsoft.Office.Interop.Excel.Range)selectedOption;

            if (twoCellsRange != null)
                return twoCellsRange.Worksheet.Name + "!" + twoCellsRange.get_AddressLocal(null, null,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, null, null);
        }
        catch
        {
            //ignored
        }

        return "";
    }

    public static void UpdateConfig()
    {
        // A null RefRange marks a config never saved, so its lists are created here before the
        // clear-and-refill steps below.
        if (_config.RefRange == null)
        {
            _config.Fields = new List<string>();
            _config.SelectedColumns = new List<string>();
            _config.GroupBy = new List<string>();
            _config.OrderBy = new List<string>();
        }

        _config.DestinationAddress = _dashboard.TextBoxDestinationAddress.Text;
        _config.RefRange = _dashboard.TextBoxRefRange.Text;
        _config.Top = _dashboard.TextBoxFirst.Text;

        // Each list is cleared and refilled from its control, so the config mirrors the form's
        // current order and contents.
        _config.Fields.Clear();
        foreach (var field in _dashboard.ListBoxFields.Items)
        {
            _config.Fields.Add(field.ToString());
        }

        _config.SelectedColumns.Clear();
        foreach (var data in _dashboard.ListBoxSelectedColumn.Items)
        {
            _config.SelectedColumns.Add(data.ToString());
        }

        _config.GroupBy.Clear();
        foreach (var data in _dashboard.ListBoxGroupBy.Items)
        {
            _config.GroupBy.Add(data.ToString());
        }

        _config.OrderBy.Clear();
        foreach (var data in _dashboard.ListBoxOrderBy.Items)
        {
            _config.OrderBy.Add(data.ToString());
        }

        _config.Where = _dashboard.TextBoxWhere.Text;
        // Transpose is written only when the check box has a definite state.
        if (_dashboard.CheckBoxTranspose.IsChecked != null)
            _config.Transpose = (bool)_dashboard.CheckBoxTranspose.IsChecked;
        _dashboard.ButtonUpdate.IsEnabled = false;
    }

    /// <summary>
    ///     Update form when adding new or changing range
    /// </summary>
    private static void RefreshUserForm()
    {
        // Assigning TextBoxRefRange.Text fires TextChanged, which reloads ListBoxFields from the
        // data source. The saved Fields list is therefore not read back here.
        ClearUserForm();

        _dashboard.TextBoxRefRange.Text = _config.RefRange;
        _dashboard.TextBoxDestinationAddress.Text = _config.DestinationAddress;
        _dashboard.TextBoxFirst.Text = _config.Top;

        if (_config.SelectedColumns != null)
            foreach (var item in _config.SelectedColumns)
                _dashboard.ListBoxSelectedColumn.Items.Add(item);

        if (_config.GroupBy != null)
            foreach (var item in _config.GroupBy)
                _dashboard.ListBoxGroupBy.Items.Add(item);

        if (_config.OrderBy != null)
            foreach (var item in _config.OrderBy)
                _dashboard.ListBoxOrderBy.Items.Add(item);

        _dashboard.TextBoxWhere.Text = _config.Where;
        _dashboard.CheckBoxTranspose.IsChecked = _config.Transpose;

        // The text assignments above fire TextChanged handlers that enable ButtonUpdate, so it is
        // disabled last to show the form as matching the config.
        _dashboard.ButtonUpdate.IsEnabled = false;
    }

    /// <summary>
    /// Leaves ButtonUpdate enabled through the TextChanged handlers; both callers disable it
    /// afterwards.
    /// </summary>
    private static void ClearUserForm()
    {
        _dashboard.TextBoxRefRange.Text = string.Empty;
        _dashboard.TextBoxDestinationAddress.Text = string.Empty;
        _dashboard.TextBoxFirst.Text = string.Empty;
        _dashboard.ListBoxFields.Items.Clear();
        _dashboard.ListBoxSelectedColumn.Items.Clear();
        _dashboard.ListBoxGroupBy.Items.Clear();
        _dashboard.ListBoxOrderBy.Items.Clear();
        _dashboard.TextBoxWhere.Text = string.Empty;
        _dashboard.CheckBoxTranspose.IsChecked = false;
    }

    public static void NextConfig()
    {
        // Stays on the last config instead of wrapping; PreviousConfig likewise stays on the
        // first.
        var i = _configs.IndexOf(_config);
        if (i.Equals(_configs.Count - 1))
            return;
        _config = _configs[i + 1];
        RefreshUserForm();
    }

    public static void PreviousConfig()
    {
        var i = _configs.IndexOf(_config);

        if (i.Equals(0))
            return;

        _config = _configs[i - 1];
        RefreshUserForm();
    }

    public static void OnClosing()
    {
        // Checks only the last config, where PopulateForm appends a new one. If it was never
        // updated, its RefRange is still null and it is left out of the returned JSON.
        _config = _configs.LastOrDefault();
        if (_config != null && _config.RefRange == null)
        {
            _configs.Remove(_config);
        }
    }

    /// <summary>
    /// After removal, shows the config now at the same index, or the previous one when the last was
    /// deleted. For example, deleting index 2 of 3 leaves 2, so index 1 is shown. Deleting the only
    /// config gives index -1, which closes the window and returns an empty list.
    /// </summary>
    public static void DeleteConfig()
    {
        if (_config == null)
            return;
        var index = _configs.IndexOf(_config);
        _configs.Remove(_config);
        if (_configs.Count == index)
            index--;
        if (index < 0)
        {
            _dashboard.Close();
            MessageBox.Show("All configs of dashboard are deleted");
            return;
        }

        _config = _configs[index];
        RefreshUserForm();
    }

    public static string GetQueryFromQueryBuilder()
    {
        return QueryBuilderForm.PopulateForms(_excelApplication, _activeFilePath, "Excel", "Yes", "");
    }

    public static string ConvertToQuotedSheetName(string rangeReference)
    {
        // Check if the input is null or empty
        if (string.IsNullOrEmpty(rangeReference))
        {
            return rangeReference;
        }

        // Regular expression to match the sheet name and range
        string pattern = @"^(?:'?(.*?)'?!)?(.*)$";
        // Group 1 holds an optional sheet name before "!", with surrounding single quotes left
        // out. Group 2 holds the rest, for example "Q1 Sales" and "B2:C9".
        System.Text.RegularExpressions.Match match =
            System.Text.RegularExpressions.Regex.Match(rangeReference, pattern);

        if (match.Success)
        {
            // Names made only of letters, digits and underscores stay bare, so "Sheet1!A1:D20" is
            // returned unchanged.
            string sheetName = match.Groups[1].Value;
            string rangePart = match.Groups[2].Value;

            // If the sheet name is not empty, process it
            if (!string.IsNullOrEmpty(sheetName))
            {
                // Check if the sheet name needs to be quoted or contains special characters
                if (sheetName.Contains(" ") || sheetName.Contains("'") || sheetName.Contains("-")
                    || sheetName.Contains("&") || !System.Text.RegularExpressions.Regex.IsMatch(sheetName, @"^[a-zA-Z0-9_]+$"))
                {
                    // Escape any internal single quotes and wrap the sheet name in single quotes
                    sheetName = "'" + sheetName.Replace("'", "''") + "'";
                }

                // Combine the sheet name and range part back together
                return sheetName + "!" + rangePart;
            }
            else
            {
                // No sheet name, return the range part as-is
                return rangeReference;
            }
        }

        // If the regex didn't match, return the input as-is
        return rangeReference;
    }
}
