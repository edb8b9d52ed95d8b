/*
 * Wraps one column profile for data binding: the profile's values are exposed read-only, next to a
 * key flag, a chosen strategy and a strategy list that the UI or host can set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using XLRaterContracts.Models.Profiler;
using XLRaterContracts.Models.Recommendation;

namespace XLRaterUI.ViewModels
{
    public class ColumnProfileViewModel
    {
        public ColumnProfile Profile { get; }

        // Read-only pass-through properties for XAML binding
        public string Name          => Profile.Name;
        public string DType         => Profile.DType;
        public string Role          => Profile.Role;
        public int    Nulls         => Profile.Nulls;
        public double MissingPct    => Profile.MissingPct;
        public int    DistinctCount => Profile.DistinctCount;

        // UI state
        public bool   IsKey            { get; set; }
        public string SelectedStrategy { get; set; }

        // List injected from outside
        public List<string> StrategyOptions { get; set; } = new List<string>();

        public ColumnProfileViewModel(ColumnProfile profile)
        {
            // A null profile is rejected here, so the pass-through getters never dereference null.
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        }
    }
}
