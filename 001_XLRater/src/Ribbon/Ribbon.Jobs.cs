/*
 * Ribbon callbacks for the template, import, process, dashboard, export, mail, upload, task, lock,
 * clear and chart buttons. Each public handler ignores the control it receives and passes a job to
 * Run, so the licence check and the error message box cover every button here. Most configuration
 * jobs follow one round trip: read the current config from the workbook as JSON, open a form with
 * that JSON and the active row, then write the JSON the form returns back to the workbook. Run
 * jobs read the same config JSON again at click time and hand it to the matching executor. Jobs
 * that read Globals.ThisAddIn.ActiveWbk or ActiveWks call Initialise first, because those fields
 * keep whatever workbook and sheet were active at the last Initialise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using XLRater.Chart;
using XLRater.ChartCustom;
using XLRater.Clear;
using XLRater.Common;
using XLRater.ExcelTemplate;
using XLRaterCore.Analytics;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace XLRater
{
    /// <summary>The template, import, process, dashboard, export, task, lock, clear and chart buttons.</summary>
    public partial class Ribbon
    {
        /// <summary>
        /// Template buttons insert a ready-made config or data sheet. The data-sheet handler wraps
        /// its call in a lambda, and the others pass method groups.
        /// </summary>
        public void OnTemplateImport(Office.IRibbonControl control) => Run(InsertConfigTemplate.Import);
        public void OnTemplateDatabaseImport(Office.IRibbonControl control) => Run(InsertConfigTemplate.DatabaseImport);
        public void OnTemplateProcess(Office.IRibbonControl control) => Run(InsertConfigTemplate.Process);
        public void OnTemplateExport(Office.IRibbonControl control) => Run(InsertConfigTemplate.Export);
        public void OnTemplatePowerpoint(Office.IRibbonControl control) => Run(InsertConfigTemplate.Powerpoint);
        public void OnTemplateMail(Office.IRibbonControl control) => Run(InsertConfigTemplate.Mail);
        public void OnTemplateSharePoint(Office.IRibbonControl control) => Run(InsertConfigTemplate.SharePoint);
        public void OnTemplateSftp(Office.IRibbonControl control) => Run(InsertConfigTemplate.Sftp);
        public void OnTemplateDataSheet(Office.IRibbonControl control) => Run(() => InsertDataTemplate.InsertDataSheet());
        public void OnImportConfig(Office.IRibbonControl control) => Run(ImportConfig);
        public void OnImportRun(Office.IRibbonControl control) => Run(ImportRun);
        public void OnDatabaseImportConfig(Office.IRibbonControl control) => Run(DatabaseImportConfig);
        public void OnDatabaseImportRun(Office.IRibbonControl control) => Run(DatabaseImportRun);
        public void OnProcessConfig(Office.IRibbonControl control) => Run(ProcessConfig);
        public void OnRefreshActiveDataSheet(Office.IRibbonControl control) => Run(RefreshActiveDataSheet);
        public void OnRefreshAllDataSheets(Office.IRibbonControl control) => Run(RefreshAllDataSheets);
        public void OnDashboardConfig(Office.IRibbonControl control) => Run(DashboardConfig);
        public void OnSlicer(Office.IRibbonControl control) => Run(Slicer);
        public void OnRefreshDashboard(Office.IRibbonControl control) => Run(RefreshDashboards);
        public void OnExportConfig(Office.IRibbonControl control) => Run(ExportConfig);
        public void OnExportRun(Office.IRibbonControl control) => Run(ExportRun);
        public void OnPowerpointConfig(Office.IRibbonControl control) => Run(PowerpointConfig);
        public void OnPowerpointRun(Office.IRibbonControl control) => Run(PowerpointRun);
        public void OnEmailConfig(Office.IRibbonControl control) => Run(EmailConfig);
        public void OnEmailRun(Office.IRibbonControl control) => Run(EmailRun);
        public void OnSharePointConfig(Office.IRibbonControl control) => Run(SharePointConfig);
        public void OnSharePointUpload(Office.IRibbonControl control) => Run(SharePointUpload);
        public void OnSftpConfig(Office.IRibbonControl control) => Run(SftpConfig);
        public void OnSftpUpload(Office.IRibbonControl control) => Run(SftpUpload);
        public void OnTasks(Office.IRibbonControl control) => Run(DefineTasks);
        public void OnScheduleTask(Office.IRibbonControl control) => Run(ScheduleTask);
        public void OnLockUnlock(Office.IRibbonControl control) => Run(LockUnlock);
        public void OnClearData(Office.IRibbonControl control) => Run(ClearAllData);
        public void OnChartEditor(Office.IRibbonControl control) => Run(ChartEditor);
        public void OnChartTemplates(Office.IRibbonControl control) => Run(ChartTemplates);

        /// <summary>
        /// Reads the host Excel application at each access, so ActiveCell and ActiveWorkbook are
        /// taken from the moment of the call.
        /// </summary>
        private static Excel.Application App => Globals.ThisAddIn.Application;

        /// <summary>The config row the screen opens at: the active cell's row on the config sheet.</summary>
        private static int ActiveRow => App.ActiveCell.Row;

        // imports
        internal void ImportConfig() => Import.ExcelConfigToJson.JsonToExcelInputConfig(
            XLRaterUI.ImportForm.PopulateForms(Import.ExcelConfigToJson.GetInputConfigInJson(), ActiveRow));

        /// <summary>
        /// The import runs on the config as it stands on the sheet now, including edits saved by an
        /// earlier ImportConfig.
        /// </summary>
        internal void ImportRun() => Import.ImportData.GetData(Import.ExcelConfigToJson.GetInputConfigInJson());

        internal void DatabaseImportConfig() => Import.ExcelConfigToJson.JsonToExcelDatabaseInputConfig(
            XLRaterUI.DatabaseImportForm.PopulateForms(App, Import.ExcelConfigToJson.GetDatabaseInputConfigInJson(), ActiveRow));

        internal void DatabaseImportRun() => Import.DatabaseImportData.GetData(Import.ExcelConfigToJson.GetDatabaseInputConfigInJson());

        // process: the screen may name data sheets the workbook does not have yet; they are inserted from the template
        internal void ProcessConfig()
        {
            // The workbook's full name is passed along with the config and the active row.
            string json = XLRaterUI.ProcessForm.PopulateForm(App, Process.ExcelConfigToJson.GetProcessConfigInJson(), ActiveRow,
                App.ActiveWorkbook.FullName);
            // The config is written before missing data sheets are inserted, and both steps use
            // the same returned JSON.
            Process.ExcelConfigToJson.JsonToExcelProcessConfig(json);
            InsertDataTemplate.InsertMissingDataSheet(json);
        }

        internal void RefreshActiveDataSheet()
        {
            // Initialise makes ActiveWbk and ActiveWks name the workbook and sheet active at this
            // click rather than at an earlier one.
            Globals.ThisAddIn.Initialise();
            Process.DataSheet.RefreshActiveDataSheet();
        }

        internal void RefreshAllDataSheets()
        {
            Globals.ThisAddIn.Initialise();
            Process.DataSheet.RefreshAllDataSheet();
        }

        // dashboards: a dashboard is known by its destination cell, the active cell with its sheet
        private static string ActiveCellAddress => $"'{App.ActiveCell.Worksheet.Name}'!{App.ActiveCell.Address}";

        internal void DashboardConfig()
        {
            Globals.ThisAddIn.Initialise();
            // The address is taken before the form opens. For cell B4 on sheet Sales it reads
            // "'Sales'!$B$4", and the quotes keep sheet names with spaces valid.
            string address = ActiveCellAddress;
            // The sheet names and full name come from ActiveWbk, which the Initialise above has
            // just refreshed.
            Dashboard.ExcelConfigToJson.JsonToExcelDashboardConfig(XLRaterUI.DashboardForm.PopulateForm(
                Dashboard.ExcelConfigToJson.GetDashboardConfigs(), address, App,
                Globals.ThisAddIn.ActiveWbk.GetWorksheetNames(), Globals.ThisAddIn.ActiveWbk.FullName));
        }

        internal void Slicer()
        {
            Globals.ThisAddIn.Initialise();
            string address = ActiveCellAddress;
            // The slicer form returns the edited config together with a Reload flag.
            var result = XLRaterUI.SlicerForm.PopulateForm(Dashboard.ExcelConfigToJson.GetDashboardConfigs(), address,
                Globals.ThisAddIn.ActiveWbk.FullName);
            // The config is saved in every case. Only the dashboard at the captured address is
            // redrawn, and only when Reload is set.
            Dashboard.ExcelConfigToJson.JsonToExcelDashboardConfig(result.JsonConfig);
            if (result.Reload)
                Dashboard.RefreshDashboard.RefreshCurrentDashboard(result.JsonConfig, address);
        }

        /// <summary>
        /// Redraws every dashboard from the saved configs, with no Initialise beforehand.
        /// </summary>
        internal void RefreshDashboards() => Dashboard.RefreshDashboard.RefreshAllDashboard(Dashboard.ExcelConfigToJson.GetDashboardConfigs());

        // exports
        internal void ExportConfig() => Export.ExcelConfigToJson.JsonToExcelExportConfig(XLRaterUI.ExportForm.PopulateForms(
            Export.ExcelConfigToJson.GetExportExcelConfigInJson(), ActiveRow, App.ActiveWorkbook.FullName));

        /// <summary>
        /// Reads the export config fresh from the workbook and runs it.
        /// </summary>
        internal void ExportRun() => Export.ExportData.ToExcel(Export.ExcelConfigToJson.GetExportExcelConfigInJson());

        internal void PowerpointConfig() => Export.ExcelConfigToJson.JsonToExcelPowerPointConfig(XLRaterUI.PowerpointForm.PopulateForms(
            Export.ExcelConfigToJson.GetPptConfigInJson(), ActiveRow, App.ActiveWorkbook.FullName));

        /// <summary>
        /// Same pattern for PowerPoint: saved config in, export out.
        /// </summary>
        internal void PowerpointRun() => Export.ToPowerpoint.ExportData(Export.ExcelConfigToJson.GetPptConfigInJson());

        /// <summary>The mail screen's "include range data" reads the rows of its range through this reader.</summary>
        internal void EmailConfig()
        {
            // The row reader is registered before the form opens, so the form can read range data
            // while it is open.
            XLRaterUI.EmailForm.SetRowReader(ReadRangeRows);
            Export.ExcelConfigToJson.JsonToExcelMailConfig(XLRaterUI.EmailForm.PopulateForms(
                Export.ExcelConfigToJson.GetMailConfigInJson(), ActiveRow, App.ActiveWorkbook.GetWorksheetNames()));
        }

        /// <summary>Rows (header -> value) of the first range of the mail's range text ('Sheet'!A1:C9;...); the sheet's quotes
        /// are taken off as ToOutlook does (read back from the row, Excel has kept the leading one as the cell's prefix).</summary>
        internal static List<Dictionary<string, object>> ReadRangeRows(string rangeNames)
        {
            // Only the text before the first ';' is used. "'Q1 Sales'!A1:C9;'X'!B2" splits into
            // "'Q1 Sales'" and "A1:C9". A text without '!' has no second part, and splitText[1]
            // throws IndexOutOfRangeException.
            string[] splitText = rangeNames.Split(';')[0].Trim().Split('!');
            // Trim('\'') removes a quote at either end, so "'Q1 Sales'" and "Q1 Sales'" both
            // become Q1 Sales before the quotes are put back once.
            return ExcelRangeConverter.ToRows(App.Range[$"'{splitText[0].Trim('\'')}'!{splitText[1]}"]);
        }

        /// <summary>
        /// Sends mail from the saved mail config.
        /// </summary>
        internal void EmailRun() => Export.ToOutlook.Mail(Export.ExcelConfigToJson.GetMailConfigInJson());

        internal void SharePointConfig() => SharePoint.ExcelConfigToJson.JsonToExcelExportConfig(
            XLRaterUI.SharePointForm.PopulateForm(SharePoint.ExcelConfigToJson.GetSharePointConfigInJson(), ActiveRow));

        /// <summary>
        /// Uploads with the saved SharePoint config.
        /// </summary>
        internal void SharePointUpload() => SharePoint.Upload.UploadFile(SharePoint.ExcelConfigToJson.GetSharePointConfigInJson());

        internal void SftpConfig() => Sftp.ExcelConfigToJson.JsonToExcelSftpConfig(
            XLRaterUI.SftpForm.PopulateForm(Sftp.ExcelConfigToJson.GetSftpConfigInJson(), ActiveRow));

        /// <summary>
        /// Uploads with the saved SFTP config.
        /// </summary>
        internal void SftpUpload() => Sftp.Upload.UploadFile(Sftp.ExcelConfigToJson.GetSftpConfigInJson());

        // tasks: the screen's Execute marks the task to run now
        internal void DefineTasks()
        {
            // Each config getter is wrapped in ConfigOrNone, so a workbook without that config
            // sheet still opens the form. GetTaskConfigs is not wrapped, and a failure there
            // reaches Run's message box.
            string json = XLRaterUI.TaskForm.PopulateForm(ConfigOrNone(Import.ExcelConfigToJson.GetInputConfigInJson),
                ConfigOrNone(Import.ExcelConfigToJson.GetDatabaseInputConfigInJson), ConfigOrNone(Process.ExcelConfigToJson.GetProcessConfigInJson),
                ConfigOrNone(Dashboard.ExcelConfigToJson.GetDashboardConfigs), ConfigOrNone(Export.ExcelConfigToJson.GetExportExcelConfigInJson),
                ConfigOrNone(Export.ExcelConfigToJson.GetPptConfigInJson), ConfigOrNone(Export.ExcelConfigToJson.GetMailConfigInJson),
                Tasks.ExcelConfigToJson.GetTaskConfigs(), ConfigOrNone(SharePoint.ExcelConfigToJson.GetSharePointConfigInJson),
                App.ActiveWorkbook.GetWorksheetNames());
            // The tasks are saved first. They are run only afterwards, and only when the returned
            // list has a task marked selected.
            Tasks.ExcelConfigToJson.JsonToExcelTaskConfig(json);
            if (JsonConvert.DeserializeObject<List<Tasks.TaskConfig>>(json).Any(t => t.TaskSelected))
                new Tasks.TaskRunner().RunSelectedTask(json);
        }

        /// <summary>A config the workbook lacks (no config sheet) is shown as none.</summary>
        private static string ConfigOrNone(Func<string> getConfig)
        {
            // A null result or any exception both become "[]", an empty JSON array.
            try { return getConfig() ?? "[]"; }
            catch { return "[]"; }
        }

        /// <summary>The screen returns null when it was closed without adding the task to the scheduler.</summary>
        internal void ScheduleTask()
        {
            // The comparison is with the JSON text "null", not with a C# null reference.
            string json = XLRaterUI.SchedulerForm.PopulateForm(Tasks.ExcelConfigToJson.GetTaskConfigs());
            if (json == "null") return;
            Tasks.Scheduler.ScheduleTask(json);
        }

        /// <summary>The screen returns the config as it found it (IsLocked) with the password entered, or "" when closed.</summary>
        internal void LockUnlock()
        {
            // An empty string means the form was closed, and nothing changes.
            string json = XLRaterUI.LockUnlockForm.PopulateForm(Lock.ExcelConfigToJson.GetLockConfigs());
            if (json == string.Empty) return;
            var config = JsonConvert.DeserializeObject<Lock.LockConfig>(json);
            // IsLocked describes the state before the click. Locked sheets are unlocked with the
            // entered password, and the method stops there.
            if (config.IsLocked)
            {
                Lock.ExcelConfigToJson.UnlockConfigSheets(config.EnteredPassword);
                return;
            }
            // On the unlocked path, the returned config is stored first and the config sheets are
            // locked after that.
            Lock.ExcelConfigToJson.UpdateLockConfigs(json);
            Lock.ExcelConfigToJson.LockConfigSheets();
        }

        internal void ClearAllData()
        {
            // Refreshes the cached workbook and sheet before clearing.
            Globals.ThisAddIn.Initialise();
            ClearData.ClearAll();
        }

        // charts
        internal void ChartEditor() =>
            XLRaterUI.ChartForm.PopulateForm(ChartConfigToJson.GetChartConfigInJson(), App, App.ActiveWorkbook.GetWorksheetNames());

        /// <summary>The template chart chosen on the screen is copied with its data to the active cell.</summary>
        internal void ChartTemplates()
        {
            // Initialise refreshes ActiveWbk and ActiveWks, which are passed to the copy below.
            Globals.ThisAddIn.Initialise();
            // The active cell is captured before the template workbook opens, because opening a
            // workbook makes it active and changes ActiveCell.
            Excel.Range activeCell = App.ActiveCell;
            // get_Address with no arguments gives an absolute address without the sheet, such as
            // "$D$5".
            string destinationAddress = activeCell.get_Address();
            string chosen = XLRaterUI.ChartCustomForm.PopulateForm(ChartCustomConfigToJson.GetChartConfigInJson(), destinationAddress);
            Excel.Workbook chartTemplate = InsertConfigTemplate.OpenChartTemplate();
            ChartModule.CopyChartTemplateData(chosen, chartTemplate, destinationAddress, Globals.ThisAddIn.ActiveWbk,
                Globals.ThisAddIn.ActiveWks, activeCell);
            // Closes the template without saving any changes made while copying.
            chartTemplate.Close(false);
        }
    }
}
