/*
 * Keeps a process-wide lookup from dataset ids to workbook, sheet and range addresses; Register
 * stores or replaces an entry and Resolve reads it back, returning null when the id is absent.
 */
using System;
using System.Collections.Generic;

namespace XLRater.ML {
    public static class DatasetRegistry {
        /// <summary>
        /// Ids match case-insensitively, so "Sales" and "SALES" name the same entry.
        /// </summary>
        private static readonly Dictionary<string, SheetRangeRef> _map =
            new Dictionary<string, SheetRangeRef>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string id, SheetRangeRef info) {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("id empty");
            _map[id] = info ?? throw new ArgumentNullException(nameof(info));
        }

        public static SheetRangeRef Resolve(string id) {
            return _map.TryGetValue(id ?? "", out var v) ? v : null;
        }

        public static void Clear() => _map.Clear();
    }

    public sealed class SheetRangeRef {
        public string Workbook { get; set; }
        public string Sheet { get; set; }
        public string RangeAddress { get; set; }
    }
}
