namespace XLRaterContracts.Models
{
    /// <summary>
    /// Shared catalog of date formats the XL++ is_date profiler probes.
    ///
    /// Held as a named class (instead of inline literals) so that all call
    /// sites reference DateFormats by name and grow the list against one
    /// source of truth when new formats are added.
    ///
    /// Ambiguous D/M order (DD-MM-YYYY before MM-DD-YYYY) is arbitrary but
    /// stays stable.
    /// </summary>
    public static class DateFormatCatalog
    {
        /// <summary>
        /// These are strftime-style specifiers. Order matters as noted above: day-first formats
        /// precede month-first ones, so reordering changes how a value like 04-05-2026 is read.
        /// </summary>
        public static readonly string[] DateFormats = new[]
        {
            "%Y-%m-%d",   // 2026-05-04
            "%d-%m-%Y",   // 04-05-2026
            "%m-%d-%Y",   // 05-04-2026
            "%d/%m/%Y",   // 04/05/2026
            "%m/%d/%Y",   // 05/04/2026
            "%Y/%m/%d",   // 2026/05/04
            "%d.%m.%Y",   // 04.05.2026
            "%Y%m%d",     // 20260504
        };
    }
}
