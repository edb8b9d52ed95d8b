// Stands in for DuckDB.NET.Data (served only for net8+): P/Invoke declarations of the native libduckdb C API
// (libduckdb.so from the DuckDB.NET.Bindings.Full package, copied beside the program).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DuckDB.NET.Data
{
    internal static class NativeMethods
    {
        private const string Lib = "duckdb";

        // size of the C struct duckdb_result (six pointer-sized fields)
        internal static readonly int ResultSize = 6 * IntPtr.Size;

        [DllImport(Lib)] internal static extern int duckdb_open(byte[] path, out IntPtr database);
        [DllImport(Lib)] internal static extern void duckdb_close(ref IntPtr database);
        [DllImport(Lib)] internal static extern int duckdb_connect(IntPtr database, out IntPtr connection);
        [DllImport(Lib)] internal static extern void duckdb_disconnect(ref IntPtr connection);
        [DllImport(Lib)] internal static extern IntPtr duckdb_library_version();

        [DllImport(Lib)] internal static extern int duckdb_query(IntPtr connection, byte[] sql, IntPtr result);
        [DllImport(Lib)] internal static extern void duckdb_destroy_result(IntPtr result);
        [DllImport(Lib)] internal static extern IntPtr duckdb_result_error(IntPtr result);
        [DllImport(Lib)] internal static extern ulong duckdb_column_count(IntPtr result);
        [DllImport(Lib)] internal static extern ulong duckdb_row_count(IntPtr result);
        [DllImport(Lib)] internal static extern ulong duckdb_rows_changed(IntPtr result);
        [DllImport(Lib)] internal static extern IntPtr duckdb_column_name(IntPtr result, ulong col);
        [DllImport(Lib)] internal static extern int duckdb_column_type(IntPtr result, ulong col);

        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool duckdb_value_is_null(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool duckdb_value_boolean(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern sbyte duckdb_value_int8(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern short duckdb_value_int16(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern int duckdb_value_int32(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern long duckdb_value_int64(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern byte duckdb_value_uint8(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern ushort duckdb_value_uint16(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern uint duckdb_value_uint32(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern ulong duckdb_value_uint64(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern float duckdb_value_float(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern double duckdb_value_double(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern int duckdb_value_date(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern long duckdb_value_time(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern long duckdb_value_timestamp(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern IntPtr duckdb_value_varchar(IntPtr result, ulong col, ulong row);
        [DllImport(Lib)] internal static extern void duckdb_free(IntPtr ptr);

        // reads a NUL-terminated UTF-8 string
        internal static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var bytes = new byte[n];
            Marshal.Copy(p, bytes, 0, n);
            return Encoding.UTF8.GetString(bytes);
        }

        internal static byte[] Utf8Z(string s) => Encoding.UTF8.GetBytes((s ?? "") + "\0");
    }
}
