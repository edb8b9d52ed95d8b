/*
 * Turns a list of row dictionaries into a DataTable whose columns come from the first row's keys.
 * A null or empty list yields an empty table, and null values are stored as DBNull.
 */
using System.Collections.Generic;
using System.Data;

namespace XLRaterUI.Common
{
    /// <summary>
    /// Converts the List&lt;Dictionary&lt;string,object&gt;&gt; returned by
    /// NativeDuckDbExecutor.ExecuteQuery() into a proper DataTable.
    /// </summary>
    public static class DuckDbResultAdapter
    {
        public static DataTable ToDataTable(List<Dictionary<string, object>> rows)
        {
            var dt = new DataTable();
            if (rows == null || rows.Count == 0) return dt;

            // Later rows may use only these keys. A key that a row lacks leaves that cell at its
            // default DBNull.
            foreach (string col in rows[0].Keys)
                dt.Columns.Add(col);

            foreach (Dictionary<string, object> row in rows)
            {
                DataRow dr = dt.NewRow();
                foreach (var kv in row)
                    dr[kv.Key] = kv.Value ?? System.DBNull.Value;
                dt.Rows.Add(dr);
            }

            return dt;
        }
    }
}
