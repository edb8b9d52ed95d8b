using System;
using System.Collections.Generic;
using System.Linq;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Tracks which data sources should be auto-loaded into DuckDB
    /// before executing SQL. This makes all data sources
    /// "just work" like Power BI - no manual registration needed.
    /// </summary>
    public sealed class DuckDbTableRegistry
    {
        private readonly List<DuckDbTableRef> _tables =
            new List<DuckDbTableRef>();

        public IReadOnlyList<DuckDbTableRef> Tables => _tables;
        /// <summary>True when at least one Excel range has been registered.</summary>
        public bool HasExcelTables => _tables.Any(t => t.SourceType == TableSourceType.Excel);
        /// <summary>Register a named Excel range. Ignored if an entry with
        /// the same name (case-insensitive) is already registered.</summary>
        public void RegisterExcel(string name, List<Dictionary<string, object>> rows)
        {
            RegisterInternal(new DuckDbTableRef(name, TableSourceType.Excel, rows));

            // Also register it globally for Superset immediately.
            SupersetBridgeManager.RegisterTableAsync(name, rows);
        }

        public void RegisterCsv(string name, string path)
        {
            RegisterInternal(new DuckDbTableRef(name, TableSourceType.Csv, path));
            SupersetBridgeManager.RegisterFileAsync(name, path, isParquet: false);
        }

        public void RegisterParquet(string name, string path)
        {
            RegisterInternal(new DuckDbTableRef(name, TableSourceType.Parquet, path));
            SupersetBridgeManager.RegisterFileAsync(name, path, isParquet: true);
        }

        public void RegisterPdfText(string name, string path)
        {
            RegisterInternal(new DuckDbTableRef(name, TableSourceType.PdfText, path));
        }

        public void RegisterPdfTable(string name, string path)
        {
            RegisterInternal(new DuckDbTableRef(name, TableSourceType.PdfTable, path));
        }

        public void RegisterDuckDbTable(string name)
        {
            RegisterInternal(new DuckDbTableRef(name, TableSourceType.DuckDbTable, name));
        }

        // ─────────────────────────────────────────────────
        // REPLACE UPSERT  (used by live refresh)
        // ─────────────────────────────────────────────────

        /// <summary>
        /// Replace an existing entry with the same name with a fresh reference,
        /// preserving position in the list. Throws if no entry matches - caller
        /// should only use this when they intentionally refresh an existing binding.
        /// </summary>
        public void Replace(DuckDbTableRef replacement)
        {
            if (replacement == null) throw new ArgumentNullException(nameof(replacement));
            int idx = _tables.FindIndex(t =>
                t.Name.Equals(replacement.Name, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
                throw new InvalidOperationException(
                    $"Table '{replacement.Name}' not found for replacement.");
            _tables[idx] = replacement;
        }

        /// <summary>Drop the entry with this name (case-insensitive), if there is one.</summary>
        public void Remove(string name) =>
            _tables.RemoveAll(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        // ─────────────────────────────────────────────────
        // GENERIC REGISTRATION
        // ─────────────────────────────────────────────────

        public void Register(
            string name,
            TableSourceType type,
            object source)
        {
            // Duplicate prevention
            bool already = _tables.Any(t =>
                t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (already) return;

            _tables.Add(new DuckDbTableRef(name, type, source));
        }

        // ─────────────────────────────────────────────────
        // INTERNAL REGISTER WITH DEDUPLICATION
        // ─────────────────────────────────────────────────

        private void RegisterInternal(DuckDbTableRef table)
        {
            // Don't register duplicate table names
            // (Same name registered twice = confusing SQL)
            bool alreadyRegistered = _tables.Any(t =>
                t.Name.Equals(
                    table.Name,
                    StringComparison.OrdinalIgnoreCase));

            if (alreadyRegistered) return;

            _tables.Add(table);
        }

        // ─────────────────────────────────────────────────
        // PRIME INTO EXECUTOR
        // ─────────────────────────────────────────────────

        /// <summary>
        /// Prime an externally-owned executor with every registered table that
        /// isn't already resident.  Fast-paths via a 1-row probe; file sources
        /// use native DuckDB readers (no .NET ADO.NET round-trip).
        /// </summary>
        public void PrimeIntoExecutor(NativeDuckDbExecutor executor)
        {
            foreach (var t in _tables)
            {
                try
                {
                    var probe = executor.Execute(
                        "SELECT 1 FROM " + NativeDuckDbExecutor.Q(t.Name) + " LIMIT 1");
                    if (probe.IsSuccess) continue;
                }
                catch { }

                try
                {
                    switch (t.SourceType)
                    {
                        case TableSourceType.Excel:
                            var rows = t.Source as
                                List<Dictionary<string, object>>;
                            if (rows != null)
                            {
                                executor.InvalidateTable(t.Name);
                                executor.LoadRows(t.Name, rows);
                            }
                            break;
                        case TableSourceType.Csv:
                            {
                                var path = t.Source as string;
                                if (!string.IsNullOrWhiteSpace(path) &&
                                    System.IO.File.Exists(path))
                                {
                                    string p = path.Replace("'", "''");
                                    executor.ExecuteNonQuery(
                                        "CREATE OR REPLACE TABLE " + NativeDuckDbExecutor.Q(t.Name) +
                                        " AS SELECT * FROM read_csv_auto('" + p + "', header=true)");
                                }
                            }
                            break;
                        case TableSourceType.Parquet:
                            {
                                var path = t.Source as string;
                                if (!string.IsNullOrWhiteSpace(path) &&
                                    System.IO.File.Exists(path))
                                {
                                    string p = path.Replace("'", "''");
                                    executor.ExecuteNonQuery(
                                        "CREATE OR REPLACE TABLE " + NativeDuckDbExecutor.Q(t.Name) +
                                        " AS SELECT * FROM read_parquet('" + p + "')");
                                }
                            }
                            break;
                        case TableSourceType.PdfText:
                            {
                                var path = t.Source as string;
                                if (!string.IsNullOrWhiteSpace(path) &&
                                    System.IO.File.Exists(path))
                                {
                                    string dir = AppDomain.CurrentDomain.BaseDirectory;
                                    string text = new PythonPdfTextExtractor(
                                        System.IO.Path.Combine(dir, "python-embed", "python.exe"),
                                        System.IO.Path.Combine(dir, "python-scripts", "pdf_text.py")).ExtractText(path);
                                    int line = 0;
                                    executor.InvalidateTable(t.Name);
                                    executor.LoadRows(t.Name, text.Split('\n').Select(l => new Dictionary<string, object>
                                        { { "line_number", ++line }, { "line_text", l.TrimEnd('\r') } }).ToList());
                                }
                            }
                            break;
                        case TableSourceType.PdfTable:
                        case TableSourceType.DuckDbTable:
                            // PDF table extraction and raw DuckDB references live elsewhere
                            // (handled by sources that build their own tables).
                            break;
                    }
                }
                catch { }
            }
        }
    }
}
