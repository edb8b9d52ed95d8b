/*
 * Pastes pictures of Excel charts or ranges onto PowerPoint slides, as described by a JSON list of
 * settings. ExportData keeps the config workbook, the PowerPoint application, the current
 * presentation and the current source workbook in static fields. The helper methods read those
 * fields, so they only work during a run. For each item the code opens or reuses the presentation,
 * pads it with blank slides as needed and copies the picture through the clipboard. It then
 * positions the picture, saves the presentation and writes a SUCCESS or ERROR line to the item's
 * log cell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using XLRater.Common;
using Newtonsoft.Json;

namespace XLRater.Export
{
    public class ToPowerpoint
    {
        private static Excel.Workbook _wbk;
        private static Excel.Workbook _configWorkbook;
        private static PowerPoint.Application _powerpointApplication;
        private static PowerPoint.Presentation _presentation;

        public static void ExportData(string json)
        {
            List<PowerpointConfig> configs = JsonConvert.DeserializeObject<List<PowerpointConfig>>(json);
            // Captured before the loop because opening source workbooks changes Excel's active
            // workbook, and the log cells live in this one.
            _configWorkbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            _powerpointApplication = GetApplicationObject();
            foreach (PowerpointConfig config in configs)
            {
                // Each item has its own try, so a failure is logged against that item and the loop
                // goes on to the next.
                try
                {
                    _presentation = GetPptPresentation(config.PptFullFileName);
                    PowerPoint.Slide slide = GetSlide(config.SlideNumber);
                    _wbk = ExcelMethods.OpenExcelWorkbook(Globals.ThisAddIn.Application, config.ExcelFullFileName, false);
                    Excel.Worksheet ws = ExcelMethods.GetWorksheetByName(_wbk, config.SheetName);
                    // Both branches leave a picture on the clipboard, which PasteSpecial below
                    // reads as an enhanced metafile, so nothing may use the clipboard in between.
                    if (config.IsChart)
                    {
                        ((Excel.ChartObject)ws.ChartObjects(config.ChartName)).CopyPicture(Excel.XlPictureAppearance.xlScreen,
                            Excel.XlCopyPictureFormat.xlPicture);
                    }
                    else
                    {
                        ws.Range[config.RangeName].CopyPicture(Excel.XlPictureAppearance.xlScreen,
                            Excel.XlCopyPictureFormat.xlPicture);
                    }
                    PowerPoint.ShapeRange rng = slide.Shapes.PasteSpecial(PowerPoint.PpPasteDataType.ppPasteEnhancedMetafile, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse);
                    // The aspect lock is off so Height and Width apply independently; with it on,
                    // setting Width would rescale the Height just set. Config values are inches,
                    // converted at 72 points per inch, so Top 1.5 gives 108.
                    rng.LockAspectRatio = MsoTriState.msoFalse;
                    rng.Top = (float)Globals.ThisAddIn.Application.InchesToPoints(config.Top);
                    rng.Left = (float)Globals.ThisAddIn.Application.InchesToPoints(config.Left);
                    rng.Height = (float)Globals.ThisAddIn.Application.InchesToPoints(config.Height);
                    rng.Width = (float)Globals.ThisAddIn.Application.InchesToPoints(config.Width);
                    _presentation.Save();
                    config.ErrorLog = $"SUCCESS - Exported on {DateTime.Now}";
                }
                catch (Exception ex)
                {
                    string methodName = ErrorFunction.GetExecutingMethodName(ex);
                    config.ErrorLog = $"ERROR - triggered at  {DateTime.Now}\r\r\n{ex.Message}\r\r\n{methodName}";
                }
                // Runs after success and failure alike, so every item gets a status in its log
                // cell.
                UpdateErrorLogInExcel(config.ErrorLogCellAddress, config.ErrorLog);
            }
        }

        /// <summary>
        /// Reactivates the config workbook so Application.Range resolves RangePpt there; the log
        /// address is written on that range's parent sheet.
        /// </summary>
        private static void UpdateErrorLogInExcel(string errorLogCellAddress, string errorLog)
        {
            _configWorkbook.Activate();
            Excel.Range dataRange = Globals.ThisAddIn.Application.Range[GlobalConstants.RangePpt];
            Excel.Worksheet worksheet = (Excel.Worksheet)dataRange.Parent;
            worksheet.Range[errorLogCellAddress].Value = errorLog;
        }

        /// <summary>
        /// Attaches to PowerPoint when its process is running. Otherwise it starts PowerPoint
        /// through RunPpt with the Excel version and checks again. Only if that also fails does it
        /// create a new instance from the COM class id and make it visible.
        /// </summary>
        private static PowerPoint.Application GetApplicationObject()
        {
            // determine if Powerpoint is already open, then try to grab it
            if (System.Diagnostics.Process.GetProcessesByName("POWERPNT").Any() || System.Diagnostics.Process.GetProcessesByName("POWERPOINT").Any())
                return Marshal.GetActiveObject("Powerpoint.Application") as PowerPoint.Application;
            RunPpt.Run(Globals.ThisAddIn.GetActiveWorkbook().Application.Version);

            // again check
            if (System.Diagnostics.Process.GetProcessesByName("POWERPNT").Any() || System.Diagnostics.Process.GetProcessesByName("POWERPOINT").Any())
                return Marshal.GetActiveObject("Powerpoint.Application") as PowerPoint.Application;

            Type t = Type.GetTypeFromCLSID(new Guid("91493441-5A91-11CF-8700-00AA0060263B"));
            
            // if powerpoint is not already open, then have to create it
            PowerPoint.Application powerpoint = (PowerPoint.Application)Activator.CreateInstance(t);
            powerpoint.Visible = MsoTriState.msoTrue;
            return powerpoint;
        }

        private static PowerPoint.Presentation GetPptPresentation(string fileName)
        {
            // Reuses an open presentation whose FullName equals the path exactly; otherwise the
            // file is opened read-write in a window.
            foreach (PowerPoint.Presentation presentation in _powerpointApplication.Presentations)
            {
                if (presentation.FullName == fileName)
                    return presentation;
            }
            return _powerpointApplication.Presentations.Open(fileName, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoTrue);
        }

        /// <summary>
        /// Appends blank slides until the count reaches slideNumber. For example, 2 slides and
        /// slideNumber 5 adds slides 3 to 5. A slideNumber below 1 adds none, and the indexer then
        /// throws, which ExportData logs.
        /// </summary>
        private static PowerPoint.Slide GetSlide(int slideNumber)
        {
            // Create slide number if it doesn't exist
            while (_presentation.Slides.Count < slideNumber)
            {
                int newNumber = _presentation.Slides.Count + 1;
                _presentation.Slides.Add(newNumber, PowerPoint.PpSlideLayout.ppLayoutBlank);
            }
            return _presentation.Slides[slideNumber] as PowerPoint.Slide;
        }
    }
}
