/*
 * Holds the state behind the query builder window and turns the user's choices into a SQL SELECT
 * string. PopulateForms is the entry point. It stores the Excel application, file path, database
 * type, header flag and delimiter in static fields, lists the source's sheets or tables, and shows
 * the window modally. It then returns the text saved by the Done button, or an empty string. The
 * window's handlers call back into this class, and the methods that read _queryBuilder,
 * _tableDetails, _filePath or _header depend on PopulateForms having set them. Column names come
 * from reading one row through Connection, and join text comes from ConfigureJoinForm.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace XLRaterUI
{
    public static class QueryBuilderForm
    {
        private static QueryBuilder _queryBuilder;
        private static Application _excelApplication;

        private static string _filePath;
        /// <summary>
        /// Three slots, index 0 to 2, for T1 to T3; an entry stays null until a table is inserted
        /// into that slot.
        /// </summary>
        private static TableDetails[] _tableDetails;
        private static string _database;
        /// <summary>
        /// Value returned by PopulateForms; only UpdateQuery sets it to the query text.
        /// </summary>
        private static string _query;
        /// <summary>
        /// GetColumnNames treats any value containing 'y', in any case, as meaning the data has a
        /// header row.
        /// </summary>
        private static string _header;
        private static string _delimiter;

        #region public methods

        /// <summary>
        /// Opens a new window modally without filling its sheet list; PopulateForms is the path
        /// that loads one.
        /// </summary>
        public static void Show()
        {
            _queryBuilder = new QueryBuilder();
            _queryBuilder.ShowDialog();
        }

        /// <summary>
        /// Unload matching control
        /// </summary>
        public static void Unload()
        {
            _queryBuilder.Hide();
            _queryBuilder.Close();
        }

        #endregion


        /// <summary>
        /// Populate form with data from file/files
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="database"></param>
        public static string PopulateForms(Application app, string filePath,  string database = "Excel", string header = "Yes", string delimiter = "")
        {
            try
            {
                // All state is reset on each call, so an earlier session's query and table slots
                // are not reused.
                _excelApplication = app;
                _query = string.Empty;
                _tableDetails = new TableDetails[3];
                _database = database.ToLower();
                _header = header;
                _delimiter = delimiter;

                string[] sheetNames = { };

                _filePath = filePath;

                _queryBuilder = new QueryBuilder();

                // The type is lowercased, so 'Excel' and 'excel' match; 'oracle' and unknown types
                // leave the sheet list empty.
                switch (_database)
                {
                    case "excel":
                        sheetNames = GetExcelSheetNames(filePath);
                        break;

                    case "text":
                        sheetNames = new string[] { Path.GetFileName(_filePath) };
                        break;

                    case "csv":
                        // For csv, every file with the same extension in the same folder is listed
                        // as a table.
                        sheetNames = GetFilesFromFolder(filePath);
                        break;

                    case "xml":
                        sheetNames = new string[] { Path.GetFileName(_filePath) };
                        break;

                    case "access":
                        sheetNames = GetAccessTableNames(filePath);
                        break;

                    case "oracle":
                        break;
                }

                _queryBuilder.ListBoxWorksheets.ItemsSource = sheetNames;

                // Blocks until the window closes; _query is still empty unless Done was pressed.
                _queryBuilder.ShowDialog();

                return _query;
            }
            catch
            {
                // Any failure while loading or showing gives an empty query.
                return string.Empty;
            }
        }

        /// <summary>
        /// Get files in folder for .csv or .tsv files
        /// </summary>
        /// <param name="fullFileName"></param>
        /// <returns></returns>
        private static string[] GetFilesFromFolder(string fullFileName)
        {
            // For example, C:\data\a.csv gives the names, without paths, of every *.csv file in
            // C:\data.
            string folderName = Path.GetDirectoryName(fullFileName);

            string fileExtension = Path.GetExtension(fullFileName);
            // GetDirectoryName returns null for a root path, and then the user's Documents folder
            // is searched instead.
            if (folderName == null)
                folderName = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // Search pattern by FileExtension
            return Directory.GetFiles(folderName, "*" + fileExtension)
                .Select(Path.GetFileName)
                .ToArray();
        }


        /// <summary>
        /// Get sheet names
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static string[] GetExcelSheetNames(string filePath)
        {
            // Drops one fixed name and names starting with XL_, keeps only names containing '$' or
            // ending in _XLDataSheet, and removes duplicates. If filtering throws, the list as
            // Connection returned it is used.
            string[] sheetNames = Connection.GetExcelSheetNames(filePath);
            try
            {
                sheetNames = sheetNames.Where(c => !c.Equals("'-+lock+-$'") && !c.StartsWith("XL_")).ToArray();
                sheetNames = sheetNames.Where(c =>
                    c.Contains("$") ||
                    c.EndsWith("_XLDataSheet")).ToArray();
                sheetNames = sheetNames.Distinct().ToArray();
            }
            catch
            {
                // ignored
            }
            return sheetNames;
        }

        /// <summary>
        /// Access Table names
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static string[] GetAccessTableNames(string filePath)
        {
            string[] sheetNames = Connection.GetAccessTableNames(filePath);

            try
            {
                // Drops names starting with 'msys', in any case.
                sheetNames = sheetNames.Where(c => !c.ToLower().StartsWith("msys")).ToArray();
            }
            catch
            {
                // ignored
            }
            return sheetNames;
        }


        /// <summary>
        /// Update query text box
        /// </summary>
        public static void UpdateTextBoxQuery()
        {
            try
            {
                // With no selected fields, the query selects every column.
                string selectedFieldText = "*";
                if (_queryBuilder.ListBoxSelectedFields.Items.Count != 0)
                {
                    // OfType<string> skips any item that is not a string.
                    IEnumerable<string> fieldCollection =  _queryBuilder.ListBoxSelectedFields.Items.OfType<string>()
                        .Select(c => c.ToString());
                    selectedFieldText = string.Join(",", fieldCollection);
                }
                // GetFormClause's result starts with a space, so there are two spaces before FROM,
                // as in 'SELECT t1.[A]  FROM [Sheet1$] AS t1'. With no table the text is just
                // 'SELECT * '.
                _queryBuilder.TextBoxQuery.Text = $"SELECT {selectedFieldText} {GetFormClause()}";
            }
            catch { /* ignored */ }
        }


        /// <summary>
        /// Picks the widest FROM clause available. If Join2 is shown and both joins are set, the
        /// result is ' FROM (join1) join2'; if only Join1 is shown and set, it is ' FROM (join1)'.
        /// Otherwise it is the single T1 table aliased t1, or an empty string when T1 is hidden.
        /// </summary>
        public static string GetFormClause()
        {
            if (_queryBuilder.TextBlockJoin2.IsVisible && (_queryBuilder.TextBlockJoin2.Text != "configure join" && _queryBuilder.TextBlockJoin1.Text != "configure join"))
            {
                return $" FROM ({_queryBuilder.TextBlockJoin1.Text}) {_queryBuilder.TextBlockJoin2.Text}";
            }

            if (_queryBuilder.TextBlockJoin1.IsVisible &&
                _queryBuilder.TextBlockJoin1.Text != "configure join")
            {
                return $" FROM ({_queryBuilder.TextBlockJoin1.Text})";
            }

            if (_queryBuilder.TextBlockT1.IsVisible)
            {
                return $" FROM [{_queryBuilder.TextBlockT1.Text}] AS t1";
            }

            return string.Empty;
        }


        /// <summary>
        /// Updates listbox T1 by fetching column names
        /// </summary>
        public static void UpdateListBoxT1()
        {
            // Swaps '!' for '$', so Sheet1!$A$1:$C$5 becomes Sheet1$$A$1:$C$5, which
            // GetColumnNames wraps in brackets as the table name.
            var range = _queryBuilder.TextBlockT1.Text.Replace("!", "$"); // for text or csv files
            // The address is passed as tableName, so the range argument stays empty. Slot 1 of the
            // table details then gets the new name and columns.
            var columnNames = GetColumnNames(_filePath, range);
            _queryBuilder.ListBoxT1.ItemsSource = columnNames;
            // Update log
            UpdateTableDetails(1, range, columnNames);
        }

        /// <summary>
        /// Updates listbox T2 by fetching column names
        /// </summary>
        public static void UpdateListBoxT2()
        {
            // Same steps as T1, storing into slot 2.
            var range = _queryBuilder.TextBlockT2.Text.Replace("!", "$"); // for text or csv files
            var columnNames = GetColumnNames(_filePath, range);
            _queryBuilder.ListBoxT2.ItemsSource = columnNames;
            // Update log
            UpdateTableDetails(2, range, columnNames);
        }

        /// <summary>
        /// Updates listbox T3 by fetching column names
        /// </summary>
        public static void UpdateListBoxT3()
        {
            // Same steps as T1, storing into slot 3.
            var range = _queryBuilder.TextBlockT3.Text.Replace("!", "$"); // for text or csv files
            var columnNames = GetColumnNames(_filePath, range);
            _queryBuilder.ListBoxT3.ItemsSource = columnNames;
            // Update log
            UpdateTableDetails(3, range, columnNames);
        }

        /// <summary>
        /// Fire on listboxWorkSheets Double click
        /// </summary>
        /// <param name="selectedTable"></param>
        public static void InsertTableInListBox(string selectedTable)
        {
            // Fills the first slot whose list box isn't visible, in the order T1, T2, T3. If all
            // three are showing, the double-click does nothing. Showing T2 or T3 also shows the
            // join label that links it to the slot before it.
            if (!_queryBuilder.ListBoxT1.IsVisible)
            {
                // Unhide proper controls
                _queryBuilder.GridTable1.Visibility = Visibility.Visible;
                _queryBuilder.TextBlockT1.Visibility = Visibility.Visible;
                _queryBuilder.ListBoxT1.Visibility = Visibility.Visible;

                // Update log
                _tableDetails[0] = new TableDetails
                {
                    Id = 1,
                    Name = selectedTable,
                    Fields = GetColumnNames(_filePath, selectedTable),
                };

                // add table name, update listbox
                _queryBuilder.TextBlockT1.Text = selectedTable;
                _queryBuilder.ListBoxT1.ItemsSource = _tableDetails[0].Fields;
            }
            else if (!_queryBuilder.ListBoxT2.IsVisible)
            {
                // Unhide proper controls
                _queryBuilder.GridTable2.Visibility = Visibility.Visible;
                _queryBuilder.TextBlockT2.Visibility = Visibility.Visible;
                _queryBuilder.ListBoxT2.Visibility = Visibility.Visible;

                // Update log
                _tableDetails[1] = new TableDetails
                {
                    Id = 2,
                    Name = selectedTable,
                    Fields = GetColumnNames(_filePath, selectedTable),
                };

                // add table name, update listbox
                _queryBuilder.TextBlockT2.Text = selectedTable;
                _queryBuilder.ListBoxT2.ItemsSource = _tableDetails[1].Fields;

                // unhide join builder
                _queryBuilder.TextBlockJoin1.Visibility = Visibility.Visible;
            }
            else if (!_queryBuilder.ListBoxT3.IsVisible)
            {
                // Unhide proper controls
                _queryBuilder.GridTable3.Visibility = Visibility.Visible;
                _queryBuilder.TextBlockT3.Visibility = Visibility.Visible;
                _queryBuilder.ListBoxT3.Visibility = Visibility.Visible;

                // Update log
                _tableDetails[2] = new TableDetails
                {
                    Id = 3,
                    Name = selectedTable,
                    Fields = GetColumnNames(_filePath, selectedTable),
                };

                // add table name, update listbox
                _queryBuilder.TextBlockT3.Text = selectedTable;
                _queryBuilder.ListBoxT3.ItemsSource = _tableDetails[2].Fields;

                // unhide join builder
                _queryBuilder.TextBlockJoin2.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Reads one row (SELECT TOP 1) from the table and returns its column names. The reader is
        /// chosen by extension using Contains, so .xls, .xlsx and .xlsm all take the Excel path,
        /// and .mdb and .accdb take the Access path. Any other extension returns an empty list.
        /// Header and delimiter settings come from the static fields set by PopulateForms.
        /// </summary>
        public static List<string> GetColumnNames(string filePath, string tableName = "", string range = "", string delimiter = "", bool importAsText = false)
        {
            var fieldNames = new List<string>();
            var fileExt = Path.GetExtension(filePath);
            // Path.GetExtension returns null only for a null path.
            if (fileExt == null) return fieldNames;

            string query;
            DataTable data = new DataTable();

            if (fileExt.Contains("xls"))
            {
                string tName;
                tName = tableName + range;

                query = $"SELECT TOP 1 * FROM [{tName}]";

                // The header flag is on when _header contains 'y', e.g. 'Yes'.
                data = Connection.GetDataFromExcelFile(filePath, query, _header.ToLower().Contains("y"));
            }
            else if (fileExt.Contains("txt") || fileExt.Contains("csv"))
            {
                query = $"SELECT TOP 1 * FROM [{tableName}]";

                data = Connection.GetDataFromTextFile(filePath, query, _delimiter, importAsText, 0, _header.ToLower().Contains("y"));
            }
            else if (fileExt.Contains("xml"))
            {
                query = $"SELECT TOP 1 * FROM [{tableName}]";
                data = Connection.GetDataFromXmlFile(filePath, query);
            }
            else if (fileExt.Contains("mdb") || fileExt.Contains("accdb"))
            {
                query = $"SELECT TOP 1 * FROM [{tableName}]";
                data = Connection.GetDataFromAccess(filePath, query);

            }

            fieldNames.AddRange(data.Columns.Cast<DataColumn>().Select(col => col.ColumnName));

            return fieldNames;
        }

        /// <summary>
        /// Passes the three table slots and the database type on; the window treats an empty result
        /// as no join.
        /// </summary>
        public static string GetJoinQuery(int joinIndex)
        {
            return ConfigureJoinForm.GetJoinQuery(joinIndex, _tableDetails, _database);
        }

        /// <summary>
        /// Clear table details
        /// </summary>
        /// <param name="tableIndex"></param>
        public static void ClearTableDetails(int tableIndex)
        {
            // init record log
            try
            {
                // The index is zero-based here (0 for T1). A slot that was never filled is null,
                // and the resulting exception is swallowed, so the slot stays null.
                _tableDetails[tableIndex].Id = 0;
                _tableDetails[tableIndex].Name = String.Empty;
                _tableDetails[tableIndex].Fields = null;
            } catch{ /* ignored */}
        }


        /// <summary>
        /// tableIndex is 1-based (1 for T1) and is also stored as Id. A slot that was never filled
        /// stays null, because the null-reference exception is swallowed.
        /// </summary>
        public static void UpdateTableDetails(int tableIndex, string tableName, List<string> fields)
        {
            try
            {
                // update
                _tableDetails[tableIndex-1].Id = tableIndex;
                _tableDetails[tableIndex-1].Name = tableName;
                _tableDetails[tableIndex-1].Fields = fields;
            }
            catch
            {
                // ignored
            }
        }


        #region ListBoxSelectedFields

        /// <summary>
        /// Stores the column as table.[column], e.g. t1.[Amount], made unique by GetFieldName.
        /// </summary>
        public static void AddToListBoxSelectedFields(string table, string item)
        {
            var fieldName = GetFieldName(table + ".[" + item + "]");
            _queryBuilder.ListBoxSelectedFields.Items.Add(fieldName);
        }

        /// <summary>
        /// Adds an alias until the text is not yet listed. If t1.[Name] is already present, the
        /// result is t1.[Name] AS [Name_1], then [Name_2] and so on. The alias strips the brackets
        /// and everything up to the first dot.
        /// </summary>
        private static string GetFieldName(string fieldName)
        {
            int count = 1;
            var storedFieldName = fieldName;
            while (_queryBuilder.ListBoxSelectedFields.Items.Contains(storedFieldName))
            {
                storedFieldName = fieldName + " AS " + string.Format("[{0}_{1}]", fieldName.Replace("[", "").Replace("]", "").Substring(fieldName.IndexOf(".", StringComparison.Ordinal) + 1), count);
                count += 1;
            }

            return storedFieldName;
        }

        /// <summary>
        /// Remove fields of selected table
        /// </summary>
        /// <param name="table"></param>
        public static void RemoveFieldsOfTable(string table)
        {
            // Walks backwards so that removing an item doesn't shift the items still to be
            // checked. Matching is by prefix, so 't1' removes every entry starting with it.
            try
            {
                // remove all items with matching table name
                for (var i = _queryBuilder.ListBoxSelectedFields.Items.Count - 1; i >= 0; i--)
                {
                    object item = _queryBuilder.ListBoxSelectedFields.Items[i];
                    if (item.ToString().StartsWith(table))
                        _queryBuilder.ListBoxSelectedFields.Items.Remove(item);
                }
            }
            catch
            {
                // ignored
            }
        }

        #endregion


        #region Done button

        /// <summary>
        /// Saves the query text for PopulateForms to return, then closes the window, which ends its
        /// ShowDialog call.
        /// </summary>
        public static void UpdateQuery()
        {
            _query = _queryBuilder.TextBoxQuery.Text;

            _queryBuilder.Hide();
            _queryBuilder.Close();
        }

        #endregion


        /// <summary>
        /// Get Excel range address
        /// </summary>
        /// <returns></returns>
        public static string GetRangeAddress()
        {
            return GetSelectedInputRange();
        }


        /// <summary>
        /// Excel InputBox range selection
        /// </summary>
        /// <returns></returns>
        public static string GetSelectedInputRange()
        {
            // Excel's InputBox with Type 8 returns the Range the user selects. On cancel it
            // returns False, so the as-cast gives null. The result is the sheet name, '!', and the
            // local A1-style address; cancel or any error gives an empty string.
            try
            {
                Range selectedRange = null;
                selectedRange = _excelApplication.InputBox("", "Select Range", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    8) as Range;
                if (selectedRange != null)
                {
                    return
                        selectedRange.Worksheet.Name + "!" +
                        selectedRange.get_AddressLocal(null, null, XlReferenceStyle.xlA1, null, null);
                }
            }
            catch { /* ignored */}

            return "";
        }
    }
}
