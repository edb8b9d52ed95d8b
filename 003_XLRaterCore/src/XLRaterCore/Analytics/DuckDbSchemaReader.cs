/*
 * Reads table and column names, with or without data types, from information_schema.columns and
 * formats them as text. ReadColumns and ReadColumnsWithTypes group the rows into dictionaries
 * keyed by table name. BuildCompressed and BuildVerbose both call ReadColumns and only differ in
 * layout. Each call reads the connection afresh, so results reflect tables created since the last
 * call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DuckDB.NET.Data;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Reads the live DuckDB schema (tables + columns) from information_schema at query time.
    /// </summary>
    public static class DuckDbSchemaReader
    {
        /// <summary>
        /// Sorting by table and then ordinal_position is what makes each table's column list come
        /// out in declaration order.
        /// </summary>
        private const string ColumnQuery = @"
            SELECT table_name, column_name
            FROM   information_schema.columns
            ORDER  BY table_name, ordinal_position";

        private const string ColumnQueryWithType = @"
            SELECT table_name, column_name, data_type
            FROM   information_schema.columns
            ORDER  BY table_name, ordinal_position";

        /// <summary>
        /// Returns a dictionary of table name → ordered list of raw column names,
        /// read directly from the live DuckDB connection.
        /// </summary>
        public static Dictionary<string, List<string>> ReadColumns(DuckDBConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            // Keys are compared ignoring case, so tables whose names differ only by case are
            // merged into one list.
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = ColumnQuery;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string table  = reader.GetString(0);
                        string column = reader.GetString(1);

                        if (!result.ContainsKey(table))
                            result[table] = new List<string>();

                        result[table].Add(column);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same grouping as ReadColumns, with each column paired with the data_type text DuckDB
        /// reports, for example VARCHAR.
        /// </summary>
        public static Dictionary<string, List<(string col, string type)>> ReadColumnsWithTypes(DuckDBConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            var result = new Dictionary<string, List<(string, string)>>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = ColumnQueryWithType;
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        string table  = reader.GetString(0);
                        string column = reader.GetString(1);
                        string type   = reader.GetString(2);
                        if (!result.ContainsKey(table)) result[table] = new List<(string, string)>();
                        result[table].Add((column, type));
                    }
            }
            return result;
        }

        /// <summary>
        /// Builds the compressed schema string (one line per table)
        /// directly from the live connection.
        /// </summary>
        public static string BuildCompressed(DuckDBConnection connection)
        {
            var schema = ReadColumns(connection);
            var sb     = new StringBuilder();

            foreach (var kvp in schema)
            {
                // One line per table: a table t with columns a and b renders as t(a, b).
                sb.Append(kvp.Key);
                sb.Append('(');
                sb.Append(string.Join(", ", kvp.Value));
                sb.AppendLine(")");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the verbose schema string (one quoted column per line)
        /// directly from the live connection.
        /// </summary>
        public static string BuildVerbose(DuckDBConnection connection)
        {
            var schema = ReadColumns(connection);
            var sb     = new StringBuilder();

            // Each table name is followed by one "- \"column\"" line per column and a blank line.
            sb.AppendLine("VALID TABLES AND COLUMNS");
            sb.AppendLine();

            foreach (var kvp in schema)
            {
                sb.AppendLine(kvp.Key);
                foreach (var col in kvp.Value)
                    sb.AppendLine($"- \"{col}\"");
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
