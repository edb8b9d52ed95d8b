/*
 * Stores named pivot layout presets as JSON string values under one registry key in the current
 * user's hive. Save stamps the time and writes under a cleaned-up name, LoadAll reads every value
 * back and sorts by Name, and Delete removes one value by the same cleaned-up name. Reads and
 * deletes swallow errors; Save throws on a missing name and lets registry errors through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace XLRaterCore.Pivot
{
    /// <summary>
    /// Persists reusable pivot report layout presets to the Windows Registry
    /// under HKCU\Software\XLPlusPlus\PivotTemplates.
    /// Each template is stored as a JSON string under a named value.
    /// </summary>
    public static class PivotTemplateStore
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, so each Windows user has separate templates.
        /// </summary>
        private const string RegBase = @"Software\XLPlusPlus\PivotTemplates";

        // ── Public API ────────────────────────────────────────────────────────

        public static void Save(PivotTemplate template)
        {
            // A null template also fails here, because template?.Name is then null.
            if (string.IsNullOrWhiteSpace(template?.Name))
                throw new ArgumentException("Template name cannot be empty.");

            // Local time, overwriting whatever SavedAt the caller set.
            template.SavedAt = DateTime.Now;

            // CreateSubKey opens the key, or creates it first when it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(RegBase);
            if (key == null) return;

            // Names that clean up to the same text, like "Q1/Q2" and "Q1\Q2" (both "Q1_Q2"), share
            // one value, so the later save replaces the earlier.
            key.SetValue(SanitiseName(template.Name),
                         JsonConvert.SerializeObject(template));
        }

        public static List<PivotTemplate> LoadAll()
        {
            var results = new List<PivotTemplate>();
            try
            {
                // Opened read-only; a missing key means no templates yet and gives an empty list.
                using var key = Registry.CurrentUser.OpenSubKey(RegBase);
                if (key == null) return results;

                foreach (string name in key.GetValueNames())
                {
                    string? json = key.GetValue(name) as string;
                    // Non-string or blank values are skipped, and the inner catch drops a
                    // malformed entry without losing the rest.
                    if (string.IsNullOrWhiteSpace(json)) continue;
                    try
                    {
                        var t = JsonConvert.DeserializeObject<PivotTemplate>(json);
                        if (t != null) results.Add(t);
                    }
                    catch { }
                }
            }
            catch { }
            // Sorted by the template's own Name, not by the cleaned-up value name, using the
            // default string comparer.
            return results.OrderBy(t => t.Name).ToList();
        }

        public static void Delete(string name)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegBase, true);
                // Passing false makes deleting a missing value a no-op instead of an error.
                key?.DeleteValue(SanitiseName(name), false);
            }
            catch { }
        }

        /// <summary>
        /// Trims, then replaces both slash characters with underscores so a name maps to a single
        /// value name.
        /// </summary>
        private static string SanitiseName(string name)
            => name.Trim().Replace(@"\", "_").Replace("/", "_");

        // ── Model ─────────────────────────────────────────────────────────────

        public class PivotTemplate
        {
            public string? Name { get; set; }
            public string? Table { get; set; }
            public string? Rows { get; set; }
            public string? Columns { get; set; }
            public string? Values { get; set; }
            public string? Filters { get; set; }
            public string? AiPrompt { get; set; }
            public string? OutputSheet { get; set; }
            public string? GeneratedSql { get; set; }
            public DateTime SavedAt { get; set; }
        }
    }
}
