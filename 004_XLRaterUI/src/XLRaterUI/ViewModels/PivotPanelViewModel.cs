/*
 * Bindable items for a pivot panel: a value field paired with an aggregation, and a calculated
 * field with a name and an expression. Each setter raises PropertyChanged for its property, even
 * when the value is unchanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace XLRaterUI.ViewModels
{
    /// <summary>A value field: column name + aggregation function.</summary>
    public class PivotValueFieldVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void N(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private string _field;
        public string Field { get => _field; set { _field = value; N(nameof(Field)); } }

        /// <summary>
        /// New value fields start with the SUM aggregation.
        /// </summary>
        private string _aggregation = "SUM";
        public string Aggregation { get => _aggregation; set { _aggregation = value; N(nameof(Aggregation)); } }

        /// <summary>
        /// The fixed aggregation choices offered for each value field; SUM, the default, is among
        /// them.
        /// </summary>
        public ObservableCollection<string> AggOptions { get; } =
            new ObservableCollection<string> { "SUM", "AVG", "COUNT", "MIN", "MAX" };
    }

    /// <summary>A calculated field: name + expression over existing columns.</summary>
    public class CalcFieldVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void N(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private string _name;
        public string Name { get => _name; set { _name = value; N(nameof(Name)); } }

        private string _expression;
        public string Expression { get => _expression; set { _expression = value; N(nameof(Expression)); } }
    }
}
