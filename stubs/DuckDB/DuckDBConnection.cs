// Stands in for DuckDB.NET.Data.DuckDBConnection (DuckDB.NET is served only for net8+): an ADO.NET connection
// over the native libduckdb C API. "DataSource=:memory:" (or no path) opens an in-memory database, any other
// DataSource / Data Source opens or creates that database file.
using System;
using System.Data;
using System.Data.Common;

namespace DuckDB.NET.Data
{
    public class DuckDBConnection : DbConnection
    {
        // connections to the same file share one database in the process, as with DuckDB.NET;
        // every ":memory:" connection gets its own
        private static readonly IntPtr Instances = NativeMethods.duckdb_create_instance_cache();

        private IntPtr _db, _conn;
        private ConnectionState _state = ConnectionState.Closed;

        public DuckDBConnection() { }
        public DuckDBConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString { get; set; }
        public override string Database => "main";
        public override string ServerVersion => NativeMethods.Utf8(NativeMethods.duckdb_library_version());
        public override ConnectionState State => _state;

        public override string DataSource
        {
            get
            {
                var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString ?? "" };
                foreach (var key in new[] { "DataSource", "Data Source" })
                    if (b.TryGetValue(key, out object v)) return v?.ToString() ?? "";
                return "";
            }
        }

        internal IntPtr Handle =>
            _state == ConnectionState.Open ? _conn : throw new InvalidOperationException("Connection is not open.");

        public override void Open()
        {
            if (_state == ConnectionState.Open) throw new InvalidOperationException("Connection is already open.");
            string path = DataSource.Trim();
            byte[] p = path == "" || path == ":memory:" ? null : NativeMethods.Utf8Z(path);
            if (NativeMethods.duckdb_get_or_create_from_cache(Instances, p, out _db, IntPtr.Zero, out IntPtr error) != 0)
                throw new DuckDBException(NativeMethods.Utf8Free(error) ?? $"Could not open DuckDB database '{path}'.");
            if (NativeMethods.duckdb_connect(_db, out _conn) != 0)
            {
                NativeMethods.duckdb_close(ref _db);
                throw new DuckDBException($"Could not connect to DuckDB database '{path}'.");
            }
            _state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (_state != ConnectionState.Open) return;
            NativeMethods.duckdb_disconnect(ref _conn);
            NativeMethods.duckdb_close(ref _db);
            _state = ConnectionState.Closed;
        }

        public new DuckDBCommand CreateCommand() => new DuckDBCommand { Connection = this };
        protected override DbCommand CreateDbCommand() => CreateCommand();

        /// <summary>
        /// Throws in this stub, unlike DuckDB.NET, whose BeginTransaction returns a
        /// DuckDBTransaction; here a transaction has to be sent as BEGIN and COMMIT in SQL.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            throw new NotSupportedException("Transactions are not part of this stand-in; use BEGIN/COMMIT in SQL.");
        public override void ChangeDatabase(string databaseName) =>
            throw new NotSupportedException("DuckDB has one database per connection.");

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }
    }

    /// <summary>An error reported by DuckDB, carrying its message.</summary>
    public class DuckDBException : DbException
    {
        public DuckDBException(string message) : base(message) { }
    }
}
