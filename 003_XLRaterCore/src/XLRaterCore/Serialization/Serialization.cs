/*
 * Turns a DataTable into a JSON array with one object per row, keyed by column name. Both DBNull
 * and null cells become JSON null, and a table with no rows yields an empty array.
 */
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;

namespace XLRaterCore.Serialization
{
    public static class DataTableJsonSerializer
    {
        public static string SerializeRows(DataTable table)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (DataRow row in table.Rows)
            {
                var d = new Dictionary<string, object>();
                foreach (DataColumn col in table.Columns)
                {
                    var val = row[col];
                    d[col.ColumnName] = (val == null || val == System.DBNull.Value) ? (object)null! : val;
                }
                rows.Add(d);
            }
            return JsonConvert.SerializeObject(rows);
        }
    }
}
