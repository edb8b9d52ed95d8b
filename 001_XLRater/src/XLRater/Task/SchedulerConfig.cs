/*
 * Scheduling request read from JSON: task name, start time, and setting strings read by index.
 */
using System;
using System.Collections.Generic;

namespace XLRater.Tasks
{
    public class SchedulerConfig
    {
        public string TaskName { get; set; }
        public DateTime StartTime { get; set; }
        public List<string> SchedulerSetting { get; set; }
    }
}
