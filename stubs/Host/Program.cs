// The host example: a stand-in for Excel's part in running the XL++ add-in. It opens the workbook named on
// the command line in the Excel stand-in (or a new one), creates ThisAddIn and runs its start-up as VSTO does,
// asks it for its ribbon XML, invokes the onAction callback of each button id named on the command line,
// runs shut-down and saves the workbook.
//   mono XLRaterHost.exe <workbook.xlsx> [buttonId ...]
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using XLRater;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace XLRaterHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: XLRaterHost <workbook.xlsx> [buttonId ...]");
                return 2;
            }

            string path = Path.GetFullPath(args[0]);
            var app = new Excel.Application();
            Excel.Workbook wb = File.Exists(path) ? app.Workbooks.Open(path) : app.Workbooks.Add();
            wb.Activate();

            var addIn = new ThisAddIn(app);
            addIn.OnStartup();
            Office.IRibbonExtensibility ribbon = addIn.GetRibbonExtensibility();
            XDocument ui = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            Console.WriteLine($"XL++ started: {ui.Descendants().Count(e => e.Name.LocalName == "button")} ribbon buttons");

            int failed = 0;
            foreach (string id in args.Skip(1))
            {
                XElement button = ui.Descendants().FirstOrDefault(e => e.Name.LocalName == "button" && (string)e.Attribute("id") == id);
                if (button == null)
                {
                    Console.Error.WriteLine($"{id}: no such button");
                    failed++;
                    continue;
                }
                string callback = (string)button.Attribute("onAction");
                Console.WriteLine($"{id} ({button.Attribute("label")?.Value}) -> {callback}");
                Report(() => ribbon.GetType().GetMethod(callback).Invoke(ribbon, new object[] { new RibbonControl(id) }));
            }

            Report(addIn.OnShutdown);
            wb.SaveAs(path);
            Console.WriteLine($"saved {path}");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>As VSTO does, an exception thrown by the add-in is reported and the host goes on.</summary>
        private static void Report(Action call)
        {
            try { call(); }
            catch (Exception ex)
            {
                var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.Error.WriteLine($"add-in error: {inner.GetType().Name}: {inner.Message}");
            }
        }

        private sealed class RibbonControl : Office.IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
            public object Context => null;
            public string Tag => null;
        }
    }
}
