/*
 * Holds the state of a pivot editor and turns it into a DuckDbPivotEngine request or into flat
 * strings for storage. The view binds to the field collections and expressions. Each button
 * command either edits those collections locally or raises a callback (AiRequested,
 * PreviewRequested, RunRequested, SaveRequested, SelectRange) for the host to handle. BuildRequest
 * reads the current state into a PivotRequest, and the Serialise methods and LoadFromSaved write
 * and read the same comma and double-semicolon formats. Generated SQL records whether the user
 * typed it or code set it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using XLRaterContracts.Models.Pivot;
using XLRaterCore.Analytics;
using XLRaterCore.AI;
using XLRaterUI.Common;

namespace XLRaterUI.ViewModels
{
    public class PivotBuilderVM : INotifyPropertyChanged
    {
        public ObservableCollection<string> AvailableTables { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableFields { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> RowFields { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ColFields { get; } = new ObservableCollection<string>();
        public ObservableCollection<PivotValueFieldVM> Values { get; } = new ObservableCollection<PivotValueFieldVM>();
        public ObservableCollection<CalcFieldVM> CalcFields { get; } = new ObservableCollection<CalcFieldVM>();

        private string _selectedTable, _outputSheet = "XL_Pivot_1";
        private string _aiPrompt, _filterExpression, _orderByExpression;
        /// <summary>
        /// Every set raises TableChanged with the new value, even when it equals the old one.
        /// </summary>
        public string SelectedTable { get => _selectedTable; set { _selectedTable = value; N(nameof(SelectedTable)); TableChanged?.Invoke(value); } }
        public string SelectedField { get; set; }
        public string AiPrompt { get => _aiPrompt; set { _aiPrompt = value; N(nameof(AiPrompt)); } }
        public string FilterExpression { get => _filterExpression; set { _filterExpression = value; N(nameof(FilterExpression)); } }
        public string OrderByExpression { get => _orderByExpression; set { _orderByExpression = value; N(nameof(OrderByExpression)); } }
        
        private string _generatedSql;
        private bool _suppressSqlEdit;
        
        // Validation state
        private string _sqlValidationError;
        /// <summary>
        /// HasSqlError is derived from this field, so both names are notified here.
        /// </summary>
        public string SqlValidationError { get => _sqlValidationError; set { _sqlValidationError = value; N(nameof(SqlValidationError)); N(nameof(HasSqlError)); } }
        public bool HasSqlError => !string.IsNullOrWhiteSpace(_sqlValidationError);
        
        /// <summary>
        /// A set that comes through this setter, such as typing in a bound editor, marks the SQL as
        /// manually edited unless SetGeneratedSqlInternal is running.
        /// </summary>
        public string GeneratedSql { 
            get => _generatedSql; 
            set { 
                _generatedSql = value; 
                if (!_suppressSqlEdit)
                    SqlManuallyEdited = true;
                N(nameof(GeneratedSql)); 
            } 
        }
        
        // Internal setter that doesn't mark as manually edited
        public void SetGeneratedSqlInternal(string sql) 
        { 
            // The flag stays raised while the change notification below runs. A bound control that
            // writes the value back during that notification therefore does not mark the SQL as
            // manually edited.
            _suppressSqlEdit = true;
            _generatedSql = sql;
            SqlManuallyEdited = false;
            N(nameof(GeneratedSql));
            _suppressSqlEdit = false;
        }
        
        public bool SqlManuallyEdited { get; private set; } = false;
        public string JoinTable1 { get; set; }
        public string JoinTable2 { get; set; }
        public string JoinType { get; set; }
        public string JoinKey1 { get; set; }
        public string JoinKey2 { get; set; }
        public string JoinSql { get; set; }
        public int CurrentRowNumber { get; set; }
        public string OutputSheet { get => _outputSheet; set { _outputSheet = value; N(nameof(OutputSheet)); } }
        private DataTable _previewResult;
        public DataTable PreviewResult { get => _previewResult; set { _previewResult = value; N(nameof(PreviewResult)); } }
        private string _status = "Select a table, describe your pivot and click Generate.";
        public string Status { get => _status; set { _status = value; N(nameof(Status)); } }

        public System.Action<string> TableChanged { get; set; }

        public ICommand AiCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand RunCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand SelectRangeCommand { get; }
        public ICommand AddRowCommand { get; }
        public ICommand RemoveRowCommand { get; }
        public ICommand AddColCommand { get; }
        public ICommand RemoveColCommand { get; }
        public ICommand AddValueCommand { get; }
        public ICommand RemoveValueCommand { get; }
        public ICommand AddCalcCommand { get; }
        public ICommand RemoveCalcCommand { get; }

        public System.Action<string> AiRequested { get; set; }
        public System.Action PreviewRequested { get; set; }
        public System.Action RunRequested { get; set; }
        public System.Action SaveRequested { get; set; }
        public System.Action SelectRange { get; set; }

        public PivotBuilderVM()
        {
            AiCommand = new RelayCommand(_ => AiRequested?.Invoke(AiPrompt));
            PreviewCommand = new RelayCommand(_ => PreviewRequested?.Invoke());
            RunCommand = new RelayCommand(_ => RunRequested?.Invoke());
            SaveCommand = new RelayCommand(_ => SaveRequested?.Invoke());
            SelectRangeCommand = new RelayCommand(_ => SelectRange?.Invoke());
            // Uses the selected field, or the first available field when none is selected. Nothing
            // is added when both are null, and a field already in the list can be added again.
            AddRowCommand = new RelayCommand(_ => { var field = SelectedField ?? AvailableFields.FirstOrDefault(); if (field != null) RowFields.Add(field); });
            // Remove deletes only the first matching entry and ignores parameters that are not
            // strings.
            RemoveRowCommand = new RelayCommand(p => { if (p is string s) RowFields.Remove(s); });
            AddColCommand = new RelayCommand(_ => { var field = SelectedField ?? AvailableFields.FirstOrDefault(); if (field != null) ColFields.Add(field); });
            RemoveColCommand = new RelayCommand(p => { if (p is string s) ColFields.Remove(s); });
            // Always starts from the first available field and ignores SelectedField.
            AddValueCommand = new RelayCommand(_ => { var field = AvailableFields.FirstOrDefault(); if (field != null) Values.Add(new PivotValueFieldVM { Field = field }); });
            RemoveValueCommand = new RelayCommand(p => { if (p is PivotValueFieldVM v) Values.Remove(v); });
            AddCalcCommand = new RelayCommand(_ => CalcFields.Add(new CalcFieldVM { Name = "calc_field", Expression = "" }));
            RemoveCalcCommand = new RelayCommand(p => { if (p is CalcFieldVM c) CalcFields.Remove(c); });
        }

        /// <summary>
        /// Copies the current state into a PivotRequest. Row fields are copied, and only the first
        /// column field is used. Calc fields with a blank name or expression are dropped. A blank
        /// filter becomes an empty filter list, and a blank order-by becomes null.
        /// </summary>
        public DuckDbPivotEngine.PivotRequest BuildRequest()
        {
            var filters = new List<string>();
            if (!string.IsNullOrWhiteSpace(FilterExpression)) filters.Add(FilterExpression);
            return new DuckDbPivotEngine.PivotRequest
            {
                TableName = SelectedTable,
                RowFields = RowFields.ToList(),
                ColumnField = ColFields.Count > 0 ? ColFields[0] : null,
                Values = Values.Select(v => new DuckDbPivotEngine.ValueField { Field = v.Field, Aggregation = v.Aggregation }).ToList(),
                CalcFields = CalcFields.Where(c => !string.IsNullOrWhiteSpace(c.Name) && !string.IsNullOrWhiteSpace(c.Expression))
                                       .Select(c => new DuckDbPivotEngine.CalcField { Name = c.Name, Expression = c.Expression }).ToList(),
                Filters = filters,
                OrderBy = string.IsNullOrWhiteSpace(OrderByExpression) ? null : OrderByExpression
            };
        }
        
        // Serialization helpers for load/save
        public string SerialiseRows() => string.Join(", ", RowFields);
        public string SerialiseColumns() => string.Join(", ", ColFields);
        /// <summary>
        /// Each value becomes its field and aggregation separated by a space, e.g. "Sales SUM, Qty
        /// COUNT". LoadFromSaved splits these back on the last space.
        /// </summary>
        public string SerialiseValues() => string.Join(", ", Values.Select(v => $"{v.Field} {v.Aggregation}"));
        /// <summary>
        /// Joins up to three sections with " ;; ": calc fields as name=expression joined by "; ",
        /// then a FILTER= entry and an ORDERBY= entry. For example, two calc fields and a filter
        /// give "a=x+1; b=y ;; FILTER=amt &gt; 0".
        /// </summary>
        public string SerialiseFilters()
        {
            var parts = new System.Collections.Generic.List<string>();
            var calcParts = string.Join("; ", CalcFields.Select(c => $"{c.Name}={c.Expression}"));
            if (!string.IsNullOrWhiteSpace(calcParts)) parts.Add(calcParts);
            if (!string.IsNullOrWhiteSpace(FilterExpression)) parts.Add($"FILTER={FilterExpression}");
            if (!string.IsNullOrWhiteSpace(OrderByExpression)) parts.Add($"ORDERBY={OrderByExpression}");
            return string.Join(" ;; ", parts);
        }

        /// <summary>
        /// Rebuilds all editor state from a saved row. Collections and expressions are cleared
        /// first, so nothing from the previous pivot survives. Null saved strings fall back to
        /// empty text, and a null output sheet falls back to XL_Pivot_1.
        /// </summary>
        public void LoadFromSaved(SavedPivot p)
        {
            RowFields.Clear(); ColFields.Clear(); Values.Clear(); CalcFields.Clear();
            FilterExpression = "";
            OrderByExpression = "";
            // Resets the SQL without flagging it as manually edited.
            SetGeneratedSqlInternal("");
            OutputSheet = p.OutputSheet ?? "XL_Pivot_1";
            AiPrompt = p.AiPrompt ?? "";
            CurrentRowNumber = p.RowNumber;
            JoinTable1 = p.JoinTable1 ?? "";
            JoinTable2 = p.JoinTable2 ?? "";
            JoinType = p.JoinType ?? "";
            JoinKey1 = p.JoinKey1 ?? "";
            JoinKey2 = p.JoinKey2 ?? "";
            foreach (var f in Split(p.Rows)) RowFields.Add(f);
            foreach (var f in Split(p.Columns)) ColFields.Add(f);
            foreach (var v in Split(p.Values))
            {
                // The last space separates field from aggregation, so "Total Sales AVG" gives
                // field "Total Sales" and aggregation AVG. Text with no space keeps the whole text
                // as the field and defaults to SUM.
                var sp = v.LastIndexOf(' ');
                Values.Add(new PivotValueFieldVM { Field = sp >= 0 ? v.Substring(0, sp).Trim() : v, Aggregation = sp >= 0 ? v.Substring(sp + 1) : "SUM" });
            }
            // Splits sections on ";;" and trims each one, so the spaces written by
            // SerialiseFilters do not matter. An entry that is neither FILTER= nor ORDERBY= is
            // treated as the calc field list.
            foreach (var entry in (p.Filters ?? "").Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = entry.Trim();
                // The offsets 7 and 8 are the lengths of "FILTER=" and "ORDERBY=".
                if (trimmed.StartsWith("FILTER="))
                    FilterExpression = trimmed.Substring(7).Trim();
                else if (trimmed.StartsWith("ORDERBY="))
                    OrderByExpression = trimmed.Substring(8).Trim();
                else
                {
                    foreach (var pair in trimmed.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Splits at the first "=", so an expression that itself contains "=" stays
                        // whole. Pairs without "=" are skipped.
                        var eq = pair.IndexOf('=');
                        if (eq >= 0) CalcFields.Add(new CalcFieldVM { Name = pair.Substring(0, eq).Trim(), Expression = pair.Substring(eq + 1).Trim() });
                    }
                }
            }
        }
        /// <summary>
        /// Splits on commas, trims each item and drops blanks. Null or empty input yields nothing,
        /// and "a,, b" yields just a and b.
        /// </summary>
        private static IEnumerable<string> Split(string s) => (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x));

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name.
        /// </summary>
        private void N(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
