/*
 * Holds cleaning recommendations as selectable items and exposes Preview and Apply commands that
 * run on the selected ones. The host supplies ExecuteCleaning; each run passes the selected source
 * items and a callback that stores the resulting table as PreviewResult, whose setter raises
 * PreviewResultChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using XLRaterContracts.Models.Recommendation;
using XLRaterUI.Common;

namespace XLRaterUI.ViewModels
{
    public class MLToolboxViewModel
    {
        private DataTable _previewResult;

        public ObservableCollection<RecommendationItemVM> Recommendations { get; } =
            new ObservableCollection<RecommendationItemVM>();

        public ICommand PreviewCommand { get; }
        public ICommand ApplyCommand   { get; }

        // Injected by the host — null-safe everywhere
        public Action<List<RecommendationItem>, bool, bool, Action<DataTable>>
            ExecuteCleaning { get; set; }

        // Public raises event so subscribers are notified
        public DataTable PreviewResult
        {
            get => _previewResult;
            private set { _previewResult = value; PreviewResultChanged?.Invoke(value); }
        }
        public event Action<DataTable> PreviewResultChanged;

        public MLToolboxViewModel()
        {
            // Both commands can execute only while at least one recommendation is selected.
            PreviewCommand = new RelayCommand(
                execute:    _ => Run(preview: true),
                canExecute: _ => Recommendations.Any(r => r.IsSelected)
            );
            ApplyCommand = new RelayCommand(
                execute:    _ => Run(preview: false),
                canExecute: _ => Recommendations.Any(r => r.IsSelected)
            );
        }

        /// <summary>Populates the recommendations collection from engine output.</summary>
        public void LoadRecommendations(RecommendationOutput output)
        {
            // The list is cleared before the null check, so null output or a null recommendations
            // list leaves it empty.
            Recommendations.Clear();
            if (output?.Recommendations == null) return;
            foreach (var item in output.Recommendations)
                Recommendations.Add(new RecommendationItemVM(item));
        }

        private void Run(bool preview)
        {
            var selected = Recommendations
                .Where(r => r.IsSelected)
                .Select(r => r.Source)
                .ToList();

            // Repeats the selection check in case Run is reached with nothing selected.
            if (selected.Count == 0) return;

            // Preview passes the flags (true, false), apply passes (false, true); nothing happens
            // if no host delegate is set.
            ExecuteCleaning?.Invoke(selected, preview, !preview,
                dt => { PreviewResult = dt; });
        }
    }
}
