using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterCore.Forms
{
    /// <summary>
    /// The DuckDB query workspace of one Excel application; made by
    /// DuckDbFactory.CreateForm and handed to the DuckDbQueryPanel.
    /// </summary>
    public sealed class DuckDbQueryForm
    {
        public DuckDbQueryForm(Excel.Application excel)
        {
            Application = excel ?? throw new ArgumentNullException(nameof(excel));
        }

        public Excel.Application Application { get; }
    }
}
