using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Converts an Excel.Range into a list of dictionaries suitable for DuckDB bulk insert.
    /// 
    /// Each row dictionary maps:  column header (string) → cell value (double | string).
    /// 
    /// DuckDB type affinity:
    ///   double  → stored as DOUBLE in DuckDB
    ///   string  → stored as VARCHAR in DuckDB
    ///   null    → stored as NULL
    /// 
    /// Header row is always row 1 of the range.
    /// Empty header cells get auto-generated names (col_1, col_2, ...).
    /// </summary>
    public static class ExcelRangeConverter
    {
        /// <summary>
        /// Converts an Excel.Range (with a header row) to a list of row dictionaries.
        /// Returns empty list if range has only 1 row (header only).
        /// </summary>
        public static List<Dictionary<string, object>> ToRows(Excel.Range range)
        {
            var rows = new List<Dictionary<string, object>>();

            object[,] data = range.Value2 as object[,];
            if (data == null) return rows;

            int totalRows = data.GetLength(0);
            int totalCols = data.GetLength(1);
            if (totalRows < 2) return rows;

            var headers = new string[totalCols];
            for (int c = 1; c <= totalCols; c++)
            {
                object hv = data[1, c];
                if (hv is double && !(range.Cells[1, c].Value is DateTime)) hv = hv.ToString();   // a number, not a date
                string name = ResolveHeader(hv, c);
                string baseName = name;
                int suffix = 2;
                while (Array.IndexOf(headers, name, 0, c - 1) >= 0)
                    name = $"{baseName}_{suffix++}";
                headers[c - 1] = name;
            }

            for (int r = 2; r <= totalRows; r++)
            {
                var dict = new Dictionary<string, object>();
                bool anyValue = false;
                for (int c = 1; c <= totalCols; c++)
                {
                    object cleaned = CleanValue(data[r, c]);
                    dict[headers[c - 1]] = cleaned;
                    if (cleaned != null) anyValue = true;
                }
                if (anyValue) rows.Add(dict);
            }

            return rows;
        }

        // ─────────────────────────────────────────────

        /// <summary>
        /// Power-Query-style header cleaning. Numeric headers like "2024" or 2024
        /// must NOT be emitted as the double 2024 (which DuckDB sees as a numeric
        /// column name and breaks downstream DX quoting). Instead we cast to int
        /// and then to string so the column name is just "2024". Date-typed
        /// headers are rendered as ISO yyyy-MM-dd.
        /// </summary>
        private static string ResolveHeader(object raw, int colIndex)
        {
            if (raw == null)
                return $"col_{colIndex}";

            // Excel.Value2 returns Date headers as double serial dates.
            // Detect whole-number year-like doubles (1900-2100) and emit
            // them as bare integer strings.
            if (raw is double dv)
            {
                // Year-like detection: bare year columns become integer strings.
                if (dv >= 1900 && dv <= 2100 && dv == Math.Floor(dv))
                    return ((int)dv).ToString();

                // Range exports can expose true date headers as Excel serial numbers.
                // Convert real date serials to yyyy-MM-dd so they do not remain as
                // misleading numbers such as 46023 in Analytics previews.
                try
                {
                    var dt = ExcelEpoch.AddDays(dv);
                    if (dt.Month == 1 && dt.Day == 1)
                        return dt.Year.ToString();
                    return dt.ToString("yyyy-MM-dd");
                }
                catch { }
            }

            string s = raw.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(s)) return s;

            return $"col_{colIndex}";
        }

        /// <summary>Excel's serial-date epoch (1899-12-30).</summary>
        private static readonly DateTime ExcelEpoch = new DateTime(1899, 12, 30);

        private static object CleanValue(object raw)
        {
            if (raw == null) return null;
            if (raw is double d) return d;

            string s = raw.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s)) return null;

            // Handle Excel-style negative formatting: (1,234.56) → -1234.56
            if (s.StartsWith("(") && s.EndsWith(")"))
            {
                string inner = s.Substring(1, s.Length - 2).Replace(",", "").Trim();
                if (double.TryParse(inner, out double neg)) return -neg;
            }

            // Strip thousands comma and try parse
            if (double.TryParse(s.Replace(",", ""), out double parsed))
                return parsed;

            return s;
        }
    }
}
