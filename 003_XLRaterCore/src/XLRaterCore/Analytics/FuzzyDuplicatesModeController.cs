/*
 * Holds the output of a fuzzy-duplicate scan: the header names, the candidate row pairs, the row
 * count and the elapsed time. Each pair carries both row indexes, their cell values, a FuzzyScore,
 * and Reviewed and Action fields for its review state.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using XLRaterCore.Analytics;
using Excel = Microsoft.Office.Interop.Excel;

namespace XLRaterCore.Analytics
{
    // ─────────────────────────────────────────────────────────
    // RESULT
    // ─────────────────────────────────────────────────────────

    public class FuzzyDuplicateResult
    {
        /// <summary>
        /// The lists start empty rather than null.
        /// </summary>
        public List<string>            Headers   { get; set; } = new List<string>();
        public List<FuzzyDuplicatePair> Pairs     { get; set; } = new List<FuzzyDuplicatePair>();
        public int TotalRows { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public class FuzzyDuplicatePair
    {
        public int    RowIndexA { get; set; }
        public int    RowIndexB { get; set; }
        public string[] ValuesA { get; set; }
        public string[] ValuesB { get; set; }
        public FuzzyScore Score { get; set; }
        public bool   Reviewed { get; set; }
        public DuplicateAction Action { get; set; }
    }
}
