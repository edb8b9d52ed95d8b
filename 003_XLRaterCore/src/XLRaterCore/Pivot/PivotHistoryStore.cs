/*
 * Keeps a newest-first list of pivot runs as indented JSON in a file under the user's temp
 * directory, capped at 50 entries. Append works by reading the whole file through LoadAll, putting
 * the new entry at the front, trimming and rewriting the file. Every operation swallows its
 * exceptions, so a missing, unreadable or malformed file reads as an empty history and never stops
 * a pivot run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace XLRaterCore.Pivot
{
    /// <summary>
    /// Persistent JSON store for pivot run history.
    /// File: %TEMP%\XLPlusPlus\pivot_history.json
    /// </summary>
    public static class PivotHistoryStore
    {
        /// <summary>
        /// Built once per process from the current temp path, so every call reads and writes the
        /// same file.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Path.GetTempPath(), "XLPlusPlus", "pivot_history.json");

        /// <summary>
        /// Upper bound on stored entries; older entries beyond it are dropped on the next Append.
        /// </summary>
        private const int MaxEntries = 50;

        public static void Append(PivotRunEntry entry)
        {
            try
            {
                // A malformed file comes back as an empty list here, so the rewrite below replaces
                // it with just the new entry.
                var all = LoadAll();
                all.Insert(0, entry);   // newest first
                // With 50 stored entries, inserting one gives 51, and Take keeps the first 50,
                // dropping the oldest at the end.
                if (all.Count > MaxEntries)
                    all = all.Take(MaxEntries).ToList();
                // The folder must exist before WriteAllText, which does not create missing
                // directories.
                EnsureDirectory();
                File.WriteAllText(FilePath,
                    JsonConvert.SerializeObject(all, Formatting.Indented));
            }
            catch { /* non-fatal */ }
        }

        public static List<PivotRunEntry> LoadAll()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<PivotRunEntry>();
                // A file holding the JSON literal null deserializes to null, which also becomes an
                // empty list.
                return JsonConvert.DeserializeObject<List<PivotRunEntry>>(
                    File.ReadAllText(FilePath)) ?? new List<PivotRunEntry>();
            }
            catch { return new List<PivotRunEntry>(); }
        }

        public static void Clear()
        {
            // After deletion LoadAll returns an empty list until the next Append recreates the
            // file.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch { }
        }

        private static void EnsureDirectory()
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir!);
        }

        // ── Entry model ───────────────────────────────────────────────────────

        public class PivotRunEntry
        {
            public string? PivotId { get; set; }
            public string? Table { get; set; }
            public string? AiPrompt { get; set; }
            public string? Sql { get; set; }
            public int RowCount { get; set; }
            public string? OutputSheet { get; set; }
            public string? Status { get; set; }
            public DateTime RanAt { get; set; }
        }
    }
}
