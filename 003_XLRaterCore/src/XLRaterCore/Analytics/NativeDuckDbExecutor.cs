/*
 * Loads lists of dictionary rows into DuckDB tables and runs SQL against one connection, either
 * returning a whole DataTable or streaming rows to a callback. LoadRows first writes every value
 * as text into a staging table in batches, then asks DuckDB which columns parse as numbers. It
 * then rebuilds the target table with those columns cast to DOUBLE and drops the staging table.
 * Loaded table names are remembered per instance, so a repeat load is skipped until
 * InvalidateTable forgets the name. The connection is either borrowed from the caller or opened
 * here; only an opened one is closed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DuckDB.NET.Data;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Executes SQL directly against a native DuckDB.NET connection.
    /// Loads row lists into DuckDB tables on first use.
    /// </summary>
    public sealed class NativeDuckDbExecutor : IDisposable
    {
        /// <summary>
        /// Windows kernel32 import, used only by the static constructor to load the library by full
        /// path.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Runs once, before the type is first used. Any error while finding or loading the file is
        /// swallowed, so a failed preload never stops the type from initialising.
        /// </summary>
        static NativeDuckDbExecutor()
        {
            try
            {
                // Preload the bundled native DuckDB library so that later
                // DllImport("duckdb") calls resolve to it.
                string duckdbPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "native", "duckdb.dll");
                if (File.Exists(duckdbPath))
                    LoadLibrary(duckdbPath);
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Either borrowed from the caller or opened by this instance; _ownsConnection decides
        /// whether Dispose closes it.
        /// </summary>
        private readonly DuckDBConnection _connection;
        private readonly bool _ownsConnection;
        /// <summary>
        /// Table names already loaded by this instance, compared case-insensitively, so "Rates" and
        /// "rates" count as one table.
        /// </summary>
        private readonly HashSet<string> _loadedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Wraps a connection that the caller keeps owning. This constructor does not open it, and
        /// Dispose will not close it.
        /// </summary>
        public NativeDuckDbExecutor(DuckDBConnection existingConnection)
        {
            _connection = existingConnection ?? throw new ArgumentNullException(nameof(existingConnection));
            _ownsConnection = false;
        }

        /// <summary>
        /// With no path, uses xlpp_&lt;user&gt;.duckdb in the temp folder, so every default
        /// instance for the same user opens the same database file. The connection is opened here
        /// and owned by this instance.
        /// </summary>
        public NativeDuckDbExecutor(string dbPath = null)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
                dbPath = Path.Combine(Path.GetTempPath(),
                    $"xlpp_{Environment.UserName}.duckdb");

            _connection = new DuckDBConnection($"DataSource={dbPath}");
            _connection.Open();
            _ownsConnection = true;
        }

        public DuckDBConnection Connection => _connection;

        // ---------------------------------------------------------------
        // LoadRows — 500-row typed VALUES batches, regex numeric cast.
        // ---------------------------------------------------------------
        private const int BatchSize = 500;

        /// <summary>
        /// Appended to the target name for the all-text table, e.g. Rates becomes Rates__staging__.
        /// </summary>
        private const string StagingSuffix = "__staging__";

        public void LoadRows(string tableName, List<Dictionary<string, object>> rows)
        {
            // Null or empty input creates no table and records no name, so a later call that has
            // rows still loads.
            if (rows == null || rows.Count == 0) return;
            // An already loaded name returns before any SQL runs, even if the rows differ; call
            // InvalidateTable first to reload it.
            if (_loadedTables.Contains(tableName)) return;

            // The column set comes only from the first row's keys. Keys missing from later rows
            // load as NULL, and keys found only in later rows are dropped.
            List<string> columns = rows[0].Keys.ToList();
            var staging = tableName + StagingSuffix;

            // Load all values as VARCHAR into staging
            LoadStaging(staging, columns, rows);

            // Detect which columns are fully numeric (regex, no exceptions)
            HashSet<string> numericCols = DetectNumericColumns(staging, columns);

            // Convert to final table with proper types
            var selectCols = columns.Select(c =>
                numericCols.Contains(c)
                    ? "CASE " +
                      $"  WHEN REGEXP_MATCHES(TRIM({Q(c)}), '^\\(.*\\)$') " +
                      $"  THEN TRY_CAST('-' || REPLACE(REPLACE(TRIM({Q(c)}), '(', ''), ')', '') AS DOUBLE) " +
                      $"  ELSE TRY_CAST(REPLACE(REPLACE(TRIM({Q(c)}), ',', ''), ' ', '') AS DOUBLE) " +
                      $"END AS {Q(c)}"
                    : Q(c)
            ).ToList();

            // Each numeric column above is wrapped in a CASE: "(12.5)" becomes -12.5 and " 1,234 "
            // becomes 1234. A value TRY_CAST cannot parse becomes NULL instead of failing the
            // statement. Other columns stay VARCHAR.
            string selectClause = string.Join(", ", selectCols);
            // CREATE OR REPLACE overwrites any table of the same name, including one left in the
            // database file by an earlier instance.
            string finalSql = $"CREATE OR REPLACE TABLE {Q(tableName)} AS " +
                              $"SELECT {selectClause} FROM {Q(staging)};";

            ExecuteNonQuery(finalSql);
            // The staging table is dropped only once the final table exists. If an earlier step
            // throws, the staging table remains and the name is not marked loaded, so a later call
            // retries.
            ExecuteNonQuery($"DROP TABLE IF EXISTS {Q(staging)};");

            _loadedTables.Add(tableName);
        }

        /// <summary>
        /// Builds the all-VARCHAR copy of the rows that DetectNumericColumns and LoadRows then
        /// read.
        /// </summary>
        private void LoadStaging(
            string staging,
            List<string> columns,
            List<Dictionary<string, object>> rows)
        {
            // All columns as VARCHAR — safe for any row order or type mixing
            string createSql =
                $"CREATE OR REPLACE TABLE {Q(staging)} " +
                $"({string.Join(", ", columns.Select(c => Q(c) + " VARCHAR"))});";
            // Replacing the staging table clears rows left by an earlier interrupted load before
            // new rows are inserted.
            ExecuteNonQuery(createSql);

            // Rows go in as multi-row INSERTs of at most BatchSize tuples, e.g. 1,200 rows become
            // batches of 500, 500 and 200.
            for (int offset = 0; offset < rows.Count; offset += BatchSize)
            {
                var batch = rows.GetRange(offset,
                    Math.Min(BatchSize, rows.Count - offset));

                var sb = new StringBuilder();
                sb.Append($"INSERT INTO {Q(staging)} VALUES ");
                for (int i = 0; i < batch.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append('(');
                    // A missing key becomes a NULL literal, so each tuple holds exactly one value
                    // per column, in column order.
                    sb.Append(string.Join(", ", columns.Select(c =>
                        ToVarcharLiteral(batch[i].ContainsKey(c) ? batch[i][c] : null))));
                    sb.Append(')');
                }
                sb.Append(';');
                ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Applies the same text clean-up as the final cast but adds no minus sign, because
        /// detection only needs to know whether the value parses. For example, "(12.5)" becomes
        /// "12.5" and "1 234" becomes "1234".
        /// </summary>
        private static string NormaliseExpr(string quotedCol) =>
            $"CASE " +
            $"WHEN REGEXP_MATCHES(TRIM({quotedCol}), '^\\(.*\\)$') " +
            $"THEN REPLACE(REPLACE(TRIM({quotedCol}), '(', ''), ')', '') " +
            $"ELSE REPLACE(REPLACE(TRIM({quotedCol}), ',', ''), ' ', '') " +
            $"END";

        /// <summary>
        /// A column counts as numeric when it has at least one non-blank value and every non-blank
        /// value passes NormaliseExpr and TRY_CAST to DOUBLE. NULLs and blanks are ignored, so a
        /// column holding "5", "" and NULL is numeric. Runs two COUNT queries per column.
        /// </summary>
        private HashSet<string> DetectNumericColumns(
            string staging, List<string> columns)
        {
            var numeric = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in columns)
            {
                // A query error on one column is swallowed and leaves that column out of the
                // numeric set; the remaining columns are still checked.
                try
                {
                    var q = Q(col);

                    // Step 1: does this column have any non-null values?
                    // Must check before regex — COUNT(NULL) = 0 would wrongly pass.
                    // This excludes blank columns from the numeric set immediately.
                    long nonNullCount = 0;
                    ExecuteStreaming(
                        $"SELECT COUNT(*) FROM {Q(staging)} " +
                        $"WHERE {q} IS NOT NULL AND TRIM({q}) != ''",
                        r => { nonNullCount = Convert.ToInt64(r[0]); });

                    if (nonNullCount == 0) continue; // all-blank → never numeric

                    // Step 2: at least some values exist — check all pass regex
                    long failCount = 0;
                    var expr = NormaliseExpr(q);
                    ExecuteStreaming(
                        $"SELECT COUNT(*) FROM {Q(staging)} " +
                        $"WHERE {q} IS NOT NULL AND TRIM({q}) != '' " +
                        $"AND TRY_CAST({expr} AS DOUBLE) IS NULL",
                        r => { failCount = Convert.ToInt64(r[0]); });

                    // A single unparseable value, e.g. "N/A", keeps the whole column as VARCHAR.
                    if (failCount == 0)
                        numeric.Add(col);
                }
                catch { /* column empty or all nulls — treat as non-numeric */ }
            }
            return numeric;
        }

        private static string ToVarcharLiteral(object v)
        {
            if (v == null) return "NULL";
            string s;
            if (v is double d)
            {
                // NaN and infinities load as NULL rather than as text such as "NaN".
                if (double.IsNaN(d) || double.IsInfinity(d)) return "NULL";
                s = d.ToString(CultureInfo.InvariantCulture);
            }
            else
                s = v is IFormattable f
                    ? f.ToString(null, CultureInfo.InvariantCulture)
                    : v.ToString();
            // Formattable values are written with the invariant culture, so 1.5 becomes '1.5' on
            // any locale. Single quotes are doubled for the literal, so it's becomes 'it''s'.
            return "'" + s.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Only forgets the name; the table stays in the database until the next LoadRows for that
        /// name replaces it.
        /// </summary>
        public void InvalidateTable(string tableName)
        {
            _loadedTables.Remove(tableName);
        }

        // ---------------------------------------------------------------
        // Execute SQL — returns full DataTable
        // ---------------------------------------------------------------
        public DuckDbResult Execute(string sql)
        {
            // Reads the whole result into memory. Any parse or execution error comes back as a
            // failure result carrying the exception message instead of being thrown.
            try
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var reader = cmd.ExecuteReader())
                    {
                        var dt = new DataTable();
                        dt.Load(reader);
                        return DuckDbResult.Success(dt);
                    }
                }
            }
            catch (Exception ex)
            {
                return DuckDbResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Unlike Execute, errors propagate to the caller; LoadRows relies on this to stop before
        /// marking a table loaded.
        /// </summary>
        public void ExecuteNonQuery(string sql)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        // ---------------------------------------------------------------
        // Execute SQL — calls onRow per result row, no DataTable held
        // Reader stays open for the duration of onRow — caller must not
        // hold the reader beyond the callback.
        // ---------------------------------------------------------------
        public void ExecuteStreaming(string sql, Action<IDataReader> onRow)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var reader = cmd.ExecuteReader())
                {
                    // onRow receives the same reader, positioned on each row in turn. An exception
                    // from the query or from onRow ends the loop and still disposes the reader and
                    // command.
                    while (reader.Read())
                        onRow(reader);
                }
            }
        }

        /// <summary>
        /// Returns bare names of base tables and views from every schema except the two system
        /// schemas.
        /// </summary>
        public List<string> GetTableNames()
        {
            var names = new List<string>();
            ExecuteStreaming(
                "SELECT table_name FROM information_schema.tables " +
                "WHERE table_type IN ('BASE TABLE', 'VIEW') " +
                "AND table_schema NOT IN ('information_schema', 'pg_catalog')",
                r => names.Add(r.GetString(0)));
            return names;
        }

        /// <summary>
        /// Quotes an identifier by doubling embedded double quotes, e.g. a"b becomes "a""b".
        /// </summary>
        public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

        public void Dispose()
        {
            // A borrowed connection is left open for its owner.
            if (_ownsConnection)
                _connection?.Dispose();
        }
    }
}
