/*
 * Collects one task schedule from a modal dialog and returns it as indented JSON. PopulateForm
 * reads a JSON list of task configs, puts their names in the task combo box and blocks in
 * ShowDialog. The Add button checks the task, then UpdateConfig builds the schedule from the
 * selected tab and closes the window. Scheduler_OnClosing calls ClearConfig, which drops the
 * result unless UpdateConfig got to its end. All this state sits in static fields shared by the
 * window and SchedulerForm.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using XLRaterUI.Configs;
using XLRaterUI.Utilities;

namespace XLRaterUI
{
    /// <summary>
    /// Interaction logic for Scheduler.xaml
    /// </summary>
    public partial class Scheduler : Window
    {
        public Scheduler()
        {
            ResourceLoader.LoadColorsDictionary(this);
            this.InitializeComponent();

            // Hour and minute choices are zero-padded two-digit strings, 00-23 and 00-59, the same
            // format used to preselect the current time below.
            for (int i = 0; i < 24; i++)
            {
                ComboBoxHour.Items.Add(i.ToString("00"));
            }

            for (int i = 0; i < 60; i++)
            {
                ComboBoxMinute.Items.Add(i.ToString("00"));
            }

            DatePickerStartDate.SelectedDate = DateTime.Today;
            var time = DateTime.Now;
            ComboBoxHour.Text = time.Hour.ToString("00");
            ComboBoxMinute.Text = time.Minute.ToString("00");
            
            // The monthly pick lists start hidden; clicking their summary labels toggles them.
            ListBoxMonths.Visibility = Visibility.Hidden;
            ListBoxDaysInMonthlyTab.Visibility = Visibility.Hidden;

            LabelDaysInWeeklyTab.MouseDown += LabelDaysInWeeklyTab_MouseDown;
            LabelMonthsInMonthlyTab.MouseDown += LabelMonthsInMonthlyTab_MouseDown;
            LabelDaysInMonthlyTab.MouseDown += LabelDaysInMonthlyTab_MouseDown;

            ListBoxWeeks.MouseDown += ListBoxWeeks_MouseDown;
            ListBoxWeeks.SelectionChanged += ListBoxWeeks_SelectionChanged;
            ListBoxMonths.SelectionChanged += ListBoxMonths_SelectionChanged;
            ListBoxDaysInMonthlyTab.SelectionChanged += ListBoxDaysInMonthlyTab_SelectionChanged;
            ButtonAddTaskInScheduler.Click += ButtonAddTaskInScheduler_Click;
        }

        private void ListBoxDaysInMonthlyTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items must be ListBoxItem instances, or Cast throws; the label gets the selected
            // contents joined with commas, and an empty selection leaves it blank, which
            // UpdateConfig rejects.
            var selectedDays = ListBoxDaysInMonthlyTab.Items.Cast<ListBoxItem>()
                .Where(itm => itm.IsSelected)
                .Select(itm => itm.Content.ToString())
                .ToList();
            LabelDaysInMonthlyTab.Content = string.Join(",", selectedDays);
        }

        private void ListBoxMonths_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedMonths = ListBoxMonths.Items.Cast<ListBoxItem>()
                .Where(itm => itm.IsSelected)
                .Select(itm => itm.Content.ToString())
                .ToList();
            LabelMonthsInMonthlyTab.Content = string.Join(",", selectedMonths);
        }

        private void ListBoxWeeks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedWeeks = ListBoxWeeks.Items.Cast<ListBoxItem>()
                .Where(itm => itm.IsSelected)
                .Select(itm => itm.Content.ToString())
                .ToList();
            LabelDaysInWeeklyTab.Content = string.Join(",", selectedWeeks);
        }

        private void ListBoxWeeks_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var selected = ListBoxWeeks.SelectedItems.Cast<ListBoxItem>().Select(itm => itm.Content.ToString()).ToArray();
            LabelDaysInWeeklyTab.Content = string.Join(",", selected);
        }

        /// <summary>
        /// Clicking the label shows or hides the weekday list; the two monthly label handlers do
        /// the same for their lists.
        /// </summary>
        private void LabelDaysInWeeklyTab_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxWeeks.Visibility = ListBoxWeeks.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        private void LabelDaysInMonthlyTab_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxDaysInMonthlyTab.Visibility = ListBoxDaysInMonthlyTab.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        private void LabelMonthsInMonthlyTab_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxMonths.Visibility = ListBoxMonths.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        private void ButtonAddTaskInScheduler_Click(object sender, RoutedEventArgs e)
        {
            // The task must be non-blank before UpdateConfig runs; otherwise the dialog stays
            // open.
            if (string.IsNullOrWhiteSpace(ComboBoxTask.Text))
            {
                MessageBox.Show("Please select task to schedule");
                return;
            }
            SchedulerForm.UpdateConfig();
        }

        /// <summary>
        /// Calls ClearConfig on close, so closing without a completed Add makes PopulateForm return
        /// the JSON text null.
        /// </summary>
        private void Scheduler_OnClosing(object sender, CancelEventArgs e)
        {
            SchedulerForm.ClearConfig();
        }
    }

    public static class SchedulerForm
    {
        private static Scheduler _scheduler;
        private static List<TaskConfig> _taskConfigs;
        private static SchedulerConfig _schedulerConfig;
        /// <summary>
        /// Set only once UpdateConfig has passed validation; ClearConfig keeps the result only when
        /// this is true.
        /// </summary>
        private static bool _buttonAddTaskInSchedulerClicked;

        public static string PopulateForm(string taskConfigJson)
        {
            // A JSON null yields an empty list, so the combo box stays empty and nothing is
            // preselected.
            _taskConfigs = Newtonsoft.Json.JsonConvert.DeserializeObject< List<TaskConfig>>(taskConfigJson) ?? new List<TaskConfig>();
            _schedulerConfig = new SchedulerConfig();
            _buttonAddTaskInSchedulerClicked = false;

            _scheduler = new Scheduler();
            foreach (var taskConfig in _taskConfigs)
            {
                _scheduler.ComboBoxTask.Items.Add(taskConfig.Name);
            }
            if (_taskConfigs.Count > 0)
            {
                _scheduler.ComboBoxTask.SelectedIndex = 0;
            }
            // ShowDialog blocks until the window closes; by then _schedulerConfig holds the built
            // schedule or has been set to null.
            _scheduler.ShowDialog();
            var resultString = Newtonsoft.Json.JsonConvert.SerializeObject(_schedulerConfig, Newtonsoft.Json.Formatting.Indented);
            return resultString;
        }

        /// <summary>
        /// On a failed check it shows a message and returns with the window open and the success
        /// flag false, so a later close discards the partial result.
        /// </summary>
        public static void UpdateConfig()
        {
            _schedulerConfig.TaskName = _scheduler.ComboBoxTask.Text;
            // A fresh list each call, so a retry after a failed check keeps no entries from the
            // earlier attempt.
            _schedulerConfig.SchedulerSetting = new List<string>();

            // The picked date, or the calendar's display date when none is picked, is joined with
            // the hour and minute boxes; unparsable text counts as 0, so hour "09" and minute "3x"
            // give 09:00 on that day.
            var dToday = _scheduler.DatePickerStartDate.SelectedDate ?? _scheduler.DatePickerStartDate.DisplayDate;
            int.TryParse(_scheduler.ComboBoxHour.Text, out var hour);
            int.TryParse(_scheduler.ComboBoxMinute.Text, out var minute);
            var startTime = new DateTime(dToday.Year, dToday.Month, dToday.Day, hour, minute,0);

            _schedulerConfig.StartTime = startTime;

            // The selected tab's header picks the schedule type and must match one of the four
            // literals below exactly; any other header leaves SchedulerSetting empty.
            string scheduleType = ((TabItem) _scheduler.TabControl.SelectedValue).Header.ToString();

            // One time
            if (scheduleType.Equals("One time"))
            {
                _schedulerConfig.SchedulerSetting.Add(scheduleType);
            }

            //Daily
            if (scheduleType.Equals("Daily"))
            {
                _schedulerConfig.SchedulerSetting.Add(scheduleType);

                // Trim lets surrounding spaces through, so an interval box holding " 3 " gives
                // ["Daily", "3"].
                if (!int.TryParse(_scheduler.TextBoxDailyInterval.Text.Trim(), out int interval))
                {
                    MessageBox.Show("Please enter numerical data for daily interval");
                    return;
                }
                _schedulerConfig.SchedulerSetting.Add(interval.ToString());
            }
            //Weekly
            if (scheduleType.Equals("Weekly"))
            {
                _schedulerConfig.SchedulerSetting.Add(scheduleType);

                if (!int.TryParse(_scheduler.TextBoxWeeklyInterval.Text.Trim(), out int interval))
                {
                    MessageBox.Show("Please enter numerical data for weekly interval");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_scheduler.LabelDaysInWeeklyTab.Content.ToString()))
                {
                    MessageBox.Show("Please select days to schedule before submitting");
                    return;
                }

                // Both checks pass before anything more is added; interval 2 with two days picked
                // gives ["Weekly", "2", "Mon,Fri"], the days being whatever the label shows.
                _schedulerConfig.SchedulerSetting.Add(interval.ToString());
                _schedulerConfig.SchedulerSetting.Add(_scheduler.LabelDaysInWeeklyTab.Content.ToString());
            }

            // Monthly
            if (scheduleType.Equals("Monthly"))
            {
                // Both checks run before the type is added; the result is ["Monthly", months,
                // days], each a comma-joined label.
                if (string.IsNullOrWhiteSpace(_scheduler.LabelMonthsInMonthlyTab.Content.ToString()))
                {
                    MessageBox.Show("Please select months to schedule before submitting");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_scheduler.LabelDaysInMonthlyTab.Content.ToString()))
                {
                    MessageBox.Show("Please select days to schedule before submitting");
                    return;
                }

                _schedulerConfig.SchedulerSetting.Add(scheduleType);
                _schedulerConfig.SchedulerSetting.Add(_scheduler.LabelMonthsInMonthlyTab.Content.ToString());
                _schedulerConfig.SchedulerSetting.Add(_scheduler.LabelDaysInMonthlyTab.Content.ToString());
            }
            // Reached only when no check returned early; marking success before Close lets
            // ClearConfig keep the result.
            _buttonAddTaskInSchedulerClicked = true;
            _scheduler.Close();
        }

        public static void ClearConfig()
        {
            // Without a completed Add the result is dropped, so PopulateForm serializes null.
            if (!_buttonAddTaskInSchedulerClicked) _schedulerConfig = null;
        }
    }
}
