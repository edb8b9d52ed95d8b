/*
 * Dialog that lets the user choose a chart type, pick a source range in Excel and insert the chart
 * at a destination address. Choosing a type looks up its builder in the registry and clears any
 * earlier range. Picking a range stores its workbook, sheet name and absolute address, not the
 * Range itself. Insert re-reads the range from those values, asks the builder to validate and
 * build it, and then either shows the error in the validation banner or closes with ChartInserted
 * set.
 */
using System;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.ChartBuilders
{
    public partial class ChartBuilderWindow : Window
    {
        private readonly Excel.Application _excelApp;
        private readonly Excel.Worksheet _activeSheet;
        private IChartBuilder _selectedBuilder;

        // ✅ Strings captured the instant the picker returns, before any focus change
        private string _pickedSheetName;
        private string _pickedAddress;
        private Excel.Workbook _pickedWorkbook;

        /// <summary>
        /// The caller reads this after the dialog closes. It is set true only after a successful
        /// build.
        /// </summary>
        public bool ChartInserted { get; private set; }

        public ChartBuilderWindow(Excel.Application excelApp, string defaultDestinationAddress)
        {
            InitializeComponent();
            _excelApp = excelApp;
            // Captured once, at construction. It is used only as the source sheet when the re-read
            // range cannot report its own worksheet.
            _activeSheet = (Excel.Worksheet)excelApp.ActiveSheet;

            TextBoxDestinationAddress.Text = defaultDestinationAddress ?? "A1";

            // The list holds names only, so a selection maps back through FindByName. Each builder
            // name must be unique for that lookup to be unambiguous.
            foreach (var builder in ChartBuilderRegistry.All)
                ListBoxChartType.Items.Add(builder.Name);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _pickedSheetName = null;
            _pickedAddress = null;
            TextBoxSourceRange.Text = "";

            if (string.IsNullOrWhiteSpace(TextBoxDestinationAddress.Text))
                TextBoxDestinationAddress.Text = "A1";
        }

        private void CapturePickedRange(Excel.Range range)
        {
            _pickedWorkbook = (Excel.Workbook)range.Worksheet.Parent;
            _pickedSheetName = range.Worksheet.Name;
            // Absolute A1 address with no sheet or workbook prefix, for example $B$2:$D$10. The
            // sheet name is kept separately and joined to it in the box, as in 'Data'!$B$2:$D$10.
            _pickedAddress = range.get_Address(true, true, Excel.XlReferenceStyle.xlA1, false);
            TextBoxSourceRange.Text = $"'{_pickedSheetName}'!{_pickedAddress}";
        }

        private void ListBoxChartType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ListBoxChartType.SelectedItem == null) return;

            string selectedName = ListBoxChartType.SelectedItem.ToString();
            _selectedBuilder = ChartBuilderRegistry.FindByName(selectedName);

            if (_selectedBuilder == null) return;

            TextBlockChartName.Text = _selectedBuilder.Name;
            TextBlockChartDescription.Text = _selectedBuilder.Description;

            var req = _selectedBuilder.DataRequirement;
            TextBlockDataRequirement.Text = req.Description;
            TextBlockExampleLayout.Text = req.ExampleLayout;

            // A range chosen for one chart type is dropped when the type changes. It must be
            // picked again, so it is always validated against the new builder's requirements.
            _pickedSheetName = null;
            _pickedAddress = null;
            TextBoxSourceRange.Text = "";

            HideValidationMessage();
        }

        private void ButtonSelectRange_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Minimized so the user can click cells in the Excel window behind it while the
                // input box is open.
                WindowState = WindowState.Minimized;

                // Type 8 asks Excel for a cell reference. On Cancel, Excel returns False instead
                // of a Range, so the as-cast yields null and nothing is captured.
                var pickedRange = _excelApp.InputBox(
                    "Select the data range for this chart",
                    "XL++ Chart Builder",
                    Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing,
                    Type: 8  // ✅ Range
                ) as Excel.Range;

                // ✅ Restore AND force to front (needed after minimize)
                WindowState = WindowState.Normal;
                Activate();

                if (pickedRange != null)
                    CapturePickedRange(pickedRange);
            }
            catch
            {
                // Any exception only restores the window. The previous pick, if there is one,
                // stays in place.
                WindowState = WindowState.Normal;
                // user cancelled — silently ignore
            }
        }

        private void ButtonInsertChart_Click(object sender, RoutedEventArgs e)
        {
            // ✅ Chart type check first
            if (_selectedBuilder == null)
            {
                ShowValidationMessage("Please select a chart type from the list.");
                return;
            }

            // ✅ Range check
            if (string.IsNullOrEmpty(_pickedSheetName) || string.IsNullOrEmpty(_pickedAddress))
            {
                ShowValidationMessage("Please select a data range.");
                return;
            }

            Excel.Range sourceRange;
            try
            {
                // The range is looked up again by sheet name and address. If the sheet was renamed
                // or deleted since picking, this throws and the error is shown instead of
                // building.
                sourceRange = (Excel.Range)((Excel.Worksheet)_pickedWorkbook
                                                .Worksheets[_pickedSheetName])
                                                .Range[_pickedAddress];
            }
            catch (Exception ex)
            {
                ShowValidationMessage($"Could not re-read the selected range '{_pickedSheetName}'!{_pickedAddress}' — {ex.Message}\nPlease click Select Range again.");
                return;
            }

            // The builder returns null when the range fits its data requirement; otherwise it
            // returns the message to show.
            var validationError = _selectedBuilder.ValidateRange(sourceRange);
            if (validationError != null)
            {
                ShowValidationMessage(validationError);
                return;
            }

            // ✅ Empty address falls back to "A1"
            string destinationAddress =
                string.IsNullOrWhiteSpace(TextBoxDestinationAddress.Text)
                    ? "A1"
                    : TextBoxDestinationAddress.Text;

            Excel.Worksheet sourceSheet;
            try { sourceSheet = sourceRange.Worksheet; }
            catch { sourceSheet = _activeSheet; } // fallback only if truly unavailable

            // The destination text is passed on as typed.
            var result = _selectedBuilder.Build(
                sourceRange,
                sourceSheet,
                destinationAddress,
                ChartColourOptions.Default);

            if (!result.Success)
            {
                // A generic message is used when the builder reports failure without giving an
                // error text.
                ShowValidationMessage(result.Error
                    ?? "Chart could not be built — please check your data range.");
                return;
            }

            ChartInserted = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            ChartInserted = false;
            Close();
        }

        private void ShowValidationMessage(string msg)
        {
            TextBlockValidation.Text = msg;
            BorderValidation.Visibility = Visibility.Visible;
        }

        private void HideValidationMessage()
        {
            BorderValidation.Visibility = Visibility.Collapsed;
        }
    }
}
