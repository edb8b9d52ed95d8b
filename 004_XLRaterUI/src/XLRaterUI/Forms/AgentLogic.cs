/*
 * Defines the kinds of entry an agent log can hold, and the callback signature that receives one
 * entry per call.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using Formatting = Newtonsoft.Json.Formatting;

namespace XLRaterUI.Forms
{
    enum AgentLogLevel
    {
        Info,
        Thinking,
        ToolCall,
        ToolResult,
        Error,
        Done
    }

    internal delegate void AgentLogHandler(AgentLogEntry entry);
}
