/*
 * Reads saved tasks from the task config sheet as a JSON list of TaskConfig, and writes such a
 * list back. The reader takes rows from row 2 until the first blank name in column A, and in each
 * row the steps from column B until the first blank cell. The writer clears the sheet and writes
 * tasks contiguously, which keeps the sheet in the shape the reader expects.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using XLRater.Common;

namespace XLRater.Tasks
{
    /// <summary>
    /// Saved tasks on sheet XL_Task: one task a row from row 2, its name in column A and its steps in the next columns.
    /// </summary>
    public class ExcelConfigToJson
    {
        public static string GetTaskConfigs()
        {
            List<TaskConfig> taskConfigs = new List<TaskConfig>();
            Worksheet taskSheet = ExcelMethods.GetExcelWorksheet(Globals.ThisAddIn.Application.ActiveWorkbook, GlobalConstants.TaskConfig);

            Range taskRange = taskSheet.Cells[2, 1];
            // A blank cell in column A ends the scan, so tasks below a gap are not read. A sheet
            // with no tasks gives "[]".
            for (int row = 0; taskRange.Offset[row, 0].Value2 != null; row++)
            {
                List<string> taskList = new List<string>();
                // A blank step cell ends that row's steps, so steps after a gap are dropped.
                for (int col = 1; taskRange.Offset[row, col].Value2 != null; col++)
                {
                    taskList.Add(taskRange.Offset[row, col].Value2.ToString());
                }
                // The name comes from column A, and the steps from the columns that follow it.
                taskConfigs.Add(new TaskConfig(taskRange.Offset[row, 0].Value2.ToString(), taskList));
            }

            return JsonConvert.SerializeObject(taskConfigs, Formatting.Indented);
        }

        public static void JsonToExcelTaskConfig(string json)
        {
            List<TaskConfig> taskConfigs = JsonConvert.DeserializeObject<List<TaskConfig>>(json);
            Worksheet taskSheet = ExcelMethods.GetExcelWorksheet(Globals.ThisAddIn.Application.ActiveWorkbook, GlobalConstants.TaskConfig);
            // Clears the whole sheet so that rows and steps left from a longer earlier list do not
            // remain.
            taskSheet.Cells.ClearContents();

            Range taskRange = taskSheet.Cells[1, 1];
            taskRange.Value2 = "Task Name";
            taskRange.Offset[0, 1].Value2 = "Tasks";

            int row = 1;
            foreach (TaskConfig taskConfig in taskConfigs)
            {
                // Tasks with a blank name are skipped. Writing one would leave a blank column A
                // and end reading at that row.
                if (string.IsNullOrWhiteSpace(taskConfig.Name)) continue;

                taskRange.Offset[row, 0].Value2 = taskConfig.Name;
                for (int col = 0; col < taskConfig.TaskList.Count; col++)
                {
                    taskRange.Offset[row, col + 1].Value2 = taskConfig.TaskList[col];
                }
                // The row advances only for written tasks, so the rows stay contiguous with no
                // gaps.
                row++;
            }
        }
    }
}
