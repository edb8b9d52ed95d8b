/*
 * Builds DuckDB SQL for a pivot or grouped summary from a PivotRequest, and runs it through
 * NativeDuckDbExecutor. Calculated fields become a CTE named __calc__, which adds expression
 * columns to every source row, and the later stages read from it. Without a column field the query
 * is a GROUP BY over the row fields. With one, a separate streaming query first fetches that
 * field's distinct values, and each value then becomes its own conditional aggregate column.
 * GetColumns lists a table's columns and falls back to DESCRIBE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace XLRaterCore.Analytics
{
    public static class DuckDbPivotEngine
    {
        public class PivotRequest
        {
            public string TableName { get; set; }
            public List<string> RowFields { get; set; } = new List<string>();
            public string ColumnField { get; set; }
            public List<ValueField> Values { get; set; } = new List<ValueField>();
            /// <summary>
            /// Each filter is a raw SQL predicate, joined with AND and inserted verbatim into the
            /// WHERE clause of both the distinct-value query and the main query.
            /// </summary>
            public List<string> Filters { get; set; } = new List<string>();
            public List<CalcField> CalcFields { get; set; } = new List<CalcField>();
            /// <summary>
            /// Becomes the LIMIT of the distinct-value query, so a pivot yields at most
            /// MaxColumnValues times Values.Count aggregate columns.
            /// </summary>
            public int MaxColumnValues { get; set; } = 50;
            /// <summary>
            /// Used verbatim after ORDER BY, but only in the group-by form; the pivot form always
            /// orders by the first row field.
            /// </summary>
            public string OrderBy { get; set; }
        }

        public class CalcField
        {
            public string Name { get; set; }
            public string Expression { get; set; }
        }

        public class ValueField
        {
            public string Field { get; set; }
            /// <summary>
            /// Spliced in as the SQL function name around TRY_CAST(field AS DOUBLE).
            /// </summary>
            public string Aggregation { get; set; } = "SUM";
            public string Alias { get; set; }
            public string EffectiveAlias => string.IsNullOrWhiteSpace(Alias) ? Field : Alias;
        }

        public class PivotResult
        {
            public bool IsSuccess { get; set; }
            public DataTable Table { get; set; }
            public string Sql { get; set; }
            public string Error { get; set; }

            public static PivotResult Success(DataTable t, string sql) => new PivotResult { IsSuccess = true, Table = t, Sql = sql };
            public static PivotResult Failure(string err) => new PivotResult { IsSuccess = false, Error = err };
        }

        /// <summary>
        /// Exceptions thrown by validation, by the distinct-value query or by anything else are
        /// returned as Failure with the exception message. Sql is set only on success, and a
        /// positive limit appends LIMIT.
        /// </summary>
        public static PivotResult Execute(NativeDuckDbExecutor executor, PivotRequest request, int limit = 0)
        {
            try
            {
                string sql = BuildSql(executor, request, limit);
                var result = executor.Execute(sql);
                return result.IsSuccess
                    ? PivotResult.Success(result.Table, sql)
                    : PivotResult.Failure(result.Error);
            }
            catch (Exception ex)
            {
                return PivotResult.Failure(ex.Message);
            }
        }

        public static string BuildSql(NativeDuckDbExecutor executor, PivotRequest request, int limit = 0)
        {
            if (string.IsNullOrWhiteSpace(request.TableName)) throw new ArgumentException("TableName required.");
            if (request.RowFields.Count == 0) throw new ArgumentException("At least one row field required.");
            if (request.Values.Count == 0) throw new ArgumentException("At least one value field required.");

            var sb = new StringBuilder();
            string sourceTable = request.TableName;

            if (request.CalcFields != null && request.CalcFields.Count > 0)
            {
                // SELECT * keeps every source column, and each calc field is appended as one more
                // column.
                sb.Append("WITH __calc__ AS (\n    SELECT *");
                foreach (var cf in request.CalcFields)
                {
                    sb.Append($",\n    ({WrapCalcExpression(cf.Expression)}) AS {Q(cf.Name)}");
                }
                sb.Append("\n    FROM " + Q(request.TableName) + "\n)\n");
                // Later FROM clauses read the CTE, and the pivot branch tests this exact name to
                // know a WITH prefix is present.
                sourceTable = "__calc__";
            }

            if (string.IsNullOrWhiteSpace(request.ColumnField))
            {
                BuildGroupBySql(sb, request, sourceTable);
            }
            else
            {
                // At this point sb holds only the WITH clause, so it is passed as a prefix and the
                // distinct query can see calc columns.
                var values = sourceTable == "__calc__"
                    ? GetDistinctValuesWithCte(executor, sb.ToString(), request.ColumnField, request.MaxColumnValues, request.Filters)
                    : GetDistinctValues(executor, request.TableName, request.ColumnField, request.MaxColumnValues, request.Filters);
                BuildPivotSql(sb, request, values, sourceTable);
            }

            // LIMIT goes after ORDER BY, at the very end of the statement.
            if (limit > 0) sb.Append($" LIMIT {limit}");
            return sb.ToString();
        }

        /// <summary>
        /// This overload takes no executor. It returns an empty string instead of throwing on
        /// invalid input and always emits the group-by form, even when ColumnField is set, because
        /// it cannot fetch distinct values.
        /// </summary>
        public static string BuildSql(PivotRequest request)
        {
            if (request == null) return string.Empty;
            if (string.IsNullOrWhiteSpace(request.TableName)) return string.Empty;
            if (request.RowFields == null || request.RowFields.Count == 0) return string.Empty;
            if (request.Values == null || request.Values.Count == 0) return string.Empty;

            var sb = new StringBuilder();
            string sourceTable = request.TableName;

            if (request.CalcFields != null && request.CalcFields.Count > 0)
            {
                sb.Append("WITH __calc__ AS (\n    SELECT *");
                foreach (var cf in request.CalcFields)
                {
                    sb.Append($",\n    ({WrapCalcExpression(cf.Expression)}) AS {Q(cf.Name)}");
                }
                sb.Append("\n    FROM " + Q(request.TableName) + "\n)\n");
                sourceTable = "__calc__";
            }

            BuildGroupBySql(sb, request, sourceTable);
            return sb.ToString();
        }

        private static void BuildGroupBySql(StringBuilder sb, PivotRequest req, string source)
        {
            var colSql  = req.RowFields.Select(f => Q(f)).ToList();
            // Example: Field "Premium" with a blank alias gives SUM(TRY_CAST("Premium" AS DOUBLE))
            // AS "Premium". TRY_CAST yields NULL for non-numeric text, and the aggregate skips it.
            var aggSql  = req.Values.Select(v => $"{v.Aggregation}(TRY_CAST({Q(v.Field)} AS DOUBLE)) AS {Q(v.EffectiveAlias)}").ToList();

            sb.Append("SELECT ");
            sb.Append(string.Join(", ", colSql));
            sb.Append(", ");
            sb.Append(string.Join(", ", aggSql));
            sb.Append(" FROM " + Q(source));

            if (req.Filters != null && req.Filters.Count > 0)
                sb.Append(" WHERE " + string.Join(" AND ", req.Filters));

            // Reuses the quoted row-field list so the grouped columns match the select list
            // exactly.
            sb.Append(" GROUP BY " + string.Join(", ", colSql));
            if (!string.IsNullOrWhiteSpace(req.OrderBy))
                sb.Append(" ORDER BY " + req.OrderBy);
            else if (colSql.Count > 0)
                sb.Append(" ORDER BY " + colSql[0]);
        }

        /// <summary>
        /// Example: values ["2023","2024"] and one value field "Premium" produce columns
        /// "2023_Premium" and "2024_Premium", each built as SUM(CASE WHEN "Year" = '2023' THEN
        /// TRY_CAST("Premium" AS DOUBLE) END). Rows from other years give NULL and are ignored.
        /// </summary>
        private static void BuildPivotSql(StringBuilder sb, PivotRequest req, List<string> colValues, string source)
        {
            var rowSql = req.RowFields.Select(f => Q(f)).ToList();

            var pivotCols = new List<string>();
            foreach (string cv in colValues)
            {
                // Single quotes are doubled because the value is embedded in a SQL string literal.
                string safeCv = cv.Replace("'", "''");
                foreach (var v in req.Values)
                {
                    // With exactly one distinct value the plain alias is kept with no value
                    // prefix.
                    string alias = colValues.Count == 1 ? Q(v.EffectiveAlias) : Q($"{cv}_{v.EffectiveAlias}");
                    pivotCols.Add($"{v.Aggregation}(CASE WHEN {Q(req.ColumnField)} = '{safeCv}' THEN TRY_CAST({Q(v.Field)} AS DOUBLE) END) AS {alias}");
                }
            }

            sb.Append("SELECT ");
            sb.Append(string.Join(", ", rowSql));
            // If no distinct values came back, only the row fields are selected, giving one row
            // per row-field combination.
            if (pivotCols.Count > 0)
            {
                sb.Append(", ");
                sb.Append(string.Join(", ", pivotCols));
            }

            sb.Append(" FROM " + Q(source));

            if (req.Filters.Count > 0)
                sb.Append(" WHERE " + string.Join(" AND ", req.Filters));

            sb.Append(" GROUP BY " + string.Join(", ", rowSql));
            sb.Append(" ORDER BY " + rowSql[0]);
        }

        /// <summary>
        /// Values are cast to VARCHAR so they can be compared as string literals in the pivot. The
        /// WHERE text ends in AND, or is bare, so that the IS NOT NULL test always follows it;
        /// filter ["x &gt; 1"] gives WHERE x &gt; 1 AND "Col" IS NOT NULL. ORDER BY 1 sorts the
        /// values, and LIMIT drops any beyond max.
        /// </summary>
        public static List<string> GetDistinctValues(NativeDuckDbExecutor executor, string tableName, string columnField, int max = 50, List<string> filters = null)
        {
            var values = new List<string>();
            string where = filters != null && filters.Count > 0 ? " WHERE " + string.Join(" AND ", filters) + " AND " : " WHERE ";
            executor.ExecuteStreaming(
                $"SELECT DISTINCT CAST({Q(columnField)} AS VARCHAR) FROM {Q(tableName)}{where}{Q(columnField)} IS NOT NULL ORDER BY 1 LIMIT {max}",
                r => { values.Add(r[0]?.ToString() ?? ""); });
            return values;
        }

        /// <summary>
        /// Same query as GetDistinctValues, but prefixed with the CTE text so it reads __calc__ and
        /// can filter on calc columns.
        /// </summary>
        private static List<string> GetDistinctValuesWithCte(NativeDuckDbExecutor executor, string cteSql, string columnField, int max, List<string> filters)
        {
            var values = new List<string>();
            string where = filters != null && filters.Count > 0 ? " WHERE " + string.Join(" AND ", filters) + " AND " : " WHERE ";
            executor.ExecuteStreaming(
                $"{cteSql}SELECT DISTINCT CAST({Q(columnField)} AS VARCHAR) FROM __calc__{where}{Q(columnField)} IS NOT NULL ORDER BY 1 LIMIT {max}",
                r => { values.Add(r[0]?.ToString() ?? ""); });
            return values;
        }

        public static List<string> GetColumns(NativeDuckDbExecutor executor, string tableName)
        {
            var cols = new List<string>();
            // Matches on the table name as a string literal, with single quotes doubled;
            // surrounding double quotes are trimmed from each returned name, and blank names are
            // dropped.
            executor.ExecuteStreaming(
                $"SELECT column_name FROM information_schema.columns WHERE table_name = '{tableName.Replace("'", "''")}' ORDER BY ordinal_position",
                r =>
                {
                    string col = r[0]?.ToString() ?? "";
                    col = col.Trim('"');
                    if (!string.IsNullOrWhiteSpace(col)) cols.Add(col);
                });
            
            // Falls back to DESCRIBE when information_schema returned nothing, taking the first
            // result column as the name. Any exception is swallowed, and the caller then gets an
            // empty list.
            if (cols.Count == 0)
            {
                try
                {
                    string safeName = tableName.Replace("\"", "\"\"");
                    var tableMetaResult = executor.Execute($"DESCRIBE \"{safeName}\"");
                    if (tableMetaResult.IsSuccess)
                    {
                        foreach (DataRow row in tableMetaResult.Table.Rows)
                        {
                            string col = row[0]?.ToString()?.Trim('"') ?? "";
                            if (!string.IsNullOrWhiteSpace(col)) cols.Add(col);
                        }
                    }
                }
                catch { }
            }
            return cols;
        }

        private static string WrapCalcExpression(string expr)
        {
            if (string.IsNullOrWhiteSpace(expr)) return expr;
            // Wraps each double-quoted identifier that is not directly preceded by TRY_CAST(, so
            // "Premium" * 1.1 becomes TRY_CAST("Premium" AS DOUBLE) * 1.1. Blank input is returned
            // unchanged.
            return Regex.Replace(expr, @"(?<!TRY_CAST\()""([^""]+)""", m => $"TRY_CAST({m.Value} AS DOUBLE)");
        }

        /// <summary>
        /// Quotes an identifier and doubles embedded quotes, so my"col becomes "my""col".
        /// </summary>
        private static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    }
}
