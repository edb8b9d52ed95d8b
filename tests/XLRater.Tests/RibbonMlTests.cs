/*
 * Each test writes a small table from A1 into the first sheet of the shared add-in session
 * workbook, selects a cell, and calls one Ribbon column helper. It then checks that only the
 * selected cell's column changed below the header. The last test parses the ribbon XML and checks
 * that every button's onAction resolves to a public instance method on Ribbon that takes
 * IRibbonControl.
 */
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using XLRater;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace XLRater.Tests
{
    /// <summary>Issue 8: the ML ribbon's jobs that run here (column helpers on the selected column), behind the
    /// licence check, and the ribbon XML's callbacks.</summary>
    [Collection("XLRater add-in")]
    public class RibbonMlTests : AddInSession
    {
        private readonly Excel.Worksheet _sheet;

        public RibbonMlTests()
        {
            _sheet = _wb.Worksheets[1];
        }

        /// <summary>Two columns of data; the active cell sits in the second, the one the helper must change.</summary>
        private void Data(object[,] cells, string activeCell)
        {
            // Resize sizes the target to the array's rows and columns, so the whole block lands
            // starting at A1.
            _sheet.Range["A1"].Resize[cells.GetLength(0), cells.GetLength(1)].Value2 = cells;
            // The helpers choose their column from this selection.
            _sheet.Range[activeCell].Select();
        }

        /// <summary>
        /// Value2 of a multi-cell range is a 2-D array; Cast flattens it row by row.
        /// </summary>
        private object[] Column(string address) =>
            ((object[,])_sheet.Range[address].Value2).Cast<object>().ToArray();

        [Fact]
        public void BinaryEncode_RewritesTheSelectedColumnsYesNoAsOneZero()
        {
            // Yes, Y and TRUE are expected to become 1, while No and a lower-case n become 0.
            Data(new object[,] { { "Paid", "Member" }, { "Yes", "Y" }, { "No", "n" }, { "Yes", "TRUE" } }, "B3");

            new Ribbon().BinaryEncode();

            Assert.Equal(new object[] { 1.0, 0.0, 1.0 }, Column("B2:B4"));
            Assert.Equal(new object[] { "Yes", "No", "Yes" }, Column("A2:A4"));

            _sheet.Range["A1:B4"].Clear();
            Data(new object[,] { { "Paid" }, { "Yes" }, { "No" } }, "A2");
            new Ribbon().BinaryEncode();
            Assert.Equal(new object[] { 1.0, 0.0 }, Column("A2:A3"));
        }

        [Fact]
        public void CleanText_TrimsAndProperCasesTheSelectedColumn()
        {
            // B1 is the header cell, yet column B still changes; the expected "Alice smith" shows
            // trimming, a capital first letter and the rest lower-cased.
            Data(new object[,] { { "Code", "Name" }, { "aB", "  aLICE smith " }, { "cD", "BOB" } }, "B1");

            new Ribbon().CleanText();

            Assert.Equal(new object[] { "Alice smith", "Bob" }, Column("B2:B3"));
            Assert.Equal(new object[] { "aB", "cD" }, Column("A2:A3"));
        }

        [Fact]
        public void FillMissing_FillsTheSelectedColumnsBlanksWithItsMostFrequentValue()
        {
            // Oslo appears twice and Rome once, so the blank B3 gets Oslo, while the blank A3 in
            // the other column stays empty.
            Data(new object[,] { { "Id", "City" }, { 1, "Rome" }, { null, null }, { 3, "Oslo" }, { 4, "Oslo" } }, "B2");

            new Ribbon().FillMissing();

            Assert.Equal(new object[] { "Rome", "Oslo", "Oslo", "Oslo" }, Column("B2:B5"));
            Assert.Null(_sheet.Range["A3"].Value2);

            _sheet.Range["A1:B5"].Clear();
            Data(new object[,] { { "City" }, { "Rome" }, { null }, { "Rome" } }, "A2");
            new Ribbon().FillMissing();
            Assert.Equal(new object[] { "Rome", "Rome", "Rome" }, Column("A2:A4"));
        }

        [Fact]
        public void EveryRibbonButton_HasItsOnActionCallbackOnTheRibbon()
        {
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
            var buttons = XDocument.Parse(new Ribbon().GetCustomUI("Microsoft.Excel.Workbook"))
                .Descendants(ns + "button").ToList();

            Assert.NotEmpty(buttons);
            // A button with no onAction attribute looks up an empty name, so it is reported as
            // missing too.
            var missing = buttons
                .Where(b => typeof(Ribbon).GetMethod((string)b.Attribute("onAction") ?? "",
                    BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Office.IRibbonControl) }, null) == null)
                .Select(b => (string)b.Attribute("id"));
            Assert.Empty(missing);
        }
    }
}
