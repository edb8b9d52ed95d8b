using System;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Builds the system prompt used when the user wants to query an
    /// external database (Oracle or PostgreSQL) instead of a loaded
    /// DuckDB workbook table.
    ///
    /// Kept as a parallel to SqlPromptBuilderOnline/Offline, which both
    /// generate DuckDB-targeted SQL: this path must produce dialect-aware
    /// SQL because it is executed directly against the external database,
    /// which is engine-specific (no DuckDB read_csv_auto, TOP n, or STRPTIME
    /// style functions -- those are DuckDB-only).
    /// </summary>
    public static class SqlPromptBuilderExternalDb
    {
        /// <summary>
        /// schemaContext and userQuestion are inserted verbatim with no escaping.
        /// </summary>
        public static string Build(
            ExternalDbDialect dialect,
            string schemaContext,
            string userQuestion)
        {
            // Every dialect value other than Oracle gets PostgreSQL wording and rules.
            string engine = dialect == ExternalDbDialect.Oracle ? "Oracle" : "PostgreSQL";
            string engineRules = dialect == ExternalDbDialect.Oracle
                ? OracleRules
                : PostgresRules;

            // In this verbatim interpolated string, a literal brace would have to be doubled. Trim
            // removes the newline after the opening quote and the trailing blank line.
            return $@"
You are an expert {engine} SQL generator for XL++'s database import tool.
Produce SAFE, EXECUTABLE {engine} SQL. No explanations, no markdown, no comments.

This query will run directly against a live {engine} database using the
credentials already entered in the import form -- it is NOT DuckDB SQL, even
though other parts of XL++ use DuckDB. Do not use DuckDB-specific functions
or syntax anywhere in the output.

=====================================================
OUTPUT RULES
=====================================================
- Output ONLY a single valid {engine} SELECT statement (or WITH ... SELECT).
- Never invent tables or columns -- use only what is in DATABASE SCHEMA below.
- This is a read-only import query. Never generate INSERT, UPDATE, DELETE,
  DROP, ALTER, TRUNCATE, CREATE, or any other statement that modifies data
  or schema.

{engineRules}

=====================================================
DATABASE SCHEMA
=====================================================
{schemaContext}

=====================================================
USER REQUEST
=====================================================
{userQuestion}

=====================================================
RETURN ONLY {engine} SQL -- NO MARKDOWN, NO EXPLANATION
=====================================================
".Trim();
        }

        // ---------------------------------------------------------
        // Engine-specific syntax rules
        // ---------------------------------------------------------

        private const string OracleRules = @"
=====================================================
ORACLE-SPECIFIC RULES
=====================================================
- To limit rows, use FETCH FIRST n ROWS ONLY (Oracle 12c+) or ROWNUM <= n
  in a subquery -- never LIMIT, which is not valid Oracle syntax.
- String concatenation uses ||, not + or CONCAT().
- Date literals use TO_DATE('...', 'format') or DATE 'YYYY-MM-DD'.
- Avoid double-quoting identifiers unless the schema shows mixed-case or
  reserved-word column names -- Oracle identifiers are case-insensitive
  and typically uppercase by convention.";

        /// <summary>
        /// Both rule blocks begin with a newline after the opening quote. The block is inserted
        /// whole, so it lands after a blank line in the prompt.
        /// </summary>
        private const string PostgresRules = @"
=====================================================
POSTGRESQL-SPECIFIC RULES
=====================================================
- To limit rows, use LIMIT n.
- String concatenation uses ||, not + or CONCAT() (CONCAT() also works but
  || is more idiomatic).
- Date/time functions: use standard PostgreSQL functions (NOW(), CURRENT_DATE,
  date_trunc(), etc.) -- do not use DuckDB or SQL Server date syntax.
- Double-quote identifiers only if the schema shows mixed-case or
  reserved-word column names -- unquoted identifiers are lowercased
  automatically by PostgreSQL.";
    }
}
