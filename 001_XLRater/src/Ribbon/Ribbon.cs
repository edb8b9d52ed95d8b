using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using XLRater.Common;
using Office = Microsoft.Office.Core;

namespace XLRater
{
    /// <summary>
    /// The XL++ ribbon (ribbon XML + callbacks). Each button's onAction callback passes the licence check
    /// and then runs its job; the job itself stands in a method of its own.
    /// </summary>
    [ComVisible(true)]
    public partial class Ribbon : Office.IRibbonExtensibility
    {
        private Office.IRibbonUI ribbon;

        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText("XLRater.Ribbon.xml");
        }

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            this.ribbon = ribbonUI;
        }

        /// <summary>Runs a job behind the licence check, reporting its failure to the user.</summary>
        private static void Run(Action job)
        {
            try
            {
                CheckExpiry.LicenseGuard.EnsureValid();
                job();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "XL++", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string GetResourceText(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var reader = new StreamReader(asm.GetManifestResourceStream(resourceName)))
                return reader.ReadToEnd();
        }
    }
}
