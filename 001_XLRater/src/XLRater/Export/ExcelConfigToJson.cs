/*
 * Moves three configuration tables between workbook named ranges and JSON text, in both
 * directions. Each Get method reads rows below its named range for as long as the first column is
 * filled, builds one config object per row numbered from 1, and serializes the list as indented
 * JSON. Each JsonToExcel method deserializes a list and writes the entries with a non-blank key
 * field into consecutive rows. It then clears rows left over from an earlier, longer table. The
 * export, PowerPoint and mail tables span seven, eleven and nine columns, and reading and clearing
 * use the same widths.
 */
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using XLRater.Common;

namespace XLRater.Export
{
    public class ExcelConfigToJson
    {
        /// <summary>Get Export Excel Config In Desired JSON Format.</summary>
        /// <returns>A JSON configuration string</returns>
        public static string GetExportExcelConfigInJson()
        {
            // Offsets are relative to the named range, so row offset 0 is the range itself and
            // data starts at row offset 1.
            Excel.Range range = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeExport);

            List<ExcelConfig> excelConfigList = new List<ExcelConfig>();

            // The count is both the row offset and the 1-based index passed to the config object,
            // so the third data row is read from Offset[3, …] and gets index 3.
            int count = 1;
            // Reading stops at the first row whose first column is empty, so a blank row mid-table
            // ends the list, and an empty table serializes as an empty JSON array.
            while (range.Offset[count, 0].Value != null)
            {
                // Empty cells become empty strings through the null-coalescing fallback, while the
                // last argument is the address of the cell at column offset 6, not its contents.
                ExcelConfig excelConfig = new ExcelConfig(
                    count,
                    range.Offset[count, 0]?.Value ?? string.Empty,
                    range.Offset[count, 1]?.Value ?? string.Empty,
                    range.Offset[count, 2]?.Value ?? string.Empty,
                    range.Offset[count, 3]?.Value ?? string.Empty,
                    range.Offset[count, 4]?.Value ?? string.Empty,
                    range.Offset[count, 5]?.Value ?? string.Empty,
                    range.Offset[count, 6].Address);
                excelConfigList.Add(excelConfig);
                count++;
            }

            return JsonConvert.SerializeObject(excelConfigList, Formatting.Indented);
        }

        /// <summary>Reads the powerpoint config from the excel named range
        /// and eturns a JSON configuration string.</summary>
        /// <returns>A JSON configuration string</returns>
        public static string GetPptConfigInJson()
        {
            // The PowerPoint table is read eleven columns wide, one column per data field plus the
            // address of the cell at column offset 10.
            Excel.Range range = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangePpt);

            List<PowerpointConfig> powerpointConfigList = new List<PowerpointConfig>();

            int count = 1;
            while (range.Offset[count, 0].Value != null)
            {
                // Columns 1 to 5, which the writer below fills with slide number, left, top,
                // height and width, are converted with ToString, so numeric cells reach the
                // constructor as text.
                PowerpointConfig powerpointConfig = new PowerpointConfig(
                    count,
                    range.Offset[count, 0]?.Value ?? string.Empty,
                    range.Offset[count, 1]?.Value?.ToString() ?? string.Empty,
                    range.Offset[count, 2]?.Value?.ToString() ?? string.Empty,
                    range.Offset[count, 3]?.Value?.ToString() ?? string.Empty,
                    range.Offset[count, 4]?.Value?.ToString() ?? string.Empty,
                    range.Offset[count, 5]?.Value?.ToString() ?? string.Empty,
                    range.Offset[count, 6]?.Value ?? string.Empty,
                    range.Offset[count, 7]?.Value ?? string.Empty,
                    range.Offset[count, 8]?.Value ?? string.Empty,
                    range.Offset[count, 9]?.Value ?? string.Empty,
                    range.Offset[count, 10].Address);
                powerpointConfigList.Add(powerpointConfig);
                count++;
            }

            return JsonConvert.SerializeObject(powerpointConfigList, Formatting.Indented);
        }

        /// <summary>Get Mail Config In Desired JSON Format.</summary>
        /// <returns>A JSON configuration string</returns>
        public static string GetMailConfigInJson()
        {
            Excel.Range range = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeMail);

            List<MailConfig> mailConfigList = new List<MailConfig>();

            int count = 1;
            // The mail table is read nine columns wide, ending with the address of the cell at
            // column offset 8.
            while (range.Offset[count, 0].Value != null)
            {
                MailConfig powerpointConfig = new MailConfig(
                    count,
                    range.Offset[count, 0]?.Value ?? string.Empty,
                    range.Offset[count, 1]?.Value ?? string.Empty,
                    range.Offset[count, 2]?.Value ?? string.Empty,
                    range.Offset[count, 3]?.Value ?? string.Empty,
                    range.Offset[count, 4]?.Value ?? string.Empty,
                    range.Offset[count, 5]?.Value ?? string.Empty,
                    range.Offset[count, 6]?.Value ?? string.Empty,
                    range.Offset[count, 7]?.Value ?? string.Empty,
                    range.Offset[count, 8].Address);
                mailConfigList.Add(powerpointConfig);
                count++;
            }

            return JsonConvert.SerializeObject(mailConfigList, Formatting.Indented);
        }

        /// <summary>Read Json config and write to Export named ranges.</summary>
        /// <param name="json">Json to be read.</param>
        public static void JsonToExcelExportConfig(string json)
        {
            Excel.Range range = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeExport);
            // Entries are written back in list order, and the index in the JSON is not used to
            // pick a row.
            List<ExcelConfig> excelConfigList = JsonConvert.DeserializeObject<List<ExcelConfig>>(json);

            // The row offset advances only for written entries, so skipped entries leave no gaps:
            // names "a", "" and "b" land in rows 1 and 2.
            int count = 1;
            foreach (ExcelConfig excelConfig in excelConfigList)
            {
                // An entry whose output file name is null or whitespace is dropped, because the
                // reader treats an empty first column as the end of the table.
                if (excelConfig.OutputFullFileName != null && excelConfig.OutputFullFileName.Trim() != "")
                {
                    // The CreateFile flag is stored as "Y" or "N" text.
                    range.Offset[count, 0].Value = excelConfig.CreateFile ? "Y" : "N";
                    range.Offset[count, 1].Value = excelConfig.OutputFullFileName;
                    range.Offset[count, 2].Value = excelConfig.OutputSheetName;
                    range.Offset[count, 3].Value = excelConfig.OutputRangeName;
                    range.Offset[count, 4].Value = excelConfig.SourceSheetName;
                    range.Offset[count, 5].Value = excelConfig.SourceRangeName;
                    count++;
                }
            }

            // Rows still holding a first-column value after the new data are cleared seven columns
            // wide until an empty first cell is reached. With five old rows and three new ones,
            // the count is 4, rows 4 and 5 are cleared, and the loop stops at row 6.
            while (range.Offset[count, 0].Value != null)
                range.Offset[count++, 0].Resize[1, 7].ClearContents();
        }

        /// <summary>Read Json config and write to PowerPoint named ranges.</summary>
        /// <param name="json">Json to be read.</param>
        public static void JsonToExcelPowerPointConfig(string json)
        {
            Excel.Range range = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangePpt);
            List<PowerpointConfig> powerpointConfigList = JsonConvert.DeserializeObject<List<PowerpointConfig>>(json);

            int count = 1;
            foreach (PowerpointConfig pptConfig in powerpointConfigList)
            {
                // The PowerPoint file name is the key field, so entries without one are not
                // written.
                if (pptConfig.PptFullFileName != null && pptConfig.PptFullFileName.Trim() != "")
                {
                    range.Offset[count, 0].Value = pptConfig.PptFullFileName;
                    range.Offset[count, 1].Value = pptConfig.SlideNumber;
                    range.Offset[count, 2].Value = pptConfig.Left;
                    range.Offset[count, 3].Value = pptConfig.Top;
                    range.Offset[count, 4].Value = pptConfig.Height;
                    range.Offset[count, 5].Value = pptConfig.Width;
                    range.Offset[count, 6].Value = pptConfig.ExcelFullFileName;
                    range.Offset[count, 7].Value = pptConfig.SheetName;
                    // Column 8 holds the chart name for a chart entry and the range name
                    // otherwise, so the same cell carries whichever name applies.
                    range.Offset[count, 8].Value = pptConfig.IsChart ? pptConfig.ChartName : pptConfig.RangeName;
                    string isTable = pptConfig.IsChart ? "Yes" : "";
                    string hasBorder = pptConfig.HasBorder ? "[B]" : "";
                    // Column 9 combines both flags as text: a bordered chart gives "Yes[B]", a
                    // bordered range gives "[B]", and a plain range gives an empty string.
                    range.Offset[count, 9].Value = isTable + hasBorder;
                    count++;
                }
            }

            // Leftover PowerPoint rows are cleared eleven columns wide, matching the width the
            // reader uses.
            while (range.Offset[count, 0].Value != null)
                range.Offset[count++, 0].Resize[1, 11].ClearContents();
        }

        /// <summary>Read Json config and write to Mail named ranges.</summary>
        /// <param name="json">Json to be read.</param>
        public static void JsonToExcelMailConfig(string json)
        {
            Excel.Range range = ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeMail);
            List<MailConfig> mailConfigList = JsonConvert.DeserializeObject<List<MailConfig>>(json);


            int count = 1;
            foreach (MailConfig mailConfig in mailConfigList)
            {
                // Mail entries are keyed on the To field, and entries with a blank recipient are
                // skipped.
                if (mailConfig.To != null && mailConfig.To.Trim() != "")
                {
                    range.Offset[count, 0].Value = mailConfig.To;
                    range.Offset[count, 1].Value = mailConfig.Cc;
                    range.Offset[count, 2].Value = mailConfig.Bcc;
                    range.Offset[count, 3].Value = mailConfig.Subject;
                    range.Offset[count, 4].Value = mailConfig.Body;
                    range.Offset[count, 5].Value = mailConfig.RangeNames;
                    range.Offset[count, 6].Value = mailConfig.Attachments;
                    string sendMail = mailConfig.SendMail ? "Yes" : "No";
                    string sendIndMail = mailConfig.SendIndividualMail ? "Yes" : "No";
                    // The send flags and body format are packed into one object so that a single
                    // cell can hold all three settings.
                    MailConfig.SendMailParameter m = new MailConfig.SendMailParameter()
                    {
                        SendMail = sendMail ,
                        SendIndividualMail = sendIndMail,
                        BodyFormat = mailConfig.IsHtmlBody ? "html" : "text"
                    };
                    // The object is serialized without indentation and wrapped in "[ " and " ]",
                    // so column 7 holds a one-line JSON object inside brackets.
                    string mString = JsonConvert.SerializeObject(m, Formatting.None);
                    range.Offset[count, 7].Value = "[ " + mString + " ]";
                    count++;
                }
            }

            // Leftover mail rows are cleared nine columns wide, including the parameter cell at
            // column offset 7.
            while (range.Offset[count, 0].Value != null)
                range.Offset[count++, 0].Resize[1, 9].ClearContents();
        }
    }
}
