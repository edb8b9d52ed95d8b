using System;
using System.Linq;
using XLRaterContracts.Models.Profiler;

namespace XLRaterContracts.Extensions
{
    /// <summary>
    /// Helper extensions for ColumnProfile DuckDB type-awareness.
    /// </summary>
    public static class ColumnProfileExtensions
    {
        /// <summary>
        /// Checks if the column data type represents a numeric type in DuckDB.
        /// </summary>
        public static bool IsNumeric(this ColumnProfile p)
        {
            // A null profile or a null DType returns false instead of throwing, so unprofiled
            // columns can be tested directly. The same holds for the three checks below.
            if (p?.DType == null) return false;
            // Matching ignores case but is otherwise exact, so "BIGINT" counts as numeric while a
            // parameterised name such as "decimal(18,2)" does not.
            var t = p.DType.ToLowerInvariant();
            return t == "tinyint" || t == "integer" || t == "hugeint" ||
                   t == "ubigint" || t == "float64" || t == "decimal" ||
                   t == "numeric" || t == "smallint" || t == "uinteger" ||
                   t == "utinyint" || t == "int" || t == "int4" || t == "int8" ||
                   t == "real" || t == "signed" || t == "bigint" || t == "float4" ||
                   t == "float8" || t == "double" || t == "usmallint" || t == "float" ||
                   t == "int64";
        }

        /// <summary>
        /// Checks if the column data type represents a categorical/text type in DuckDB.
        /// </summary>
        public static bool IsCategorical(this ColumnProfile p)
        {
            if (p?.DType == null) return false;
            var t = p.DType.ToLowerInvariant();
            return t == "varchar" || t == "text" || t == "char" ||
                   t == "blob" || t == "string" || t == "bpchar" ||
                   t == "object" || t == "category";
        }

        /// <summary>
        /// Checks if the column data type represents a date/timestamp.
        /// </summary>
        public static bool IsDate(this ColumnProfile p)
        {
            if (p?.DType == null) return false;
            var t = p.DType.ToLowerInvariant();
            return t == "date" || t == "time" || t == "timestamp" ||
                   t == "timestamp with time zone" || t == "timestamptz" ||
                   t == "timestamp_s" || t == "timestamp_ms" || t == "timestamp_ns" ||
                   t == "timetz" || t == "interval" || t.Contains("date") || t.Contains("timestamp");
        }

        /// <summary>
        /// Checks if the column data type represents a boolean.
        /// </summary>
        public static bool IsBoolean(this ColumnProfile p)
        {
            if (p?.DType == null) return false;
            var t = p.DType.ToLowerInvariant();
            return t == "boolean" || t == "bool" || t == "logical";
        }
    }
}
