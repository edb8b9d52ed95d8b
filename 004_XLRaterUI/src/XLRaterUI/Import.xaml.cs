/*
 * Code-behind for a WPF window where the user picks a source file, sees its columns, and builds an
 * import configuration by dragging columns into a selected-columns list, a group-by list, a
 * condition box and a unique-key box. Drags from the available-columns list carry a ColumnDetail,
 * and drags from the selected list carry the item's string; both use the FileDrop format as the
 * key. Changes to source settings re-run column population through ImportForm, and changes to the
 * selections go to ImportForm.UpdateConfiguration. An enabled ButtonUpdate marks a configuration
 * that has not been saved, and moving between configurations asks first whether to save it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using XLRaterUI.Configs;
using XLRaterUI.Utilities;

namespace XLRaterUI;

public partial class Import : Window
{
    /// <summary>
    /// Wires every handler in code, so the XAML only needs to declare the named controls.
    /// </summary>
    public Import()
    {
        // The colour dictionary is loaded before InitializeComponent, so any resources it adds are
        // present when the XAML is parsed.
        ResourceLoader.LoadColorsDictionary(this);
        InitializeComponent();
        // Both source grids start hidden; ButtonBrowse_Click shows the right one once a file has
        // been chosen.
        GridExcel.Visibility = Visibility.Collapsed;
        GridText.Visibility = Visibility.Collapsed;
        // Drop targets for the drag handlers below; without AllowDrop their Drop events never
        // fire.
        ListBoxSelectedColumn.AllowDrop = true;
        Grid2.AllowDrop = true;
        ListBoxGroupBy.AllowDrop = true;
        TextBoxUniqueKey.AllowDrop = true;
        TextBoxCondition.AllowDrop = true;
        ButtonBrowse.Click += ButtonBrowse_Click;
        ListBoxSelectedColumn.MouseMove += ListBoxSelectedColumn_MouseMove;
        ListViewAvailableColumn.MouseMove += ListViewAvailableColumn_MouseMove;
        ListBoxSelectedColumn.Drop += ListBoxSelectedColumn_Drop;
        ListBoxSelectedColumn.KeyDown += ListBoxSelectedColumn_KeyDown;
        ListBoxGroupBy.Drop += ListBoxGroupBy_Drop;
        ListBoxGroupBy.KeyDown += ListBoxGroupBy_KeyDown;
        TextBoxCondition.PreviewDragOver += TextBoxCondition_PreviewDragOver;
        TextBoxCondition.Drop += TextBoxCondition_Drop;
        TextBoxUniqueKey.PreviewDragOver += TextBoxUniqueKey_PreviewDragOver;
        TextBoxUniqueKey.Drop += TextBoxUniqueKey_Drop;
        ButtonPrev.Click += ButtonPrev_Click;
        ButtonNext.Click += ButtonNext_Click;
        ButtonUpdate.Click += ButtonUpdate_Click;
        TextBoxFilePath.TextChanged += TextBoxFilePath_TextChanged;
        ComboBoxSheetName.SelectionChanged += ComboBoxSheetName_SelectionChanged;
        TextBoxRange.TextChanged += TextBoxRange_TextChanged;
        TextBoxDelimiter.TextChanged += TextBoxDelimiter_TextChanged;
        CheckBoxImportAsText.Click += CheckBoxImportAsText_Click;
        ComboBoxHasHeader.SelectionChanged += ComboBoxHasHeader_SelectionChanged;
        TextBoxDestinationSheet.TextChanged += TextBoxDestinationSheet_TextChanged;
        TextBoxUniqueKey.TextChanged += TextBoxUniqueKey_TextChanged;
        TextBoxCondition.TextChanged += TextBoxCondition_TextChanged;
        ButtonSelectAll.Click += ButtonSelectAll_Click;
        ButtonDelete.Click += ButtonDelete_Click;
    }

    #region Events

    /// <summary>
    /// Appends every available column in bracketed form. The selected list is re-read on each pass,
    /// so a name already present, or repeated within this pass, gets an alias: with [Amount]
    /// already listed, the new entry becomes "[Amount] AS [Amount1]".
    /// </summary>
    private void ButtonSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var column in ListViewAvailableColumn.Items.Cast<ColumnDetail>())
        {
            var columnName = RenameColumnNameIfPresent($"[{column.ColumnName}]", ListBoxSelectedColumn.Items.OfType<string>().ToList());
            ListBoxSelectedColumn.Items.Add(columnName);
        }
    }

    private void ButtonDelete_Click(object sender, RoutedEventArgs e)
    {
        DeleteSelectedItemInListBox(ListBoxSelectedColumn);
    }

    /// <summary>
    /// A TextBox handles drag-over itself and refuses non-text data; marking the event handled here
    /// lets the custom Drop handler receive ColumnDetail and string payloads.
    /// </summary>
    private void TextBoxCondition_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Accepts both payload kinds. A ColumnDetail is appended as " [Name]". A string from the
    /// selected list is reduced to its alias and joined with " + ": "[Amount] AS [Amount1]" dropped
    /// on "[Id]" gives "[Id] + [Amount1]".
    /// </summary>
    private void TextBoxCondition_Drop(object sender, DragEventArgs e)
    {
        // The type pattern fails for the other payload type, so at most one of the two branches
        // runs for a drop.
        if (e.Data.GetData(DataFormats.FileDrop) is ColumnDetail columnDetail)
            try
            {
                TextBoxCondition.Text = TextBoxCondition.Text + " [" + columnDetail.ColumnName + "]";
            }
            catch
            {
            }

        if (e.Data.GetData(DataFormats.FileDrop) is string columnName)
        {
            // The split matches only " AS " and " as " exactly; an entry without either keeps its
            // whole text, and Last picks the alias when one is present.
            var fittedColumnName = columnName.Split(new[] { " AS ", " as " }, StringSplitOptions.None)
                .Last().Trim();
            var currentText = TextBoxCondition.Text;
            currentText = currentText.Trim().Equals(string.Empty) ? fittedColumnName : currentText + " + " + fittedColumnName;
            TextBoxCondition.Text = currentText;
        }
    }

    private void ButtonNext_Click(object sender, RoutedEventArgs e)
    {
        CheckIfConfigurationUpdated();
        ImportForm.NextConfig();
    }

    private void ButtonPrev_Click(object sender, RoutedEventArgs e)
    {
        CheckIfConfigurationUpdated();
        ImportForm.PreviousConfig();
    }

    /// <summary>
    /// An enabled ButtonUpdate is treated as pending changes. Answering No leaves it enabled, so
    /// the prompt appears again on the next Next or Prev.
    /// </summary>
    private void CheckIfConfigurationUpdated()
    {
        if (ButtonUpdate.IsEnabled)
        {
            var messageBoxResult = MessageBox.Show("Update configuration?", "Configuration change not updated       ",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                ImportForm.UpdateConfigFromForm();
                ButtonUpdate.IsEnabled = false;
            }
        }
    }


    private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
    {
        ImportForm.UpdateConfigFromForm();
        // The button is disabled only when required fields are present, so a configuration that
        // lacks them still counts as pending.
        if (ImportForm.RequiredFieldsPresent()) ButtonUpdate.IsEnabled = false;
    }

    // start drag
    private void ListViewAvailableColumn_MouseMove(object sender, MouseEventArgs e)
    {
        // GetPosition(null) measures from the window's root element, and both coordinates must
        // exceed the system minimum drag distances before a drag starts.
        var position = e.GetPosition(null);
        if (e.LeftButton == MouseButtonState.Pressed && Math.Abs(position.X) > SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            var colorHighlightWhenDraggedOver = Color.FromRgb(216, 228, 188);
            var colorWhileDragging = Color.FromRgb(216, 228, 188);

            // The current backgrounds are saved because DoDragDrop blocks until the drag ends;
            // they are restored afterwards whether or not the drag succeeded.
            var existingColor = ListViewAvailableColumn.Background;
            var existingColor2 = ListBoxSelectedColumn.Background;
            var existingColor3 = ListBoxGroupBy.Background;
            var existingColor4 = TextBoxCondition.Background;
            var highlightListBox = new SolidColorBrush(colorHighlightWhenDraggedOver);
            var normalListBox = new SolidColorBrush(colorWhileDragging);
            ListViewAvailableColumn.Background = highlightListBox;
            ListBoxSelectedColumn.Background = normalListBox;
            ListBoxGroupBy.Background = normalListBox;
            TextBoxCondition.Background = normalListBox;

            try
            {
                // The payload is the selected ColumnDetail; any exception from the cast or the
                // drag is shown in TextBlockError and does not propagate.
                var dragData = (ColumnDetail)ListViewAvailableColumn.SelectedItem;
                DragDrop.DoDragDrop(this, new DataObject(DataFormats.FileDrop, dragData), DragDropEffects.Copy);
            }
            catch (Exception ex)
            {
                TextBlockError.Text = ex.Message;
            }

            ListViewAvailableColumn.Background = existingColor;
            ListBoxSelectedColumn.Background = existingColor2;
            ListBoxGroupBy.Background = existingColor3;
            TextBoxCondition.Background = existingColor4;
        }
    }

    /// <summary>
    /// Adds a dropped available column in bracketed and, if needed, aliased form, then selects it
    /// and scrolls to it.
    /// </summary>
    private void ListBoxSelectedColumn_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is ColumnDetail columnDetail)
            try
            {
                var newColumnName = $"[{columnDetail.ColumnName}]";
                newColumnName = RenameColumnNameIfPresent(newColumnName, ListBoxSelectedColumn.Items.OfType<string>().ToList());
                ListBoxSelectedColumn.Items.Add(newColumnName);
                ListBoxSelectedColumn.SelectedIndex = ListBoxSelectedColumn.Items.Count - 1;
                ListBoxSelectedColumn.ScrollIntoView(ListBoxSelectedColumn.SelectedItem);
            }
            catch
            {
            }

        // Runs for every drop, including a string dragged from this list onto itself, which adds
        // nothing.
        UpdateConfiguration();
    }

    /// <summary>
    /// Returns the name unchanged when it is not listed. Otherwise it strips the brackets and tries
    /// numeric alias suffixes from 1 upward: with "[Qty]" and "[Qty] AS [Qty1]" listed, the input
    /// "[Qty]" becomes "[Qty] AS [Qty2]".
    /// </summary>
    private string RenameColumnNameIfPresent(string columnName, List<string> columns)
    {
        if (!columns.Contains(columnName)) return columnName;

        var count = 1;
        columnName = columnName.Replace("[", string.Empty).Replace("]", string.Empty);
        var newColumnName = $"[{columnName}] AS [{columnName}{count}]";
        // Check if the column exists, and if so, generate a new column name
        while (columns.Contains(newColumnName))
        {
            count++;
            newColumnName = $"[{columnName}] AS [{columnName}{count}]";
        }

        return newColumnName;
    }

    /// <summary>
    /// Handles the keys on the selected list. Right Ctrl with Left or Right cycles the aggregate,
    /// F2 edits the entry, Delete removes it, and NumPad8 or NumPad2 moves it up or down.
    /// UpdateConfiguration runs before this key's change is applied.
    /// </summary>
    private void ListBoxSelectedColumn_KeyDown(object sender, KeyEventArgs e)
    {
        if (ListBoxSelectedColumn.Items.Count > 0)
        {
            UpdateConfiguration();
            var index = ListBoxSelectedColumn.SelectedIndex;
            if (ListBoxSelectedColumn.SelectedValue == null) return;
            var rowText = ListBoxSelectedColumn.SelectedValue.ToString();

            // Keyboard.IsKeyDown reads the current key state, so these branches need Right Ctrl
            // held while the arrow is down. Left moves forward through the aggregate list and
            // Right moves backward.
            if (Keyboard.IsKeyDown(Key.Left) && Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ListBoxSelectedColumn.Items.RemoveAt(index);
                ListBoxSelectedColumn.Items.Insert(index, ChangeAggregateFunction(rowText, 1));
            }

            if (Keyboard.IsKeyDown(Key.Right) && Keyboard.IsKeyDown(Key.RightCtrl))
            {
                ListBoxSelectedColumn.Items.RemoveAt(index);
                ListBoxSelectedColumn.Items.Insert(index, ChangeAggregateFunction(rowText, -1));
            }

            if (e.Key == Key.F2)
            {
                ListBoxSelectedColumn.Items.RemoveAt(index);
                ListBoxSelectedColumn.Items.Insert(index, EditerForm.Edit(rowText));
            }

            // RemoveAt and Insert drop the selection, so it is restored to the same position
            // before the move keys read SelectedItem.
            ListBoxSelectedColumn.SelectedIndex = index;

            if (e.Key == Key.Delete) DeleteSelectedItemInListBox(ListBoxSelectedColumn);

            if (e.Key == Key.NumPad8 && index > 0)
            {
                var selectedItem = ListBoxSelectedColumn.SelectedItem;
                ListBoxSelectedColumn.Items.Remove(selectedItem);
                ListBoxSelectedColumn.Items.Insert(index - 1, selectedItem);
                ListBoxSelectedColumn.SelectedItem = selectedItem;
                ListBoxSelectedColumn.ScrollIntoView(selectedItem);
            }

            if (e.Key == Key.NumPad2 && index < ListBoxSelectedColumn.Items.Count - 1)
            {
                var selectedItem = ListBoxSelectedColumn.SelectedItem;
                ListBoxSelectedColumn.Items.Remove(selectedItem);
                ListBoxSelectedColumn.Items.Insert(index + 1, selectedItem);
                ListBoxSelectedColumn.SelectedItem = selectedItem;
                ListBoxSelectedColumn.ScrollIntoView(selectedItem);
            }
        }
    }

    /// <summary>
    /// Cycles an entry through FIRST, LAST, SUM, COUNT, MIN, MAX, AVG and plain. "[Qty]" has no
    /// function, so it maps to the empty entry at index 7; with direction 1, 8 % 8 = 0 gives
    /// "FIRST([Qty]) AS [Qty]". Function names are matched case-sensitively, and an unknown
    /// function returns the text unchanged.
    /// </summary>
    private static string ChangeAggregateFunction(string text, int direction = 1)
    {
        var aggregateFunctions = new[] { "FIRST", "LAST", "SUM", "COUNT", "MIN", "MAX", "AVG", "" };
        var functionName = GetFunctionName(text);
        var columnName = GetSubStringBetweenString(text, "[", "]");
        var aliasColumnName = columnName;
        if (text.ToUpper().Contains(" AS "))
        {
            // Uses the index found in the upper-cased copy on the original text; upper-casing
            // these ASCII markers keeps positions the same. An empty alias falls back to the
            // column name.
            aliasColumnName = text.Substring(text.ToUpper().IndexOf(" AS ", StringComparison.Ordinal) + 4);
            aliasColumnName = string.IsNullOrWhiteSpace(aliasColumnName) ? columnName : GetSubStringBetweenString(aliasColumnName, "[", "]");
        }

        if (aggregateFunctions.Contains(functionName))
        {
            // The C# remainder keeps the sign, so stepping back from FIRST gives -1, which the
            // next line wraps to the last entry, the plain column.
            var index = (Array.IndexOf(aggregateFunctions, functionName) + direction) % aggregateFunctions.Count();
            if (index < 0) index = aggregateFunctions.Count() - 1;
            var newFunction = aggregateFunctions.ElementAt(index);
            return newFunction == "" ? $"[{columnName}] AS [{aliasColumnName}]" : $"{newFunction}([{columnName}]) AS [{aliasColumnName}]";
        }

        return text;
    }

    /// <summary>
    /// Returns the text between the first start marker and the first end marker: "SUM([Qty]) AS
    /// [Total]" gives "Qty". Empty input gives empty, and when the positions produce a negative
    /// length, Substring throws and the input comes back unchanged.
    /// </summary>
    private static string GetSubStringBetweenString(string text, string startCharacter, string endCharacter)
    {
        try
        {
            return text.Equals(string.Empty)
                ? string.Empty
                : text.Substring(text.IndexOf(startCharacter, StringComparison.Ordinal) + startCharacter.Length,
                    text.IndexOf(endCharacter, StringComparison.Ordinal) -
                    text.IndexOf(startCharacter, StringComparison.Ordinal) - startCharacter.Length);
        }
        catch
        {
            return text;
        }
    }


    /// <summary>
    /// Returns the text before the first '(', so "SUM([Qty])" gives "SUM". With no '(', IndexOf
    /// returns -1, Substring throws, and the result is an empty string, which means a plain column.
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
    /// Updates the configuration before the Delete key is applied, matching the selected list's
    /// order.
    /// </summary>
    private void ListBoxGroupBy_KeyDown(object sender, KeyEventArgs e)
    {
        UpdateConfiguration();
        if (e.Key == Key.Delete) DeleteSelectedItemInListBox(ListBoxGroupBy);
    }

    /// <summary>
    /// After removal the selection moves to the previous item, or stays on the first position when
    /// the first item was removed and others remain. Focus returns to the list so key handling
    /// continues.
    /// </summary>
    private void DeleteSelectedItemInListBox(ListBox listBox)
    {
        var index = listBox.SelectedIndex;
        listBox.Items.Remove(listBox.SelectedItem);
        if (index > 0) listBox.SelectedIndex = index - 1;
        if (index == 0 && listBox.Items.Count > 0) listBox.SelectedIndex = index;
        listBox.UpdateLayout();
        listBox.Focus();
    }

    /// <summary>
    /// An empty path is taken as no file chosen, and nothing changes. Setting TextBoxFilePath
    /// raises TextChanged, which repopulates the columns with filePathChanged set to true after the
    /// grid for the file type has been shown.
    /// </summary>
    private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
    {
        var uploadFilePath = ImportForm.GetFileNameFromOpenFileDialog();
        if (!uploadFilePath.Equals(string.Empty))
        {
            ImportForm.EnableGridBasedOnFileType(uploadFilePath);
            TextBoxFilePath.Text = uploadFilePath;
            ComboBoxHasHeader.Text = "Yes";
        }
    }

    /// <summary>
    /// Drags the selected entry's string, so drop targets receive the full text, including any
    /// aggregate or alias, and reduce it to the alias themselves.
    /// </summary>
    private void ListBoxSelectedColumn_MouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(null);
        if (e.LeftButton == MouseButtonState.Pressed && Math.Abs(position.X) > SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            var colorHighlightWhenDraggedOver = Color.FromRgb(216, 228, 188);
            var colorWhileDragging = Color.FromRgb(216, 228, 188);
            var existingColor = ListBoxSelectedColumn.Background;
            var existingColor2 = TextBoxUniqueKey.Background;
            var highlightListBox = new SolidColorBrush(colorHighlightWhenDraggedOver);
            var normalListBox = new SolidColorBrush(colorWhileDragging);
            ListBoxSelectedColumn.Background = highlightListBox;
            TextBoxUniqueKey.Background = normalListBox;
            try
            {
                var dragData = ListBoxSelectedColumn.SelectedItem;
                DragDrop.DoDragDrop(this, new DataObject(DataFormats.FileDrop, dragData), DragDropEffects.Copy);
            }
            catch (Exception ex)
            {
                TextBlockError.Text = ex.Message;
            }

            ListBoxSelectedColumn.Background = existingColor;
            TextBoxUniqueKey.Background = existingColor2;
        }
    }

    /// <summary>
    /// Unlike the selected list, the group-by list adds the bracketed name without aliasing, so
    /// duplicates are possible. UpdateConfiguration runs before the item is added.
    /// </summary>
    private void ListBoxGroupBy_Drop(object sender, DragEventArgs e)
    {
        UpdateConfiguration();
        if (e.Data.GetData(DataFormats.FileDrop) is ColumnDetail columnDetail)
            try
            {
                ListBoxGroupBy.Items.Add($"[{columnDetail.ColumnName}]");
                ListBoxGroupBy.SelectedIndex = ListBoxGroupBy.Items.Count - 1;
                ListBoxGroupBy.ScrollIntoView(ListBoxGroupBy.SelectedItem);
            }
            catch
            {
            }
    }

    private void TextBoxUniqueKey_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Takes only strings dragged from the selected list, keeps the alias part and joins several
    /// keys with " + ", as the condition box does.
    /// </summary>
    private void TextBoxUniqueKey_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string columnName)
        {
            var fittedColumnName = columnName.Split(new[] { " AS ", " as " }, StringSplitOptions.None)
                .Last().Trim();
            var currentText = TextBoxUniqueKey.Text;
            currentText = currentText.Trim().Equals(string.Empty) ? fittedColumnName : currentText + " + " + fittedColumnName;
            TextBoxUniqueKey.Text = currentText;
        }
    }

    private void TextBoxFilePath_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only a file path change passes true; the other source-setting handlers below repopulate
        // with the default false.
        PopulateAvailableColumnListView(true);
    }

    private void ComboBoxSheetName_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PopulateAvailableColumnListView();
    }

    private void TextBoxRange_TextChanged(object sender, TextChangedEventArgs e)
    {
        PopulateAvailableColumnListView();
    }

    private void TextBoxDelimiter_TextChanged(object sender, TextChangedEventArgs e)
    {
        PopulateAvailableColumnListView();
    }

    private void CheckBoxImportAsText_Click(object sender, RoutedEventArgs e)
    {
        PopulateAvailableColumnListView();
    }

    private void ComboBoxHasHeader_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PopulateAvailableColumnListView();
    }


    private void TextBoxUniqueKey_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateConfiguration();
    }

    private void TextBoxCondition_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateConfiguration();
    }

    private void TextBoxDestinationSheet_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateConfiguration();
    }

    #endregion

    #region File/ SQL Conncection - Only UI Code

    /// <summary>
    /// Any failure while populating appears in TextBlockError, prefixed with the throwing method's
    /// full name, and the window stays usable.
    /// </summary>
    private void PopulateAvailableColumnListView(bool filePathChanged = false)
    {
        try
        {
            ImportForm.PopulateAvailableColumnListView(filePathChanged);
        }
        catch (Exception ex)
        {
            var methodName = GetExecutingMethodName(ex);
            TextBlockError.Text = methodName + " - " + ex.Message;
        }
    }

    public static string GetExecutingMethodName(Exception exception)
    {
        // Frame 0 of a stack trace built from an exception is the method where it was thrown, not
        // this caller.
        var frame = new StackTrace(exception).GetFrame(0);
        var method = frame.GetMethod();
        // A method without a declaring type yields a name that starts with ".".
        return (method.DeclaringType == null ? string.Empty : method.DeclaringType.FullName) + "." + method.Name;
    }

    private void UpdateConfiguration()
    {
        ImportForm.UpdateConfiguration();
    }

    #endregion
}
