using XLRaterCore.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterUI.Forms
{
    /// <summary>
    /// Makes the query workspace the Advanced SQL panel (DuckDbQueryPanel) is built on.
    /// </summary>
    public static class DuckDbFactory
    {
        public static DuckDbQueryForm CreateForm(Excel.Application app) => new DuckDbQueryForm(app);
    }
}
