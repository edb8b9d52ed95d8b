/*
 * Restyles an existing Excel interop chart in place: chart area, plot area, title, axes, series
 * and legend are set in that order inside one outer try, and the axis, series and legend blocks
 * each have their own try so a failure there skips only that block. Fixed colours are hex strings
 * turned into OLE integers by HexToOle, and the title, tick-label and legend colours come from the
 * PrimaryHex and NeutralHex of the ChartColourOptions passed in. StyleDataLabels runs for each
 * series when ApplyBaseStyle is asked for data labels. StyleChartObjectFrame styles the containing
 * ChartObject separately.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Core = Microsoft.Office.Core;
using Drawing = System.Drawing;

namespace XLRaterUI.ChartBuilders
{
    /// <summary>
    /// Shared formatting helpers used by all chart types to apply a clean,
    /// consistent visual style matching the XLRater UI design language.
    /// </summary>
    public static class ChartStyler
    {
        // ───────────────────────────────────────────────────────────────────────
        // Chart area / plot area
        // ───────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Applies the base chart style: off-white background, Segoe UI font,
        /// light horizontal gridlines on the value axis, no border on the plot area.
        /// </summary>
        public static void ApplyBaseStyle(Excel.Chart chart, string title,
            ChartColourOptions colours,
            bool showCategoryAxis = true, bool showValueAxis = true,
            bool? showLegend = null, bool? hasLegend = null,
            bool? showMajorGridlines = null, bool? showGridLines = null,
            bool isHorizontal = false, bool useCategoryAsX = false,
            bool hasDataLabels = false, bool greyscale = false)
        {
            // The chart-area, plot-area and title steps have no try of their own, so an exception
            // in any of them ends the whole method silently and leaves the axes, series and legend
            // unstyled.
            try
            {
                // Chart area fill
                chart.ChartArea.Format.Fill.ForeColor.RGB = HexToOle("FAFCFB");
                // The border is made visible before its colour and weight are set, so those
                // settings show.
                chart.ChartArea.Format.Line.Visible = Core.MsoTriState.msoTrue;
                chart.ChartArea.Format.Line.ForeColor.RGB = HexToOle("E0E8E4");
                chart.ChartArea.Format.Line.Weight = 0.75f;

                // Subtle shadow
                chart.ChartArea.Format.Shadow.Visible = Core.MsoTriState.msoTrue;
                chart.ChartArea.Format.Shadow.Type = Core.MsoShadowType.msoShadow21;
                chart.ChartArea.Format.Shadow.Transparency = 0.85f;
                chart.ChartArea.Format.Shadow.Blur = 8;

                // Font
                try
                {
                    // These are chart-wide text defaults; the title, tick-label and legend fonts
                    // are set later so they override them.
                    chart.ChartArea.Font.Name = "Segoe UI";
                    chart.ChartArea.Font.Size = 10;
                }
                catch { /* font may not be available in headless test environments */ }

                // Plot area: white fill, no border
                chart.PlotArea.Format.Fill.ForeColor.RGB = HexToOle("FFFFFF");
                chart.PlotArea.Format.Line.Visible = Core.MsoTriState.msoFalse;

                // Title
                if (!string.IsNullOrEmpty(title))
                {
                    // HasTitle is set before ChartTitle is touched, because Excel has no title
                    // object to format until the title is switched on.
                    chart.HasTitle = true;
                    chart.ChartTitle.Text = title;
                    chart.ChartTitle.Font.Name     = "Segoe UI Semibold";
                    chart.ChartTitle.Font.Size     = 13;
                    chart.ChartTitle.Font.Color    = HexToOle(colours.PrimaryHex);
                    chart.ChartTitle.Format.TextFrame2.TextRange.Font.Bold = Core.MsoTriState.msoTrue;
                }
                else
                {
                    chart.HasTitle = false;
                }

                // Axes tick labels
                try
                {
                    // Chart types without a category axis, such as pie charts, throw here; the
                    // catch then skips only the category-axis styling.
                    Excel.Axis catAxis = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlCategory, Excel.XlAxisGroup.xlPrimary);
                    if (showCategoryAxis)
                    {
                        catAxis.TickLabels.Font.Name  = "Segoe UI";
                        catAxis.TickLabels.Font.Size  = 9.5f;
                        catAxis.TickLabels.Font.Color = HexToOle(colours.NeutralHex);
                        catAxis.Format.Line.ForeColor.RGB = HexToOle("D4E0DB");
                        catAxis.Format.Line.Weight = 0.75f;
                        // horizontal bars: the category axis stands at the left, drawn without a line
                        if (isHorizontal) catAxis.Format.Line.Visible = Core.MsoTriState.msoFalse;
                        // Forces category labels to lie flat rather than letting Excel rotate them
                        // to fit.
                        if (useCategoryAsX) catAxis.TickLabels.Orientation = Excel.XlTickLabelOrientation.xlTickLabelOrientationHorizontal;
                        catAxis.MajorTickMark = Excel.XlTickMark.xlTickMarkNone;
                    }
                    else
                    {
                        // When the axis is not wanted it is removed from the chart entirely rather
                        // than just hidden.
                        catAxis.Delete();
                    }
                }
                catch { }

                try
                {
                    Excel.Axis valAxis = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlPrimary);
                    if (showValueAxis)
                    {
                        valAxis.TickLabels.Font.Name  = "Segoe UI";
                        valAxis.TickLabels.Font.Size  = 9.5f;
                        valAxis.TickLabels.Font.Color = HexToOle(colours.NeutralHex);
                        // The value-axis line is drawn only on horizontal charts, where it runs
                        // along the bottom.
                        valAxis.Format.Line.Visible = isHorizontal ? Core.MsoTriState.msoTrue : Core.MsoTriState.msoFalse;
                        valAxis.MajorTickMark = Excel.XlTickMark.xlTickMarkNone;
                        // showMajorGridlines wins over showGridLines, and gridlines default to on
                        // when both are null; for example null and false gives no gridlines.
                        valAxis.HasMajorGridlines = showMajorGridlines ?? showGridLines ?? true;
                        // Reads the property back so gridline formatting is applied only when
                        // Excel actually has gridlines.
                        if (valAxis.HasMajorGridlines)
                        {
                            valAxis.MajorGridlines.Format.Line.ForeColor.RGB = HexToOle("EEF2F0");
                            valAxis.MajorGridlines.Format.Line.Weight = 0.5f;
                            valAxis.MajorGridlines.Format.Line.DashStyle = Core.MsoLineDashStyle.msoLineSolid;
                        }
                    }
                    else
                    {
                        valAxis.Delete();
                    }
                }
                catch { }

                // Series: data labels, greyscale fills
                try
                {
                    // Type.Missing asks for the whole collection; Excel collections are 1-based,
                    // hence the loop from 1 to Count inclusive.
                    var seriesCollection = (Excel.SeriesCollection)chart.SeriesCollection(Type.Missing);
                    int count = seriesCollection.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        Excel.Series series = seriesCollection.Item(i);
                        if (hasDataLabels) StyleDataLabels(series, colours);
                        if (greyscale)
                        {
                            // Spreads greys evenly from 0x40 (darkest, first series) to 0xC0
                            // (last) with integer maths. With 3 series: 64, 64+128/2=128,
                            // 64+256/2=192. A single series gets 128, and the count>1 test avoids
                            // dividing by zero.
                            int level = count > 1 ? 0x40 + (i - 1) * 0x80 / (count - 1) : 0x80;
                            series.Format.Fill.ForeColor.RGB = Drawing.ColorTranslator.ToOle(Drawing.Color.FromArgb(level, level, level));
                            // Outlines and lines take the same grey as the fill.
                            series.Format.Line.ForeColor.RGB = series.Format.Fill.ForeColor.RGB;
                        }
                    }
                }
                catch { }

                // Legend font
                try
                {
                    // showLegend takes precedence over hasLegend; when both are null the chart
                    // keeps whatever legend state it already has.
                    bool? legend = showLegend ?? hasLegend;
                    if (legend.HasValue) chart.HasLegend = legend.Value;
                    // Checked after the optional change, so an existing legend is still restyled
                    // even if neither flag was given.
                    if (chart.HasLegend)
                    {
                        chart.Legend.Font.Name  = "Segoe UI";
                        chart.Legend.Font.Size  = 9.5f;
                        chart.Legend.Font.Color = HexToOle(colours.NeutralHex);
                        chart.Legend.Position   = Excel.XlLegendPosition.xlLegendPositionBottom;
                    }
                }
                catch { }
            }
            catch { /* swallow errors in headless / test environment */ }
        }

        /// <summary>
        /// Formats data-labels for a series: Segoe UI Semibold, dark text, given number format.
        /// </summary>
        public static void StyleDataLabels(Excel.Series series, ChartColourOptions colours,
            string numberFormat = "#,##0")
        {
            try
            {
                // Labels must be switched on before DataLabels returns them; the result is
                // late-bound through dynamic, so misspelled members fail only at run time and land
                // in the catch.
                series.HasDataLabels = true;
                dynamic labels = series.DataLabels(System.Type.Missing);
                labels.Font.Name    = "Segoe UI Semibold";
                labels.Font.Size    = 9.5f;
                labels.Font.Color   = HexToOle("2D3F36");
                // The default "#,##0" shows thousands separators and no decimals, so 12345.6 reads
                // "12,346"; ApplyBaseStyle always uses this default.
                labels.NumberFormat = numberFormat;
            }
            catch { }
        }

        /// <summary>
        /// Styles an Excel <c>ChartObject</c> floating shape so it looks like a card.
        /// Can be called post-placement in the worksheet.
        /// </summary>
        public static void StyleChartObjectFrame(Excel.ChartObject chartObject)
        {
            try
            {
                // Affects the floating shape that hosts the chart, not the chart area, whose own
                // shadow ApplyBaseStyle sets.
                chartObject.RoundedCorners = true;
                chartObject.Shadow = false;
            }
            catch { }
        }

        // ───────────────────────────────────────────────────────────────────────
        // Colour conversions
        // ───────────────────────────────────────────────────────────────────────

        /// <summary>Converts a 6-digit hex color string (e.g. "4F71A0") to an OLE color integer.</summary>
        public static int HexToOle(string hex)
        {
            // One leading '#' is stripped and the first six characters are read as red, green and
            // blue pairs; any extra characters are ignored. Fewer than six characters or non-hex
            // digits throw, and nothing here catches it. For example "4F71A0" gives r=79, g=113,
            // b=160, and the OLE value is 79 + 113×256 + 160×65536 = 10514767.
            hex = hex.TrimStart('#');
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            return Drawing.ColorTranslator.ToOle(Drawing.Color.FromArgb(r, g, b));
        }
    }
}
