/*
 * Loads every table in a registry into DuckDB and then runs a query over them. Before each query,
 * RegisterAll loads each registered source according to its source type. Excel row lists are
 * inserted directly and then passed through date normalization. CSV, Parquet and PDF-table files
 * go through the Python preprocessor, whose returned path is read as Parquet. PDF text becomes one
 * row per line. Loading happens again on every call, so each query sees freshly replaced tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;

namespace XLRaterCore.Analytics
{
    public sealed class DuckDbQueryOrchestrator
    {
        private readonly NativeDuckDbExecutor _executor;
        private readonly IPythonIngestionPreprocessor _preprocessor;
        private readonly PythonPdfTextExtractor _pdfText;
        private readonly PythonPdfTableExtractor _pdfTable;
        private readonly DuckDbDateNormalizer _dateNorm;

        public DuckDbQueryOrchestrator(
            NativeDuckDbExecutor executor,
            IPythonIngestionPreprocessor preprocessor,
            PythonPdfTextExtractor pdfText,
            PythonPdfTableExtractor pdfTable,
            DuckDbDateNormalizer dateNorm)
        {
            _executor     = executor     ?? throw new ArgumentNullException(nameof(executor));
            _preprocessor = preprocessor ?? throw new ArgumentNullException(nameof(preprocessor));
            _pdfText      = pdfText      ?? throw new ArgumentNullException(nameof(pdfText));
            _pdfTable     = pdfTable     ?? throw new ArgumentNullException(nameof(pdfTable));
            _dateNorm     = dateNorm     ?? throw new ArgumentNullException(nameof(dateNorm));
        }

        public DuckDbResult Execute(DuckDbTableRegistry registry, string sql)
        {
            try
            {
                // Loading must finish before the query runs, because the SQL refers to the
                // registered table names. Failures in loading or querying are returned as a
                // Failure result.
                RegisterAll(registry);
                return _executor.Execute(sql);
            }
            catch (Exception ex) { return DuckDbResult.Failure(ex.Message); }
        }

        public void ExecuteStreaming(DuckDbTableRegistry registry, string sql, Action<System.Data.IDataReader> onRow)
        {
            // Unlike Execute, this has no catch, so loading and streaming exceptions reach the
            // caller.
            RegisterAll(registry);
            _executor.ExecuteStreaming(sql, onRow);
        }

        private void RegisterAll(DuckDbTableRegistry registry)
        {
            foreach (DuckDbTableRef t in registry.Tables)
            {
                switch (t.SourceType)
                {
                    // Rows are loaded before normalizing because the normalizer reads the table's
                    // schema and data. A Source of the wrong type becomes null through the
                    // as-cast.
                    case TableSourceType.Excel:
                        _executor.LoadRows(t.Name, t.Source as List<Dictionary<string, object>>);
                        _dateNorm.NormalizeDateColumns(t.Name);
                        break;

                    case TableSourceType.Csv:
                        // The preprocessor returns a file path, and that path is what gets scanned
                        // as Parquet; unlisted source types are skipped.
                        LoadParquet(t.Name, _preprocessor.PreprocessCsv(t.Source as string));
                        break;

                    case TableSourceType.Parquet:
                        LoadParquet(t.Name, _preprocessor.PreprocessParquet(t.Source as string));
                        break;

                    case TableSourceType.PdfText:
                        LoadPdfText(t.Name, t.Source as string);
                        break;

                    case TableSourceType.PdfTable:
                        LoadParquet(t.Name, _preprocessor.PreprocessPdfTable(t.Source as string));
                        break;
                }
            }
        }

        private void LoadParquet(string name, string path)
        {
            // A missing output file is skipped silently, so no table is created and any earlier
            // table with that name remains.
            if (!File.Exists(path)) return;
            string safe = path.Replace("'", "''");
            _executor.ExecuteNonQuery($"CREATE OR REPLACE TABLE {NativeDuckDbExecutor.Q(name)} AS SELECT * FROM PARQUET_SCAN('{safe}')");
        }

        private void LoadPdfText(string name, string path)
        {
            string content = _pdfText.ExtractText(path);
            var rows = new List<Dictionary<string, object>>();
            int lineNum = 0;
            // Splitting on \n and trimming \r handles both line endings. Example: "a\r\nb" gives
            // rows (1, "a") and (2, "b"); a trailing newline adds a final empty line.
            foreach (string line in content.Split('\n'))
                rows.Add(new Dictionary<string, object> { { "line_number", ++lineNum }, { "line_text", line.TrimEnd('\r') } });
            _executor.LoadRows(name, rows);
        }
    }
}
