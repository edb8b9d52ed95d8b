/*
 * Turns CSV files and PDF tables into Parquet files in a cache folder by running
 * ingest_preprocessor.py through the injected Python runner; Parquet input passes through
 * unchanged. A cached output is reused when its last-write time equals the source's. After a run
 * the output is stamped with the source's time, so later calls skip the script until the source is
 * modified.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using XLRaterCore.Analytics;
using XLRaterCore.Python;

namespace XLRaterCore.Analytics
{
    public sealed class PythonIngestionPreprocessor : IPythonIngestionPreprocessor
    {
        private readonly IPythonRunner _python;
        private readonly string        _cacheDir;

        /// <summary>
        /// Creates the cache folder up front, so later methods can write into it without checking.
        /// </summary>
        public PythonIngestionPreprocessor(IPythonRunner python, string cacheDir)
        {
            _python   = python   ?? throw new ArgumentNullException(nameof(python));
            _cacheDir = cacheDir ?? throw new ArgumentNullException(nameof(cacheDir));
            Directory.CreateDirectory(_cacheDir);
        }

        public string PreprocessCsv(string csvPath)
        {
            if (!File.Exists(csvPath)) throw new FileNotFoundException("CSV not found.", csvPath);
            string dest = CachePath(csvPath, ".parquet");
            DateTime srcStamp = File.GetLastWriteTimeUtc(csvPath);
            // Reuse needs an exact timestamp match, so any change to the source's write time, even
            // to an older time, triggers a new conversion.
            if (File.Exists(dest) && File.GetLastWriteTimeUtc(dest) == srcStamp) return dest;
            _python.Execute("ingest_preprocessor.py",
                JsonConvert.SerializeObject(new {
                    input_path  = csvPath,
                    output_path = dest,
                    operation   = "csv_to_parquet"
                }));
            // Stamping happens only if the script produced the file; otherwise the path is still
            // returned and the next call runs the script again.
            if (File.Exists(dest)) File.SetLastWriteTimeUtc(dest, srcStamp);
            return dest;
        }

        public string PreprocessParquet(string parquetPath)
        {
            if (!File.Exists(parquetPath))
                throw new FileNotFoundException("Parquet not found.", parquetPath);
            // No conversion or caching is done; the existence check is the only work.
            return parquetPath;
        }

        public string PreprocessPdfTable(string pdfPath)
        {
            if (!File.Exists(pdfPath))
                throw new FileNotFoundException("PDF not found.", pdfPath);
            string dest = CachePath(pdfPath, "_tables.parquet");
            DateTime srcStamp = File.GetLastWriteTimeUtc(pdfPath);
            if (File.Exists(dest) && File.GetLastWriteTimeUtc(dest) == srcStamp) return dest;
            _python.Execute("ingest_preprocessor.py",
                JsonConvert.SerializeObject(new {
                    input_path  = pdfPath,
                    output_path = dest,
                    operation   = "pdf_table_to_parquet"
                }));
            if (File.Exists(dest)) File.SetLastWriteTimeUtc(dest, srcStamp);
            return dest;
        }

        private string CachePath(string src, string suffix)
        {
            // Output name is the source name without extension, an underscore, the path hash as at
            // least 8 hex digits, then the suffix, e.g. rates.csv becomes rates_<hash>.parquet.
            string hash = Math.Abs(src.GetHashCode()).ToString("X8");
            return Path.Combine(_cacheDir,
                Path.GetFileNameWithoutExtension(src) + "_" + hash + suffix);
        }
    }
}
