// Stands in for DuckDB.NET.Data (served only for net8+): P/Invoke declarations of the native libduckdb C API
// (libduckdb.so from the DuckDB.NET.Bindings.Full package, copied beside the program).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DuckDB.NET.Data
{
    /// <summary>The C struct duckdb_result (passed by value to the chunk functions).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DuckDBResult
    {
        private ulong _columnCount, _rowCount, _rowsChanged;
        private IntPtr _columns, _errorMessage, _internalData;
    }

    internal static class NativeMethods
    {
        private const string Lib = "duckdb";

        [DllImport(Lib)] internal static extern IntPtr duckdb_create_instance_cache();
        [DllImport(Lib)] internal static extern int duckdb_get_or_create_from_cache(
            IntPtr cache, byte[] path, out IntPtr database, IntPtr config, out IntPtr error);
        [DllImport(Lib)] internal static extern void duckdb_close(ref IntPtr database);
        [DllImport(Lib)] internal static extern int duckdb_connect(IntPtr database, out IntPtr connection);
        [DllImport(Lib)] internal static extern void duckdb_disconnect(ref IntPtr connection);
        [DllImport(Lib)] internal static extern IntPtr duckdb_library_version();
        [DllImport(Lib)] internal static extern void duckdb_free(IntPtr ptr);

        [DllImport(Lib)] internal static extern int duckdb_query(IntPtr connection, byte[] sql, out DuckDBResult result);
        [DllImport(Lib)] internal static extern void duckdb_destroy_result(ref DuckDBResult result);
        [DllImport(Lib)] internal static extern IntPtr duckdb_result_error(ref DuckDBResult result);
        [DllImport(Lib)] internal static extern ulong duckdb_column_count(ref DuckDBResult result);
        [DllImport(Lib)] internal static extern ulong duckdb_rows_changed(ref DuckDBResult result);
        [DllImport(Lib)] internal static extern IntPtr duckdb_column_name(ref DuckDBResult result, ulong col);
        [DllImport(Lib)] internal static extern IntPtr duckdb_column_logical_type(ref DuckDBResult result, ulong col);
        [DllImport(Lib)] internal static extern IntPtr duckdb_fetch_chunk(DuckDBResult result);

        [DllImport(Lib)] internal static extern ulong duckdb_data_chunk_get_size(IntPtr chunk);
        [DllImport(Lib)] internal static extern IntPtr duckdb_data_chunk_get_vector(IntPtr chunk, ulong col);
        [DllImport(Lib)] internal static extern void duckdb_destroy_data_chunk(ref IntPtr chunk);
        [DllImport(Lib)] internal static extern IntPtr duckdb_vector_get_data(IntPtr vector);
        [DllImport(Lib)] internal static extern IntPtr duckdb_vector_get_validity(IntPtr vector);
        [DllImport(Lib)] internal static extern IntPtr duckdb_list_vector_get_child(IntPtr vector);
        [DllImport(Lib)] internal static extern IntPtr duckdb_array_vector_get_child(IntPtr vector);
        [DllImport(Lib)] internal static extern IntPtr duckdb_struct_vector_get_child(IntPtr vector, ulong index);

        [DllImport(Lib)] internal static extern int duckdb_get_type_id(IntPtr type);
        [DllImport(Lib)] internal static extern void duckdb_destroy_logical_type(ref IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_list_type_child_type(IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_array_type_child_type(IntPtr type);
        [DllImport(Lib)] internal static extern ulong duckdb_array_type_array_size(IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_map_type_key_type(IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_map_type_value_type(IntPtr type);
        [DllImport(Lib)] internal static extern ulong duckdb_struct_type_child_count(IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_struct_type_child_name(IntPtr type, ulong index);
        [DllImport(Lib)] internal static extern IntPtr duckdb_struct_type_child_type(IntPtr type, ulong index);
        [DllImport(Lib)] internal static extern ulong duckdb_union_type_member_count(IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_union_type_member_name(IntPtr type, ulong index);
        [DllImport(Lib)] internal static extern IntPtr duckdb_union_type_member_type(IntPtr type, ulong index);
        [DllImport(Lib)] internal static extern byte duckdb_decimal_width(IntPtr type);
        [DllImport(Lib)] internal static extern byte duckdb_decimal_scale(IntPtr type);
        [DllImport(Lib)] internal static extern int duckdb_decimal_internal_type(IntPtr type);
        [DllImport(Lib)] internal static extern int duckdb_enum_internal_type(IntPtr type);
        [DllImport(Lib)] internal static extern uint duckdb_enum_dictionary_size(IntPtr type);
        [DllImport(Lib)] internal static extern IntPtr duckdb_enum_dictionary_value(IntPtr type, ulong index);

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

        // reads a UTF-8 string that DuckDB allocated for the caller, then frees it
        internal static string Utf8Free(IntPtr p)
        {
            try { return Utf8(p); }
            finally { if (p != IntPtr.Zero) duckdb_free(p); }
        }

        internal static byte[] Utf8Z(string s) => Encoding.UTF8.GetBytes((s ?? "") + "\0");
    }
}
