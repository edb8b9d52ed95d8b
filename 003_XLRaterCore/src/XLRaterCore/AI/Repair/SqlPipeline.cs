/*
 * Cleans model-generated SQL for DuckDB with a fixed chain of regex rewrites in Process, and
 * separately checks quoted identifiers against a schema. Process strips fences and flattens
 * whitespace first, then rewrites casts and STRPTIME calls, then tidies aliases and the SELECT
 * list, and adds a row limit last. Each step takes and returns the whole string, so the order
 * decides which patterns can still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace XLRaterCore.AI.Repair
{
    public static class SqlPipeline
    {
        public static string Process(string sql)
        {
            // Null or blank input is returned as is, untrimmed.
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            sql = StripMarkdown(sql);
            sql = NormalizeWhitespace(sql);

            // ---- expression repairs ----
            sql = RemoveDuplicateTryCast(sql);
            // Rewrites CAST("col" AS DOUBLE) and the like to TRY_CAST only when the argument is a
            // single quoted column and the type is a bare name, so a type such as DECIMAL(10,2) is
            // not matched.
            sql = HardenUnsafeCast(sql);
            sql = HardenDateCast(sql);
            // Runs after HardenDateCast. The STRPTIME calls that step generates already begin with
            // CAST(, which this quoted-argument pattern does not accept, so they are not wrapped
            // twice.
            sql = FixStrptimeArgument(sql);

            // ---- column/alias structure repairs (run after expression fixes) ----
            sql = FixDuplicateAliases(sql);
            sql = FixDuplicateSelectColumns(sql);
            sql = FixOrderByAlias(sql);

            // ---- limit (run last so it sees the fully-formed SELECT) ----
            sql = EnsureSafeLimit(sql);

            return sql.Trim();
        }

        // ---------------------------------------------------------
        // Schema-aware validation
        // ---------------------------------------------------------

        public static List<string> FindUnknownIdentifiers(
            string sql,
            Dictionary<string, List<string>> schema)
        {
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in schema)
            {
                tables.Add(kvp.Key);
                foreach (var col in kvp.Value)
                    known.Add(col);
            }

            var unknown = new List<string>();

            // Only double-quoted tokens are checked, each against all table names and all columns
            // of every table together. Example: with schema {sales: [amount]}, SELECT "amount",
            // "regon" FROM "sales" yields ["regon"], and an unknown name quoted twice is listed
            // twice.
            foreach (Match match in Regex.Matches(sql, "\"([^\"]+)\""))
            {
                var identifier = match.Groups[1].Value;

                if (!tables.Contains(identifier) && !known.Contains(identifier))
                    unknown.Add(identifier);
            }

            return unknown;
        }

        // ---------------------------------------------------------
        // Repairs
        // ---------------------------------------------------------

        private static string StripMarkdown(string sql) =>
            Regex.Replace(sql, "```sql|```", "", RegexOptions.IgnoreCase);

        /// <summary>
        /// Literals and quoted identifiers (doubled quotes as escapes) are kept verbatim, --
        /// comments are removed and whitespace runs collapse to one space. Comments must go in this
        /// same pass, because once newlines become spaces a comment would swallow the rest of the
        /// query.
        /// </summary>
        private static string NormalizeWhitespace(string sql) =>
            Regex.Replace(sql, @"'(?:[^']|'')*'|""(?:[^""]|"""")*""|--[^\r\n]*|\s+",
                m => m.Value[0] == '\'' || m.Value[0] == '"' ? m.Value : m.Value.StartsWith("--") ? "" : " ").Trim();

        // Only fix the clearly wrong "TRY_TRY_CAST" typo; real nested casts are left alone.
        private static string RemoveDuplicateTryCast(string sql) =>
            Regex.Replace(sql, "TRY_TRY_CAST", "TRY_CAST", RegexOptions.IgnoreCase);

        // Only hardens unsafe casts — does NOT touch TRY_CAST itself.
        private static string HardenUnsafeCast(string sql) =>
            Regex.Replace(
                sql,
                @"(?<!TRY_)CAST\s*\(\s*(""[^""]+"")\s+AS\s+(DOUBLE|INTEGER|BIGINT|DECIMAL|FLOAT)\s*\)",
                "TRY_CAST($1 AS $2)",
                RegexOptions.IgnoreCase
            );

        /// <summary>
        /// The early return checks the whole text, so if STRPTIME( and COALESCE( both appear
        /// anywhere, no TRY_CAST(... AS DATE) in the query is rewritten.
        /// </summary>
        private static string HardenDateCast(string sql)
        {
            // Don't re-wrap already hardened date expressions
            if (sql.IndexOf("STRPTIME(", StringComparison.OrdinalIgnoreCase) >= 0 && sql.IndexOf("COALESCE(", StringComparison.OrdinalIgnoreCase) >= 0)
                return sql;

            return Regex.Replace(
                sql,
                @"TRY_CAST\(""([^""]+)""\s+AS\s+DATE\)",
                m =>
                {
                    // COALESCE keeps the first non-null candidate: Excel serial days from the
                    // 1899-12-30 base, then a native cast, then month-first, day-first and ISO
                    // text. A string that fits both slash patterns is therefore read month-first.
                    var col = m.Groups[1].Value;
                    // Handles Excel serial dates, MM/DD/YYYY, DD/MM/YYYY, YYYY-MM-DD
                    return
                        $"COALESCE(" +
                        $"DATE '1899-12-30' + TRY_CAST(\"{col}\" AS INTEGER), " +
                        $"TRY_CAST(\"{col}\" AS DATE), " +
                        $"TRY_CAST(STRPTIME(CAST(\"{col}\" AS VARCHAR), '%m/%d/%Y') AS DATE), " +
                        $"TRY_CAST(STRPTIME(CAST(\"{col}\" AS VARCHAR), '%d/%m/%Y') AS DATE), " +
                        $"TRY_CAST(STRPTIME(CAST(\"{col}\" AS VARCHAR), '%Y-%m-%d') AS DATE))";
                },
                RegexOptions.IgnoreCase
            );
        }

        private static string FixStrptimeArgument(string sql) =>
            Regex.Replace(
                sql,
                @"STRPTIME\s*\(\s*(""[^""]+"")\s*,",
                "STRPTIME(CAST($1 AS VARCHAR),",
                RegexOptions.IgnoreCase
            );

        /// <summary>
        /// The backreference with IgnoreCase collapses an alias repeated after a stray AS, e.g. AS
        /// total, AS Total becomes AS total,.
        /// </summary>
        private static string FixDuplicateAliases(string sql) =>
            Regex.Replace(
                sql,
                @"AS\s+(\w+)\s*,\s*AS\s+\1",
                "AS $1,",
                RegexOptions.IgnoreCase
            );

        // Removes repeated entries from the first SELECT list.
        private static string FixDuplicateSelectColumns(string sql)
        {
            var match = Regex.Match(
                sql,
                @"SELECT\s+(.*?)\s+FROM",
                RegexOptions.IgnoreCase | RegexOptions.Singleline
            );

            if (!match.Success)
                return sql;

            // Splits on every comma and compares trimmed entries case-insensitively, e.g. SELECT
            // "a", "b", "A" FROM becomes SELECT "a", "b" FROM.
            var columns = match.Groups[1].Value.Split(',');
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cleaned = new List<string>();

            foreach (var raw in columns)
            {
                var col = raw.Trim();
                if (seen.Add(col))          // HashSet.Add returns false on duplicate
                    cleaned.Add(col);
            }

            var rebuilt = "SELECT " + string.Join(", ", cleaned) + " FROM";

            return Regex.Replace(
                sql,
                @"SELECT\s+(.*?)\s+FROM",
                rebuilt,
                RegexOptions.IgnoreCase | RegexOptions.Singleline
            );
        }

        private static string FixOrderByAlias(string sql)
        {
            var match = Regex.Match(
                sql,
                @"ORDER\s+BY\s+""([^""]+)""",
                RegexOptions.IgnoreCase
            );

            if (!match.Success)
                return sql;

            // Only the first ORDER BY target is examined. If it is a plain identifier, every
            // quoted occurrence of it in the query loses its quotes, e.g. all "total" become
            // total.
            var alias = match.Groups[1].Value;
            if (!Regex.IsMatch(alias, @"^[A-Za-z_]\w*$"))
                return sql;
            return sql.Replace($"\"{alias}\"", alias);
        }

        private static string EnsureSafeLimit(string sql)
        {
            // Any LIMIT n anywhere, including in a subquery, counts as already limited. Otherwise,
            // without GROUP BY, trailing spaces and semicolons are trimmed and LIMIT 1000 is
            // appended, so SELECT * FROM "t"; becomes SELECT * FROM "t" LIMIT 1000.
            if (Regex.IsMatch(sql, @"\bLIMIT\s+\d+", RegexOptions.IgnoreCase))
                return sql;

            // Don't add LIMIT to aggregated queries — it would silently drop summary rows.
            if (!Regex.IsMatch(sql, @"\bGROUP\s+BY\b", RegexOptions.IgnoreCase))
                sql = sql.TrimEnd(' ', ';') + " LIMIT 1000";

            return sql;
        }
    }
}
