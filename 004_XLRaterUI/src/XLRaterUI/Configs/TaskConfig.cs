/*
 * Names a task, holds its list of entries and carries a selection flag.
 */
using System.Collections.Generic;

namespace XLRaterUI.Configs
{
    public class TaskConfig
    {
        public string Name { get; set; }
        public List<string> TaskList { get; set; }
        public bool TaskSelected { get; set; }

        public TaskConfig() { }  

        /// <summary>
        /// Stores the given list itself rather than a copy, and starts the task unselected.
        /// </summary>
        public TaskConfig(string name, List<string> taskList)
        {
            Name = name;
            TaskList = taskList;
            TaskSelected = false;
        }
    }
}
