/*
 * Builds the offline model's prompt by placing the schema, learned question-and-SQL examples,
 * fixed DuckDB rules and the user question into one template, ending on an SQL heading.
 */
using System.Text;

namespace XLRaterCore.AI
{
    public static class SqlPromptBuilderOffline
    {
        public static string Build(string schemaContext, string userQuestion)
        {
            // Asks SqlLearningStore for five examples. If none come back, the LEARNED EXAMPLES
            // section is left empty.
            var examples = SqlLearningStore.LoadExamples(5);

            var builder = new StringBuilder();

            // Each example is written as Question, question text, SQL, query and a blank line. The
            // prompt then closes with USER QUESTION and SQL headings, so the reply follows the
            // same pattern.
            foreach (var ex in examples)
            {
                builder.AppendLine("Question:");
                builder.AppendLine(ex.Question);
                builder.AppendLine("SQL:");
                builder.AppendLine(ex.Sql);
                builder.AppendLine();
            }

            return $@"
You are an expert DuckDB SQL generator for messy Excel data.
Return ONLY SQL. The response MUST start with SELECT or WITH.

================================================
DATABASE SCHEMA
================================================
{schemaContext}

================================================
LEARNED EXAMPLES
================================================
{builder}

================================================
CRITICAL RULES
================================================
Use ONLY tables and columns listed in DATABASE SCHEMA.
Never invent tables or columns.
Column names with spaces MUST always be quoted: ""sales price""

Use TRY_CAST for numerics: SUM(TRY_CAST(""sales price"" AS DOUBLE))

Normalize dates:
COALESCE(DATE '1899-12-30' + TRY_CAST(""column"" AS INTEGER), TRY_CAST(""column"" AS DATE))

GROUP BY rules:
- every non-aggregated column must appear in GROUP BY
- never group by numeric measure columns

================================================
USER QUESTION
================================================
{userQuestion}

================================================
SQL
================================================
".Trim();
        }
    }
}
