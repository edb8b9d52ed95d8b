/*
 * Copies worksheet ranges from the active workbook into other workbook files, and drafts or sends
 * Outlook mails that can carry pasted Excel ranges and file attachments. Each export and each mail
 * is described by one entry in a JSON array, which Json.NET binds to the config classes here.
 * Every entry is handled in its own try block, so one failing entry does not stop the rest. Export
 * errors are written back into cells of the active workbook, and mail errors are shown in a
 * message box. The PowerPoint config and process launcher are not called by the other code in this
 * file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using Newtonsoft.Json;
using XLRater.Common;

namespace XLRater.Export
{
    public class ExportData
    {
        /// <summary>
        /// Processes each JSON entry in order: it opens or recreates the target workbook, resolves
        /// the target and source ranges, copies and pastes the data, saves the target, and then
        /// records the error text for that entry.
        /// </summary>
        public static void ToExcel(string json)
        {
            List<ExcelConfig> excelConfig = JsonConvert.DeserializeObject<List<ExcelConfig>>(json);

            var app = Globals.ThisAddIn.Application;

            Excel.Workbook activeWbk = app.ActiveWorkbook;

            foreach (var config in excelConfig)
            {
                try
                {
                    if (config.CreateFile)
                    {
                        // With CreateFile set, any existing output file is removed first, so the
                        // workbook that is then created can be saved under that exact name.
                        File.Delete(config.OutputFullFileName);
                    }

                    // A new workbook gets the configured sheet name, or "Sheet1" when no name is
                    // given; an existing workbook is opened instead of being created.
                    var wbk = config.CreateFile ? (config.OutputSheetName.Equals(string.Empty) ? 
                            ExcelMethods.CreateWorkbook(app, config.OutputFullFileName, "Sheet1") :
                            ExcelMethods.CreateWorkbook(app, config.OutputFullFileName, config.OutputSheetName)) :
                        ExcelMethods.GetExcelWorkbook(app, config.OutputFullFileName);

                    if (string.IsNullOrWhiteSpace(config.OutputSheetName))
                    {
                        config.OutputSheetName = config.SourceSheetName;
                    }
                    var wks = ExcelMethods.GetExcelWorksheet(wbk, config.OutputSheetName);
                    Excel.Range rgn = config.OutputRangeName.Equals(string.Empty) ? wks.get_Range("A1", System.Type.Missing) : wks.get_Range(config.OutputRangeName, System.Type.Missing);

                    var wksS = ExcelMethods.GetWorksheetByName(activeWbk, config.SourceSheetName);
                    Excel.Range rgnS = config.SourceRangeName.Equals(string.Empty) ? wksS.get_Range("A1", System.Type.Missing) : wksS.get_Range(config.SourceRangeName, System.Type.Missing);
                    // A single source cell is treated as the top-left corner of the data rather
                    // than the whole range. Example: with B2 given and the last used row and
                    // column being 10 and 5, the copied range becomes B2:E10.
                    if (rgnS.Cells.Count == 1)
                    {
                        rgnS = rgnS.Worksheet.get_Range(rgnS, GetLastCellOfWorksheet(wksS));
                    }

                    // The source is copied once, and the same clipboard content is pasted three
                    // times. This carries over values, then formats, then column widths, so no
                    // formulas reach the target.
                    rgnS.Copy();
                    rgn?.PasteSpecial(Excel.XlPasteType.xlPasteValues);
                    rgn?.PasteSpecial(Excel.XlPasteType.xlPasteFormats);
                    rgn?.PasteSpecial(Excel.XlPasteType.xlPasteColumnWidths);

                    // The file format comes from the output file name, so the saved type matches
                    // its extension.
                    wbk.SaveAs(Filename: config.OutputFullFileName, 
                        FileFormat: ExcelMethods.GetFileFormat(config.OutputFullFileName),
                        Password: Type.Missing,
                        WriteResPassword: Type.Missing,
                        ReadOnlyRecommended: Type.Missing,
                        CreateBackup: Type.Missing,
                        AccessMode: Excel.XlSaveAsAccessMode.xlNoChange,
                        ConflictResolution: Type.Missing,
                        AddToMru: Type.Missing,
                        TextCodepage: Type.Missing,
                        TextVisualLayout: Type.Missing,
                        Local: Type.Missing
                        );
                    // Makes the workbook that was active at the start active again; the catch
                    // block does the same on failure.
                    activeWbk.Activate();
                }
                catch (Exception ex)
                {
                    string methodName = ErrorFunction.GetExecutingMethodName(ex);
                    // The error text holds the time, the exception message and the method name
                    // from ErrorFunction.
                    config.ErrorLog = string.Format("triggered at  {0}\r\r\n{1}\r\r\n{2}", DateTime.Now, ex.Message, methodName);
                    activeWbk.Activate();
                }
                // Runs after both success and failure. The target cell is on the sheet that holds
                // the export named range, so a successful entry writes back whatever ErrorLog
                // value its JSON carried.
                ExcelMethods.GetExcelNamedRange(GlobalConstants.RangeExport).Worksheet.Range[config.ErrorLogCellAddress].Value = config.ErrorLog;
            }
        }

        /// <summary>
        /// Finds the last used row and the last used column independently, by searching backwards
        /// for any value, first by rows and then by columns. The returned cell combines the two, so
        /// it can be empty itself. Example: values only in A10 and E3 give row 10 and column 5, so
        /// the result is E10. On a sheet with no values, Find returns null and reading Row throws.
        /// </summary>
        public static Excel.Range GetLastCellOfWorksheet(Excel.Worksheet worksheet)
        {
            var maxRows = worksheet.Cells.Find("*",
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                Excel.XlSearchOrder.xlByRows,
                Excel.XlSearchDirection.xlPrevious,
                false,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value).Row;
            var maxCols = worksheet.Cells.Find("*",
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                Excel.XlSearchOrder.xlByColumns,
                Excel.XlSearchDirection.xlPrevious,
                false,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value).Column;
            return worksheet.Cells[maxRows, maxCols];
        }
    }

    /// <summary>
    /// Mail settings bound from the JSON array; the To, RangeNames and Attachments fields hold
    /// semicolon-separated lists.
    /// </summary>
    public class MailConfig
    {
        public int Id { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        [JsonProperty("RangeNames")]
        public string RangeNames { get; set; }
        [JsonProperty("Attachments")]
        public string Attachments { get; set; }
        public bool SendMail { get; set; }
        public bool SendIndividualMail { get; set; }
        public bool IsHtmlBody { get; set; }
        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        public MailConfig()
        {
        }

        /// <summary>
        /// Builds a config from raw cell text. The sendMail text may be a plain flag or a JSON
        /// array of send options, which is decoded into three booleans by substring tests.
        /// </summary>
        public MailConfig(int id, 
            string to, string cc, string bcc, string subject, string body, 
            string rangeNames, string attachments, string sendMail, string errorLogCellAddress)
        {
            Id = id;
            To = to;
            Cc = cc;
            Bcc = bcc;
            Subject = subject;
            Body = body;
            RangeNames = rangeNames;
            Attachments = attachments;

            var sendMailParameters = DecodeSendMailParameters(sendMail);
            // Tests are substring checks on lowercased text. Example: "Yes" becomes "yes", which
            // contains "y", so SendMail is true; the default "no" contains no "y".
            SendMail = sendMailParameters.SendMail.Contains("y");
            SendIndividualMail = sendMailParameters.SendIndividualMail.Contains("y");
            IsHtmlBody = sendMailParameters.BodyFormat.Contains("htm");

            ErrorLogCellAddress = errorLogCellAddress;
        }

        /// <summary>
        /// Tries to read the text as a JSON array and uses only its first element. Missing fields
        /// default to "no", "no" and "text", and every value is lowercased; the body format is also
        /// trimmed. If the text does not parse or the array is empty, the whole text becomes the
        /// send flag, and the mail goes out unsplit with a text body. Example: [{"Send
        /// Mail":"Y","Body Format":" HTML "}] yields "y", "no" and "html".
        /// </summary>
        private static SendMailParameter DecodeSendMailParameters(string text)
        {
            List<SendMailParameter> sendMailParameters;

            try
            {
                sendMailParameters = JsonConvert.DeserializeObject<List<SendMailParameter>>(text);
            }
            catch
            {
                sendMailParameters = null;
            }
            if (sendMailParameters != null && sendMailParameters.Count > 0)
            {
                return new SendMailParameter(){
                    SendMail = (sendMailParameters[0].SendMail ?? "no").ToLower(),
                    SendIndividualMail = (sendMailParameters[0].SendIndividualMail ?? "no").ToLower(),
                    BodyFormat = (sendMailParameters[0].BodyFormat ?? "text").ToLower().Trim()
                };
            }
            return new SendMailParameter(){SendMail = text.ToLower(), SendIndividualMail = "no", BodyFormat = "text"};
        }

        public class SendMailParameter
        {
            [JsonProperty("Send Mail")]
            public string SendMail { get; set; }
            [JsonProperty("Send Individually")]
            public string SendIndividualMail { get; set; }
            [JsonProperty("Body Format")]
            public string BodyFormat { get; set; }
        }
    }

    public class PowerpointConfig
    {
        public int Id { get; set; }

        public string PptFullFileName { get; set; }
        public int SlideNumber { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }

        public string ExcelFullFileName { get; set; }
        public string SheetName { get; set; }
        public string RangeName { get; set; }
        public string ChartName { get; set; }

        public bool IsChart { get; set; }
        public bool HasBorder { get; set; }

        public string ErrorLog { get; set; }
        public string ErrorLogCellAddress { get; set; }

        public PowerpointConfig()
        {
        }

        /// <summary>
        /// Converts cell text into typed slide placement values. Text that cannot be parsed becomes
        /// 0.
        /// </summary>
        public PowerpointConfig(int id, string pptFullFileName, 
            string slideNumber, string left, string top, string height, string width, 
            string excelFullFileName, string sheetName, string rangeChartName, string chartFlag, string errorLogCellAddress)
        {
            Id = id;
            PptFullFileName = pptFullFileName;
            SlideNumber = CInt(slideNumber);
            Left = CFloat(left);
            Top = CFloat(top);
            Height = CFloat(height);
            Width = CFloat(width);

            ExcelFullFileName = excelFullFileName;
            SheetName = sheetName;
            // A flag starting with "y" marks a chart, so the shared range or chart argument goes
            // to ChartName and RangeName stays empty, or the other way round. A "[b]" anywhere in
            // the flag sets the border. Example: "Yes [B]" gives a chart with a border, and "no
            // [b]" gives a range with a border.
            var ischart = chartFlag.ToLower().StartsWith("y");
            RangeName = ischart ? string.Empty : rangeChartName;
            ChartName = ischart ? rangeChartName : string.Empty;
            IsChart = ischart;
            HasBorder = chartFlag.ToLower().Contains("[b]");

            ErrorLogCellAddress = errorLogCellAddress;
        }

        private static double CFloat(string text)
        {
            double result;
            double.TryParse(text, out result);
            return result;
        }

        private static int CInt(string text)
        {
            int result;
            int.TryParse(text, out result);
            return result;
        }
    }

    public static class RunPpt
    {
        /// <summary>
        /// Starts PowerPoint by process name without the shell and waits at most 20 seconds for it
        /// to exit. A start failure is shown in a message box instead of being thrown.
        /// </summary>
        public static void Run(string version)
        {
            string processName = "POWERPNT";
            var appInfo = new System.Diagnostics.ProcessStartInfo
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                FileName = processName,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            try
            {
                using (var exeProcess = System.Diagnostics.Process.Start(appInfo))
                {
                    exeProcess?.WaitForExit(20000);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error in opening \r " + ex.Message);
            }
        }

        /// <summary>
        /// The version is parsed as a number and formatted with no decimals. Example: "16.0" gives
        /// Office16, and unparsable text gives Office0. A 32-bit OS uses the "Program Files (x86)"
        /// path.
        /// </summary>
        private static string GetPowerPointExePath(string version)
        {
            double pptversion;
            double.TryParse(version, out pptversion);
            if (!Environment.Is64BitOperatingSystem)
            {
                ////x86
                return string.Format(@"C:\Program Files (x86)\Microsoft Office\Office{0:0}\POWERPNT.EXE", pptversion);
            }
            ////x64
            return string.Format(@"C:\Program Files\Microsoft Office\Office{0:0}\POWERPNT.EXE", pptversion);
        }
    }

    public class ToOutlook
    {
        /// <summary>
        /// These static fields are shared by Mail and its helpers. Mail must set _wbk and
        /// _outlookApplication before any draft is built, and _wks keeps only the last sheet that a
        /// range lookup resolved.
        /// </summary>
        private static Excel.Workbook _wbk;
        private static Excel.Worksheet _wks;
        private static Microsoft.Office.Interop.Outlook.Application _outlookApplication;

        /// <summary>
        /// When SendIndividualMail is set, each semicolon-separated recipient in To gets a separate
        /// mail with the same content; otherwise one mail goes to the whole list. COM references
        /// are released once after all entries are done.
        /// </summary>
        public static void Mail(string json)
        {
            List<MailConfig> mailConfig = JsonConvert.DeserializeObject<List<MailConfig>>(json);

            _wbk = Globals.ThisAddIn.Application.ActiveWorkbook;

            _outlookApplication = null;
            _outlookApplication = GetApplicationObject();

            foreach (var config in mailConfig)
            {
                try
                {
                    if (config.SendIndividualMail)
                    {
                        var recipients = config.To.Split(';');
                        foreach (var to in recipients)
                        {
                            DraftSendMail(to, config);
                        }
                    }
                    else
                    {
                        DraftSendMail(config.To, config);
                    }
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show(e.Message);
                }
            }

            if (_outlookApplication != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_outlookApplication);
            }
            if (_wks != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(_wks);
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(_wbk);
        }

        private static void DraftSendMail(string to, MailConfig config)
        {
            // The recipient is passed in separately from the config, so the same config can be
            // reused for each individual mail.
            var mailItem = (Microsoft.Office.Interop.Outlook.MailItem)_outlookApplication.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);

            mailItem.To = to;
            mailItem.CC = config.Cc;
            mailItem.BCC = config.Bcc;
            mailItem.Subject = config.Subject;

            if (config.IsHtmlBody)
            {
                var body = config.Body;
                // Escaping the placeholder keeps it as visible text in the HTML body, so the Word
                // editor search below can still find "<image>".
                mailItem.HTMLBody = body.Replace("<image>", "&lt;image&gt;");
            }
            else
            {
                mailItem.Body = config.Body;
            }
            // The mail is shown before the range loop because the placeholder search and the paste
            // work through the mail's inspector and its Word editor.
            mailItem.Display(Type.Missing);

            // Each range name searches the whole body for the first remaining "<image>" and
            // replaces it with the pasted range, so ranges fill placeholders in list order.
            // Example: "Sheet1!A1:B2;'My Sheet'!C3" puts A1:B2 into the first placeholder and C3
            // into the next one. If no placeholder is left, the range is copied but nothing is
            // pasted.
            foreach (var rangeName in config.RangeNames.Split(';'))
            {
                if (!rangeName.Equals(string.Empty))
                {
                    dynamic word = mailItem.GetInspector.WordEditor;
                    dynamic wordRange = word.Range(0, word.Characters.Count);

                    wordRange.Find.Execute(FindText: "<image>", Forward: true);

                    Excel.Range rangeExcel = GetExcelRangeFromSheetRangeText(rangeName);
                    if (rangeExcel != null)
                    {
                        rangeExcel.Copy(Type.Missing);
                        if (wordRange.Find.Found)
                        {
                            wordRange.Select();
                            wordRange.Paste();  // Paste Excel Range in Email
                        }
                    }
                }
            }

            // Carriage returns are stripped before splitting so that paths typed on separate lines
            // in a cell still split cleanly; empty entries are skipped.
            foreach (var attachment in config.Attachments.Replace("\r","").Split(';'))
            {
                if (!attachment.Equals(string.Empty))
                {
                    mailItem.Attachments.Add(attachment, Type.Missing, Type.Missing, Type.Missing);
                }
            }

            // Without the send flag the mail is only saved and stays in Outlook as a draft.
            if (config.SendMail)
            {
                mailItem.Send();
            }
            else
            {
                mailItem.Save();
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(mailItem);
        }

        /// <summary>
        /// Expects text of the form sheet!address, where one pair of surrounding single quotes
        /// around the sheet name is removed. Example: "'My Sheet'!C3" resolves to sheet "My Sheet"
        /// and address "C3". Text without "!" throws when the address part is read.
        /// </summary>
        private static Excel.Range GetExcelRangeFromSheetRangeText(string rangeName)
        {
            string[] splitText = rangeName.Split('!');
            string sheetName = splitText[0].StartsWith("'") ? splitText[0].Substring(1) : splitText[0];
            sheetName = sheetName.EndsWith("'") ? sheetName.Substring(0, sheetName.Length - 1) : sheetName;
            var addr = splitText[1];

            _wks = ExcelMethods.GetWorksheetByName(_wbk, sheetName);
            return _wks.get_Range(addr, System.Type.Missing);
        }


        /// <summary>
        /// Attaches to the Outlook instance that is already running when an OUTLOOK process exists.
        /// Otherwise it creates a new instance from its class ID and logs on to the MAPI namespace
        /// before any mail items are created.
        /// </summary>
        private static Microsoft.Office.Interop.Outlook.Application GetApplicationObject()
        {
            Microsoft.Office.Interop.Outlook.Application outlookApplication = null;

            bool isOutlookRunning = System.Diagnostics.Process.GetProcessesByName("OUTLOOK").Any();

            if (isOutlookRunning)
            {
                outlookApplication = System.Runtime.InteropServices.Marshal.GetActiveObject("Outlook.Application") as
                    Microsoft.Office.Interop.Outlook.Application;
            }
            else
            {
                Guid guidCLSID = new Guid("0006F03A-0000-0000-C000-000000000046"); // Outlook Application
                Type outlookType = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(guidCLSID);

                outlookApplication = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(outlookType); //Creates a new Outlook instance

                outlookApplication.GetNamespace("MAPI").Logon("", "", Missing.Value, Missing.Value);
            }

            return outlookApplication;
        }
    }
}
