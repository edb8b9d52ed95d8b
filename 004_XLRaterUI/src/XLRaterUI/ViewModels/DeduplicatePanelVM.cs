/*
 * View models for a remove-duplicates dialog. Each column row holds a key flag and an aggregation
 * choice and raises change notifications for binding. The panel's Preview and Apply commands
 * gather the key columns and map every other column's choice to an aggregation name. They then
 * pass these to a host-supplied ExecuteDeduplicate delegate, with a callback that stores the
 * returned table as PreviewResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using XLRaterUI.Common;

namespace XLRaterUI.ViewModels
{
    // Row VM for one column in the Remove Duplicates dialog
    public class DeduplicateColumnVM : INotifyPropertyChanged
    {
        public DeduplicateColumnVM(string name, bool isNumeric)
        { Name = name; IsNumeric = isNumeric; }

        public string Name      { get; }
        public bool   IsNumeric { get; }

        private bool _isKey;
        public bool IsKey
        {
            get => _isKey;
            // Raises PropertyChanged only when the value actually changes.
            set { if (_isKey != value) { _isKey = value; Notify(nameof(IsKey)); } }
        }

        private ObservableCollection<string> _opts = new ObservableCollection<string>();
        public ObservableCollection<string> StrategyOptions
        {
            get => _opts;
            // Assigning null yields an empty collection, so bindings never see null; this setter
            // notifies even when the value is unchanged.
            set { _opts = value ?? new ObservableCollection<string>(); Notify(nameof(StrategyOptions)); }
        }

        private string _selected;
        public string SelectedStrategy
        {
            get => _selected;
            set { if (_selected != value) { _selected = value; Notify(nameof(SelectedStrategy)); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // Main VM for the Remove Duplicates dialog
    public class DeduplicatePanelVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public ObservableCollection<DeduplicateColumnVM> Columns { get; }

        // Injected by the host — null-safe
        public Action<List<string>, Dictionary<string,string>, bool, bool, Action<DataTable>> ExecuteDeduplicate { get; set; }

        public ICommand PreviewCommand { get; }
        public ICommand ApplyCommand   { get; }

        // Internal storage — hidden from XAML binding
        private DataTable _previewResult;

        // Public raises notify so XAML updates  +  PreviewResultChanged fires for C# subscribers
        public DataTable PreviewResult
        {
            get => _previewResult;
            private set
            {
                // Every assignment notifies XAML bindings and raises PreviewResultChanged, even
                // when the same table is set again.
                _previewResult = value;
                Notify(nameof(PreviewResult));
                PreviewResultChanged?.Invoke(value);
            }
        }
        public event Action<DataTable> PreviewResultChanged;

        public DeduplicatePanelVM(List<DeduplicateColumnVM> columns)
        {
            // The list is copied into a new collection, so later changes to the caller's list are
            // not reflected.
            Columns = new ObservableCollection<DeduplicateColumnVM>(columns ?? throw new ArgumentNullException(nameof(columns)));
            PreviewCommand = new RelayCommand(_ => Execute(preview: true));
            ApplyCommand   = new RelayCommand(_ => Execute(preview: false));
        }

        private void Execute(bool preview)
        {
            // At least one key column is required; without one a message is shown and the host is
            // never called.
            var keys = Columns.Where(c => c.IsKey).Select(c => c.Name).ToList();
            if (keys.Count == 0)
            {
                MessageBox.Show("Please tick the Key checkbox for at least one column.", "XL++ Remove Duplicates");
                return;
            }

            // Every non-key column gets an aggregation keyed by its name, so two non-key columns
            // with the same name make ToDictionary throw.
            var aggs = Columns
                .Where(c => !c.IsKey)
                .ToDictionary(c => c.Name, c => MapStrategy(c.SelectedStrategy));

            // The two flags are always opposite (preview on, apply off, or the reverse); if no
            // host delegate is set, nothing happens.
            ExecuteDeduplicate?.Invoke(keys, aggs, preview, !preview,
                dt => { PreviewResult = dt; });
        }

        /// <summary>
        /// Case and surrounding spaces are ignored: " AVG " maps to "mean", while null and any
        /// unknown label fall back to "first".
        /// </summary>
        private static string MapStrategy(string ui) =>
            (ui ?? "Keep First").Trim().ToLowerInvariant() switch
            {
                "keep first" => "first",
                "keep last"  => "last",
                "sum"        => "sum",
                "avg"        => "mean",
                "min"        => "min",
                "max"        => "max",
                "count"      => "count",
                _            => "first"
            };
    }
}
