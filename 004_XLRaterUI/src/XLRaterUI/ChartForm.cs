/*
 * Drives a WPF chart-editing dialog over an Excel chart through COM interop, keeping all working
 * state in static fields. PopulateForm deserializes a JSON config, finds or opens the workbook,
 * locates the sheet and anchor cell and, when a chart name is given, reads that chart's series
 * back into the dialog's chart-type box, range text box and field list boxes. It then shows the
 * dialog modally, so the public handlers (UpdateChart, UpdateDataRange, CreateChart, SwitchAxis,
 * GetRangeAddress) run only after PopulateForm has filled the shared fields. CreateChart builds
 * either a static chart whose series point straight at cells or a dynamic one whose series point
 * at workbook names built from OFFSET and COUNTA formulas, then refreshes a GIF preview.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using XLRaterUI.Configs;
using static System.StringComparison;
using Application = Microsoft.Office.Interop.Excel.Application;
using XlChartType = Microsoft.Office.Interop.Excel.XlChartType;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace XLRaterUI
{
    public static class ChartForm
    {
        private static ChartWindow _chart;
        private static ChartConfig _config;
        private static Application _excelApplication;
        private static Workbook _workbook;
        private static Worksheet _worksheet;
        private static Range _activeCell;
        /// <summary>
        /// Block whose first row holds field names and whose later rows hold data; every column
        /// lookup and list box entry is relative to it.
        /// </summary>
        private static Range _dataRange;
        /// <summary>
        /// Stays null until a chart is loaded by name or created; GetChartObject uses null to
        /// decide between adding a chart and clearing the existing one.
        /// </summary>
        private static ChartObject _excelChartObject;
        private static Microsoft.Office.Interop.Excel.Chart _excelChart;
        private static List<string> _sheets;

        /// <summary>
        /// False while PopulateForm fills the controls and set true just before the dialog is
        /// shown.
        /// </summary>
        public static bool EnableEvent;

        public static void PopulateForm(string json, Application app, List<string> sheets)
        {
            _sheets = sheets;
            _chart = new ChartWindow(app);
            EnableEvent = false;
            _config = JsonConvert.DeserializeObject<ChartConfig>(json);

            // A JSON that deserializes to null skips everything, so no dialog appears.
            if (_config != null)
                try
                {
                    _excelApplication = app;
                    _workbook = OpenExcelWorkbook(_excelApplication, _config.ExcelFileName);
                    _worksheet = _workbook.Worksheets[_config.ExcelSheetName];
                    _activeCell = _worksheet.Range[_config.ActiveCellAddress];
                    PopulateChartType();

                    // With no chart name only the chart-type list is filled, and the user builds a
                    // new chart from a range.
                    if (!_config.ChartName.Equals(String.Empty))
                    {
                        _excelChartObject = _worksheet.ChartObjects(_config.ChartName);
                        _excelChart = _excelChartObject.Chart;
                        UpdateChartImage();
                        // GetDataRange may tick the named-range checkbox as a side effect, so it
                        // runs before the controls that depend on it are filled.
                        _dataRange = GetDataRange();
                       _chart.ComboBoxChartType.Text = _excelChart.ChartType.ToString();
                        // Shows the range sheet-qualified, for example 'Sheet1'!$A$1:$C$10, which
                        // UpdateDataRange can parse back unchanged.
                        _chart.TextBoxDataRange.Text = $"'{_dataRange.Parent.Name}'!{_dataRange.Address}";
                        PopulateListBoxSeries();
                        PopulateListBoxFields();
                    }

                    EnableEvent = true;
                    // Blocks until the window closes; all handler calls happen inside this call.
                    _chart.ShowDialog();

                    // Clearing the chart references makes the next PopulateForm start without a
                    // leftover chart, since GetChartObject reuses a non-null one.
                    _excelChart = null;
                    _excelChartObject = null;
                    Marshal.ReleaseComObject(_worksheet);
                    Marshal.ReleaseComObject(_workbook);
                }
                catch (Exception e)
                {
                    // Any COM or lookup failure during setup is only reported, and the dialog is
                    // not shown.
                    MessageBox.Show(e.Message);
                }
        }

        /// <summary>
        /// Fills the field list from the header row of _dataRange, skipping blank header cells;
        /// headers "Region", "", "Sales" give two entries.
        /// </summary>
        private static void PopulateListBoxFields()
        {
            var categoryNames = new List<string>();

            _chart.ListBoxFields.Items.Clear();

            // Excel cell indexes are 1-based, so the loop runs from 1 up to and including the
            // column count.
            for (var i = 1; i < _dataRange.Columns.Count + 1; i++)
            {
                string fieldName = Convert.ToString(_dataRange.Cells[1, i].Value2);

                if (!String.IsNullOrEmpty(fieldName))
                    categoryNames.Add(fieldName);
            }

            foreach (var name in categoryNames)
                _chart.ListBoxFields.Items.Add(name);
        }

        /// <summary>
        /// Lists each existing series name and takes the category header from the first series
        /// whose x-values yield one.
        /// </summary>
        private static void PopulateListBoxSeries()
        {
            var seriesXValueLabels = new List<string>();

            _chart.ListBoxSeries.Items.Clear();

            foreach (var item in _excelChart.SeriesCollection())
            {
                _chart.ListBoxSeries.Items.Add(item.Name);

                if (seriesXValueLabels.Count == 0)
                    seriesXValueLabels = GetSeriesXValueLabel(item.Formula);
            }

            foreach (var name in seriesXValueLabels)
                _chart.ListBoxCategory.Items.Add(name);
        }

        /// <summary>
        /// Parses an Excel SERIES formula, whose arguments are name, x-values, values and plot
        /// order, and returns the header cell text above the x-values.
        /// </summary>
        private static List<string> GetSeriesXValueLabel(string seriesFormula)
        {
            var result = new List<string>();
            int startParentheses = seriesFormula.IndexOf("(", Ordinal);
            // Index of ")" in the reversed string is its distance from the end; for
            // "=SERIES(A,B,C,1)" (length 16) "(" is at 7 and this is 0, so the substring is (8, 7)
            // = "A,B,C,1".
            int endParentheses = new string(seriesFormula.ToCharArray().Reverse().ToArray()).IndexOf(")", Ordinal);
            string parameters = seriesFormula.Substring(startParentheses + 1 ,  seriesFormula.Length - startParentheses - 1 - endParentheses - 1);
            string category = parameters.Split(',')[1].Trim();

            if (!category.Equals(String.Empty))
            {
                // Moves one row above the x-values and shrinks to one cell, so x-values $A$2:$A$10
                // give the header cell $A$1.
                Range range = _excelApplication.Range[category].Offset[-1, 0]
                    .Resize[1, 1];

                result.Add(Convert.ToString(range.Value2));
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the source block of the loaded chart, either as its ChtNNN_XL workbook name or
        /// as the rectangle spanning all series ranges.
        /// </summary>
        private static Range GetDataRange()
        {
            Range result = null;

            foreach (Series series in _excelChart.SeriesCollection())
            {
                var regexTableReference = new Regex("!Cht[0-9]{3}_XL");
                bool isNameRange = regexTableReference.IsMatch(series.Formula);

                // A series pointing at a workbook-qualified ChtNNN_XL name identifies a dynamic
                // chart, and the whole named block is returned at once.
                if (series.Formula.Contains(_workbook.Name) &
                    isNameRange)
                {
                    string seriesNumber = GetSubStringBetweenString(series.Formula, "!Cht", "_XL");
                    result = _excelApplication.Range[$"Cht{seriesNumber}_XL"];
                    _chart.CheckBoxAddNameRange.IsChecked = true;

                    return result;
                }

                // Application.Range with two ranges returns the smallest rectangle containing
                // both, so successive series widen the result.
                result = result == null ? GetSeriesRange(series.Formula) : _excelApplication.Range[result, GetSeriesRange(series.Formula)];
            }

            return result;
        }

        /// <summary>
        /// Returns the text between the first occurrences of two markers; "x!Cht012_XL" with "!Cht"
        /// and "_XL" gives start 1+4=5 and length 8-1-4=3, so "012".
        /// </summary>
        public static string GetSubStringBetweenString(string text, string startCharacter, string endCharacter)
        {
            // The end marker must sit after the start marker, otherwise Substring throws
            // ArgumentOutOfRangeException.
            if (!text.Equals(String.Empty))
                return text.Substring(text.IndexOf(startCharacter, Ordinal) + startCharacter.Length,
                    text.IndexOf(endCharacter, Ordinal) - text.IndexOf(startCharacter, Ordinal) - startCharacter.Length);

            return string.Empty;
        }

        /// <summary>
        /// Turns one SERIES formula into the cell block it draws from, including the header row.
        /// </summary>
        private static Range GetSeriesRange(string seriesFormula)
        {
            Range result = null;
            int startParentheses = seriesFormula.IndexOf("(", StringComparison.Ordinal);
            int endParentheses = new string(seriesFormula.ToCharArray().Reverse().ToArray()).IndexOf(")", StringComparison.Ordinal);
            string parameters = seriesFormula.Substring(startParentheses + 1, seriesFormula.Length - startParentheses - 1 - endParentheses - 1);
            string[] parts = parameters.Split(',');
            string seriesName = parts[0];
            string category = parts[1];
            string values = parts[2];

            var regexTableReference = new Regex("!Cht[0-9]{3}_XL");
            bool isNameRange = regexTableReference.IsMatch(category);
            // The checkbox ends up reflecting whichever series was parsed last.
            _chart.CheckBoxAddNameRange.IsChecked = isNameRange;

            if (isNameRange)
            {
                // Takes exactly the nine characters after "!", the length of a ChtNNN_XL name.
                string namedRange = category.Substring(category.IndexOf("!", StringComparison.Ordinal) + 1, "Cht001_XL".Length);
                result = _excelApplication.Range[namedRange];
            }
            else
            {
                result = _excelApplication.Range[values];

                if (!category.Equals(String.Empty))
                    result = _excelApplication.Range[result, _excelApplication.Range[category]];
         
                // Extends the block one row up to take in the header; values $B$2:$B$10 with
                // category $A$2:$A$10 become $A$2:$B$10 and then $A$1:$B$10.
                result = _excelApplication.Range[result.Offset[-1, 0], result]; // field name
            }

            return result;
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit so the file is not held open and can be
        /// overwritten by the next export, IgnoreImageCache stops a cached bitmap for the same path
        /// being reused, and Freeze makes the image immutable.
        /// </summary>
        public static System.Windows.Media.ImageSource LoadImageFromFile(Uri path)
        {
            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = path;
            bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmapImage.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bitmapImage.EndInit();
            bitmapImage.Freeze();

            return bitmapImage;
        }

        /// <summary>
        /// Lists every XlChartType name alphabetically; UpdateChart parses the chosen text back
        /// with Enum.Parse, so entries must stay exact enum names.
        /// </summary>
        private static void PopulateChartType()
        {
            List<string> chartTypes = Enum.GetNames(typeof(XlChartType)).ToList();

            foreach (var chartType in chartTypes.OrderBy(x => x))
                _chart.ComboBoxChartType.Items.Add(chartType);
        }

        /// <summary>
        /// Workbooks is indexed by file name without a path; when the book is not open the lookup
        /// throws and the catch opens it from the full path with 0 as UpdateLinks.
        /// </summary>
        public static Workbook OpenExcelWorkbook(this Application app, string fullFileName)
        {
            try
            {
                string fileName = Path.GetFileName(fullFileName);

                return app.Workbooks[fileName];
            }
            catch
            {
                return app.Workbooks.Open(fullFileName, 0);
            }
        }

        /// <summary>
        /// Applies the chosen chart type to the live chart and regenerates the preview.
        /// </summary>
        public static void UpdateChart()
        {
            string xlChartTypeText = _chart.ComboBoxChartType.SelectedItem.ToString();
            _excelChart.ChartType = (XlChartType)Enum.Parse(typeof(XlChartType), xlChartTypeText);
            _excelChart.Refresh();
            UpdateChartImage();
        }

        private static void UpdateChartImage()
        {
            // Every export overwrites the same temp file, which is why LoadImageFromFile bypasses
            // the image cache.
            string fileName = Path.Combine(Path.GetTempPath(), "tempChart.gif");
            _excelChart.Export(fileName, "GIF");
            _chart.ImageChart.Source = LoadImageFromFile(new Uri(fileName));
        }

        /// <summary>
        /// Replaces the data range with the typed address and rebuilds the field list from its
        /// header row.
        /// </summary>
        public static void UpdateDataRange()
        {
            string cellAddress = _chart.TextBoxDataRange.Text;

            try
            {
                // Cleared first so a successful parse leaves no stale error; on failure the
                // assignment throws before _dataRange changes, so the previous range stays.
                _chart.TextBlockError.Text = String.Empty;
                _dataRange = _excelApplication.Range[cellAddress];
                PopulateListBoxFields();
            }
            catch (Exception e)
            {
                _chart.TextBlockError.Text = e.Message;
            }
        }

        public static void CreateChart()
        {
            // IsChecked is a nullable bool, so only an unchecked box builds a static chart;
            // checked or indeterminate builds a dynamic one.
            if (_chart.CheckBoxAddNameRange.IsChecked == false)
            {
                CreateStaticChart();
            }
            else
            {
                CreateDynamicChart();
            }

            UpdateChartImage();
        }

        /// <summary>
        /// Reuses an existing workbook name that already covers the data range, otherwise generates
        /// a fresh ChtNNN_XL name, and points it at the range before the per-field names and series
        /// are built on it.
        /// </summary>
        private static void CreateDynamicChart()
        {
            string chartName = GetNameForRange();

            if (chartName.Equals(String.Empty)) 
                chartName = GetNewChartName();

            _workbook.Names.Add(chartName, _dataRange);
            AddNameRange(chartName);
            GetChartObject();
            CreateChartsFromNameSeries(chartName);
        }

        /// <summary>
        /// Defines one workbook name per selected field, each an OFFSET starting below the header
        /// whose height is a COUNTA-based row count, so series grow and shrink with the data.
        /// </summary>
        private static void AddNameRange(string chartName)
        {
            string sheetName = _dataRange.Worksheet.Name;
            // Only sheet names containing a space are quoted in the generated formulas.
            sheetName = sheetName.Contains(" ") ? $"'{sheetName}'" : sheetName;
            string category = string.Empty;

            // Each pass replaces the count expression, so it comes from the last category field
            // listed.
            foreach (var name in _chart.ListBoxCategory.Items.Cast<string>().Select(x => x))
            {
                int fieldColumn = GetFieldColumnNumber(name);
                var fieldValues = _dataRange.Worksheet.Range[_dataRange.Cells[2, fieldColumn], _dataRange.Cells[_dataRange.Rows.Count, fieldColumn]];
                category = string.Join(",", FormulaCountA(fieldValues));
            }

            // Without category fields the row count is taken from the series columns instead.
            if (category.Equals(string.Empty))
                foreach (var name in _chart.ListBoxSeries.Items.Cast<string>().Select(x => x))
                {
                    int seriesColumn = GetFieldColumnNumber(name);

                    var seriesRange = _dataRange.Worksheet.Range[_dataRange.Cells[2, seriesColumn],
                        _dataRange.Cells[_dataRange.Rows.Count, seriesColumn]];

                    category = string.Join(",", FormulaCountA(seriesRange));
                }

            // string.Join over one string returns it unchanged, so this yields e.g.
            // MAX(COUNTA(Sheet1!$A$2:$A$10)).
            category = $"{string.Join(",", "MAX(" + category + ")")}";

            foreach (var name in _chart.ListBoxCategory.Items.Cast<string>().Select(x => x))
            {
                int fieldColumn = GetFieldColumnNumber(name);
                // Field "Unit Price" on chart Cht001_XL becomes Cht001_XL_Unit_Price_Data, defined
                // as =OFFSET(Sheet1!$C$1,1,0,<count>,1), one column wide; GetFieldNamedRange must
                // build the same names.
                string fieldName = $"{chartName}_{name}_Data".Replace(" ", "_");
                _workbook.Names.Add(fieldName,
                    "=" + FormulaOffset($"{sheetName}!{(_dataRange.Cells[1, fieldColumn] as Range)?.Address}", "1", "0",
                        category, "1"));
            }

            foreach (var name in _chart.ListBoxSeries.Items.Cast<string>().Select(y => y))
            {
                int fieldColumn = GetFieldColumnNumber(name);
                string fieldName = $"{chartName}_{name}_Data".Replace(" ", "_");
                _workbook.Names.Add(fieldName, "=" + FormulaOffset($"{sheetName}!{(_dataRange.Cells[1, fieldColumn] as Range)?.Address}", "1", "0", category, "1"));
            }
        }

        /// <summary>
        /// Adds one series per selected series field, pointing values at its workbook name and
        /// x-values at the first category field's name only.
        /// </summary>
        private static void CreateChartsFromNameSeries(string chartName)
        {
            string categoryFieldName = _chart.ListBoxCategory.Items.Cast<string>().FirstOrDefault();
            string categoryField = categoryFieldName == null ? null : $"='{_workbook.Name}'!{GetFieldNamedRange(chartName, categoryFieldName)}";

            foreach (var seriesName in _chart.ListBoxSeries.Items.Cast<string>().Select(x => x).ToArray())
            {
                int fieldColumn = GetFieldColumnNumber(seriesName);
                // The series label is a formula to the header cell, so renaming the header renames
                // the series.
                string seriesNameFormula = $"='{_dataRange.Worksheet.Name}'!{(_dataRange.Cells[1, fieldColumn] as Range)?.Address}";

                string seriesField = $"='{_workbook.Name}'!{GetFieldNamedRange(chartName, seriesName)}";
                AddNewNamedSeries(seriesNameFormula, seriesField, categoryField);
            }
        }

        /// <summary>
        /// Values and x-values are given as formula text referring to workbook names rather than as
        /// Range objects.
        /// </summary>
        private static void AddNewNamedSeries(string name, string values, string xValues)
        {
            Series series = _excelChartObject.Chart.SeriesCollection().NewSeries();
            series.Name = name;
            series.Values = values;
            if (xValues != null) series.XValues = xValues;
        }

        private static string GetFieldNamedRange(string chartName, string text)
        {
            return (chartName + "_" + text + "_Data").Replace(" ", "_");
        }

        private static string FormulaCountA(Range range)
        {
            string name = range.Worksheet.Name;
            name = name.Contains(" ") ? $"'{name}'" : name;

            return "COUNTA(" + name + "!" + range.Address + ")";
        }

        private static string FormulaOffset(string reference, string row, string column, string height, string width)
        {
            return "OFFSET(" + reference + "," + row + "," + column + "," + height + "," + width + ")";
        }

        /// <summary>
        /// Tries Cht001_XL upward; because of the post-increment the first retry checks Cht001_XL
        /// again and the next one Cht002_XL.
        /// </summary>
        private static string GetNewChartName()
        {
            var currentChart = 1;
            var chartName = $"Cht{currentChart:000}_XL";

            while (ChartExist(chartName) || NameExist(chartName))
                chartName = $"Cht{currentChart++:000}_XL";

            return chartName;
        }

        /// <summary>
        /// Exact, case-sensitive match against workbook names.
        /// </summary>
        private static bool NameExist(string chartName)
        {
            return _workbook.Names.Cast<Name>().Any(name => name.Name.Equals(chartName));
        }

        /// <summary>
        /// Scans the embedded charts on every worksheet, not just the current one.
        /// </summary>
        private static bool ChartExist(string chartName)
        {
            foreach (Worksheet worksheet in _workbook.Worksheets)
            foreach (ChartObject worksheetChartObject in worksheet.ChartObjects())
                if (worksheetChartObject.Chart.Name.Equals(chartName))
                    return true;

            return false;
        }

        /// <summary>
        /// Returns the first workbook name whose address and sheet both match the data range, or an
        /// empty string.
        /// </summary>
        private static string GetNameForRange()
        {
            foreach (Name name in _workbook.Names)
                if (_dataRange.Address.Equals(GetNameAddress(name)))
                    if (_dataRange.Worksheet.Name.Equals(name.RefersToRange.Worksheet.Name))
                        return name.Name;

            return string.Empty;
        }

        /// <summary>
        /// Names that do not refer to a plain range, such as OFFSET formulas, throw on
        /// RefersToRange and count as having no address, so they never match.
        /// </summary>
        private static string GetNameAddress(Name name)
        {
            try
            {
                return name.RefersToRange.Address;
            }
            catch
            {
                return string.Empty;
            }

        }

        private static void CreateStaticChart()
        {
            GetChartObject();
            AddSeries();
        }

        /// <summary>
        /// A new chart is placed at the anchor cell's top-left, 300 by 240 points; an existing one
        /// has its chart area contents cleared before series are added again.
        /// </summary>
        private static void GetChartObject()
        {
            if (_excelChartObject == null)
            {
                _excelChartObject = _worksheet.ChartObjects().Add(_activeCell.Left, _activeCell.Top, 300, 240);
                _excelChart = _excelChartObject.Chart;
            }
            else
                _excelChartObject.Chart.ChartArea.ClearContents();
        }

        /// <summary>
        /// Adds one series per selected series field, with values from row 2 to the last row and
        /// x-values from the category columns.
        /// </summary>
        private static void AddSeries()
        {
            var categories = _chart.ListBoxCategory.Items.Cast<string>().Select(x => x).ToArray();
            var rows = _dataRange.Rows.Count;

            if (categories.Length > 0)
            {
                int firstCategoryColumn = GetFieldColumnNumber(categories[0]);
                int lastCategoryColumn = firstCategoryColumn;

                // Category columns must be adjacent: Region (1), Country (2), Year (4) give
                // x-values over columns 1 to 2, and Year is dropped at the first gap.
                foreach (var category in categories.Skip(1))
                {
                    int column = GetFieldColumnNumber(category);
                    if (column != lastCategoryColumn + 1)
                        break;

                    lastCategoryColumn++;
                }

                var series = _chart.ListBoxSeries.Items.Cast<string>().Select(x => x).ToArray();

                foreach (var seriesName in series)
                {
                    int seriesColumn = GetFieldColumnNumber(seriesName);

                    AddNewSeries(
                        _dataRange.Cells[1, seriesColumn],
                        _dataRange.Worksheet.Range[_dataRange.Cells[2, seriesColumn], _dataRange.Cells[rows, seriesColumn]],
                        _dataRange.Worksheet.Range[_dataRange.Cells[2, firstCategoryColumn],
                            _dataRange.Cells[rows, lastCategoryColumn]]);
                }
            }
            else
            {
                var series = _chart.ListBoxSeries.Items.Cast<string>().Select(x => x).ToArray();

                foreach (var seriesName in series)
                {
                    int seriesColumn = GetFieldColumnNumber(seriesName);

                    AddNewSeries(
                        _dataRange.Cells[1, seriesColumn],
                        _dataRange.Worksheet.Range[_dataRange.Cells[2, seriesColumn], _dataRange.Cells[rows, seriesColumn]],
                        null);
                }
            }
        }

        /// <summary>
        /// The name is set as a sheet-qualified formula to the header cell, keeping the series
        /// label linked to it.
        /// </summary>
        private static void AddNewSeries(Range name, Range values, Range xValues)
        {
            Series series = _excelChartObject.Chart.SeriesCollection().NewSeries();
            series.Name = $"='{name.Parent.Name}'!{name.Address}";
            series.Values = values;

            if (xValues != null) series.XValues = xValues;
        }

        /// <summary>
        /// Returns the 1-based column of the first header equal to the field name, or 0 when no
        /// header matches.
        /// </summary>
        private static int GetFieldColumnNumber(string fieldName)
        {
            for (var i = 1; i <= _dataRange.Columns.Count; i++)
            {

                string currentFieldName = Convert.ToString(_dataRange.Cells[1, i].Value2);
                if (currentFieldName == fieldName)
                    return i;
            }

            return 0;
        }

        /// <summary>
        /// Swaps the contents of the category and series lists, copying both first because clearing
        /// empties them, then rebuilds the chart.
        /// </summary>
        public static void SwitchAxis()
        {
            var categories = _chart.ListBoxCategory.Items.Cast<object>().Cast<string>().ToList();
            var series = _chart.ListBoxSeries.Items.Cast<object>().Cast<string>().ToList();

            _chart.ListBoxCategory.Items.Clear();
            _chart.ListBoxSeries.Items.Clear();

            foreach (var serie in series)
                _chart.ListBoxCategory.Items.Add(serie);

            foreach (var category in categories)
                _chart.ListBoxSeries.Items.Add(category);

            CreateChart();
        }

        /// <summary>
        /// The dialog is hidden while Excel's range picker is open so the user can select cells on
        /// the sheet.
        /// </summary>
        public static void GetRangeAddress()
        {
            _chart.Hide();
            _chart.TextBoxDataRange.Text = GetSelectedInputRange();
            _chart.Show();
        }

        public static string GetSelectedInputRange()
        {
            try
            {
                Range range = null;
                // Type 8 makes InputBox return a Range; Cancel returns a Boolean, which the cast
                // turns into null.
                range = _excelApplication.InputBox("", "Select Range", Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, 8) as Range;
                // The address is absolute, A1-style and in Excel's local notation, prefixed with
                // the quoted sheet name.
                if (range != null) return $"'{range.Worksheet.Name}'!{range.AddressLocal[null, null, XlReferenceStyle.xlA1, null, null]}";
            }
            catch
            {
                // ignored
            }

            // Cancel and any picker error both yield an empty string.
            return "";
        }
    }
}
