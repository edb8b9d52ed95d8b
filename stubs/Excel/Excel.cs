// Stand-in for Excel interop (Microsoft.Office.Interop.Excel, the host application): the types, members and enums
// that the project calls, as partial classes so each part adds its members in its own file. Cells are kept in a
// ClosedXML workbook, so real .xlsx files open and save. Value2/Value of a multi-cell range are 1-based object[,]
// like Excel's; members that Office types `object` and the code uses late-bound return dynamic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }

    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }

    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }

    public partial class Application
    {
        public Application() { Workbooks = new Workbooks(this); }

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook => Workbooks.Active;
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        /// <summary>Application.Range[...]: a range on the active sheet; Range[cell1, cell2] of two ranges on theirs.</summary>
        public RangeGetter Range => new RangeGetter((a, b) => ((Worksheet)ActiveSheet).Range[a, b]);
    }

    public partial class Workbooks : IEnumerable
    {
        private readonly List<Workbook> _items = new List<Workbook>();
        internal Workbook Active;

        internal Workbooks(Application app) { Application = app; }

        public Application Application { get; }
        public int Count => _items.Count;
        public Workbook this[object index] => index is string name
            ? _items.First(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
            : _items[Convert.ToInt32(index) - 1];

        /// <summary>
        /// Template is ignored, so the new workbook always has the one sheet Sheet1, where Excel
        /// would base the workbook on the given file or sheet type.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            var xl = new XLWorkbook();
            xl.AddWorksheet("Sheet1");
            return Register(new Workbook(this, xl, null));
        }

        /// <summary>
        /// Only Filename is used: ReadOnly, Password, UpdateLinks and the other options are
        /// ignored, where Excel applies them, and the file is read by ClosedXML rather than by
        /// Excel.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
            object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
            object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string path = System.IO.Path.GetFullPath(Filename);
            return Register(new Workbook(this, new XLWorkbook(path), path));
        }

        private Workbook Register(Workbook wb)
        {
            _items.Add(wb);
            Active = wb;
            return wb;
        }

        internal void Remove(Workbook wb)
        {
            _items.Remove(wb);
            if (Active == wb) Active = _items.LastOrDefault();
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public partial class Workbook
    {
        private readonly Dictionary<IXLWorksheet, Worksheet> _sheets = new Dictionary<IXLWorksheet, Worksheet>();
        private Worksheet _active;

        internal Workbook(Workbooks owner, XLWorkbook xl, string path)
        {
            Owner = owner;
            Xl = xl;
            FullName = path ?? "Book" + (owner.Count + 1);
        }

        internal Workbooks Owner { get; }
        /// <summary>The ClosedXML workbook that holds the cells.</summary>
        public XLWorkbook Xl { get; }
        public Application Application => Owner.Application;
        public string FullName { get; private set; }
        public string Name => System.IO.Path.GetFileName(FullName);
        public string Path => System.IO.Path.GetDirectoryName(FullName) ?? "";
        public Sheets Worksheets => new Sheets(this);
        public Sheets Sheets => new Sheets(this, withCharts: true);   // as Excel's: the worksheets, then the chart sheets

        public dynamic ActiveSheet
        {
            get
            {
                if (_active == null || !Xl.Worksheets.Contains(_active.Xl.Name))
                    _active = Wrap(Xl.Worksheets.First());
                return _active;
            }
        }

        internal void SetActive(Worksheet ws) { _active = ws; Owner.Active = this; }

        internal Worksheet Wrap(IXLWorksheet ws)
        {
            if (!_sheets.TryGetValue(ws, out var w)) _sheets[ws] = w = new Worksheet(this, ws);
            return w;
        }

        public void Activate() => Owner.Active = this;

        public void Save()
        {
            if (System.IO.Path.IsPathRooted(FullName)) Xl.SaveAs(FullName);
            else SaveAs(System.IO.Path.GetFullPath(FullName + ".xlsx"));
        }

        /// <summary>
        /// FileFormat, Password and the other options are ignored, so ClosedXML writes an Open XML
        /// workbook whatever FileFormat asks for, where Excel would convert to that format.
        /// </summary>
        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null,
            object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null,
            object AccessMode = null, object ConflictResolution = null, object AddToMru = null,
            object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            FullName = System.IO.Path.GetFullPath(Filename.ToString());
            Xl.SaveAs(FullName);
        }

        /// <summary>
        /// Here Filename alone saves under that name, and a missing SaveChanges closes without
        /// saving or asking; Excel uses Filename only when changes are saved, and asks the user
        /// when SaveChanges is omitted and the book has changes.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (Filename != null && Filename != Type.Missing) SaveAs(Filename);
            else if (SaveChanges is bool save && save) Save();
            Owner.Remove(this);
        }
    }

    public partial class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        private readonly bool _withCharts;

        internal Sheets(Workbook wb, bool withCharts = false) { _wb = wb; _withCharts = withCharts; }

        public int Count => _wb.Xl.Worksheets.Count + (_withCharts ? _wb.Charts.Count : 0);

        public dynamic this[object index]
        {
            get
            {
                int n = _wb.Xl.Worksheets.Count;
                if (index is string name)
                    return _withCharts && !_wb.Xl.Worksheets.Contains(name)
                        ? _wb.Charts.Cast<Chart>().First(c => c.Name == name) : (object)_wb.Wrap(_wb.Xl.Worksheet(name));
                int i = Convert.ToInt32(index);
                return _withCharts && i > n ? _wb.Charts.Cast<object>().ElementAt(i - n - 1) : _wb.Wrap(_wb.Xl.Worksheet(i));
            }
        }

        /// <summary>
        /// Count and Type are ignored, so exactly one worksheet is added; with neither Before nor
        /// After it goes first, whereas Excel inserts it before the active sheet.
        /// </summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int n = _wb.Xl.Worksheets.Count + 1;
            while (_wb.Xl.Worksheets.Contains("Sheet" + n)) n++;
            int position = Before is Worksheet b ? b.Xl.Position
                : After is Worksheet a ? a.Xl.Position + 1 : 1;
            var ws = _wb.Wrap(_wb.Xl.Worksheets.Add("Sheet" + n, position));
            _wb.SetActive(ws);
            return ws;
        }

        public IEnumerator GetEnumerator() =>
            _wb.Xl.Worksheets.OrderBy(w => w.Position).Select(w => (object)_wb.Wrap(w))
                .Concat(_withCharts ? _wb.Charts.Cast<object>() : Enumerable.Empty<object>()).ToList().GetEnumerator();
    }

    public partial class Worksheet
    {
        internal Worksheet(Workbook wb, IXLWorksheet xl) { Workbook = wb; Xl = xl; }

        internal Workbook Workbook { get; }
        /// <summary>The ClosedXML worksheet that holds the cells.</summary>
        public IXLWorksheet Xl { get; }
        public dynamic Parent => Workbook;
        public Application Application => Workbook.Application;
        public int Index => Xl.Position;

        public string Name { get => Xl.Name; set => Xl.Name = value; }

        public XlSheetVisibility Visible
        {
            get => Xl.Visibility == XLWorksheetVisibility.Visible ? XlSheetVisibility.xlSheetVisible
                : Xl.Visibility == XLWorksheetVisibility.Hidden ? XlSheetVisibility.xlSheetHidden
                : XlSheetVisibility.xlSheetVeryHidden;
            set => Xl.Visibility = value == XlSheetVisibility.xlSheetVisible ? XLWorksheetVisibility.Visible
                : value == XlSheetVisibility.xlSheetHidden ? XLWorksheetVisibility.Hidden
                : XLWorksheetVisibility.VeryHidden;
        }

        /// <summary>All cells of the sheet; Cells[r, c] is one cell.</summary>
        public Range Cells => new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);
        public Range Rows => new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber, RangeKind.Rows);
        public Range Columns => new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber, RangeKind.Columns);
        /// <summary>Range["A1"], Range["A1:B2"], Range["A1", "B2"], Range[cell1, cell2].</summary>
        public RangeGetter Range => new RangeGetter((a, b) => Cells.Span(a, b));

        public Range UsedRange
        {
            get
            {
                var used = Xl.RangeUsed();
                if (used == null) return new Range(this, 1, 1, 1, 1);
                return new Range(this, used.FirstRow().RowNumber(), used.FirstColumn().ColumnNumber(),
                    used.LastRow().RowNumber(), used.LastColumn().ColumnNumber());
            }
        }

        public ListObjects ListObjects => new ListObjects(this);

        public void Activate() => Workbook.SetActive(this);
    }

    /// <summary>The indexed properties Range[...] of Worksheet and Application.</summary>
    public sealed class RangeGetter
    {
        private readonly Func<object, object, Range> _get;
        internal RangeGetter(Func<object, object, Range> get) { _get = get; }
        public Range this[object Cell1, object Cell2 = null] => _get(Cell1, Cell2);
    }

    public enum RangeKind { Cells, Rows, Columns }

    public partial class Range : IEnumerable
    {
        public Range(Worksheet sheet, int top, int left, int bottom, int right, RangeKind kind = RangeKind.Cells)
        {
            Worksheet = sheet;
            TopRow = top; LeftCol = left; BottomRow = bottom; RightCol = right;
            Kind = kind;
        }

        public Worksheet Worksheet { get; }
        public dynamic Parent => Worksheet;
        public Application Application => Worksheet.Application;
        internal int TopRow, LeftCol, BottomRow, RightCol;
        internal RangeKind Kind;

        public int Row => TopRow;
        public int Column => LeftCol;
        public Range Cells => new Range(Worksheet, TopRow, LeftCol, BottomRow, RightCol);
        public Range Rows => new Range(Worksheet, TopRow, LeftCol, BottomRow, RightCol, RangeKind.Rows);
        public Range Columns => new Range(Worksheet, TopRow, LeftCol, BottomRow, RightCol, RangeKind.Columns);
        public Range EntireRow => new Range(Worksheet, TopRow, 1, BottomRow, XLHelper.MaxColumnNumber, RangeKind.Rows);
        public Range EntireColumn => new Range(Worksheet, 1, LeftCol, XLHelper.MaxRowNumber, RightCol, RangeKind.Columns);

        public int Count => Kind == RangeKind.Rows ? BottomRow - TopRow + 1
            : Kind == RangeKind.Columns ? RightCol - LeftCol + 1
            : (BottomRow - TopRow + 1) * (RightCol - LeftCol + 1);

        /// <summary>Cells[r, c] (relative, 1-based), Rows[i], Columns[i], or the i-th cell.</summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                if (RowIndex is string address) return Span(address, null);
                int i = Convert.ToInt32(RowIndex);
                bool noColumn = ColumnIndex == null || ColumnIndex == Type.Missing;
                if (Kind == RangeKind.Rows && noColumn)
                    return new Range(Worksheet, TopRow + i - 1, LeftCol, TopRow + i - 1, RightCol, RangeKind.Rows);
                if (Kind == RangeKind.Columns && noColumn)
                    return new Range(Worksheet, TopRow, LeftCol + i - 1, BottomRow, LeftCol + i - 1, RangeKind.Columns);
                if (noColumn)
                {
                    int width = RightCol - LeftCol + 1;
                    return Cell(TopRow + (i - 1) / width, LeftCol + (i - 1) % width);
                }
                return Cell(TopRow + i - 1, LeftCol + Convert.ToInt32(ColumnIndex) - 1);
            }
            // Cells[r, c] = value sets the cell's value, as Excel's default property does
            set => ((Range)this[RowIndex, ColumnIndex]).Value = value;
        }

        public RangeGetter Offset => new RangeGetter((r, c) => new Range(Worksheet,
            TopRow + ToInt(r), LeftCol + ToInt(c), BottomRow + ToInt(r), RightCol + ToInt(c)));

        public RangeGetter Resize => new RangeGetter((r, c) => new Range(Worksheet, TopRow, LeftCol,
            IsMissing(r) ? BottomRow : TopRow + ToInt(r) - 1, IsMissing(c) ? RightCol : LeftCol + ToInt(c) - 1));

        public RangeAddress Address => new RangeAddress(this);

        public dynamic Value2 { get => Read(false); set => Write(value); }
        public dynamic Value { get => Read(true); set => Write(value); }

        /// <summary>The formula of the first cell ("=..."), else its value as text.</summary>
        public dynamic Formula
        {
            get { var c = XlCell(TopRow, LeftCol); return c.HasFormula ? "=" + c.FormulaA1 : c.GetString(); }
            set => Write(value);
        }

        /// <summary>The displayed text of the first cell.</summary>
        public dynamic Text => XlCell(TopRow, LeftCol).GetFormattedString();

        public dynamic NumberFormat
        {
            // Gives the format of the top-left cell only, where Excel returns null when the cells
            // of the range differ in format.
            get => FormatOf(XlCell(TopRow, LeftCol));
            set { foreach (var c in XlRange().Cells()) c.Style.NumberFormat.Format = value?.ToString(); }
        }

        public dynamic ClearContents() { XlRange().Clear(XLClearOptions.Contents); return true; }
        public dynamic Clear() { XlRange().Clear(); return true; }

        /// <summary>Deletes whole rows/columns, or the cells shifting the rest up or left.</summary>
        public dynamic Delete(object Shift = null)
        {
            // With no Shift, a partial range always shifts cells up here, while Excel picks the
            // direction from the shape of the range.
            if (LeftCol == 1 && RightCol == XLHelper.MaxColumnNumber) Worksheet.Xl.Rows(TopRow, BottomRow).Delete();
            else if (TopRow == 1 && BottomRow == XLHelper.MaxRowNumber) Worksheet.Xl.Columns(LeftCol, RightCol).Delete();
            else XlRange().Delete(Shift is XlDeleteShiftDirection d && d == XlDeleteShiftDirection.xlShiftToLeft
                ? XLShiftDeletedCells.ShiftCellsLeft : XLShiftDeletedCells.ShiftCellsUp);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            var parts = new List<object>();
            if (Kind == RangeKind.Rows)
                for (int r = TopRow; r <= BottomRow; r++) parts.Add(new Range(Worksheet, r, LeftCol, r, RightCol, RangeKind.Rows));
            else if (Kind == RangeKind.Columns)
                for (int c = LeftCol; c <= RightCol; c++) parts.Add(new Range(Worksheet, TopRow, c, BottomRow, c, RangeKind.Columns));
            else
                for (int r = TopRow; r <= BottomRow; r++)
                    for (int c = LeftCol; c <= RightCol; c++) parts.Add(Cell(r, c));
            return parts.GetEnumerator();
        }

        // ── helpers ──────────────────────────────────────────────

        internal Range Cell(int row, int col) => new Range(Worksheet, row, col, row, col);

        internal IXLCell XlCell(int row, int col) => Worksheet.Xl.Cell(row, col);

        internal IXLRange XlRange() => Worksheet.Xl.Range(TopRow, LeftCol, BottomRow, RightCol);

        /// <summary>The range between two corners (addresses or ranges), or one address, relative to this range.</summary>
        internal Range Span(object a, object b)
        {
            Range first = a is Range ra ? ra : Parse(a.ToString());
            if (IsMissing(b)) return first;
            Range second = b is Range rb ? rb : Parse(b.ToString());
            return new Range(first.Worksheet, Math.Min(first.TopRow, second.TopRow), Math.Min(first.LeftCol, second.LeftCol),
                Math.Max(first.BottomRow, second.BottomRow), Math.Max(first.RightCol, second.RightCol));
        }

        private Range Parse(string address)
        {
            var named = Worksheet.Workbook.Names.Cast<Microsoft.Office.Interop.Excel.Name>()
                .FirstOrDefault(n => string.Equals(n.Name, address, StringComparison.OrdinalIgnoreCase));
            if (named != null) return named.RefersToRange;
            address = address.Replace("$", "");
            int bang = address.LastIndexOf('!');
            Worksheet sheet = Worksheet;
            if (bang >= 0)
            {
                string name = address.Substring(0, bang);
                if (name.StartsWith("'") != name.EndsWith("'")) throw new ArgumentException("Bad sheet reference: " + name);  // as Excel refuses Sales'!A1
                sheet = Worksheet.Workbook.Wrap(Worksheet.Workbook.Xl.Worksheet(name.Trim('\'')));
                address = address.Substring(bang + 1);
            }
            var parts = address.Split(':');
            var a = ParseCell(parts[0]);
            var b = parts.Length > 1 ? ParseCell(parts[1]) : a;
            int rowBase = bang >= 0 ? 1 : TopRow, colBase = bang >= 0 ? 1 : LeftCol;
            int top = a.row == 0 ? 1 : a.row, bottom = b.row == 0 ? XLHelper.MaxRowNumber : b.row;
            int left = a.col == 0 ? 1 : a.col, right = b.col == 0 ? XLHelper.MaxColumnNumber : b.col;
            return new Range(sheet, rowBase + top - 1, colBase + left - 1, rowBase + bottom - 1, colBase + right - 1);
        }

        private static (int row, int col) ParseCell(string s)
        {
            var m = Regex.Match(s.Trim(), @"^([A-Za-z]*)(\d*)$");
            if (!m.Success) throw new ArgumentException("Bad cell address: " + s);
            int col = m.Groups[1].Value.Length == 0 ? 0 : XLHelper.GetColumnNumberFromLetter(m.Groups[1].Value);
            int row = m.Groups[2].Value.Length == 0 ? 0 : int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            return (row, col);
        }

        private static bool IsMissing(object o) => o == null || o == Type.Missing;

        private static int ToInt(object o) => IsMissing(o) ? 0 : Convert.ToInt32(o);

        private object Read(bool typed)
        {
            if (TopRow == BottomRow && LeftCol == RightCol) return CellValue(XlCell(TopRow, LeftCol), typed);
            // A range that runs to the sheet's last row or column is cut back to the last used
            // one, so Cells.Value2 gives a small array where Excel returns the full size; for
            // example, columns A:B with data down to row 3 give a 3 by 2 array.
            int bottom = Math.Min(BottomRow, Math.Max(TopRow, Worksheet.Xl.LastRowUsed()?.RowNumber() ?? TopRow));
            int right = Math.Min(RightCol, Math.Max(LeftCol, Worksheet.Xl.LastColumnUsed()?.ColumnNumber() ?? LeftCol));
            int rows = BottomRow == XLHelper.MaxRowNumber ? bottom - TopRow + 1 : BottomRow - TopRow + 1;
            int cols = RightCol == XLHelper.MaxColumnNumber ? right - LeftCol + 1 : RightCol - LeftCol + 1;
            var data = (object[,])Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                {
                    var cell = Worksheet.Xl.Cell(TopRow + r - 1, LeftCol + c - 1);
                    if (!cell.IsEmpty()) data[r, c] = CellValue(cell, typed);
                }
            return data;
        }

        private static object CellValue(IXLCell cell, bool typed)
        {
            XLCellValue v;
            try { v = cell.Value; }
            catch { v = cell.CachedValue; }
            switch (v.Type)
            {
                case XLDataType.Blank: return null;
                case XLDataType.Boolean: return v.GetBoolean();
                case XLDataType.Number: return v.GetNumber();
                case XLDataType.Text: return v.GetText();
                // Value differs from Value2 here only for dates; currency-formatted numbers still
                // come back as double, where Excel's Value gives decimal.
                case XLDataType.DateTime: return typed ? (object)v.GetDateTime() : v.GetDateTime().ToOADate();
                case XLDataType.TimeSpan: return v.GetTimeSpan().TotalDays;
                default: return ErrorCode(v.GetError());
            }
        }

        // Excel hands cell errors to COM callers as these Int32 codes (CVErr values).
        private static int ErrorCode(XLError e)
        {
            switch (e)
            {
                case XLError.NullValue: return -2146826288;
                case XLError.DivisionByZero: return -2146826281;
                case XLError.IncompatibleValue: return -2146826273;
                case XLError.CellReference: return -2146826265;
                case XLError.NameNotRecognized: return -2146826259;
                case XLError.NumberInvalid: return -2146826252;
                default: return -2146826246;
            }
        }

        private void Write(object value)
        {
            if (value is object[,] data)
            {
                int r0 = data.GetLowerBound(0), c0 = data.GetLowerBound(1);
                // An array larger than the range is clipped; a smaller one leaves the extra cells
                // unchanged, where Excel fills them with #N/A.
                int rows = Math.Min(data.GetLength(0), BottomRow - TopRow + 1), cols = Math.Min(data.GetLength(1), RightCol - LeftCol + 1);
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++) SetCell(XlCell(TopRow + r, LeftCol + c), data[r0 + r, c0 + c]);
                return;
            }
            if (value is Range other) value = other.Value2;
            for (int r = TopRow; r <= BottomRow; r++)
                for (int c = LeftCol; c <= RightCol; c++) SetCell(XlCell(r, c), value);
        }

        /// <summary>Stores a value as Excel does when a value is assigned: "=..." is a formula, numeric text a number.</summary>
        internal static void SetCell(IXLCell cell, object value)
        {
            switch (value)
            {
                case null: cell.Value = Blank.Value; break;
                case string s when s.Length == 0: cell.Value = Blank.Value; break;   // "" leaves the cell empty
                case string s when s.StartsWith("=") && s.Length > 1: cell.FormulaA1 = s.Substring(1); break;
                case string s when s.StartsWith("'"): cell.Value = s.Substring(1); break;
                case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var d): cell.Value = d; break;
                case string s: cell.Value = s; break;
                case bool b: cell.Value = b; break;
                case DateTime dt: cell.Value = dt; break;
                case TimeSpan ts: cell.Value = ts; break;
                case DBNull _: cell.Value = Blank.Value; break;
                case IConvertible n when n.GetTypeCode() >= TypeCode.SByte && n.GetTypeCode() <= TypeCode.Decimal:
                    cell.Value = Convert.ToDouble(n, CultureInfo.InvariantCulture); break;
                default: cell.Value = value.ToString(); break;
            }
        }

        private static string FormatOf(IXLCell cell)
        {
            var nf = cell.Style.NumberFormat;
            if (!string.IsNullOrEmpty(nf.Format)) return nf.Format;
            switch (nf.NumberFormatId)
            {
                case 14: return "m/d/yyyy";
                case 15: return "d-mmm-yy";
                case 16: return "d-mmm";
                case 17: return "mmm-yy";
                case 18: return "h:mm AM/PM";
                case 19: return "h:mm:ss AM/PM";
                case 20: return "h:mm";
                case 21: return "h:mm:ss";
                case 22: return "m/d/yyyy h:mm";
                default: return cell.DataType == XLDataType.DateTime ? "m/d/yyyy" : "General";
            }
        }

        internal string A1(bool rowAbsolute, bool colAbsolute)
        {
            string Cell(int r, int c) => (colAbsolute ? "$" : "") + XLHelper.GetColumnLetterFromNumber(c)
                + (rowAbsolute ? "$" : "") + r;
            string R(int r) => (rowAbsolute ? "$" : "") + r;
            string C(int c) => (colAbsolute ? "$" : "") + XLHelper.GetColumnLetterFromNumber(c);
            if (LeftCol == 1 && RightCol == XLHelper.MaxColumnNumber) return R(TopRow) + ":" + R(BottomRow);
            if (TopRow == 1 && BottomRow == XLHelper.MaxRowNumber) return C(LeftCol) + ":" + C(RightCol);
            return TopRow == BottomRow && LeftCol == RightCol ? Cell(TopRow, LeftCol) : Cell(TopRow, LeftCol) + ":" + Cell(BottomRow, RightCol);
        }
    }

    /// <summary>Range.Address: "$A$1" as text, or Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External].</summary>
    public sealed class RangeAddress
    {
        private readonly Range _range;
        internal RangeAddress(Range range) { _range = range; }

        public string this[object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null,
            object External = null, object RelativeTo = null]
        {
            get
            {
                // ReferenceStyle and RelativeTo are ignored, so the text is always in A1 style,
                // even when Excel would give R1C1.
                string a = _range.A1(!(RowAbsolute is bool r) || r, !(ColumnAbsolute is bool c) || c);
                return External is bool e && e ? $"[{_range.Worksheet.Workbook.Name}]{_range.Worksheet.Name}!{a}" : a;
            }
        }

        public override string ToString() => this[null];
        public override bool Equals(object obj) => obj != null && ToString() == obj.ToString();   // compares as Excel's string does
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator string(RangeAddress a) => a?.ToString();
    }

    public partial class ListObjects : IEnumerable
    {
        private readonly Worksheet _sheet;
        internal ListObjects(Worksheet sheet) { _sheet = sheet; }

        public int Count => _sheet.Xl.Tables.Count();

        public IEnumerator GetEnumerator() =>
            _sheet.Xl.Tables.Select(t => (object)new ListObject(_sheet, t)).ToList().GetEnumerator();
    }

    public partial class ListObject
    {
        internal ListObject(Worksheet sheet, IXLTable table) { Parent = sheet; Table = table; }

        internal IXLTable Table { get; }
        public Worksheet Parent { get; }
        public string Name { get => Table.Name; set => Table.Name = value; }

        public Range Range => new Range(Parent, Table.RangeAddress.FirstAddress.RowNumber,
            Table.RangeAddress.FirstAddress.ColumnNumber, Table.RangeAddress.LastAddress.RowNumber,
            Table.RangeAddress.LastAddress.ColumnNumber);
    }
}
