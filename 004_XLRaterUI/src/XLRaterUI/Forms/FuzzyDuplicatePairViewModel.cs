using System.ComponentModel;
using System.Runtime.CompilerServices;
using XLRaterCore.Analytics;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// View-model for one row in the fuzzy duplicates results DataGrid.
    /// Exposes string-formatted display properties so the grid does not
    /// need IValueConverter plumbing for basic cell formatting.
    /// </summary>
    public class DuplicatePairViewModel : INotifyPropertyChanged
    {
        public int PairIndex { get; set; }

        /// <summary>
        /// These display properties raise no change notification, so set them before the row is
        /// bound.
        /// </summary>
        public string ScoreDisplay { get; set; }
        public string Level { get; set; }
        public string LevDisplay { get; set; }
        public string JwDisplay { get; set; }
        public string SdxDisplay { get; set; }
        public string TokDisplay { get; set; }

        public string RowADisplay { get; set; }
        public string RowBDisplay { get; set; }

        public string ColourHex { get; set; }

        private DuplicateAction _action;
        public DuplicateAction Action
        {
            get { return _action; }
            // Writes through to Source, so Source must be assigned before Action is set or this
            // throws. This keeps the underlying pair's action in step with the grid.
            set { _action = value; Source.Action = value; OnPropertyChanged(); }
        }

        public FuzzyDuplicatePair Source { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
