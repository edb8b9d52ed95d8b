/*
 * Profiles a selected Excel range and saves the result in several places. RunDataProfile reads the
 * rows on the calling thread and runs DataProfileOrchestrator on a thread-pool task. It then
 * serialises the result to JSON and posts PersistAndRender to the captured synchronization
 * context. PersistAndRender finds the workbook and sheet again by name. It then writes the JSON
 * through ProfileRangeHelper, draws a "_Profile" sheet, registers the range in DatasetRegistry and
 * sets the session store. ReadProfiledRange splits the stored "Sheet!Range" source to read those
 * rows again later.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XLRater.ML;
using XLRater.ML.Helpers;
using XLRaterContracts.Models.Profiler;
using XLRaterCore.Analytics;
using XLRaterCore.Profiling;
using XLRaterCore.Stores;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.Orchestrators
{
    /// <summary>
    /// Runs the data-profile orchestrator on a selected range and persists the result
    /// (sheet JSON + profile sheet + session store + DatasetRegistry).
    /// </summary>
    public static class DataProfileExecutionOrchestrator
    {
        /// <summary>
        /// Profiles the worksheet range at <paramref name="rangeAddress"/> (full address
        /// including sheet prefix or just the range). Runs the pipeline on a background
        /// thread and marshals results back to Excel's STA on completion.
        /// </summary>
        public static Task RunDataProfile(Excel.Application app, string rangeAddress)
        {
            Worksheet active = (Worksheet)app.ActiveSheet;

            // Parse range address: strip sheet prefix if present, then resolve.
            string cellAddr = rangeAddress;
            // The text up to the first '!' is dropped, so "Sheet1!A1:C9" becomes "A1:C9". The
            // range is always resolved on the active sheet.
            int bang = cellAddr.IndexOf('!');
            if (bang >= 0) cellAddr = cellAddr.Substring(bang + 1);

            Range target = active.Range[cellAddr];
            List<Dictionary<string, object>> rows = ExcelRangeConverter.ToRows(target);

            // A null result or fewer than two rows shows a warning and returns an already
            // completed task, so an awaiting caller finishes without running the pipeline.
            if (rows == null || rows.Count < 2)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Please select a range that includes a header row and at least one data row.",
                    "No Data Rows",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);
                return Task.CompletedTask;
            }

            // These values are read before Task.Run so the background lambda works only with
            // strings, ints and the row list, not live Range or Worksheet objects. hasHeader is
            // always true here.
            bool   hasHeader = true;
            string shName    = active.Name;
            string wbFull    = ((Workbook)active.Parent).FullName;
            int    colCount  = target.Columns.Count;
            // For example "Sheet1!A1:C9". ReadProfiledRange later splits this same form into sheet
            // and range.
            string source    = $"{shName}!{cellAddr}";

            // UI context for Excel interop calls that must run on Excel's STA thread.
            var ctx = System.Threading.SynchronizationContext.Current
                      ?? new System.Threading.SynchronizationContext();

            return Task.Run(async () =>
            {
                DataProfileResult result;
                // The using block disposes the orchestrator once RunAsync has finished.
                // ConfigureAwait(false) lets the serialisation continue on a pool thread.
                using (var orchestrator = new DataProfileOrchestrator())
                    result = await orchestrator.RunAsync(rows, source).ConfigureAwait(false);

                // Null-valued properties are left out of the stored JSON.
                string json = JsonConvert.SerializeObject(result, Formatting.None,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                // Post only queues the work, so the returned task completes once rendering is
                // queued, not once it is done. Exceptions thrown inside PersistAndRender do not
                // reach that task.
                ctx.Post(_ => PersistAndRender(app, wbFull, shName, cellAddr, hasHeader,
                                               colCount, json, result), null);
            });
        }

        /// <summary>
        /// The sheet and range a profile ran on (its source "Sheet!A1:C9", as RunDataProfile names it)
        /// and that range's rows; null when the profile names no range.
        /// </summary>
        public static List<Dictionary<string, object>> ReadProfiledRange(
            Excel.Application app, DataProfileResult profile, out string sheetName, out string rangeAddress)
        {
            // A null profile, Dataset or Source leaves rangeAddress null. bang then becomes -1 and
            // the method returns null.
            rangeAddress = profile?.Dataset?.Source;
            // LastIndexOf keeps a '!' inside a sheet name. bang > 0 needs at least one character
            // before it, so "Sales!B2:D20" gives sheet "Sales" and range "B2:D20".
            int bang = rangeAddress?.LastIndexOf('!') ?? -1;
            sheetName = bang > 0 ? rangeAddress.Substring(0, bang) : null;
            if (sheetName == null) return null;
            // The sheet is looked up in the active workbook, not the workbook the profile was
            // recorded from.
            var ws = (Worksheet)app.ActiveWorkbook.Worksheets[sheetName];
            return ExcelRangeConverter.ToRows(ws.Range[rangeAddress.Substring(bang + 1)]);
        }

        private static void PersistAndRender(
            Excel.Application app,
            string           wbFullName,
            string           sheetName,
            string           rangeAddress,
            bool             hasHeader,
            int              colCount,
            string           profileJson,
            DataProfileResult result)
        {
            // Re-resolve COM references on the UI thread.
            Workbook  wb   = FindWorkbook(app, wbFullName);
            // If the workbook was closed or the sheet renamed while profiling ran, FindWorkbook or
            // FindSheet returns null and nothing is saved.
            Worksheet orig = FindSheet(wb, sheetName);
            // The sheet name is cut to 23 characters so that, with the 8-character "_Profile"
            // suffix, the new name stays within Excel's 31-character limit. For example, a
            // 30-character name becomes 23 + 8 = 31.
            if (orig == null) return;

            // Sheet-level JSON for round-trip serialisation.
            ProfileRangeHelper.Write(orig, rangeAddress, hasHeader, colCount, profileJson);

            // Human-readable profile sheet.
            RenderProfileSheet(FindOrCreate(wb, orig, (sheetName.Length > 23 ? sheetName.Substring(0, 23) : sheetName) + "_Profile"), result);

            // Register mapping so later stages (crossref / rules) can find the range.
            DatasetRegistry.Register(sheetName, new SheetRangeRef
            {
                Workbook     = wbFullName,
                Sheet        = sheetName,
                RangeAddress = rangeAddress
            });

            // Session store so downstream stages (ML page, crossref) resolve this result.
            SessionStore<DataProfileResult>.Current.Set(result);
        }

        // -----------------------------------------------------------------
        // Profile sheet renderer — one row per column, numeric stats rounded.
        // -----------------------------------------------------------------
        private static void RenderProfileSheet(Worksheet ws, DataProfileResult p)
        {
            // With no column data the profile sheet is left as it was, not cleared.
            if (p?.Columns == null) return;

            // Clearing removes values and formatting from a previous run, because FindOrCreate
            // reuses an existing sheet.
            ws.Cells.Clear();

            string[] headers = {
                "Column", "Type", "Role", "Rows", "Nulls", "Missing %",
                "Non-Nulls", "Distinct", "Min", "Max", "Mean", "Std Dev",
                "Skew", "Kurtosis", "Outliers IQR", "Outliers Z",
                "Top Values", "Mode"
            };

            for (int c = 0; c < headers.Length; c++)
            {
                // Excel cell indices are 1-based, so array index c maps to column c + 1.
                Range h = (Range)ws.Cells[1, c + 1];
                h.Value2      = headers[c];
                h.Font.Bold   = true;
                // ToOle converts the colour into the OLE colour value that Excel's Interior.Color
                // expects.
                h.Interior.Color = System.Drawing.ColorTranslator.ToOle(
                                       System.Drawing.Color.FromArgb(0x21, 0x73, 0x46));
                h.Font.Color  = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            }

            int row = 2;
            foreach (var col in p.Columns)
            {
                // Any non-null DType other than VARCHAR counts as numeric unless Role is "Date". A
                // null DType counts as non-numeric.
                bool isNum = col.DType != null &&
                             !col.DType.Equals("VARCHAR", StringComparison.OrdinalIgnoreCase) &&
                             (col.Role == null ||
                              !col.Role.Equals("Date", StringComparison.OrdinalIgnoreCase));

                ws.Cells[row, 1].Value2 = col.Name;
                ws.Cells[row, 2].Value2 = col.DType;
                ws.Cells[row, 3].Value2 = col.Role ?? "—";
                ws.Cells[row, 4].Value2 = col.RowCount;
                ws.Cells[row, 5].Value2 = col.Nulls;
                // Only the displayed value is rounded. The >50 highlight below tests the unrounded
                // value, so 50.004 shows as 50 but is still shaded.
                ws.Cells[row, 6].Value2 = Math.Round(col.MissingPct, 2);
                ws.Cells[row, 7].Value2 = col.NonNulls;
                ws.Cells[row, 8].Value2 = col.DistinctCount;
                // Non-numeric columns show "—" for Min and Max. Numeric columns with no Min or Max
                // also show "—".
                ws.Cells[row, 9].Value2  = isNum ? col.Min  ?? "—" : "—";
                ws.Cells[row, 10].Value2 = isNum ? col.Max  ?? "—" : "—";
                ws.Cells[row, 11].Value2 = isNum && col.Mean.HasValue
                                            ? (object)Math.Round(col.Mean.Value, 4)     : "";
                ws.Cells[row, 12].Value2 = isNum && col.Std.HasValue
                                            ? (object)Math.Round(col.Std.Value, 4)      : "";
                ws.Cells[row, 13].Value2 = isNum && col.Skew.HasValue
                                            ? (object)Math.Round(col.Skew.Value, 4)     : "";
                ws.Cells[row, 14].Value2 = isNum && col.Kurtosis.HasValue
                                            ? (object)Math.Round(col.Kurtosis.Value, 4) : "";
                ws.Cells[row, 15].Value2 = isNum && col.OutliersIQR.HasValue
                                            ? (object)col.OutliersIQR.Value             : "";
                ws.Cells[row, 16].Value2 = isNum && col.OutliersZ.HasValue
                                            ? (object)col.OutliersZ.Value               : "";
                // Top Values and Mode are filled only for non-numeric columns, and the numeric
                // statistics only for numeric ones. The unused cells are set to "".
                ws.Cells[row, 17].Value2 = !isNum && col.TopValues != null
                                            ? string.Join(", ", col.TopValues) : "";
                ws.Cells[row, 18].Value2 = !isNum && col.Mode != null ? col.Mode : "";

                // High-missingness warning.
                if (col.MissingPct > 50.0)
                    ((Range)ws.Cells[row, 6]).Interior.Color =
                        System.Drawing.ColorTranslator.ToOle(
                            System.Drawing.Color.FromArgb(255, 220, 220));

                row++;
            }

            // Column widths are fitted once, after every row is written.
            ws.Columns.AutoFit();
        }

        // -----------------------------------------------------------------
        // COM workbook / worksheet helpers
        // -----------------------------------------------------------------
        private static Workbook FindWorkbook(Excel.Application app, string full)
        {
            // FullName is compared with ordinal, case-sensitive string equality.
            foreach (Workbook wb in app.Workbooks)
                if (wb.FullName == full) return wb;
            return null;
        }

        private static Worksheet FindSheet(Workbook wb, string name)
        {
            if (wb == null) return null;
            foreach (Worksheet ws in wb.Worksheets)
                if (ws.Name == name) return ws;
            return null;
        }

        /// <summary>
        /// An existing sheet with the exact name is reused, so running the profile again overwrites
        /// the same profile sheet.
        /// </summary>
        private static Worksheet FindOrCreate(Workbook wb, Worksheet after, string name)
        {
            foreach (Worksheet ws in wb.Worksheets)
                if (ws.Name == name) return ws;
            // The arguments are Before, After, Count and Type, so a new sheet is inserted directly
            // after the profiled sheet.
            var ns = (Worksheet)wb.Worksheets.Add(Type.Missing, after, Type.Missing, Type.Missing);
            ns.Name = name;
            return ns;
        }
    }
}
