/*
 * Runs a VBA procedure in the active workbook by calling Excel's Application.Run through late
 * binding.
 */
using System.IO;
using Microsoft.Win32.TaskScheduler;
using System.Windows;
using System;
using System.Reflection;

namespace XLRater.ExcelVba
{
    public static class Macro
    {
        public static void RunMacro(string procedureName)
        {
            string activeWorkbookFullName = Path.GetFileName(Globals.ThisAddIn.GetActiveWorkbook().FullName);
            try
            {
                // The macro is qualified by the workbook file name in single quotes, with quotes
                // inside the name doubled, so A's.xlsm and Proc become 'A''s.xlsm'!Proc; any
                // failure lands in the catch below.
                Run(Globals.ThisAddIn.Application, new object[] { $"'{activeWorkbookFullName.Replace("'", "''")}'!{procedureName}" });
                GC.Collect();
            }
            catch
            {
                System.Windows.MessageBox.Show($"[{procedureName}] missing in {activeWorkbookFullName}" , "Please check the macro name.", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private static void Run(object oApp, object[] oRunArgs)
        {
            oApp.GetType().InvokeMember("Run",
                    BindingFlags.InvokeMethod,
                    null, oApp, oRunArgs);
        }
    }
}
