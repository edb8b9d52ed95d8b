// Stands in for DuckDB.NET.Data.DuckDBCommand (DuckDB.NET is served only for net8+): runs its CommandText on
// the native libduckdb (duckdb_query, several statements allowed; the last one gives the result).
using System;
using System.Data;
using System.Data.Common;

namespace DuckDB.NET.Data
{
    public class DuckDBCommand : DbCommand
    {
        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new DuckDBConnection Connection { get; set; }

        protected override DbConnection DbConnection
        {
            get => Connection;
            set => Connection = (DuckDBConnection)value;
        }

        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Parameters throw NotSupportedException in this stub, unlike DuckDB.NET, which supports
        /// command parameters.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection =>
            throw new NotSupportedException("Parameters are not part of this stand-in.");
        protected override DbParameter CreateDbParameter() =>
            throw new NotSupportedException("Parameters are not part of this stand-in.");

        // Runs the SQL; the caller destroys the result.
        private DuckDBResult Run()
        {
            if (Connection == null) throw new InvalidOperationException("Command has no connection.");
            if (NativeMethods.duckdb_query(Connection.Handle, NativeMethods.Utf8Z(CommandText), out var result) == 0)
                return result;
            string error = NativeMethods.Utf8(NativeMethods.duckdb_result_error(ref result));
            NativeMethods.duckdb_destroy_result(ref result);
            throw new DuckDBException(error ?? "DuckDB query failed.");
        }

        public new DuckDBDataReader ExecuteReader()
        {
            var result = Run();
            try { return new DuckDBDataReader(ref result); }
            finally { NativeMethods.duckdb_destroy_result(ref result); }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader();

        public override int ExecuteNonQuery()
        {
            var result = Run();
            try { return (int)NativeMethods.duckdb_rows_changed(ref result); }
            finally { NativeMethods.duckdb_destroy_result(ref result); }
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
                return reader.FieldCount > 0 && reader.Read() ? reader.GetValue(0) : null;
        }

        public override void Prepare() { }
        public override void Cancel() { }
    }
}
