/*
 * Runs a named task by executing its step strings in order, passing each by prefix to an import,
 * process, dashboard, export, PowerPoint, email, SharePoint, macro or formula routine.
 * RunSelectedTask picks the task flagged as selected in the given JSON. RunTask can first open and
 * activate a workbook given by path. Steps take the form 'Kind : parameter'. Most handlers treat
 * 'All' as every configuration of that kind; otherwise they pick configurations by numeric Id,
 * sheet name or destination address and pass them on, re-serialized as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Newtonsoft.Json;
using XLRater.Common;
using XLRater.Dashboard;
using XLRater.Export;
using XLRater.ExcelVba;
using XLRater.Import;
using XLRater.Process;
using XLRater.SharePoint;
using ExcelMethods = XLRater.Common.ExcelMethods;

namespace XLRater.Tasks
{
    /// <summary>
    /// ClassInterfaceType.None generates no class interface, so COM clients reach this class only
    /// through ITaskRunner.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class TaskRunner : ITaskRunner
    {
        [SuppressMessage("ReSharper", "EmptyGeneralCatchClause")]
        public void RunSelectedTask(string json)
        {
            // First throws when no task is flagged as selected; this happens outside the try, so
            // the exception reaches the caller.
            var tasks = JsonConvert.DeserializeObject<List<TaskConfig>>(json).First(x => x.TaskSelected);
            // Any exception from RunTask is discarded, and ScreenUpdating is then switched back on
            // here as well.
            try
            {
                RunTask(tasks.Name);
            }
            catch
            {
            }

            Globals.ThisAddIn.Application.ScreenUpdating = true;
        }

        /// <summary>
        /// An empty XLRaterFileName runs against the current active workbook. A path opens that
        /// workbook and activates it, so it becomes the active workbook for the steps.
        /// </summary>
        public void RunTask(string taskName, string XLRaterFileName = "")
        {
            // An expired check returns before any workbook is opened or any setting is changed.
            if (CheckExpiry.Expired())
            {
                return;
            }

            if (XLRaterFileName != "")
            {
                var workbook = ExcelMethods.OpenExcelWorkbook(Globals.ThisAddIn.Application, XLRaterFileName, false);
                // If the workbook cannot be opened, no step runs.
                if (workbook == null)
                {
                    return;
                }
                workbook.Activate();
            }

            // First throws when no configured task has this exact, case-sensitive name.
            var task = JsonConvert.DeserializeObject<List<TaskConfig>>(ExcelConfigToJson.GetTaskConfigs())
                                  .First(x => x.Name.Equals(taskName));

            // Screen updating, alerts and events stay off for all steps. The finally block turns
            // them back on even when a step throws, and in that case the remaining steps do not
            // run.
            Globals.ThisAddIn.Application.ScreenUpdating = false;
            Globals.ThisAddIn.Application.DisplayAlerts = false;
            Globals.ThisAddIn.Application.EnableEvents = false;

            try
            {
            // Every prefix is tested for each step, in list order. 'Database Import : 2' does not
            // start with 'Import', so it reaches only the database branch.
            foreach (var t in task.TaskList)
            {
                if (t.StartsWith("Import"))
                {
                    RunImport(t);
                }
                 
                if (t.StartsWith("Database Import"))
                {
                    RunDatabaseImport(t);
                }

                if (t.StartsWith("Process"))
                {
                    // Unsaved changes in the active workbook are saved before a process step runs.
                    if (!Globals.ThisAddIn.Application.ActiveWorkbook.Saved)
                    {
                        Globals.ThisAddIn.Application.ActiveWorkbook.Save();
                    }
                    RunProcess(t);
                }

                if (t.StartsWith("Dashboard"))
                {
                    RunDashboard(t);
                }

                if (t.StartsWith("Export"))
                {
                    RunExport(t);
                }

                if (t.StartsWith("Powerpoint"))
                {
                    RunPowerpoint(t);
                }

                if (t.StartsWith("Email"))
                {
                    RunEmail(t);
                }

                if (t.StartsWith("SharePoint"))
                {
                    UploadToSharePoint(t);
                }

                if (t.StartsWith("RunMacro"))
                {
                    RunMacro(t);
                }

                if (t.StartsWith("CalculateFormula"))
                {
                    CalculateFormula(t);
                }
            }

            }
            finally
            {
                Globals.ThisAddIn.Application.ScreenUpdating = true;
                Globals.ThisAddIn.Application.DisplayAlerts = true;
                Globals.ThisAddIn.Application.EnableEvents = true;
            }
        }

        /// <summary>
        /// The parameter is the trimmed text between the first and second colon, so 'Import : 3'
        /// gives '3'. 'All' passes the full config JSON; otherwise only configs with Id 3 are kept
        /// and re-serialized. A non-numeric parameter parses to 0 and selects configs whose Id is
        /// 0. A step without a colon throws at the index.
        /// </summary>
        private void RunImport(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = Import.ExcelConfigToJson.GetInputConfigInJson();
            if (parameter.Equals("All"))
            {
                ImportData.GetData(json);
                return;
            }

            var configs = JsonConvert.DeserializeObject<List<InputConfig>>(json);
            int.TryParse(parameter, out var id);
            ImportData.GetData(JsonConvert.SerializeObject(configs.Where(config => config.Id.Equals(id))));
        }

        /// <summary>
        /// Same parameter handling as RunImport, applied to database import configs.
        /// </summary>
        private void RunDatabaseImport(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = Import.ExcelConfigToJson.GetDatabaseInputConfigInJson();
            if (parameter.Equals("All"))
            {
                DatabaseImportData.GetData(json);
                return;
            }

            var configs = JsonConvert.DeserializeObject<List<DatabaseImportConfig>>(json);
            int.TryParse(parameter, out var id);
            DatabaseImportData.GetData(JsonConvert.SerializeObject(configs.Where(config => config.Id.Equals(id))));
        }

        /// <summary>
        /// 'All' refreshes every data sheet and does not use the config JSON. Otherwise the
        /// parameter is a data sheet name, and First throws if no config matches it.
        /// </summary>
        private void RunProcess(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = Process.ExcelConfigToJson.GetProcessConfigInJson();
            if (parameter.Equals("All"))
            {
                DataSheet.RefreshAllDataSheet();
                return;
            }

            var processConfigs = JsonConvert.DeserializeObject<List<ProcessConfig>>(json);
            var processConfig = processConfigs.First(config => config.DataSheetName.Equals(parameter));
            DataSheet.PopulateDataSheet(processConfig);
        }

        /// <summary>
        /// The parameter selects dashboards by DestinationAddress. All matching configs are
        /// refreshed, and no match sends an empty list.
        /// </summary>
        private void RunDashboard(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = Dashboard.ExcelConfigToJson.GetDashboardConfigs();
            if (parameter.Equals("All"))
            {
                RefreshDashboard.RefreshAllDashboard(json);
                return;
            }

            var dashboardConfigs = JsonConvert.DeserializeObject<List<DashboardConfig>>(json);
            var configs = dashboardConfigs.Where(config => config.DestinationAddress.Equals(parameter));
            RefreshDashboard.RefreshAllDashboard(JsonConvert.SerializeObject(configs));
        }

        /// <summary>
        /// Same 'All' or numeric-Id selection as RunImport, applied to Excel export configs.
        /// </summary>
        private void RunExport(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = Export.ExcelConfigToJson.GetExportExcelConfigInJson();
            if (parameter.Equals("All"))
            {
                ExportData.ToExcel(json);
                return;
            }

            var configs = JsonConvert.DeserializeObject<List<ExcelConfig>>(json);
            int.TryParse(parameter, out var id);
            ExportData.ToExcel(JsonConvert.SerializeObject(configs.Where(config => config.Id.Equals(id))));
        }

        /// <summary>
        /// Same 'All' or numeric-Id selection as RunImport, applied to PowerPoint configs.
        /// </summary>
        private void RunPowerpoint(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = Export.ExcelConfigToJson.GetPptConfigInJson();
            if (parameter.Equals("All"))
            {
                ToPowerpoint.ExportData(json);
                return;
            }

            var configs = JsonConvert.DeserializeObject<List<PowerpointConfig>>(json);
            int.TryParse(parameter, out var id);
            ToPowerpoint.ExportData(JsonConvert.SerializeObject(configs.Where(config => config.Id.Equals(id))));
        }

        /// <summary>
        /// Same 'All' or numeric-Id selection as RunImport, applied to mail configs.
        /// </summary>
        private void RunEmail(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = Export.ExcelConfigToJson.GetMailConfigInJson();
            if (parameter.Equals("All"))
            {
                ToOutlook.Mail(json);
                return;
            }

            var configs = JsonConvert.DeserializeObject<List<MailConfig>>(json);
            int.TryParse(parameter, out var id);
            ToOutlook.Mail(JsonConvert.SerializeObject(configs.Where(config => config.Id.Equals(id))));
        }

        /// <summary>
        /// Same 'All' or numeric-Id selection as RunImport, applied to SharePoint configs.
        /// </summary>
        private void UploadToSharePoint(string task)
        {
            var parameter = task.Split(':')[1].Trim();
            var json = SharePoint.ExcelConfigToJson.GetSharePointConfigInJson();
            if (parameter.Equals("All"))
            {
                Upload.UploadFile(json);
                return;
            }

            var configs = JsonConvert.DeserializeObject<List<SharePointConfig>>(json);
            int.TryParse(parameter, out var id);
            Upload.UploadFile(JsonConvert.SerializeObject(configs.Where(config => config.Id.Equals(id))));
        }

        /// <summary>
        /// Passes the trimmed text after the first colon as the macro identifier; any text after a
        /// second colon is dropped.
        /// </summary>
        private void RunMacro(string task)
        {
            Macro.RunMacro(task.Split(':')[1].Trim());
        }

        /// <summary>
        /// Removes the literal 'CalculateFormula :' prefix instead of splitting on colons, so a
        /// parameter that contains colons stays whole.
        /// </summary>
        private void CalculateFormula(string task)
        {
            Formula.Refresh(task.Replace("CalculateFormula :", "").Trim());
        }
    }
}
