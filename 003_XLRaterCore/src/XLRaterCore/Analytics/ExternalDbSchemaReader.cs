using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Text;
using Npgsql;

namespace XLRaterCore.Analytics
{
    /// <summary>
    /// Reads real, database-owned identifiers from an existing PostgreSQL
    /// (information_schema) or Oracle (user_tab_columns) connection.
    ///
    /// Every returned table name, column name, and ordering comes straight
    /// from the database — NOTHING is fabricated, normalised, pluralised or
    /// reordered. Downstream SQL generation re-quotes these exact strings.
    ///
    /// The connections are expected to already be open when the
    /// caller invokes the ReadColumns* methods; this keeps ownership of the
    /// connection lifecycle with the caller.
    /// </summary>
    public static class ExternalDbSchemaReader
    {
        // ─────────────────────────────────────────────────
        // POSTGRESQL
        // ─────────────────────────────────────────────────

        public static Dictionary<string, List<string>> ReadColumnsFromPostgres(
            NpgsqlConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            // When a table name exists in several schemas, the schema earliest in the search path
            // sorts first. Schemas not on the path get NULL, which sorts last, then ties break
            // alphabetically.
            const string sql = @"
                SELECT table_name, column_name, table_schema
                FROM   information_schema.columns
                WHERE  table_schema NOT IN ('pg_catalog', 'information_schema')
                ORDER  BY table_name,
                          array_position(current_schemas(false), table_schema::name),
                          table_schema, ordinal_position";

            // Keys are case-sensitive, so "Orders" and "orders" stay separate tables.
            var result = new Dictionary<string, List<string>>(
                StringComparer.Ordinal);
            var owningSchema = new Dictionary<string, string>(StringComparer.Ordinal);

            // The connection must already be open. It is used here but neither opened nor closed.
            using (var cmd = new NpgsqlCommand(sql, connection))
            using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.Default))
            {
                while (reader.Read())
                {
                    string table = reader.GetString(0);
                    string column = reader.GetString(1);
                    string tableSchema = reader.GetString(2);

                    if (!result.ContainsKey(table))
                    {
                        result[table] = new List<string>();
                        // The first schema seen for a name owns it. Columns of a same-named table
                        // in another schema, e.g. archive.orders after public.orders, are skipped.
                        owningSchema[table] = tableSchema;
                    }
                    else if (owningSchema[table] != tableSchema)
                        continue;

                    result[table].Add(column);
                }
            }

            return result;
        }

        // ─────────────────────────────────────────────────
        // ORACLE
        // ─────────────────────────────────────────────────

        public static Dictionary<string, List<string>> ReadColumnsFromOracle(
            OleDbConnection connection)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            // user_tab_columns covers only the current user's tables. column_id gives the declared
            // column order.
            const string sql = @"
                SELECT table_name, column_name, column_id
                FROM   user_tab_columns
                ORDER  BY table_name, column_id";

            var result = new Dictionary<string, List<string>>(
                StringComparer.Ordinal);

            using (var cmd = new OleDbCommand(sql, connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string table = reader.GetString(0);
                    string column = reader.GetString(1);

                    if (!result.ContainsKey(table))
                        result[table] = new List<string>();

                    result[table].Add(column);
                }
            }

            return result;
        }

        // ─────────────────────────────────────────────────
        // VERBOSE SCHEMA (exact format required by the AI)
        // ─────────────────────────────────────────────────

        /// <summary>
        /// Builds the exact, multi-line schema block the AI is expected to read:
        ///
        /// {
        ///     "VALID TABLES AND COLUMNS\n\n"
        ///     + "ELEKTRISCH_EIGENSCHAFT\n"
        ///     + "- \"ELEKTRISCH_EIGENSCHAFT_ID\"\n"
        ///     + "- \"NUTZUNGSGRAD\"\n\n"
        ///     + ...
        /// }
        ///
        /// No whitespace is trimmed, no names are normalised — downstream SQL
        /// generation must re-emit these identifiers verbatim.
        /// </summary>
        public static string BuildVerbose(
            Dictionary<string, List<string>> schema)
        {
            var sb = new StringBuilder();

            sb.AppendLine("VALID TABLES AND COLUMNS");
            sb.AppendLine();

            foreach (var kvp in schema)
            {
                sb.AppendLine(kvp.Key);
                foreach (var col in kvp.Value)
                    sb.AppendLine("- \"" + col + "\"");
                // Each table block ends with a blank line, so the text ends with one as well.
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}
