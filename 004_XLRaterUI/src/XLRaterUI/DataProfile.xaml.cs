/*
 * A modal window in which the user picks a range through RequestRangeSelection, then starts a
 * profile through the asynchronous RunProfileRequested callback. The finished result is read from
 * SessionStore<DataProfileResult>.Current rather than from the task, so the callback must store it
 * there. A range has to be selected before a run can start, and _running blocks overlapping runs.
 * The task continuation passes all control updates back to the window through the Dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using XLRaterUI.Utilities;
using XLRaterContracts.Models.Profiler;
using XLRaterCore.Stores;

namespace XLRaterUI
{
    /// <summary>
    /// Modal Data Profile UI.
    /// Heavy operations are delegated to injected callbacks.
    /// </summary>
    public partial class DataProfile : Window
    {
        /// <summary>
        /// Set only by a successful range selection; SetBusy uses it to decide whether Run becomes
        /// enabled again.
        /// </summary>
        private string _selectedRange;
        /// <summary>
        /// True from the start of a run until its continuation has executed on the UI thread.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Returns a range address; null or blank text counts as a cancelled selection.
        /// </summary>
        public Func<string> RequestRangeSelection { get; set; }
        /// <summary>
        /// The task produces no value, and its result is taken from the session store after it
        /// completes.
        /// </summary>
        public Func<string, Task> RunProfileRequested { get; set; }
        public Action OpenCleanerRequested { get; set; }

        public DataProfile()
        {
            ResourceLoader.LoadColorsDictionary(this);
            InitializeComponent();
        }

        private void SelectRange_Click(object sender, RoutedEventArgs e)
        {
            if (RequestRangeSelection == null)
            {
                SetStatus("Callback not wired.");
                return;
            }

            try
            {
                var range = RequestRangeSelection();
                if (string.IsNullOrWhiteSpace(range))
                {
                    SetStatus("No range selected.");
                    return;
                }

                _selectedRange = range;
                RangeText.Text = range;
                RangeText.Foreground = Brushes.Black;
                RangeInfoText.Text = range;
                RangeInfoBorder.Visibility = Visibility.Visible;
                BtnRunProfile.IsEnabled = true;
                // A new range hides any earlier result or error, so nothing stale stays on screen.
                HideCards();
                SetStatus("Range selected — click Run to profile.");
            }
            catch (Exception ex)
            {
                SetStatus("Error: " + ex.Message);
            }
        }

        private void RunProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_running)
            {
                // Repeated clicks during a run are ignored rather than queued.
                return;
            }

            if (string.IsNullOrWhiteSpace(_selectedRange))
            {
                SetStatus("Select a range first.");
                return;
            }

            if (RunProfileRequested == null)
            {
                SetStatus("Profile callback not wired.");
                return;
            }

            _running = true;
            SetBusy(true);
            HideCards();

            // Captures the range now so a later selection cannot change what this run profiles.
            var rangeToProfile = _selectedRange;

            // The continuation may run off the UI thread, so every control update is posted
            // through Dispatcher.BeginInvoke. It runs for both success and failure, which always
            // clears _running.
            RunProfileRequested(rangeToProfile).ContinueWith(t =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _running = false;
                    SetBusy(false);

                    if (t.IsFaulted)
                    {
                        // A faulted task holds an AggregateException; its first inner message is
                        // shown, with a fixed text as the fallback.
                        ShowError(t.Exception?.InnerException?.Message ?? "Profile failed.");
                        SetStatus("Profile failed.");
                        return;
                    }

                    var result = SessionStore<DataProfileResult>.Current.Get();
                    if (result == null)
                    {
                        ShowError("No result returned.");
                        SetStatus("Profile failed.");
                        return;
                    }

                    ShowResult(result);
                    SetStatus("Profile complete.");
                }));
            });
        }

        private void BtnOpenCleaner_Click(object sender, RoutedEventArgs e)
        {
            if (OpenCleanerRequested != null)
            {
                OpenCleanerRequested();
            }
        }

        private void SetBusy(bool busy)
        {
            // After a run, Run is enabled again only if a range is still selected.
            BtnRunProfile.IsEnabled = !busy && !string.IsNullOrEmpty(_selectedRange);
            BtnSelectRange.IsEnabled = !busy;
            ProgressPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void HideCards()
        {
            ResultCard.Visibility = Visibility.Collapsed;
            ErrorCard.Visibility = Visibility.Collapsed;
        }

        private void ShowResult(DataProfileResult result)
        {
            // Row and column counts use "N0", so 12345 displays as "12,345" under an en-US
            // culture; a missing dataset shows "0".
            StatRows.Text = result.Dataset?.Rows.ToString("N0") ?? "0";
            StatCols.Text = result.Dataset?.Columns.ToString("N0") ?? "0";
            // A score of 87 displays as "87 / 100"; missing quality data displays as "— / 100".
            StatQuality.Text = (result.Quality?.QualityScore.ToString() ?? "—") + " / 100";

            var issues = result.Quality?.Issues;
            // An empty issue list is treated the same as no list, and the "no issues" text is
            // shown.
            if (issues != null && issues.Count > 0)
            {
                IssuesList.ItemsSource = issues;
                NoIssuesText.Visibility = Visibility.Collapsed;
            }
            else
            {
                IssuesList.ItemsSource = null;
                NoIssuesText.Visibility = Visibility.Visible;
            }

            ResultCard.Visibility = Visibility.Visible;
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorCard.Visibility = Visibility.Visible;
        }

        private void SetStatus(string text)
        {
            StatusText.Text = text;
        }
    }
}
