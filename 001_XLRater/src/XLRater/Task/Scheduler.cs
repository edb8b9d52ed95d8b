/*
 * Turns a JSON scheduling request from the add-in into a Windows Task Scheduler entry that
 * launches a generated VBScript. ScheduleTask parses the request, writes the script to a per-user
 * folder, asks the user to confirm, then calls one of the four ScheduleTask* methods chosen by the
 * first setting string. Those methods read the start time, script path and script name from static
 * fields that ScheduleTask sets, so calling them directly only works after ScheduleTask has run.
 * The Convert* helpers turn comma-separated day and month lists into the library's flag enums and
 * day arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using XLRater.ExcelTemplate;

namespace XLRater.Tasks
{
    public static class Scheduler
    {
        /// <summary>
        /// Trigger start time copied from the request; read by all four ScheduleTask* methods.
        /// </summary>
        private static DateTime _startBoundary;
        /// <summary>
        /// Full path of the generated .vbs file; every registered task runs this file as its
        /// action.
        /// </summary>
        private static string _scriptFilePath;
        /// <summary>
        /// Timestamp plus workbook name; used both as the .vbs file name and as the suffix of the
        /// registered task name.
        /// </summary>
        private static string _scriptFileName;

        /// <summary>
        /// SchedulerSetting is read by position: index 0 is the kind ('One Time', 'Daily', 'Weekly'
        /// or 'Monthly', compared case-insensitively), and indexes 1 and 2 hold the interval, days
        /// or months, depending on the kind.
        /// </summary>
        public static void ScheduleTask(string json)
        {
            InsertConfigTemplate.CopyRunTaskWorkbook();

            var schedulerConfig = JsonConvert.DeserializeObject<SchedulerConfig>(json);
            
            // Spaces in the workbook name become underscores, so 'Sales Report.xlsx' gives
            // 'Sales_Report', which follows a 12-digit yyMMddhhmmss timestamp.
            var name = Path.GetFileNameWithoutExtension(Globals.ThisAddIn.GetActiveWorkbook().Name);
            _scriptFileName = $"{DateTime.Now:yyMMddhhmmss}{name?.Replace(" ", "_")}";

            // The script lives in the per-user scheduler folder, which GetXLRaterFolder creates on
            // demand.
            _scriptFilePath = Path.Combine(GetXLRaterFolder(), _scriptFileName + ".vbs");
            // The script is written before the confirmation prompt, so answering No below returns
            // with the .vbs file already on disk but no task registered.
            CreateScriptFile(_scriptFilePath, schedulerConfig.TaskName);

            // Only the first setting selects the kind; a value matching none of the four branches
            // below registers nothing.
            var setting = schedulerConfig.SchedulerSetting[0].ToLower();
            _startBoundary = schedulerConfig.StartTime;

            // Each branch shows the parsed values for confirmation; No returns without registering
            // a task.
            if (setting.Equals("one time"))
            {
                var result = MessageBox.Show($"Schedule task on time : {_startBoundary}", "Confirm", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                {
                    return;
                }

                ScheduleTaskOneTime();
            }

            if (setting.Equals("daily"))
            {
                var result = MessageBox.Show($"Schedule task on time : {_startBoundary}\r" +
                                             $"every {schedulerConfig.SchedulerSetting[1]} days", "Confirm", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                {
                    return;
                }

                // A non-numeric interval leaves days at 0, and that 0 is passed on as the trigger
                // interval.
                int.TryParse(schedulerConfig.SchedulerSetting[1], out var days);
                ScheduleTaskDaily(days);
            }

            if (setting.Equals("weekly"))
            {
                var result = MessageBox.Show($"Schedule task on time : {_startBoundary}\r" +
                                             $"every {schedulerConfig.SchedulerSetting[1]} weeks\r" +
                                             $"on {schedulerConfig.SchedulerSetting[2]}", "Confirm", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                {
                    return;
                }

                int.TryParse(schedulerConfig.SchedulerSetting[1], out var weeks);
                // Index 2 is a comma-separated list of day names, such as 'Mon,Fri'.
                var dayOfWeek = ConvertStringToDaysOfTheWeek(schedulerConfig.SchedulerSetting[2]);
                ScheduleTaskWeekly(weeks, dayOfWeek);
            }

            if (setting.Equals("monthly"))
            {
                var result = MessageBox.Show($"Schedule task on time : {_startBoundary}\r" +
                                             $"for {schedulerConfig.SchedulerSetting[2]} days\r" +
                                             $"of {schedulerConfig.SchedulerSetting[1]}", "Confirm", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.No)
                {
                    return;
                }

                // For monthly, index 1 lists months and index 2 lists days: 'Jan,Jul' with
                // '1,15,Last' gives January plus July, days [1, 15] and RunOnLastDayOfMonth true,
                // because 'Last' fails the number parse but contains 'last'.
                var monthsOfTheYear = ConvertStringToMonthsOfTheYear(schedulerConfig.SchedulerSetting[1]);
                var daysOfMonth = ConvertStringToDaysOfMonth(schedulerConfig.SchedulerSetting[2]);
                var runOnLastDayOfMonth = schedulerConfig.SchedulerSetting[2].ToLower().Contains("last");
                ScheduleTaskMonthly(monthsOfTheYear, daysOfMonth, runOnLastDayOfMonth);
            }
        }

        /// <summary>
        /// Registers a single-run TimeTrigger at the shared start time under 'OneTime-' plus the
        /// script name. StartWhenAvailable lets the task run later if the scheduled moment was
        /// missed.
        /// </summary>
        public static void ScheduleTaskOneTime()
        {
            using (var ts = new TaskService())
            {
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "trigger XLRater script file (OneTime)";
                td.RegistrationInfo.Author = "XLRater";

                td.Settings.Enabled = true;
                td.Settings.StartWhenAvailable = true;

                var trigger = td.Triggers;
                trigger.Add(new TimeTrigger {StartBoundary = _startBoundary});

                td.Actions.Add(new ExecAction(_scriptFilePath, null, null));

                // Registration goes into the root task folder, and a task that already has this
                // name is replaced.
                ts.RootFolder.RegisterTaskDefinition($"OneTime-{_scriptFileName}", td);
            }
        }

        /// <summary>
        /// Repeats every daysInterval days from the start time; the int is narrowed to short
        /// because the trigger property takes a short.
        /// </summary>
        public static void ScheduleTaskDaily(int daysInterval)
        {
            using (var ts = new TaskService())
            {
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "trigger XLRater script file (Daily)";
                td.RegistrationInfo.Author = "XLRater";

                var trigger = td.Triggers;
                trigger.Add(new DailyTrigger
                {
                    StartBoundary = _startBoundary,
                    DaysInterval = (short)daysInterval
                });

                td.Actions.Add(new ExecAction(_scriptFilePath, null, null));

                ts.RootFolder.RegisterTaskDefinition($"Daily-{_scriptFileName}", td);
            }
        }

        /// <summary>
        /// Fires on each flagged weekday, every weeksInterval weeks from the start time. Unlike the
        /// one-time task, no Settings are changed here, so library defaults apply.
        /// </summary>
        public static void ScheduleTaskWeekly(int weeksInterval, DaysOfTheWeek daysOfTheWeek)
        {
            using (var ts = new TaskService())
            {
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "trigger XLRater script file (weekly)";
                td.RegistrationInfo.Author = "XLRater";

                var trigger = td.Triggers;
                trigger.Add(new WeeklyTrigger
                {
                    StartBoundary = _startBoundary,
                    WeeksInterval = (short)weeksInterval,
                    DaysOfWeek = daysOfTheWeek
                });

                td.Actions.Add(new ExecAction(_scriptFilePath, null, null));

                ts.RootFolder.RegisterTaskDefinition($"Weekly-{_scriptFileName}", td);
            }
        }

        /// <summary>
        /// Fires on the listed days of the flagged months, and also on the last day of the month
        /// when runOnLastDayOfMonth is set.
        /// </summary>
        public static void ScheduleTaskMonthly(MonthsOfTheYear monthsOfTheYear, int[] daysOfMonth, bool runOnLastDayOfMonth)
        {
            using (var ts = new TaskService())
            {
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "trigger XLRater script file (monthly)";
                td.RegistrationInfo.Author = "XLRater";

                var trigger = td.Triggers;
                trigger.Add(new MonthlyTrigger
                {
                    StartBoundary = _startBoundary,
                    MonthsOfYear = monthsOfTheYear,
                    DaysOfMonth = daysOfMonth,
                    RunOnLastDayOfMonth = runOnLastDayOfMonth
                });

                td.Actions.Add(new ExecAction(_scriptFilePath, null, null));

                ts.RootFolder.RegisterTaskDefinition($"Monthly-{_scriptFileName}", td);
            }
        }

        /// <summary>
        /// Returns the XLRater\SchedulerScript folder under local application data, creating it if
        /// absent; CreateDirectory does nothing when the folder already exists.
        /// </summary>
        public static string GetXLRaterFolder()
        {
            string xlRaterFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "XLRater", "SchedulerScript");
            Directory.CreateDirectory(xlRaterFolder);

            return xlRaterFolder;
        }

        /// <summary>
        /// Writes a VBScript that attaches to a running Excel or starts one, opens RunTask.xlsm
        /// from the scheduler folder unless a workbook of that name is already open, and runs its
        /// RunTask macro with the current workbook's full path and the task name.
        /// </summary>
        public static void CreateScriptFile(string fileName, string taskName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // Doubles each embedded double quote, which is how VBScript escapes a quote inside a
            // string literal.
            var escapedTaskName = taskName?.Replace("\"", "\"\"");

            using (var sw = File.CreateText(fileName))
            {
                sw.WriteLine("Dim objExcel");
                // GetObject raises an error when no Excel instance is running; Resume Next lets
                // the If Err check fall back to CreateObject.
                sw.WriteLine("On Error Resume Next");
                sw.WriteLine("Set objExcel = GetObject(,\"Excel.Application\") ");
                sw.WriteLine("If Err Then");
                sw.WriteLine("   Set objExcel = CreateObject(\"Excel.Application\") ");
                sw.WriteLine("End If");
                // Error trapping is off again until the workbook lookup below.
                sw.WriteLine("On Error Goto 0");
                sw.WriteLine("objExcel.Visible = True");
                sw.WriteLine("objExcel.DisplayAlerts = False");
                sw.WriteLine("");

                sw.WriteLine("sRunMacro = \"RunTask.xlsm\"");
                // The absolute folder path is fixed into the script when it is generated.
                sw.WriteLine($"sRunMacroFilePath = \"{GetXLRaterFolder()}\\RunTask.xlsm\"");
                // The active workbook's full path at scheduling time is hard-coded into the script
                // and later passed to the macro.
                sw.WriteLine($"sXLRaterFile = \"{Globals.ThisAddIn.GetActiveWorkbook().FullName}\"");
                sw.WriteLine($"sTask = \"{escapedTaskName}\"");
                sw.WriteLine("");

                sw.WriteLine("On Error Resume Next");
                // Workbooks(name) errors when no open workbook has that name, and that error
                // triggers the Open fallback.
                sw.WriteLine("Set macroWbk = objExcel.Workbooks(sRunMacro)");
                sw.WriteLine("If Err Then");
                sw.WriteLine("   Set macroWbk = objExcel.Workbooks.Open(sRunMacroFilePath)");
                sw.WriteLine("End If");
                // Resume Next stays active through the Run call, so a failing macro still lets the
                // script reach WScript.Quit.
                sw.WriteLine("On Error Resume Next");
                // Quoting the name as 'RunTask.xlsm'!RunTask qualifies the macro by its workbook,
                // and CStr passes both arguments as strings.
                sw.WriteLine("objExcel.Application.Run \"'\" & sRunMacro & \"'!RunTask\", CStr(sXLRaterFile), CStr(sTask)");
                sw.WriteLine("WScript.Quit");
            }

        }

        /// <summary>
        /// Compares only the first three letters, case-insensitively, so 'Monday' and 'mon' both
        /// match. Unknown entries are skipped, and an entry shorter than three characters throws
        /// from Substring. 'Mon,Wed' returns Monday plus Wednesday.
        /// </summary>
        public static DaysOfTheWeek ConvertStringToDaysOfTheWeek(string days)
        {
            var daysArray = days.Split(',');

            DaysOfTheWeek daysOfTheWeek = 0;

            foreach (var day in daysArray)
            {
                switch (day.ToLower().Substring(0, 3))
                {
                    case "mon":
                        // Each day is a distinct bit, so adding its value sets that day's flag.
                        daysOfTheWeek += (short)DaysOfTheWeek.Monday;
                        break;
                    case "tue":
                        daysOfTheWeek += (short)DaysOfTheWeek.Tuesday;
                        break;
                    case "wed":
                        daysOfTheWeek += (short)DaysOfTheWeek.Wednesday;
                        break;
                    case "thu":
                        daysOfTheWeek += (short)DaysOfTheWeek.Thursday;
                        break;
                    case "fri":
                        daysOfTheWeek += (short)DaysOfTheWeek.Friday;
                        break;
                    case "sat":
                        daysOfTheWeek += (short)DaysOfTheWeek.Saturday;
                        break;
                    case "sun":
                        daysOfTheWeek += (short)DaysOfTheWeek.Sunday;
                        break;
                }
            }

            return daysOfTheWeek;
        }

        /// <summary>
        /// Uses the same three-letter, case-insensitive matching as the weekday parser;
        /// 'January,Jun' yields January plus June.
        /// </summary>
        public static MonthsOfTheYear ConvertStringToMonthsOfTheYear(string months)
        {
            var monthsArray = months.Split(',');

            MonthsOfTheYear monthsOfTheYear = 0;

            foreach (var month in monthsArray)
            {
                switch (month.ToLower().Substring(0, 3))
                {
                    case "jan":
                        monthsOfTheYear += (short)MonthsOfTheYear.January;
                        break;
                    case "feb":
                        monthsOfTheYear += (short)MonthsOfTheYear.February;
                        break;
                    case "mar":
                        monthsOfTheYear += (short)MonthsOfTheYear.March;
                        break;
                    case "apr":
                        monthsOfTheYear += (short)MonthsOfTheYear.April;
                        break;
                    case "may":
                        monthsOfTheYear += (short)MonthsOfTheYear.May;
                        break;
                    case "jun":
                        monthsOfTheYear += (short)MonthsOfTheYear.June;
                        break;
                    case "jul":
                        monthsOfTheYear += (short)MonthsOfTheYear.July;
                        break;
                    case "aug":
                        monthsOfTheYear += (short)MonthsOfTheYear.August;
                        break;
                    case "sep":
                        monthsOfTheYear += (short)MonthsOfTheYear.September;
                        break;
                    case "oct":
                        monthsOfTheYear += (short)MonthsOfTheYear.October;
                        break;
                    case "nov":
                        monthsOfTheYear += (short)MonthsOfTheYear.November;
                        break;
                    case "dec":
                        monthsOfTheYear += (short)MonthsOfTheYear.December;
                        break;
                }
            }

            return monthsOfTheYear;
        }

        /// <summary>
        /// Keeps only entries that parse as integers, in input order. '1, 15,Last' gives [1, 15],
        /// because int.TryParse accepts surrounding whitespace and rejects 'Last'. Input with no
        /// numbers gives an empty array.
        /// </summary>
        public static int[] ConvertStringToDaysOfMonth(string days)
        {
            var daysArray = days.Split(',');

            var daysOfMonth = new List<int>();

            foreach (var day in daysArray)
            {
                if (int.TryParse(day, out var dayOfMonth))
                {
                    daysOfMonth.Add(dayOfMonth);
                }
            }

            return daysOfMonth.ToArray();
        }
    }
}
