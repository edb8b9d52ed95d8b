/*
 * Drives a modal slicer dialog where the user picks up to three columns of a queried data set and
 * ticks the values to keep for each. PopulateForm deserializes the config list, finds the entry
 * for the active cell, runs its query through RunQuery, builds one SlicerTable per result column
 * with its distinct values, restores saved ticks and shows the dialog. While the dialog is open,
 * its handlers call AddSlicer, RemoveSlicer, FilterList1-3 and ReloadForm, which all use the
 * static fields set up there, so PopulateForm must run first. After the dialog closes, only ticked
 * values are written back into the returned config JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using XLRaterUI.Configs;

namespace XLRaterUI
{
    public static class SlicerForm
    {
        /// <summary>
        /// The dialog instance; PopulateForm recreates it on each call, and the other methods work
        /// on it.
        /// </summary>
        static Slicer _slicer;
        /// <summary>
        /// One entry per query result column, each holding that column's distinct non-empty values.
        /// </summary>
        static List<SlicerTable> _slicerTables;
        /// <summary>
        /// Columns currently shown as slicers, in panel order; PopulateSlicer shows at most the
        /// first three. It is null when the saved config has no slicers and none has been added.
        /// </summary>
        static List<SlicerTable> _selectedSlicerTables;
        /// <summary>
        /// The config whose DestinationAddress equals the active cell; its Slicers string is
        /// rewritten before PopulateForm returns.
        /// </summary>
        static DashboardConfig _config;
        /// <summary>
        /// The full deserialized list, serialized again in full for the return value.
        /// </summary>
        static List<DashboardConfig> _configs;
        static string _activeFilePath;
        /// <summary>
        /// Set by ReloadForm and passed back to the caller as ReloadConfig.Reload.
        /// </summary>
        static bool _reload;
        /// <summary>
        /// Shows the dialog for the config bound to activeCellAddress and returns the whole config
        /// list as indented JSON. Reload tells the caller whether ReloadForm closed the dialog. The
        /// call blocks in ShowDialog until the dialog closes.
        /// </summary>
        public static ReloadConfig PopulateForm(string json, string activeCellAddress, string activeFilePath)
        {

            _slicer = new Slicer();
            _activeFilePath = activeFilePath;
            _selectedSlicerTables = new List<SlicerTable>();
            _reload = false;


            _configs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DashboardConfig>>(json);
            _config = _configs.FirstOrDefault(x => x.DestinationAddress.Equals(activeCellAddress));
            // Saved slicers are kept as a nested JSON string inside the config. When it is absent
            // the selection list stays null, and later code checks for that.
            _selectedSlicerTables = _config.Slicers != null ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<SlicerTable>>(_config.Slicers): null;
            DataTable dataTable = RunQuery();
            _slicerTables = new List<SlicerTable>();
            foreach (DataColumn column in dataTable.Columns)
            {
                string columnName = column.ToString();
                // Values are turned into strings and de-duplicated in first-seen order.
                // Convert.ToString turns DBNull into an empty string, which the loop below skips.
                List<string> distinctValues = dataTable.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[columnName])).Distinct().ToList();


                // A saved slicer is matched to the fresh column by field name, and its ticked
                // contents become the set to tick again.
                SlicerTable? selectedSlicerTable = _selectedSlicerTables?.FirstOrDefault(t => t.FieldName == columnName);
                List<string> selectedFieldDetail = new List<string>();


                if (selectedSlicerTable != null)
                {
                    selectedFieldDetail.AddRange(selectedSlicerTable.FieldDetail.Where(fd=>fd.IsSelected).Select(fd => fd.Content));
                }

                List<ListBoxCheckBoxDetail > fd1 = new List<ListBoxCheckBoxDetail>();
                // Values keep their query order. A value is ticked only when the saved slicer had
                // exactly that string ticked, so saved values that no longer occur are dropped.
                foreach (string value in distinctValues.Where(r => r != string.Empty))
                {
                    bool isSelected = selectedFieldDetail.Contains(value);
                    fd1.Add(new ListBoxCheckBoxDetail { Content = value, IsSelected = isSelected });
                }

                _slicerTables.Add(new SlicerTable
                {
                    FieldName = columnName,
                    DataType = dataTable.Columns[columnName].DataType.ToString(),
                    FieldDetail = fd1
                });
            }


            _slicer.ListBoxColumnName.Items.Clear();
            foreach (SlicerTable slicerTable in _slicerTables)
            {
                _slicer.ListBoxColumnName.Items.Add(slicerTable.FieldName);
            }

            _slicer.GridTable1.Visibility = Visibility.Collapsed;
            _slicer.GridTable2.Visibility = Visibility.Collapsed;
            _slicer.GridTable3.Visibility = Visibility.Collapsed;

            _slicer.ListBoxSelectedColumn1.Visibility = Visibility.Collapsed;
            _slicer.ListBoxSelectedColumn2.Visibility = Visibility.Collapsed;
            _slicer.ListBoxSelectedColumn3.Visibility = Visibility.Collapsed;

            if (_selectedSlicerTables!=null && _selectedSlicerTables.Count > 0)
            {
                // Each saved entry is swapped for the fresh table with the same name, which holds
                // the current values with restored ticks. ConvertAll loops over a copy of the
                // names, so the list can change inside the loop. Saved [A,B,C] becomes [B,C,A'],
                // then [C,A',B'], then [A',B',C'], which keeps the order. A saved field missing
                // from the query is only removed.
                foreach (string table in _selectedSlicerTables.ConvertAll(t => t.FieldName))
                {
                    RemoveSlicer(table);

                    SlicerTable? tbl = _slicerTables.FirstOrDefault(t => t.FieldName == table);
                    if (tbl != null)
                    {
                        _selectedSlicerTables.Add(tbl);
                    }
                }
            }
            PopulateSlicer();
            // Blocks until the user closes the dialog or ReloadForm closes it.
            _slicer.ShowDialog();

            // Ticks made in the dialog are stored on the shared ListBoxCheckBoxDetail objects.
            // Dropping unticked items here also trims the selected slicers, because after the swap
            // above they are the same SlicerTable instances.
            _slicerTables.ForEach(table =>
            {
                table.FieldDetail = table.FieldDetail.Where(fd => fd.IsSelected).ToList();
            });

            // Slicers with nothing ticked are not saved; a null selection saves an empty JSON
            // array.
            List<SlicerTable> tableWithSelProps = (_selectedSlicerTables ?? new List<SlicerTable>()).Where(table => table.FieldDetail != null && table.FieldDetail.Any()).ToList();
            _config.Slicers = Newtonsoft.Json.JsonConvert.SerializeObject(tableWithSelProps, Newtonsoft.Json.Formatting.None);

            return new ReloadConfig { Reload = _reload, JsonConfig = Newtonsoft.Json.JsonConvert.SerializeObject(_configs, Newtonsoft.Json.Formatting.Indented) };
        }


        /// <summary>
        /// Adds the column highlighted in ListBoxColumnName as a slicer. Nothing is added when
        /// three slicers already exist or the column is already chosen. With nothing highlighted,
        /// no table matches and the panels are only redrawn.
        /// </summary>
        public static void AddSlicer()
        {
            if (_selectedSlicerTables?.Count >= 3)
            {
                return;
            }

            string? slicerName = _slicer.ListBoxColumnName.SelectedItem as string;


            if (_selectedSlicerTables != null && _selectedSlicerTables.Contains(_slicerTables.FirstOrDefault(t => t.FieldName == slicerName)))
            {
                return;
            }

            SlicerTable? table = _slicerTables.FirstOrDefault(t => t.FieldName == slicerName);

            if (table != null)
            {
                if (_selectedSlicerTables == null)
                {
                    _selectedSlicerTables = new List<SlicerTable>() { table };
                }
                else
                {
                    _selectedSlicerTables.Add(table);
                }
            }

            PopulateSlicer();
        }

        /// <summary>
        /// Removes the slicer whose field name equals content and redraws the panels. A name with
        /// no match removes nothing.
        /// </summary>
        public static void RemoveSlicer(object content)
        {
            string? slicerName = content as string;

            SlicerTable? table1 = _selectedSlicerTables.FirstOrDefault(x => x.FieldName == slicerName);

            _selectedSlicerTables.Remove(table1);
            PopulateSlicer();
        }

        /// <summary>
        /// Closing the dialog lets PopulateForm continue past ShowDialog, and it then reports
        /// Reload as true.
        /// </summary>
        public static void ReloadForm()
        {
            _slicer.Close();
            _reload = true;
        }

        /// <summary>
        /// Clears all three panels, then fills them in list order: the first slicer goes into panel
        /// 1, the second into panel 2, the third into panel 3, and any later slicers are not shown.
        /// Each list box is bound straight to its slicer's FieldDetail, so ticking a box changes
        /// the stored items.
        /// </summary>
        public static void PopulateSlicer()
        {
            ResetSlicer();

            if (_selectedSlicerTables == null || _selectedSlicerTables.Count == 0)
            {
                return;
            }

            int i = 0;
            foreach (var t in _selectedSlicerTables)
            {
                i++;
                if (i == 1)
                {
                    _slicer.LabelSelectedColumn1.Content = t.FieldName;
                    _slicer.GridTable1.Visibility = Visibility.Visible;
                    _slicer.GridSearch1.Visibility = Visibility.Visible;
                    _slicer.ListBoxSelectedColumn1.Visibility = Visibility.Visible;
                    // Hidden hides the search box but keeps its layout space, unlike the Collapsed
                    // state ResetSlicer gives it.
                    _slicer.TextBoxSearch1.Visibility = Visibility.Hidden;
                    _slicer.ListBoxSelectedColumn1.ItemsSource = t.FieldDetail;
                }

                if (i == 2)
                {
                    _slicer.LabelSelectedColumn2.Content = t.FieldName;
                    _slicer.GridTable2.Visibility = Visibility.Visible;
                    _slicer.GridSearch2.Visibility = Visibility.Visible;
                    _slicer.ListBoxSelectedColumn2.Visibility = Visibility.Visible;
                    _slicer.TextBoxSearch2.Visibility = Visibility.Hidden;
                    _slicer.ListBoxSelectedColumn2.ItemsSource = t.FieldDetail;
                }

                if (i == 3)
                {
                    _slicer.LabelSelectedColumn3.Content = t.FieldName;
                    _slicer.GridTable3.Visibility = Visibility.Visible;
                    _slicer.GridSearch3.Visibility = Visibility.Visible;
                    _slicer.ListBoxSelectedColumn3.Visibility = Visibility.Visible;
                    _slicer.TextBoxSearch3.Visibility = Visibility.Hidden;
                    _slicer.ListBoxSelectedColumn3.ItemsSource = t.FieldDetail;
                }
            }
        }


        /// <summary>
        /// Filters the slicer at slicerIndex into listBox without changing its stored list. An
        /// index past the current slicer count does nothing. Empty text shows every item. Text
        /// other than a valid comparison keeps items that contain it, ignoring case.
        /// </summary>
        private static void FilterList(int slicerIndex, string filterText, ListBox listBox)
        {
            if (_selectedSlicerTables.Count > slicerIndex)
            {
                List<ListBoxCheckBoxDetail> fd = _selectedSlicerTables[slicerIndex].FieldDetail;

                //caclulation logic
                string[] operators = { ">=", "<=", ">", "<" };
                // Two-character operators come first, so ">=5" matches ">=" and not ">". Example:
                // "<= 10" gives op "<=" and threshold 10, which keeps "7" and "10" but not "12" or
                // "n/a".
                string? op = operators.FirstOrDefault(o => filterText.StartsWith(o));
                double threshold = 0;

                // When the text after the operator is not a number, as in ">abc", control falls
                // through to the substring search on the whole text.
                if (op != null && double.TryParse(filterText.Substring(op.Length).Trim(), out threshold))
                {
                    List<ListBoxCheckBoxDetail> filteredItems = fd.Where(fd =>
                    {
                        if (double.TryParse(fd.Content, out double itemValue))
                        {
                            return op switch
                            {
                                ">=" => itemValue >= threshold,
                                "<=" => itemValue <= threshold,
                                ">" => itemValue > threshold,
                                "<" => itemValue < threshold,
                                _ => false
                            };
                        }
                        return false;
                    }).ToList();
                    // Filtered items are the same objects as in FieldDetail, so ticks made in a
                    // filtered view are kept.
                    listBox.ItemsSource = filteredItems;
                }


                else if (string.IsNullOrEmpty(filterText))
                {
                    listBox.ItemsSource = fd;
                }
                else
                {
                    List<ListBoxCheckBoxDetail> filteredItems = fd.Where(fd => fd.Content != null && fd.Content.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                    listBox.ItemsSource = filteredItems;
                }
            }
        }

        /// <summary>
        /// FilterList1 to FilterList3 pass their search box text, with null treated as empty, to
        /// slicer index 0, 1 or 2 and its list box.
        /// </summary>
        public static void FilterList1()
        {
            string filterText = _slicer.TextBoxSearch1.Text?.Trim() ?? string.Empty;
            FilterList(0, filterText, _slicer.ListBoxSelectedColumn1);
        }

        public static void FilterList2()
        {
            string filterText = _slicer.TextBoxSearch2.Text?.Trim() ?? string.Empty;
            FilterList(1, filterText, _slicer.ListBoxSelectedColumn2);
        }

        public static void FilterList3()
        {
            string filterText = _slicer.TextBoxSearch3.Text?.Trim() ?? string.Empty;
            FilterList(2, filterText, _slicer.ListBoxSelectedColumn3);
        }

        /// <summary>
        /// Collapses every part of the three panels and blanks their labels. PopulateSlicer calls
        /// it first so that panels of removed slicers disappear.
        /// </summary>
        public static void ResetSlicer()
        {
            _slicer.LabelSelectedColumn1.Content = "";
            _slicer.GridTable1.Visibility = Visibility.Collapsed;
            _slicer.GridSearch1.Visibility = Visibility.Collapsed;
            _slicer.TextBoxSearch1.Visibility = Visibility.Collapsed;
            _slicer.ListBoxSelectedColumn1.Visibility = Visibility.Collapsed;

            _slicer.LabelSelectedColumn2.Content = "";
            _slicer.GridTable2.Visibility = Visibility.Collapsed;
            _slicer.GridSearch2.Visibility = Visibility.Collapsed;
            _slicer.TextBoxSearch2.Visibility = Visibility.Collapsed;
            _slicer.ListBoxSelectedColumn2.Visibility = Visibility.Collapsed;

            _slicer.LabelSelectedColumn3.Content = "";
            _slicer.GridTable3.Visibility = Visibility.Collapsed;
            _slicer.GridSearch3.Visibility = Visibility.Collapsed;
            _slicer.TextBoxSearch3.Visibility = Visibility.Collapsed;
            _slicer.ListBoxSelectedColumn3.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// Builds a SQL query from the config and runs it on the active workbook through
        /// Connection.GetDataFromExcelFile. A blank part drops its clause, and an empty column list
        /// selects *.
        /// </summary>
        static DataTable RunQuery()
        {
            string columns = string.Join(",", _config.SelectedColumns);
            string groupBy = string.Join(",", _config.GroupBy);
            string orderBy = ConvertToOrderByFormat(_config.OrderBy);

            string whereClause = string.IsNullOrWhiteSpace(_config.Where) ? "" : $" WHERE {_config.Where}";
            string topClause = string.IsNullOrWhiteSpace(_config.Top) ? "" : $"TOP {_config.Top}";

            string selectClaue = string.IsNullOrWhiteSpace(columns) ? "*" : columns;
            string groupByClause = string.IsNullOrWhiteSpace(groupBy) ? "" : $"GROUP BY {groupBy}";
            string orderByClause = string.IsNullOrWhiteSpace(orderBy) ? "" : $"ORDER BY {orderBy}";

            // A RefRange that contains "select" anywhere is treated as a subquery and wrapped in
            // parentheses. Any other RefRange is a cell range address, rewritten into bracketed
            // sheet$range form.
            bool isQuery = _config.RefRange.IndexOf("select", StringComparison.OrdinalIgnoreCase) >= 0;

            // Example: 'Sheet 1'!$A$1:$D$20 loses its dollar signs, has ! turned into $ and loses
            // its quotes, giving [Sheet 1$A1:D20].
            string range = isQuery ? _config.RefRange : _config.RefRange.Replace("$", "").Replace("!", "$").Replace("'", "");
            string dataRange = isQuery ? $"({range})" : $"[{range}]";

            string query = $"SELECT {selectClaue} FROM {dataRange} {whereClause} {groupByClause} {orderByClause}";
            // TOP is applied by wrapping the whole query. A Top of "10" gives SELECT TOP 10 * FROM
            // (SELECT ... ORDER BY ...).
            query = topClause.Equals("") ? query : $"SELECT {topClause} * FROM ({query})";
            return Connection.GetDataFromExcelFile(_activeFilePath, query, true);
        }

        /// <summary>
        /// Turns tagged order entries into ORDER BY terms, joined with commas: "&lt;asc&gt; Amount"
        /// becomes "Amount ASC" and "&lt;desc&gt; Date" becomes "Date DESC". Entries with neither
        /// tag are left out, and an empty result makes RunQuery omit ORDER BY.
        /// </summary>
        private static string ConvertToOrderByFormat(IEnumerable<string> orderByList)
        {
            List<string> output = new List<string>();

            foreach (string s in orderByList)
            {
                if (s.Contains("<asc>"))
                {
                    output.Add(s.Replace("<asc> ", "") + " ASC");
                }
                if (s.Contains("<desc>"))
                {
                    output.Add(s.Replace("<desc> ", "") + " DESC");
                }
            }
            return string.Join(",", output);
        }
    }
}
