/*
 * Wraps one recommendation so a user can change its issue type and strategy, writing every choice
 * straight back into the wrapped RecommendationItem. Choosing an issue rebuilds the list of
 * display strategies, sets the action key and picks a default strategy. Choosing a strategy maps
 * its display name to a key. Each strategy key sets a fixed explanation and confidence on the
 * item, which Reason and Confidence then read. The setters therefore raise change notifications
 * for those derived values too.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using XLRaterContracts.Models.Recommendation;

namespace XLRaterUI.ViewModels
{
    public class RecommendationItemVM : INotifyPropertyChanged
    {
        public RecommendationItem Source { get; }
        public ObservableCollection<string> StrategyOptions { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Creates the action and rationale when they are missing, because ApplyIssue and Explain
        /// write into them without null checks. A null issue is treated as None but is not written
        /// back to the item.
        /// </summary>
        public RecommendationItemVM(RecommendationItem source)
        {
            Source = source;
            if (Source.Action == null)
                Source.Action = new RecommendedAction();

            if (Source.Action.Rationale == null)
                Source.Action.Rationale = new RecommendationRationale();

            ApplyIssue(Source.Issue ?? "None");
        }

        public IReadOnlyList<string> IssueOptions =>
            new[] { "None", "Missing Values", "Outliers", "Categorical Cleaning", "Encoding Required" };

        /// <summary>
        /// Setting the same value again does nothing. A new value rebuilds the strategy list and
        /// default strategy, then notifies every dependent property.
        /// </summary>
        public string Issue
        {
            get => Source.Issue;
            set
            {
                if (Source.Issue == value) return;
                Source.Issue = value;
                ApplyIssue(value);
                NotifyAll();
            }
        }

        public string Column => Source.Column;
        public string Action => Source.Action.Action;
        public double Confidence => Source.Confidence;

        /// <summary>
        /// Prefers the rationale text set by the strategy choice, then the item's own reason, then
        /// empty text.
        /// </summary>
        public string Reason => Source.Action?.Rationale?.Explanation ?? Source.Reason ?? string.Empty;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; Notify(); }
        }

        private string _selectedStrategy;
        /// <summary>
        /// Stores the display name, resolves it to a key on the item and refreshes the rationale.
        /// For example, One-Hot resolves to one_hot and gives confidence 0.85.
        /// </summary>
        public string SelectedStrategy
        {
            get => _selectedStrategy;
            set
            {
                if (_selectedStrategy == value) return;
                _selectedStrategy = value;
                Source.Action.Strategy = Resolve(value);
                UpdateRationale(Source.Action.Strategy);
                Notify();
                Notify(nameof(Reason));
                Notify(nameof(Confidence));
            }
        }

        /// <summary>
        /// Options are cleared first so each issue shows only its own strategies. Categorical
        /// Cleaning, Missing Values and Encoding Required reset to a fixed default strategy.
        /// Outliers keeps the item's existing strategy key.
        /// </summary>
        private void ApplyIssue(string issue)
        {
            StrategyOptions.Clear();

            switch (issue)
            {
                case "Categorical Cleaning":
                    Source.Action.Action = "clean_text";
                    Add("Proper Case", "Lower Case", "Upper Case", "Snake Case");
                    Set("Proper Case", "trim_propercase");
                    break;

                case "Missing Values":
                    Source.Action.Action = "impute_missing";
                    Add("Mean", "Median", "Mode", "ML Regression", "ML Classification");
                    Set("Mode", "mode");
                    break;

                case "Outliers":
                    Source.Action.Action = "outlier_treatment";
                    Add("IQR Clip", "IQR Remove", "Z-Score Clip", "Winsorize");

                    var existing = Source.Action.Strategy ?? "iqr_clip";
                    // Maps the stored key to its display name, and a null key becomes iqr_clip.
                    // Any other unknown key shows as IQR Clip while the key itself is kept, which
                    // gives the fallback rationale at 0.50.
                    var display = existing == "iqr_remove" ? "IQR Remove"
                                : existing == "zscore_clip" ? "Z-Score Clip"
                                : existing == "winsorize" ? "Winsorize"
                                : "IQR Clip";

                    Set(display, existing);
                    break;

                case "Encoding Required":
                    Source.Action.Action = "encode";
                    Add("Label", "One-Hot");
                    Set("Label", "label");
                    break;

                // Covers None and any unrecognised issue: no strategies, no strategy key and zero
                // confidence. The backing field is set directly so the setter does not write a
                // strategy back.
                default:
                    Source.Action.Action = "manual";
                    Source.Action.Strategy = null;
                    Source.Confidence = 0;
                    _selectedStrategy = null;
                    break;
            }

            Notify(nameof(SelectedStrategy));
            Notify(nameof(Reason));
            Notify(nameof(Confidence));
        }

        private void Add(params string[] opts)
        {
            foreach (var o in opts)
                StrategyOptions.Add(o);
        }

        /// <summary>
        /// Writes the backing field rather than SelectedStrategy, so the display name and the key
        /// are set together without a second resolve.
        /// </summary>
        private void Set(string display, string key)
        {
            _selectedStrategy = display;
            Source.Action.Strategy = key;
            UpdateRationale(key);
        }

        /// <summary>
        /// Looks the display name up in the three maps, whose keys do not overlap. Names found in
        /// none of them are lower-cased with hyphens turned into underscores, so One-Hot becomes
        /// one_hot and Label becomes label.
        /// </summary>
        private static string Resolve(string display)
        {
            if (display == null) return null;
            if (TextMap.TryGetValue(display, out var a)) return a;
            if (MissingMap.TryGetValue(display, out var b)) return b;
            if (OutlierMap.TryGetValue(display, out var c)) return c;
            return display.ToLowerInvariant().Replace('-', '_');
        }

        private static readonly Dictionary<string, string> TextMap =
            new Dictionary<string, string>
            {
                {"Proper Case","trim_propercase"},
                {"Lower Case","lowercase"},
                {"Upper Case","uppercase"},
                {"Snake Case","snake_case"}
            };

        private static readonly Dictionary<string, string> MissingMap =
            new Dictionary<string, string>
            {
                {"Mean","mean"},
                {"Median","median"},
                {"Mode","mode"},
                {"ML Regression","ml_regression"},
                {"ML Classification","ml_classifier"}
            };

        private static readonly Dictionary<string, string> OutlierMap =
            new Dictionary<string, string>
            {
                {"IQR Clip","iqr_clip"},
                {"IQR Remove","iqr_remove"},
                {"Z-Score Clip","zscore_clip"},
                {"Winsorize","winsorize"}
            };

        /// <summary>
        /// Each known key has a fixed explanation and confidence. Any other key, including null,
        /// gets the fallback text at 0.50.
        /// </summary>
        private void UpdateRationale(string s)
        {
            switch (s)
            {
                case "mean": Explain("Mean — symmetric distribution", 0.80); break;
                case "median": Explain("Median — robust to skew", 0.85); break;
                case "mode": Explain("Mode — preserves frequency", 0.70); break;

                case "ml_regression":
                    Explain("ML regression imputation", 0.90);
                    break;
                case "ml_classifier":
                    Explain("ML classification imputation", 0.88);
                    break;

                case "trim_propercase":
                    Explain("Proper case + trim", 0.95);
                    break;
                case "lowercase":
                    Explain("Lowercase normalisation", 0.90);
                    break;
                case "uppercase":
                    Explain("Uppercase normalisation", 0.90);
                    break;
                case "snake_case":
                    Explain("Snake case — ML/SQL friendly", 0.92);
                    break;

                case "iqr_clip":
                    Explain("Clip outliers at IQR bounds", 0.90);
                    break;
                case "iqr_remove":
                    Explain("Remove IQR outlier rows", 0.85);
                    break;
                case "zscore_clip":
                    Explain("Clip beyond ±3 std dev", 0.88);
                    break;
                case "winsorize":
                    Explain("Winsorise at percentiles", 0.92);
                    break;

                case "label":
                    Explain("Label encoding", 0.80);
                    break;
                case "one_hot":
                    Explain("One-hot encoding", 0.85);
                    break;

                default:
                    Explain("No rationale available", 0.50);
                    break;
            }
        }

        /// <summary>
        /// Overwrites the item's confidence, so Confidence follows the last strategy applied.
        /// </summary>
        private void Explain(string text, double conf)
        {
            Source.Action.Rationale.Explanation = text;
            Source.Confidence = conf;
        }

        /// <summary>
        /// StrategyOptions is notified as well, so bindings re-read the list that ApplyIssue
        /// rebuilt.
        /// </summary>
        private void NotifyAll()
        {
            Notify(nameof(Issue));
            Notify(nameof(Action));
            Notify(nameof(StrategyOptions));
            Notify(nameof(SelectedStrategy));
            Notify(nameof(Reason));
            Notify(nameof(Confidence));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument the calling member's name is used, so the IsSelected setter notifies
        /// IsSelected.
        /// </summary>
        private void Notify([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
