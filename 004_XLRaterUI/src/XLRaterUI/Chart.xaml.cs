/*
 * Drives a chart-building window over a running Excel instance. Its data-range box, chart-type
 * combo, axis switch and the three list boxes forward their changes to the static ChartForm calls,
 * and those calls rebuild or update the chart. Items move between the Fields, Series and Category
 * lists by drag and drop, carried as a plain string. The formatting panel keeps its chosen colours
 * only as hex text in three boxes, which swatches and typed input fill. The Apply button reads
 * those boxes and the check boxes and writes them onto the Excel chart that is active or selected,
 * through COM.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Windows;
using System.Windows.Controls;
using XLRaterUI.Utilities;
using DataObject = System.Windows.DataObject;
using Window = System.Windows.Window;
using Button = System.Windows.Controls.Button;

namespace XLRaterUI
{
    public partial class ChartWindow : Window
    {
        /// <summary>
        /// The primary-colour swatch highlighted last; UpdateSwatchSelection sets it, and
        /// GetPrimaryHex reads the text box rather than this field.
        /// </summary>
        private Button _selectedSwatch;
        private readonly Microsoft.Office.Interop.Excel.Application _xlApp;
        /// <summary>
        /// Takes the Excel Application used by Apply Formatting to find the target chart. Events
        /// for every named control are wired here, once, for the window's lifetime.
        /// </summary>
        public ChartWindow(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            _xlApp = xlApp;
            ResourceLoader.LoadColorsDictionary(this);
            // Named controls are only assigned by InitializeComponent, so every AllowDrop and
            // handler line below must stay after this call.
            InitializeComponent();
            ListBoxFields.AllowDrop = true;
            ListBoxSeries.AllowDrop = true;
            ListBoxCategory.AllowDrop = true;

            ComboBoxChartType.DropDownClosed += this.ComboBoxChartType_DropDownClosed;
            ComboBoxChartType.SelectionChanged += this.ComboBoxChartType_SelectionChanged;
            ListBoxFields.MouseMove += this.ListBoxFields_MouseMove;
            ListBoxSeries.MouseMove += this.ListBoxSeries_MouseMove;
            ListBoxCategory.MouseMove += this.ListBoxCategory_MouseMove;
            ListBoxFields.Drop += this.ListBoxFields_Drop;
            ListBoxSeries.Drop += this.ListBoxSeries_Drop;
            ListBoxCategory.Drop += this.ListBoxCategory_Drop;
            CheckBoxAddNameRange.Click += this.CheckBoxAddNameRange_Click;
            ButtonSwitchAxis.Click += this.ButtonSwitchAxis_Click;
            TextBoxDataRange.TextChanged += this.TextBoxDataRange_TextChanged;
            TextBoxDataRange.MouseDoubleClick += this.TextBoxDataRange_MouseDoubleClick;

            // Format / swatches
            UpdateSwatchSelection(SwatchGreen);
            // These check-box defaults are read only when Apply Formatting is clicked, not on any
            // change.
            ChkDataLabels.IsChecked = true;
            ChkLegend.IsChecked = false;
            ChkGridlines.IsChecked = true;
            ChkSmoothLines.IsChecked = false;
            ButtonApplyFormatting.Click += this.ButtonApplyFormatting_Click;
            TextBoxCustomHex.TextChanged += this.CustomHex_TextChanged;
            SwatchGreen.Click += this.Swatch_Click;
            SwatchBlue.Click += this.Swatch_Click;
            SwatchPurple.Click += this.Swatch_Click;
            SwatchAmber.Click += this.Swatch_Click;
            SwatchRed.Click += this.Swatch_Click;
            SwatchSlate.Click += this.Swatch_Click;
            // Background swatches
            BgSwatchWhite.Click += this.BgSwatch_Click;
            BgSwatchGrey.Click += this.BgSwatch_Click;
            BgSwatchMint.Click += this.BgSwatch_Click;
            BgSwatchSkyBlue.Click += this.BgSwatch_Click;
            BgSwatchLightBlue.Click += this.BgSwatch_Click;
            BgSwatchCornflower.Click += this.BgSwatch_Click;
            BgSwatchLavender.Click += this.BgSwatch_Click;
            BgSwatchCream.Click += this.BgSwatch_Click;
            BgSwatchDark.Click += this.BgSwatch_Click;
            TextBoxBgHex.TextChanged += this.BgHex_TextChanged;

            // Plot area swatches
            PlotSwatchWhite.Click += this.PlotSwatch_Click;
            PlotSwatchOffWhite.Click += this.PlotSwatch_Click;
            PlotSwatchMint.Click += this.PlotSwatch_Click;
            PlotSwatchTransparent.Click += this.PlotSwatch_Click;
            TextBoxPlotHex.TextChanged += this.PlotHex_TextChanged;
            // Like the primary swatch, these calls only set borders. The Bg and Plot hex boxes
            // keep whatever text they have, and GetBgHex/GetPlotHex fall back when that text is
            // not six hex characters.
            UpdateBgSwatchSelection(BgSwatchWhite);
            UpdatePlotSwatchSelection(PlotSwatchOffWhite);
        }

        /// <summary>
        /// Double-clicking the range box hands off to ChartForm.GetRangeAddress; this window passes
        /// it no arguments.
        /// </summary>
        private void TextBoxDataRange_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ChartForm.GetRangeAddress();
        }

        /// <summary>
        /// Any old error is cleared before the work, so a failure here replaces it with the new
        /// message. When ChartForm.EnableEvent is false, text changes only clear the error and
        /// nothing is rebuilt. When it is true, UpdateDataRange runs before CreateChart.
        /// </summary>
        private void TextBoxDataRange_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TextBlockError.Text = string.Empty;
                ErrorPanel.Visibility = Visibility.Collapsed;
                if (ChartForm.EnableEvent)
                {
                    ChartForm.UpdateDataRange();
                    ChartForm.CreateChart();
                }
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// ChartForm.SwitchAxis does the work; exceptions surface in the error panel instead of
        /// escaping the handler.
        /// </summary>
        private void ButtonSwitchAxis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBlockError.Text = string.Empty;
                ErrorPanel.Visibility = Visibility.Collapsed;
                ChartForm.SwitchAxis();
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Drags in this window carry the item name under the FileDrop format as one string, so any
        /// other payload fails the pattern test and is ignored. Category accepts duplicates; each
        /// drop appends at the end, selects and scrolls to it, then rebuilds the chart.
        /// </summary>
        private void ListBoxCategory_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string xlName)
            {
                try
                {
                    ListBoxCategory.Items.Add(xlName);
                    ListBoxCategory.SelectedIndex = ListBoxCategory.Items.Count - 1;
                    ListBoxCategory.ScrollIntoView(ListBoxCategory.SelectedItem);
                    ChartForm.CreateChart();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same append-select-rebuild path as the Category drop, with no duplicate check. If
        /// CreateChart throws, the empty catch also skips the warning logic below.
        /// </summary>
        private void ListBoxSeries_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string xlName)
            {
                try
                {
                    ListBoxSeries.Items.Add(xlName);
                    ListBoxSeries.SelectedIndex = ListBoxSeries.Items.Count - 1;
                    ListBoxSeries.ScrollIntoView(ListBoxSeries.SelectedItem);
                    ChartForm.CreateChart();
                    // Warn if too many series — readability issue not a hard limit
                    if (ListBoxSeries.Items.Count > 5)
                        ShowError($"⚠ {ListBoxSeries.Items.Count} series selected — consider using fewer for readability.");
                    else
                        HideError();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unlike Series and Category, Fields rejects a name it already holds. Dragging from Fields
        /// never removes the item, so dropping it back would otherwise duplicate it.
        /// </summary>
        private void ListBoxFields_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string xlName)
            {
                try
                {
                    if (ListBoxFields.Items.Contains(xlName)) return;
                    ListBoxFields.Items.Add(xlName);
                    ListBoxFields.SelectedIndex = ListBoxFields.Items.Count - 1;
                    ListBoxFields.ScrollIntoView(ListBoxFields.SelectedItem);
                    ChartForm.CreateChart();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts a copy drag of the selected field name. The item stays in Fields, so a field can
        /// be placed in Series or Category more than once.
        /// </summary>
        private void ListBoxFields_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // drag and drop - get current mouse position
                System.Windows.Point mousePosition = e.GetPosition(null);
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                    && Math.Abs(mousePosition.X) > SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(mousePosition.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    string itemName = (string)ListBoxFields.SelectedItem;
                    DataObject dragData = new DataObject(DataFormats.FileDrop, itemName);
                    // DoDragDrop runs until the drop ends, so the target list's Drop handler has
                    // already run when this call returns.
                    DragDrop.DoDragDrop(this, dragData, DragDropEffects.Copy);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves rather than copies. The selected name is removed from Series before the drag
        /// starts, so a drop anywhere else, or none, leaves it out of this list.
        /// </summary>
        private void ListBoxSeries_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // drag and drop - get current mouse position
                System.Windows.Point mousePosition = e.GetPosition(null);
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                    && Math.Abs(mousePosition.X) > SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(mousePosition.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    string itemName = (string)ListBoxSeries.SelectedItem;
                    ListBoxSeries.Items.Remove(itemName);
                    DataObject dragData = new DataObject(DataFormats.FileDrop, itemName);
                    DragDrop.DoDragDrop(this, dragData, DragDropEffects.Copy);
                }

                // Runs on every mouse move over the list, whether or not a drag started, so the
                // chart is rebuilt as the pointer moves.
                ChartForm.CreateChart();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same move behaviour as the Series list: the item leaves Category first, and CreateChart
        /// runs after every mouse move.
        /// </summary>
        private void ListBoxCategory_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // drag and drop - get current mouse position
                System.Windows.Point mousePosition = e.GetPosition(null);
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                    && Math.Abs(mousePosition.X) > SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(mousePosition.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    string itemName = (string)ListBoxCategory.SelectedItem;
                    ListBoxCategory.Items.Remove(itemName);
                    DataObject dragData = new DataObject(DataFormats.FileDrop, itemName);
                    DragDrop.DoDragDrop(this, dragData, DragDropEffects.Copy);
                }

                ChartForm.CreateChart();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Toggling the check box only rebuilds the chart. Unlike the other handlers, an exception
        /// from CreateChart is not caught here.
        /// </summary>
        private void CheckBoxAddNameRange_Click(object sender, RoutedEventArgs e)
        {
            ChartForm.CreateChart();
        }

        /// <summary>
        /// Both this handler and DropDownClosed call UpdateChart, so picking an item through the
        /// drop-down runs it once for each event.
        /// </summary>
        private void ComboBoxChartType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                TextBlockError.Text = string.Empty;
                ErrorPanel.Visibility = Visibility.Collapsed;
                ChartForm.UpdateChart();
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void ComboBoxChartType_DropDownClosed(object sender, System.EventArgs e)
        {
            try
            {
                TextBlockError.Text = string.Empty;
                ErrorPanel.Visibility = Visibility.Collapsed;
                ChartForm.UpdateChart();
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        // ── Swatch click handler ───────────────────────────────────────────
        private void Swatch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A swatch whose Tag is null writes "#217346". Writing the hex box also raises
            // CustomHex_TextChanged, which updates the preview.
            if (sender is System.Windows.Controls.Button btn)
            {
                TextBoxCustomHex.Text = btn.Tag?.ToString() ?? "#217346";
                UpdateSwatchSelection(btn);
            }
        }

        /// <summary>
        /// Clears every primary swatch border before marking the chosen one white, so at most one
        /// is highlighted. A null argument leaves all of them cleared and _selectedSwatch
        /// unchanged.
        /// </summary>
        private void UpdateSwatchSelection(System.Windows.Controls.Button selected)
        {
            foreach (var b in new[] { SwatchGreen, SwatchBlue, SwatchPurple, SwatchAmber, SwatchRed, SwatchSlate })
                b.BorderBrush = System.Windows.Media.Brushes.Transparent;

            if (selected != null)
            {
                selected.BorderBrush = System.Windows.Media.Brushes.White;
                _selectedSwatch = selected;
            }
        }

        // ── Custom hex preview ─────────────────────────────────────────────
        private void CustomHex_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The preview changes only for exactly "#" plus six characters, e.g. "#1F4E79".
            // Shorter or longer text, or text that ColorConverter rejects, leaves the previous
            // preview colour.
            var hex = TextBoxCustomHex.Text?.Trim() ?? "";
            if (hex.StartsWith("#") && hex.Length == 7)
            {
                try
                {
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                    CustomHexPreview.Background = new System.Windows.Media.SolidColorBrush(color);
                }
                catch { }
            }
        }

        // ── Apply Formatting button ────────────────────────────────────────
        private void ButtonApplyFormatting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HideError();
                var xlApp = _xlApp;

                // Try ActiveChart first (dedicated chart sheet), then embedded chart via Selection
                Microsoft.Office.Interop.Excel.Chart chart = null;
                // ActiveChart is checked first; only when it is null is Selection tried as a
                // ChartObject. Any other selection, such as cells, gives null and the user is
                // asked to click a chart.
                if (xlApp.ActiveChart != null)
                {
                    chart = xlApp.ActiveChart;
                }
                else
                {
                    // Embedded chart — get it via Selection
                    var sel = xlApp.Selection as Microsoft.Office.Interop.Excel.ChartObject;
                    if (sel != null) chart = sel.Chart;
                }
                if (chart == null) { ShowError("Please click on a chart in Excel first, then click Apply."); return; }

                ApplyFormattingToChart(chart);
            }
            catch (System.Exception ex)
            {
                ShowError("Could not apply formatting: " + ex.Message);
            }
        }

        /// <summary>
        /// Every setting is read from the UI once, up front. Each chart element is then written in
        /// its own try/catch, so an element a chart type doesn't have, such as walls on a 2D chart,
        /// fails alone and the rest still apply.
        /// </summary>
        private void ApplyFormattingToChart(Microsoft.Office.Interop.Excel.Chart chart)
        {
            string primaryHex = GetPrimaryHex();
            bool showLabels  = ChkDataLabels.IsChecked  == true;
            bool showLegend  = ChkLegend.IsChecked      == true;
            bool showGrid    = ChkGridlines.IsChecked   == true;
            bool smoothLines = ChkSmoothLines.IsChecked == true;
            string title     = TextBoxChartTitle.Text?.Trim();
            int    fontSize  = GetFontSize();

            // ── Title ──────────────────────────────────────────────────────
            try
            {
                chart.HasTitle = true;
                if (!string.IsNullOrWhiteSpace(title)) chart.ChartTitle.Text = title;
                // Titles are two points larger than the other text, e.g. a font size of 10 gives a
                // 12-point title.
                chart.ChartTitle.Font.Size  = fontSize + 2;
                chart.ChartTitle.Font.Color = HexToOle(primaryHex);
                chart.ChartTitle.Font.Bold  = true;
            }
            catch { }

            // ── Legend ─────────────────────────────────────────────────────
            try
            {
                chart.HasLegend = showLegend;
                if (showLegend)
                {
                    chart.Legend.Position      = XlLegendPosition.xlLegendPositionBottom;
                    chart.Legend.Font.Size     = fontSize;
                    chart.Legend.Font.Name     = "Segoe UI";
                }
            }
            catch { }

            // ── Series ─────────────────────────────────────────────────────
            try
            {
                var series = (SeriesCollection)chart.SeriesCollection();
                // Excel collections are 1-based. Only series 1 takes the primary colour; the
                // others keep their fill but still get label and smoothing settings.
                for (int i = 1; i <= series.Count; i++)
                {
                    try
                    {
                        var s = series.Item(i);
                        if (i == 1) s.Format.Fill.ForeColor.RGB = HexToOle(primaryHex);
                        s.HasDataLabels = showLabels;
                        if (showLabels)
                        {
                            s.DataLabels().Font.Size      = fontSize;
                            s.DataLabels().Font.Name      = "Segoe UI";
                            s.DataLabels().Font.Bold      = true;
                        }
                        // Smooth has its own catch, so a series that rejects it doesn't stop the
                        // loop; the outer per-series catch does the same for the other properties.
                        try { s.Smooth = smoothLines; } catch { }
                    }
                    catch { }
                }
            }
            catch { }

            // ── Value Axis ─────────────────────────────────────────────────
            try
            {
                // Gridline colour, weight and transparency are fixed values, applied only when
                // gridlines are on. Minor gridlines are switched off either way.
                var axis = (Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                axis.TickLabels.Font.Size = fontSize;
                axis.TickLabels.Font.Name = "Segoe UI";
                axis.HasMajorGridlines    = showGrid;
                if (showGrid)
                {
                    axis.MajorGridlines.Format.Line.ForeColor.RGB = HexToOle("E0E8E4");
                    axis.MajorGridlines.Format.Line.Weight        = 0.75f;
                    axis.MajorGridlines.Format.Line.Transparency  = 0.4f;
                }
                axis.HasMinorGridlines = false;
            }
            catch { }

            // ── Category Axis ──────────────────────────────────────────────
            try
            {
                var cat = (Axis)chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary);
                cat.TickLabels.Font.Size = fontSize;
                cat.TickLabels.Font.Name = "Segoe UI";
            }
            catch { }

            // ── Chart / plot area background ───────────────────────────────
            try
            {
                // Setting both fore and back colours to the same value before Solid() gives the
                // chart area one flat colour.
                string areaHex = GetBgHex();
                string plotHex = GetPlotHex();
                // ChartArea = the full chart boundary (outside walls)
                chart.ChartArea.Format.Fill.ForeColor.RGB = HexToOle(areaHex);
                chart.ChartArea.Format.Fill.BackColor.RGB = HexToOle(areaHex);
                chart.ChartArea.Format.Fill.Solid();

                // PlotArea = inside axis lines — where gridlines and series appear
                chart.PlotArea.Format.Fill.ForeColor.RGB  = HexToOle(plotHex);
                chart.PlotArea.Format.Fill.Solid();
                chart.PlotArea.Format.Line.Visible        = Microsoft.Office.Core.MsoTriState.msoFalse;
            }
            catch { }

            // ── 3D walls, floor, side wall (for 3D chart types) ───────────
            try
            {
                // Walls and side wall reuse the chart-area colour and the floor uses the plot-area
                // colour, so a 3D chart matches the 2D surfaces.
                string wallHex = GetBgHex();
                chart.Walls.Format.Fill.ForeColor.RGB = HexToOle(wallHex);
                chart.Walls.Format.Fill.BackColor.RGB = HexToOle(wallHex);
                chart.Walls.Format.Fill.Solid();
                chart.Walls.Format.Line.ForeColor.RGB = HexToOle("D4E8DC");
            }
            catch { }
            try
            {
                chart.Floor.Format.Fill.ForeColor.RGB = HexToOle(GetPlotHex());
                chart.Floor.Format.Fill.Solid();
            }
            catch { }
            try
            {
                chart.SideWall.Format.Fill.ForeColor.RGB = HexToOle(GetBgHex());
                chart.SideWall.Format.Fill.Solid();
            }
            catch { }
        }

        // ── Background swatch handlers ─────────────────────────────────────
        private void BgSwatch_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to "#FFFFFF" for a null Tag, then moves the highlight; the hex box change
            // updates BgHexPreview.
            if (sender is Button btn)
            {
                TextBoxBgHex.Text = btn.Tag?.ToString() ?? "#FFFFFF";
                UpdateBgSwatchSelection(btn);
            }
        }

        /// <summary>
        /// A fresh light brush is parsed for every button on each call; the chosen one then gets
        /// DarkGreen. A null argument leaves none highlighted.
        /// </summary>
        private void UpdateBgSwatchSelection(Button selected)
        {
            var all = new[] { BgSwatchWhite, BgSwatchGrey, BgSwatchMint,
                              BgSwatchSkyBlue, BgSwatchLightBlue, BgSwatchCornflower,
                              BgSwatchLavender, BgSwatchCream, BgSwatchDark };
            foreach (var b in all)
                b.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C6E0B4"));
            if (selected != null)
                selected.BorderBrush = System.Windows.Media.Brushes.DarkGreen;
        }

        /// <summary>
        /// Same seven-character "#" gate as the primary preview; rejected text keeps the old
        /// preview colour.
        /// </summary>
        private void BgHex_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var hex = TextBoxBgHex.Text?.Trim() ?? "";
            if (hex.StartsWith("#") && hex.Length == 7)
            {
                try
                {
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                    BgHexPreview.Background = new System.Windows.Media.SolidColorBrush(color);
                }
                catch { }
            }
        }

        // ── Plot area swatch handlers ──────────────────────────────────────
        private void PlotSwatch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The swatch tagged "TRANSPARENT" writes "#FAFCFB" into the box, so Apply fills
                // the plot area with that colour, not with no fill.
                string hex = btn.Tag?.ToString() ?? "#FAFCFB";
                TextBoxPlotHex.Text = hex == "TRANSPARENT" ? "#FAFCFB" : hex;
                UpdatePlotSwatchSelection(btn);
            }
        }

        private void UpdatePlotSwatchSelection(Button selected)
        {
            var all = new[] { PlotSwatchWhite, PlotSwatchOffWhite,
                              PlotSwatchMint, PlotSwatchTransparent };
            foreach (var b in all)
                b.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C6E0B4"));
            if (selected != null)
                selected.BorderBrush = System.Windows.Media.Brushes.DarkGreen;
        }

        private void PlotHex_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var hex = TextBoxPlotHex.Text?.Trim() ?? "";
            if (hex.StartsWith("#") && hex.Length == 7)
            {
                try
                {
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                    PlotHexPreview.Background = new System.Windows.Media.SolidColorBrush(color);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns bare hex for HexToOle. E.g. "#F2F2F2" becomes "F2F2F2", while "#FFF" (three
        /// digits) or empty text falls back to "FFFFFF". Only length is checked, so non-hex letters
        /// pass here and fail later in Convert.ToInt32.
        /// </summary>
        private string GetBgHex()
        {
            string raw = (TextBoxBgHex.Text?.Trim() ?? "#FFFFFF").TrimStart('#');
            return raw.Length == 6 ? raw : "FFFFFF";
        }

        /// <summary>
        /// Same length-only check as GetBgHex, with "FAFCFB" as the fallback.
        /// </summary>
        private string GetPlotHex()
        {
            string raw = (TextBoxPlotHex.Text?.Trim() ?? "#FAFCFB").TrimStart('#');
            return raw.Length == 6 ? raw : "FAFCFB";
        }

        /// <summary>
        /// The error panel is also used for the non-fatal series-count warning, so its text is not
        /// always an exception message.
        /// </summary>
        private void ShowError(string msg)
        {
            TextBlockError.Text      = msg;
            ErrorPanel.Visibility    = Visibility.Visible;
        }

        private void HideError()
        {
            TextBlockError.Text      = string.Empty;
            ErrorPanel.Visibility    = Visibility.Collapsed;
        }

        /// <summary>
        /// Length-only check as in GetBgHex; any text that doesn't trim to six characters gives
        /// "217346".
        /// </summary>
        private string GetPrimaryHex()
        {
            string raw = (TextBoxCustomHex.Text?.Trim() ?? "#217346").TrimStart('#');
            return raw.Length == 6 ? raw : "217346";
        }

        private int GetFontSize()
        {
            // Reads the selected ComboBoxItem's content. No selection, a non-ComboBoxItem or
            // non-numeric content all give 10.
            return int.TryParse((ComboFontSize.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "10", out int f) ? f : 10;
        }

        /// <summary>
        /// Converts "RRGGBB" to the OLE colour Excel expects, with red in the low byte. E.g.
        /// "0000FF" gives r=0, g=0, b=255, so 255&lt;&lt;16 = 16711680. A length other than six
        /// returns 0, and non-hex characters throw FormatException, which the callers' catches
        /// absorb.
        /// </summary>
        private static int HexToOle(string hex)
        {
            hex = hex?.TrimStart('#') ?? "217346";
            if (hex.Length != 6) return 0;
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            return System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(r, g, b));
        }
    }
}
