/*
 * Lets the user name tasks and build each one as an ordered list of step strings of the form "Kind
 * : detail". The combo box holds task names plus an "(+) Add task" entry that opens a naming
 * panel; picking a real task reloads its steps from TaskForm.GetTaskList. Steps are added by
 * dragging tree items onto the list, reordered or deleted with keys, and re-edited through the
 * macro and range pickers on double-click or F2. These edits end with a call to
 * TaskForm.UpdateConfig, and the execute button hands over to TaskForm.UpdateSelectedTaskInConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    public partial class TaskWindow : Window
    {
        /// <summary>
        /// Colour resources are loaded before InitializeComponent, so they exist when the XAML is
        /// parsed. The handlers are then wired in code, and the naming panel starts hidden.
        /// </summary>
        public TaskWindow()
        {
            ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();
            GridAddNewTask.Visibility = Visibility.Collapsed;
            ComboBoxTask.Items.Add("(+) Add task");
            ComboBoxTask.DropDownClosed += ComboBoxTask_DropDownClosed;
            ButtonAdd.Click += ButtonAdd_Click;
            ListBoxTask.AllowDrop = true; 
            TreeViewConfig.MouseMove += TreeViewConfig_MouseMove;
            TreeViewConfig.DragOver += TreeViewConfig_DragOver;
            ListBoxTask.Drop += ListBoxTask_Drop;
            ListBoxTask.KeyDown += ListBoxTask_KeyDown;

            ListBoxTask.MouseDoubleClick += ListBoxTask_MouseDoubleClick;

            ButtonExecuteTask.Click += ButtonExecuteTask_Click;
        }

        /// <summary>
        /// Re-edits the double-clicked step in place. For "RunMacro : Old", the text after the
        /// first colon goes to EditerForm.GetMacroName as the current value, and the returned name
        /// replaces the step at the same index. CalculateFormula steps go through
        /// RangeSelectorForm.GetRangeName with the sheet list instead. Other steps are left alone.
        /// </summary>
        private void ListBoxTask_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ListBoxTask.Items.Count <=0)
            {
                return;
            }

            int index;

            index = ListBoxTask.SelectedIndex;

            if (index < 0 || index > ListBoxTask.Items.Count - 1)
            {
                return;
            }

            var selectedItem = ListBoxTask.SelectedItem;

            if (selectedItem.ToString().StartsWith("RunMacro"))
            {
                // Part 0 keeps its trailing space, so "RunMacro " plus ": " rebuilds the "RunMacro
                // : " prefix. Only the part after the first colon is used.
                string[] selectedItemSplit = selectedItem.ToString().Split(':');
                string selectedMacro = EditerForm.GetMacroName(selectedItemSplit[1].Trim());
                ListBoxTask.Items.Remove(selectedItem);
                ListBoxTask.Items.Insert(index, selectedItemSplit[0] + ": " + selectedMacro);
                TaskForm.UpdateConfig();
            }
            if (selectedItem.ToString().StartsWith("CalculateFormula"))
            {
                string selectedFormula = selectedItem.ToString().Replace("CalculateFormula :", "").Trim();
                string selectedFormula1 = RangeSelectorForm.GetRangeName(TaskForm.SheetsList, selectedFormula);
                // Removing the step and inserting the new text at the same index keeps the step's
                // position.
                ListBoxTask.Items.Remove(selectedItem);


                ListBoxTask.Items.Insert(index, "CalculateFormula : "+selectedFormula1);
                TaskForm.UpdateConfig();
            }

        }

        /// <summary>
        /// The "(+) Add task" entry is not a task, so execution is refused while it is shown.
        /// </summary>
        private void ButtonExecuteTask_Click(object sender, RoutedEventArgs e)
        {
            if (ComboBoxTask.Text.Equals("(+) Add task"))
            {
                MessageBox.Show("Please select the task to execute.", "No task selected", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            TaskForm.UpdateSelectedTaskInConfig();
        }

        
    

        /// <summary>
        /// Adds the typed name as a new task and selects it. The step list is cleared first, even
        /// when the name is blank or a duplicate. A duplicate shows a message and leaves the naming
        /// panel open.
        /// </summary>
        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            string text = TextBoxTaskName.Text.Trim();
            ListBoxTask.Items.Clear();
            if (!string.IsNullOrWhiteSpace(text))
            {
                if (!ComboBoxTask.Items.Contains(text))
                {
                    ComboBoxTask.Items.Add(text);
                }
                else
                {
                    MessageBox.Show("Task name : [" + text + "] is already present.", "Please provide new task name", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                ComboBoxTask.Text = text;
                GridAddNewTask.Visibility = Visibility.Collapsed;
                TaskForm.UpdateConfig();
                ListBoxTask.AllowDrop = true;
            }

        }

        /// <summary>
        /// Runs when the combo box drop-down closes. Choosing "(+) Add task" opens the naming panel
        /// with a suggested name and blocks drops until a task is added. Choosing a task hides the
        /// panel and fills the list with that task's steps.
        /// </summary>
        private void ComboBoxTask_DropDownClosed(object? sender, EventArgs e)
        {
            ListBoxTask.Items.Clear();
            if (ComboBoxTask.Text.Equals("(+) Add task"))
            {
                GridAddNewTask.Visibility = ComboBoxTask.Text.Equals("(+) Add task") ? Visibility.Visible : Visibility.Collapsed;
                TextBoxTaskName.Text = string.Format("Task{0}", GetNewTaskName());
                ListBoxTask.AllowDrop = false;
                return;
            }

            GridAddNewTask.Visibility = ComboBoxTask.Text.Equals("(+) Add task") ? Visibility.Visible : Visibility.Collapsed;
            ListBoxTask.AllowDrop = true;

            foreach (string item in TaskForm.GetTaskList())
            {
                ListBoxTask.Items.Add(item);
            }
        }

        /// <summary>
        /// Returns the smallest n from 1 up for which "Task" followed by n is not yet in the combo
        /// box. With Task1 and Task2 present it returns 3; with only Task2 present it returns 1.
        /// </summary>
        private int GetNewTaskName()
        {
            int i = 1;
            while (ComboBoxTask.Items.Contains(string.Format("Task{0}", i)))
            {
                i++;
            }
            return i;
        }

        /// <summary>
        /// Edits steps from the keyboard: Delete removes the selected step, NumPad8 and NumPad2
        /// move it up or down one place, and F2 re-edits it as a double-click does. Any key pressed
        /// on a non-empty list ends with TaskForm.UpdateConfig, even a key that changes nothing.
        /// </summary>
        private void ListBoxTask_KeyDown(object sender, KeyEventArgs e)
        {
            if (ListBoxTask.Items.Count <= 0)
            {
                return;
            }

            int currentIndex;

            currentIndex = ListBoxTask.SelectedIndex;

            if (e.Key == Key.Delete)
            {
                DeleteSelectedItemInListBox(ListBoxTask);
            }

            if (e.Key == Key.NumPad8)
            {
                // Move the selected item up one position
                if (currentIndex > 0)
                {
                    // Example: with index 2 selected, NumPad8 removes the item and inserts it at
                    // 1. Removing it clears the selection, so it is reselected and scrolled into
                    // view for repeated presses.
                    var selectedItem = ListBoxTask.SelectedItem;
                    ListBoxTask.Items.Remove(selectedItem);
                    ListBoxTask.Items.Insert(currentIndex - 1, selectedItem);
                    ListBoxTask.SelectedItem = selectedItem;
                    ListBoxTask.ScrollIntoView(selectedItem);

                }
            }

            if (e.Key == Key.NumPad2)
            {
                // Move the selected item down one position
                if (currentIndex >= 0 && currentIndex < ListBoxTask.Items.Count - 1)
                {
                    // The last item cannot move down, and no selection (-1) is excluded by the
                    // check above.
                    var selectedItem = ListBoxTask.SelectedItem;
                    ListBoxTask.Items.Remove(selectedItem);
                    ListBoxTask.Items.Insert(currentIndex + 1, selectedItem);
                    ListBoxTask.SelectedItem = selectedItem;
                    ListBoxTask.ScrollIntoView(selectedItem);
                }
            }

            if (e.Key == Key.F2)
            {
                if (currentIndex >= 0 && currentIndex <= ListBoxTask.Items.Count - 1)
                {
                    var selectedItem = ListBoxTask.SelectedItem;
                    if (selectedItem.ToString().StartsWith("RunMacro"))
                    {
                        string[] selectedItemSplit = selectedItem.ToString().Split(':');
                        string selectedMacro = EditerForm.GetMacroName(selectedItemSplit[1].Trim());
                        ListBoxTask.Items.Remove(selectedItem);
                        ListBoxTask.Items.Insert(currentIndex, selectedItemSplit[0] + ": " + selectedMacro);
                    }
                    if (selectedItem.ToString().StartsWith("CalculateFormula"))
                    {
                        string selectedFormula = selectedItem.ToString().Replace("CalculateFormula :", "").Trim();
                        string selectedFormula1 = RangeSelectorForm.GetRangeName(TaskForm.SheetsList,selectedFormula);

                        ListBoxTask.Items.Remove(selectedItem);
                        ListBoxTask.Items.Insert(currentIndex, "CalculateFormula : " + selectedFormula1);
                    }
                }

            }
            TaskForm.UpdateConfig();
        }

        /// <summary>
        /// Turns a dropped tree item into a step. A top-level RunMacro or CalculateFormula item
        /// opens its picker with an empty current value and adds nothing if the returned name is
        /// blank. Any other top-level item adds "Header : All", and a child item adds "ParentHeader
        /// : ChildHeader". Drops are refused while the task text is empty.
        /// </summary>
        private void ListBoxTask_Drop(object? sender, DragEventArgs e)
        {
            if (ComboBoxTask.Text == "")
            {
                MessageBox.Show("Please select or add a task", "Select/Add task", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Data that is not a TreeViewItem gives null, so neither branch adds a step, but
            // UpdateConfig still runs.
            TreeViewItem selectedItem1 = e.Data.GetData(typeof(TreeViewItem)) as TreeViewItem;
            if (selectedItem1?.Parent is TreeView)
            {
                if (selectedItem1.Header.ToString().Equals("RunMacro"))
                {
                    string macroName = EditerForm.GetMacroName("");

                    if (!string.IsNullOrWhiteSpace(macroName))
                    {
                        ListBoxTask.Items.Add(string.Format("{0} : {1}", selectedItem1.Header, macroName));
                    }

                }
                else if (selectedItem1.Header.ToString().Equals("CalculateFormula"))
                {
                    string formulaName = RangeSelectorForm.GetRangeName(TaskForm.SheetsList, "");
                    if (!string.IsNullOrWhiteSpace(formulaName))
                    {
                        ListBoxTask.Items.Add(string.Format("{0} : {1}", selectedItem1.Header, formulaName));
                    }
                }
                else
                {
                    ListBoxTask.Items.Add(string.Format("{0} : All", selectedItem1.Header));
                }
            }
            TreeViewItem? selectedItem = selectedItem1?.Parent as TreeViewItem;
            if (selectedItem != null)
            {
                ListBoxTask.Items.Add(string.Format("{0} : {1}", selectedItem?.Header, selectedItem1.Header));
            }

            TaskForm.UpdateConfig();
        }

        private void TreeViewConfig_DragOver(object? sender, DragEventArgs e)
        {
            // Over the tree, only data holding a Task object allows a Move effect; any other data
            // gets None.
            e.Effects = e.Data.GetDataPresent(typeof(Task)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        /// <summary>
        /// Starts a drag from the tree while the left button is held and an item is selected. The
        /// selected value becomes the drag data read by ListBoxTask_Drop, and DoDragDrop blocks
        /// until the drop completes.
        /// </summary>
        private void TreeViewConfig_MouseMove(object? sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && TreeViewConfig.SelectedValue != null)
            {
                DragDrop.DoDragDrop(TreeViewConfig, TreeViewConfig.SelectedValue, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Runs value on the thread pool and completes when it finishes. A null action throws
        /// ArgumentNullException before anything runs.
        /// </summary>
        internal static async System.Threading.Tasks.Task Run(Action value)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            await System.Threading.Tasks.Task.Run(value);
        }

        private void DeleteSelectedItemInListBox(ListBox listBox)
        {
            // Get the index of the selected item
            int selectedIndex = listBox.SelectedIndex;

            // Remove the selected item from the ListBox
            listBox.Items.Remove(listBox.SelectedItem);

            // Select the item before the removed one
            if (selectedIndex > 0)
            {
                listBox.SelectedIndex = selectedIndex - 1;
            }
            // If the first item was removed, select the new first item
            if (selectedIndex == 0 && listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = selectedIndex;
            }

            // Refreshing the layout and giving focus back to the list lets further Delete or
            // NumPad presses reach ListBoxTask_KeyDown.
            listBox.UpdateLayout();
            listBox.Focus();
        }
    }
} 
