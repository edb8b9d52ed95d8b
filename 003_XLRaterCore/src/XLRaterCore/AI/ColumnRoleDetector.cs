using System.Text.RegularExpressions;
using XLRaterContracts.Extensions;
using XLRaterContracts.Models.Profiler;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Gives a profiled column its analytical role from its type and statistics:
    /// Date, Boolean, Identifier, Measure, Category or Text.
    /// </summary>
    public static class ColumnRoleDetector
    {
        private const int MaxCategories = 50;

        public static string DetectRole(ColumnProfile p)
        {
            if (p.IsDate()) return "Date";
            if (p.IsBoolean()) return "Boolean";

            // Every non-null value distinct over several rows: a key, not a quantity or a group
            bool unique = p.NonNulls > 1 && p.DistinctCount >= p.NonNulls;
            string name = (p.Name ?? "").Trim();
            bool idName = Regex.IsMatch(name, @"(^|[_\s])id$", RegexOptions.IgnoreCase) || Regex.IsMatch(name, "[a-z](Id|ID)$");

            // A unique number is still a quantity unless its name marks it as a key (Id, CustomerID, order_id)
            if (p.IsNumeric())
                return unique && idName ? "Identifier" : "Measure";

            if (unique) return "Identifier";
            if (p.DistinctCount <= MaxCategories) return "Category";
            return "Text";
        }
    }
}
