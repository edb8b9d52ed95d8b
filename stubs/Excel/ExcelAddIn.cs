// Stand-in for Excel interop (Microsoft.Office.Interop.Excel): the further members the add-in (001_XLRater) calls.
// Copy keeps the copied range as Excel's clipboard does (PasteSpecial pastes values, formulas, formats or column
// widths from it, repeated over a larger target as Excel does) and puts its text on the process's clipboard
// (AppDomain data "Office.Clipboard") for the PowerPoint and Outlook stand-ins; sheet protection, locked cells and
// tab colours are ClosedXML's, so they are saved with the file; Find, SpecialCells, AutoFilter and Sort work on
// the cells. Defined names (Range.Name) are the workbook's Names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlAutoFilterOperator { xlAnd = 1, xlFilterValues = 7 }
    public enum XlBorderWeight { xlThin = 2 }
    public enum XlBordersIndex { xlEdgeTop = 8 }
    public enum XlCellType { xlCellTypeBlanks = 4, xlCellTypeLastCell = 11, xlCellTypeVisible = 12 }
    public enum XlChartLocation { xlLocationAsObject = 2 }
    public enum XlCopyPictureFormat { xlPicture = -4147 }
    public enum XlFileFormat
    {
        xlCSV = 6, xlUnicodeText = 42, xlXMLSpreadsheet = 46, xlExcel12 = 50, xlOpenXMLWorkbook = 51,
        xlOpenXMLWorkbookMacroEnabled = 52, xlExcel8 = 56
    }
    public enum XlFindLookIn { xlFormulas = -4123, xlValues = -4163 }
    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignGeneral = 1, xlHAlignLeft = -4131 }
    public enum XlVAlign { xlVAlignCenter = -4108, xlVAlignTop = -4160 }
    public enum XlLineStyle { xlContinuous = 1 }
    public enum XlLookAt { xlWhole = 1, xlPart = 2 }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone = -4142 }
    public enum XlPasteType { xlPasteAll = -4104, xlPasteColumnWidths = 8, xlPasteFormats = -4122, xlPasteFormulas = -4123, xlPasteValues = -4163 }
    public enum XlPictureAppearance { xlScreen = 1 }
    public enum XlRgbColor { rgbLightBlue = 15128749, rgbWhite = 16777215 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
    public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }
    public enum XlSortDataOption { xlSortNormal = 0 }
    public enum XlSortMethod { xlPinYin = 1 }
    public enum XlSortOrder { xlAscending = 1, xlDescending = 2 }
    public enum XlSortOrientation { xlSortColumns = 1 }
    public enum XlYesNoGuess { xlYes = 1, xlNo = 2 }

    public partial class Application
    {
        /// <summary>The range last copied (Excel's marching ants); null when nothing is.</summary>
        internal Range Copied;

        public bool DisplayAlerts { get; set; } = true;
        /// <summary>
        /// Always "16.0" in this stub, whereas Excel reports its own version.
        /// </summary>
        public string Version => "16.0";

        /// <summary>0 clears the copied range, as in Excel.</summary>
        public int CutCopyMode
        {
            get => Copied == null ? 0 : 1;
            set { if (value == 0) Copied = null; }
        }

        public Range ActiveCell => Selection is Range r ? r.Cell(r.Row, r.Column) : ((Worksheet)ActiveSheet).Range["A1"];

        public double InchesToPoints(double Inches) => Inches * 72;

        /// <summary>The cells two ranges share, or null.</summary>
        public Range Intersect(Range Arg1, Range Arg2)
        {
            if (Arg1.Worksheet != Arg2.Worksheet) return null;
            int top = Math.Max(Arg1.TopRow, Arg2.TopRow), left = Math.Max(Arg1.LeftCol, Arg2.LeftCol);
            int bottom = Math.Min(Arg1.BottomRow, Arg2.BottomRow), right = Math.Min(Arg1.RightCol, Arg2.RightCol);
            return top > bottom || left > right ? null : new Range(Arg1.Worksheet, top, left, bottom, right);
        }

        /// <summary>The two ranges as one: the rectangle that holds both (one area only).</summary>
        public Range Union(Range Arg1, Range Arg2) =>
            new Range(Arg1.Worksheet, Math.Min(Arg1.TopRow, Arg2.TopRow), Math.Min(Arg1.LeftCol, Arg2.LeftCol),
                Math.Max(Arg1.BottomRow, Arg2.BottomRow), Math.Max(Arg1.RightCol, Arg2.RightCol));

        /// <summary>Runs a VBA macro: the stand-in has no VBA, so every macro is missing, as Excel reports it.</summary>
        public dynamic Run(object Macro, params object[] Args) =>
            throw new COMException($"Cannot run the macro '{Macro}'. The macro may not be available in this workbook or all macros may be disabled.");
    }

    public partial class Workbook
    {
        /// <summary>Changes are not tracked: a workbook counts as changed unless the code says otherwise.</summary>
        public bool Saved { get; set; }
    }

    public partial class Worksheet
    {
        private CustomProperties _customProperties;

        public Tab Tab => new Tab(this);
        public bool ProtectContents => Xl.Protection.IsProtected;
        public CustomProperties CustomProperties => _customProperties ?? (_customProperties = new CustomProperties());

        public bool AutoFilterMode
        {
            get => Xl.AutoFilter.IsEnabled;
            set { if (!value && Xl.AutoFilter.IsEnabled) Xl.AutoFilter.Clear(); }
        }

        /// <summary>Protects the sheet's locked cells with the password ("" or none: without one).</summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null)
        {
            string password = Password == null || Password == Type.Missing ? "" : Password.ToString();
            if (Xl.Protection.IsProtected) Unprotect(password);
            // DrawingObjects, Contents, Scenarios and UserInterfaceOnly are ignored here. In
            // Excel, UserInterfaceOnly lets macros change a protected sheet.
            if (password.Length == 0) Xl.Protect(); else Xl.Protect(password);
        }

        /// <summary>Unprotects the sheet; a wrong password fails as in Excel.</summary>
        public void Unprotect(object Password = null)
        {
            if (!Xl.Protection.IsProtected) return;
            string password = Password == null || Password == Type.Missing ? "" : Password.ToString();
            try
            {
                if (Xl.Protection.IsPasswordProtected) Xl.Unprotect(password); else Xl.Unprotect();
            }
            catch (ArgumentException)
            {
                throw new COMException("The password you supplied is not correct. Verify that the CAPS LOCK key is off and be sure to use the correct capitalization.");
            }
        }

        /// <summary>Copies the sheet before or after a sheet (of any open workbook); the copy becomes the active sheet.</summary>
        public void Copy(object Before = null, object After = null)
        {
            var anchor = Before as Worksheet ?? After as Worksheet;
            Workbook target = anchor?.Workbook ?? Application.Workbooks.Add();
            string name = Name;
            for (int n = 2; target.Xl.Worksheets.Contains(name); n++) name = $"{Name} ({n})";
            int position = anchor == null ? 1 : Before is Worksheet b ? b.Xl.Position : anchor.Xl.Position + 1;
            var copy = Xl.CopyTo(target.Xl, name, position);
            target.Wrap(copy).Activate();
            if (anchor == null && target.Xl.Worksheets.Count > 1) target.Xl.Worksheet("Sheet1").Delete();
        }

        public dynamic Delete()
        {
            if (Workbook.Xl.Worksheets.Count == 1) throw new COMException("A workbook must contain at least one visible worksheet.");
            Xl.Delete();
            return true;
        }

        /// <summary>
        /// Replace is ignored in this stub. In Excel, passing false adds the sheet to the current
        /// selection.
        /// </summary>
        public void Select(object Replace = null) => Activate();

        public void Calculate() => Workbook.Xl.RecalculateAllFormulas();
    }

    public partial class Tab
    {
        private readonly Worksheet _sheet;
        internal Tab(Worksheet sheet) { _sheet = sheet; }

        /// <summary>The tab colour: a System.Drawing.Color or Excel's BGR integer; read as the BGR integer.</summary>
        public dynamic Color
        {
            get => _sheet.Xl.TabColor == null || !_sheet.Xl.TabColor.HasValue ? (object)false
                : System.Drawing.ColorTranslator.ToOle(_sheet.Xl.TabColor.Color);
            set
            {
                if (value is bool) return;
                _sheet.Xl.TabColor = value is System.Drawing.Color c ? XLColor.FromColor(c)
                    : XLColor.FromColor(System.Drawing.ColorTranslator.FromOle(Convert.ToInt32(value)));
            }
        }
    }

    public partial class CustomProperties : IEnumerable
    {
        private readonly List<CustomProperty> _items = new List<CustomProperty>();

        public int Count => _items.Count;

        public CustomProperty Add(string Name, object Value)
        {
            var p = new CustomProperty { Name = Name, Value = Value };
            _items.Add(p);
            return p;
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public partial class CustomProperty
    {
        public string Name { get; set; }
        public dynamic Value { get; set; }
        /// <summary>
        /// Does nothing in this stub, so the property stays in CustomProperties. Excel removes it.
        /// </summary>
        public void Delete() { }
    }

    public partial class Range
    {
        /// <summary>The defined name of this range (setting it defines the name).</summary>
        public dynamic Name
        {
            get => Worksheet.Workbook.Names.Cast<Microsoft.Office.Interop.Excel.Name>().FirstOrDefault(n =>
            {
                try { var r = n.RefersToRange; return r.Worksheet == Worksheet && r.TopRow == TopRow && r.LeftCol == LeftCol && r.BottomRow == BottomRow && r.RightCol == RightCol; }
                catch (InvalidOperationException) { return false; }
            });
            set => Worksheet.Workbook.Names.Add(value.ToString(), this);
        }

        public dynamic Locked
        {
            get => XlCell(TopRow, LeftCol).Style.Protection.Locked;
            set => Styled(s => s.Protection.Locked = Convert.ToBoolean(value));
        }

        public dynamic FormulaHidden
        {
            get => XlCell(TopRow, LeftCol).Style.Protection.Hidden;
            set => Styled(s => s.Protection.Hidden = Convert.ToBoolean(value));
        }

        public dynamic RowHeight
        {
            get => Worksheet.Xl.Row(TopRow).Height;
            set
            {
                if (BottomRow == XLHelper.MaxRowNumber) Worksheet.Xl.RowHeight = Convert.ToDouble(value);
                else Worksheet.Xl.Rows(TopRow, BottomRow).Height = Convert.ToDouble(value);
            }
        }

        public dynamic ColumnWidth
        {
            get => Worksheet.Xl.Column(LeftCol).Width;
            // Only columns up to the sheet's last used column get the width. For example,
            // Columns("A:Z") on a sheet used to column C sets A to C only, whereas Excel sets
            // every column of the range.
            set => Worksheet.Xl.Columns(LeftCol, Math.Max(LeftCol, Math.Min(RightCol, LastUsedColumn()))).Width = Convert.ToDouble(value);
        }

        /// <summary>Hidden rows (Rows/EntireRow) or columns (Columns/EntireColumn).</summary>
        public dynamic Hidden
        {
            get => Kind == RangeKind.Rows ? Worksheet.Xl.Row(TopRow).IsHidden : Worksheet.Xl.Column(LeftCol).IsHidden;
            // Like ColumnWidth, hiding stops at the last used row or column, whereas Excel hides
            // every row or column in the range.
            set
            {
                bool hide = Convert.ToBoolean(value);
                if (Kind == RangeKind.Rows)
                    foreach (var row in Worksheet.Xl.Rows(TopRow, Math.Max(TopRow, Math.Min(BottomRow, LastUsedRow())))) { if (hide) row.Hide(); else row.Unhide(); }
                else
                    foreach (var col in Worksheet.Xl.Columns(LeftCol, Math.Max(LeftCol, Math.Min(RightCol, LastUsedColumn())))) { if (hide) col.Hide(); else col.Unhide(); }
            }
        }

        public dynamic FormulaR1C1
        {
            get { var c = XlCell(TopRow, LeftCol); return c.HasFormula ? "=" + c.FormulaR1C1 : c.GetString(); }
            set
            {
                string text = value?.ToString() ?? "";
                foreach (var c in UsedPart().Cells())
                    if (text.StartsWith("=")) c.FormulaR1C1 = text.Substring(1); else SetCell(c, text);
            }
        }

        public dynamic HorizontalAlignment
        {
            // Always reads General here, whatever the cell holds, whereas Excel returns the cell's
            // alignment. When setting, any value other than center or left becomes General.
            get => XlHAlign.xlHAlignGeneral;
            set => Styled(s => s.Alignment.Horizontal = (XlHAlign)value == XlHAlign.xlHAlignCenter ? XLAlignmentHorizontalValues.Center
                : (XlHAlign)value == XlHAlign.xlHAlignLeft ? XLAlignmentHorizontalValues.Left : XLAlignmentHorizontalValues.General);
        }

        public dynamic VerticalAlignment
        {
            // Always reads center here. When setting, any value other than top becomes center,
            // whereas Excel applies the given alignment.
            get => XlVAlign.xlVAlignCenter;
            set => Styled(s => s.Alignment.Vertical = (XlVAlign)value == XlVAlign.xlVAlignTop
                ? XLAlignmentVerticalValues.Top : XLAlignmentVerticalValues.Center);
        }

        public Borders Borders => new Borders(this);

        public dynamic ClearFormats() { XlRange().Clear(XLClearOptions.AllFormats); return true; }

        /// <summary>
        /// Recalculates the whole workbook, whereas Excel's Range.Calculate calculates only the
        /// range.
        /// </summary>
        public dynamic Calculate() { Worksheet.Workbook.Xl.RecalculateAllFormulas(); return true; }

        /// <summary>Copies to the destination, or (without one) keeps the range as Excel's clipboard does.</summary>
        public dynamic Copy(object Destination = null)
        {
            if (Destination is Range target)
            {
                PasteInto(target, XlPasteType.xlPasteAll);
                return true;
            }
            Application.Copied = this;
            AppDomain.CurrentDomain.SetData("Office.Clipboard", Text2D());
            return true;
        }

        /// <summary>Moves the cells to the destination.</summary>
        public dynamic Cut(object Destination = null)
        {
            // Without a destination, this stub only copies, so a later paste leaves the source in
            // place; in Excel, pasting cut cells moves them.
            if (!(Destination is Range target)) return Copy();
            PasteInto(target, XlPasteType.xlPasteAll);
            var moved = new Range(target.Worksheet, target.TopRow, target.LeftCol, target.TopRow + BottomRow - TopRow, target.LeftCol + RightCol - LeftCol);
            // When the source and the moved area overlap, the source is left as it is, whereas
            // Excel clears the cells the move leaves behind.
            if (Intersect(moved) == null) XlRange().Clear();
            return true;
        }

        /// <summary>Puts a picture of the cells on the clipboard (the picture is described by its place and text).</summary>
        public dynamic CopyPicture(object Appearance = null, object Format = null)
        {
            AppDomain.CurrentDomain.SetData("Office.Clipboard",
                $"picture of [{Worksheet.Workbook.Name}]{Worksheet.Name}!{Address}\n{Text2D()}");
            return true;
        }

        public dynamic PasteSpecial(object Paste = null, object Operation = null, object SkipBlanks = null, object Transpose = null)
        {
            // Operation, SkipBlanks and Transpose are ignored in this stub, whereas Excel applies
            // them.
            var source = Application.Copied ?? throw new COMException("PasteSpecial method of Range class failed");
            var type = Paste == null || Paste == Type.Missing ? XlPasteType.xlPasteAll : (XlPasteType)Paste;
            source.PasteInto(this, type);
            return true;
        }

        public dynamic _PasteSpecial(object Paste = null, object Operation = null, object SkipBlanks = null, object Transpose = null) =>
            PasteSpecial(Paste, Operation, SkipBlanks, Transpose);

        /// <summary>The cells of the range that match (What "*": any non-empty cell), searching by rows or columns,
        /// forward or backward; null when none does.</summary>
        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
            object SearchDirection = null, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            string what = What?.ToString() ?? "";
            bool whole = LookAt is XlLookAt la && la == XlLookAt.xlWhole;
            bool caseSensitive = MatchCase is bool mc && mc;
            bool byColumns = SearchOrder is XlSearchOrder so && so == XlSearchOrder.xlByColumns;
            bool backward = SearchDirection is XlSearchDirection sd && sd == XlSearchDirection.xlPrevious;
            // After, LookIn, MatchByte and SearchFormat are ignored. Formula cells are always
            // matched on their formula text, and the search starts at the range's first or last
            // match instead of after the given cell, as Excel does.
            var cells = UsedPart().CellsUsed().Where(c => !c.IsEmpty() && Matches(c, what, whole, caseSensitive));
            var ordered = byColumns
                ? cells.OrderBy(c => c.Address.ColumnNumber).ThenBy(c => c.Address.RowNumber)
                : cells.OrderBy(c => c.Address.RowNumber).ThenBy(c => c.Address.ColumnNumber);
            var found = backward ? ordered.LastOrDefault() : ordered.FirstOrDefault();
            return found == null ? null : Cell(found.Address.RowNumber, found.Address.ColumnNumber);
        }

        /// <summary>The last used cell of the sheet, the visible cells (one area: the range) or the first blank cell.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            switch (Type)
            {
                case XlCellType.xlCellTypeLastCell:
                    return Cell(Math.Max(1, LastUsedRow()), Math.Max(1, LastUsedColumn()));
                case XlCellType.xlCellTypeBlanks:
                    var blank = UsedPart().Cells().FirstOrDefault(c => c.IsEmpty())
                                ?? throw new COMException("No cells were found.");
                    return Cell(blank.Address.RowNumber, blank.Address.ColumnNumber);
                default:
                    // For xlCellTypeVisible, the range comes back whole, including hidden rows,
                    // whereas Excel returns only the visible cells.
                    return this;
            }
        }

        /// <summary>Filters the range on a column (1-based): rows whose cell is not one of the values are hidden.</summary>
        public dynamic AutoFilter(object Field = null, object Criteria1 = null, object Operator = null, object Criteria2 = null,
            object VisibleDropDown = null)
        {
            var filter = UsedPart().SetAutoFilter();
            if (Field == null || Field == Type.Missing) return true;
            // Operator and Criteria2 are ignored here, so only Criteria1 is applied.
            var column = filter.Column(Convert.ToInt32(Field));
            var values = Criteria1 is IEnumerable list && !(Criteria1 is string)
                ? list.Cast<object>().Select(v => v.ToString()) : new[] { Criteria1?.ToString() ?? "" };
            foreach (var v in values) column.AddFilter(v.TrimStart('='));
            Worksheet.Xl.AutoFilter.Reapply();
            return true;
        }

        /// <summary>Sorts the rows of the range by the key's column; the first row is the header when Header is xlYes.</summary>
        public dynamic Sort(object Key1 = null, object Order1 = null, object Key2 = null, object Type = null, object Order2 = null,
            object Key3 = null, object Order3 = null, object Header = null, object OrderCustom = null, object MatchCase = null,
            object Orientation = null, object SortMethod = null, object DataOption1 = null, object DataOption2 = null,
            object DataOption3 = null)
        {
            var part = UsedPart();
            // Only Key1 and Order1 sort the rows; Key2 and Key3 are ignored, and xlGuess is
            // treated as having no header, whereas Excel guesses.
            if (Header is XlYesNoGuess h && h == XlYesNoGuess.xlYes && part.RowCount() > 1)
                part = Worksheet.Xl.Range(part.FirstRow().RowNumber() + 1, part.FirstColumn().ColumnNumber(),
                    part.LastRow().RowNumber(), part.LastColumn().ColumnNumber());
            int column = ((Range)Key1).LeftCol - part.FirstColumn().ColumnNumber() + 1;
            var order = Order1 is XlSortOrder o && o == XlSortOrder.xlDescending ? XLSortOrder.Descending : XLSortOrder.Ascending;
            part.Sort(column, order);
            return true;
        }

        // ── helpers ──────────────────────────────────────────────

        internal Range Intersect(Range other) => Application.Intersect(this, other);

        private int LastUsedRow() => Worksheet.Xl.LastRowUsed(XLCellsUsedOptions.All)?.RowNumber() ?? 0;

        private int LastUsedColumn() => Worksheet.Xl.LastColumnUsed(XLCellsUsedOptions.All)?.ColumnNumber() ?? 0;

        /// <summary>The range cut to the sheet's used rows and columns (whole rows/columns/sheets made small).</summary>
        internal IXLRange UsedPart()
        {
            int bottom = BottomRow == XLHelper.MaxRowNumber ? Math.Max(TopRow, LastUsedRow()) : BottomRow;
            int right = RightCol == XLHelper.MaxColumnNumber ? Math.Max(LeftCol, LastUsedColumn()) : RightCol;
            return Worksheet.Xl.Range(TopRow, LeftCol, bottom, right);
        }

        /// <summary>Sets a style on the range; whole columns, rows or the sheet are styled as such.</summary>
        private void Styled(Action<IXLStyle> set)
        {
            bool allRows = TopRow == 1 && BottomRow == XLHelper.MaxRowNumber, allColumns = LeftCol == 1 && RightCol == XLHelper.MaxColumnNumber;
            if (allRows && allColumns)
            {
                set(Worksheet.Xl.Style);
                foreach (var c in Worksheet.Xl.CellsUsed(XLCellsUsedOptions.All)) set(c.Style);
            }
            else if (allRows) set(Worksheet.Xl.Columns(LeftCol, RightCol).Style);
            else if (allColumns) set(Worksheet.Xl.Rows(TopRow, BottomRow).Style);
            else set(XlRange().Style);
        }

        private static bool Matches(IXLCell cell, string what, bool whole, bool caseSensitive)
        {
            if (what == "*") return true;
            string text = cell.HasFormula ? "=" + cell.FormulaA1 : cell.GetFormattedString();
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return whole ? string.Equals(text, what, cmp) : text.IndexOf(what, cmp) >= 0;
        }

        /// <summary>The cells' text, a row a line, tab between cells (Excel's text clipboard format).</summary>
        private string Text2D()
        {
            var part = UsedPart();
            var text = new StringBuilder();
            foreach (var row in part.Rows())
                text.AppendLine(string.Join("\t", row.Cells().Select(c => c.GetFormattedString())));
            return text.ToString();
        }

        /// <summary>Pastes this range into the target, repeated over a target that is a multiple of it, as Excel does.</summary>
        private void PasteInto(Range target, XlPasteType type)
        {
            var source = UsedPart();
            int rows = source.RowCount(), cols = source.ColumnCount();
            int targetRows = target.BottomRow - target.TopRow + 1, targetCols = target.RightCol - target.LeftCol + 1;
            int outRows = targetRows > rows && targetRows % rows == 0 && target.BottomRow != XLHelper.MaxRowNumber ? targetRows : rows;
            int outCols = targetCols > cols && targetCols % cols == 0 && target.RightCol != XLHelper.MaxColumnNumber ? targetCols : cols;
            var sheet = target.Worksheet.Xl;
            if (type == XlPasteType.xlPasteColumnWidths)
            {
                for (int c = 0; c < outCols; c++)
                    sheet.Column(target.LeftCol + c).Width = Worksheet.Xl.Column(source.FirstColumn().ColumnNumber() + c % cols).Width;
                return;
            }
            for (int r = 0; r < outRows; r++)
                for (int c = 0; c < outCols; c++)
                {
                    var from = source.Cell(r % rows + 1, c % cols + 1);
                    var to = sheet.Cell(target.TopRow + r, target.LeftCol + c);
                    switch (type)
                    {
                        case XlPasteType.xlPasteValues:
                            to.Value = from.IsEmpty() ? Blank.Value : from.Value;
                            break;
                        case XlPasteType.xlPasteFormats:
                            to.Style = from.Style;
                            break;
                        case XlPasteType.xlPasteFormulas:
                            if (from.HasFormula) to.CopyFrom(from); else to.Value = from.IsEmpty() ? Blank.Value : from.Value;
                            break;
                        default:
                            to.CopyFrom(from);
                            break;
                    }
                }
        }
    }

    public partial class Borders
    {
        private readonly Range _range;
        internal Borders(Range range) { _range = range; }

        /// <summary>The colour of all borders of the cells (Excel's BGR integer); setting it draws thin borders.</summary>
        public dynamic Color
        {
            // Always reads 0 in this stub, whereas Excel returns the border colour.
            get => 0;
            set
            {
                var color = XLColor.FromColor(System.Drawing.ColorTranslator.FromOle(Convert.ToInt32(value)));
                var border = _range.UsedPart().Style.Border;
                border.OutsideBorder = XLBorderStyleValues.Thin; border.InsideBorder = XLBorderStyleValues.Thin;
                border.OutsideBorderColor = color; border.InsideBorderColor = color;
            }
        }

        public Border this[XlBordersIndex Index] => new Border(_range, Index);
    }

    public partial class Border
    {
        private readonly Range _range;
        private readonly XlBordersIndex _index;
        internal Border(Range range, XlBordersIndex index) { _range = range; _index = index; }

        public dynamic LineStyle
        {
            get => XlLineStyle.xlContinuous;
            // The index and the given style are ignored; every set draws a thin top border,
            // whereas Excel styles the indexed edge as given. Weight below behaves the same way.
            set => _range.UsedPart().Style.Border.TopBorder = XLBorderStyleValues.Thin;
        }

        public dynamic Weight
        {
            get => XlBorderWeight.xlThin;
            set => _range.UsedPart().Style.Border.TopBorder = XLBorderStyleValues.Thin;
        }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Worksheet
    {
        string Name { get; set; }
        RangeGetter Range { get; }
        Range Rows { get; }
        bool AutoFilterMode { get; set; }
        void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null);
        void Unprotect(object Password = null);
    }

    public partial class Worksheet
    {
        public Range get_Range(object Cell1, object Cell2 = null) => Range[Cell1, Cell2];
    }

    public partial class Application
    {
        private Window _window;
        public Window ActiveWindow => _window ?? (_window = new Window(this));
    }

    /// <summary>The window of the active sheet: split and frozen panes are the sheet's (ClosedXML SheetView).</summary>
    public partial class Window
    {
        private readonly Application _app;
        internal Window(Application app) { _app = app; }

        private IXLSheetView View => ((Worksheet)_app.ActiveSheet).Xl.SheetView;

        /// <summary>
        /// Unlike Excel, setting these does not split the window; they are used only when
        /// FreezePanes is set to true.
        /// </summary>
        public int SplitRow { get; set; }
        public int SplitColumn { get; set; }

        public bool FreezePanes
        {
            get => View.SplitRow > 0 || View.SplitColumn > 0;
            set { if (value) View.Freeze(SplitRow, SplitColumn); else View.Freeze(0, 0); }
        }
    }

    public partial class Range
    {
        /// <summary>
        /// Same as NumberFormat here; Excel gives the format in the user's language.
        /// </summary>
        public dynamic NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }

        /// <summary>Value as a late-bound caller may spell it: COM's IDispatch finds members whatever their case.</summary>
        public dynamic value { get => Value; set => Value = value; }

        public dynamic IndentLevel
        {
            get => XlCell(TopRow, LeftCol).Style.Alignment.Indent;
            set => XlRange().Style.Alignment.Indent = Convert.ToInt32(value);
        }

        /// <summary>
        /// Across is ignored, so the range merges into one cell, whereas Excel merges each row
        /// separately when Across is true.
        /// </summary>
        public dynamic Merge(object Across = null) { XlRange().Merge(); return true; }
    }

    public partial class Border
    {
        public dynamic Color
        {
            get => 0;
            // Sets the top border colour whatever the index, whereas Excel colours the indexed
            // edge.
            set => _range.UsedPart().Style.Border.TopBorderColor =
                XLColor.FromColor(System.Drawing.ColorTranslator.FromOle(Convert.ToInt32(value)));
        }
    }

    public partial class ChartObject
    {
        /// <summary>Puts a picture of the chart on the clipboard (the picture is described by the chart's name and series).</summary>
        public dynamic CopyPicture(object Appearance = null, object Format = null)
        {
            var series = new StringBuilder();
            foreach (Series s in (IEnumerable)Chart.SeriesCollection()) series.AppendLine("series " + s.Name);
            AppDomain.CurrentDomain.SetData("Office.Clipboard", $"picture of chart {Name} on {Parent.Name}\n{series}");
            return true;
        }
    }
}
