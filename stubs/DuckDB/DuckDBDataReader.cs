// Stands in for DuckDB.NET.Data.DuckDBDataReader (DuckDB.NET is served only for net8+): reads every data chunk
// of a native libduckdb result (C API duckdb_fetch_chunk) into rows that it then hands out like any DbDataReader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace DuckDB.NET.Data
{
    public class DuckDBDataReader : DbDataReader
    {
        private readonly string[] _names;
        private readonly VectorReader[] _columns;
        private readonly List<object[]> _rows = new List<object[]>();
        private readonly int _recordsAffected;
        private int _row = -1;
        private bool _closed;

        /// <summary>
        /// The whole result is read into memory here, before the first Read, and the native chunks
        /// are freed as it goes; DuckDB.NET's reader instead fetches the next chunk only when Read
        /// runs past the current one.
        /// </summary>
        internal DuckDBDataReader(ref DuckDBResult result)
        {
            int n = (int)NativeMethods.duckdb_column_count(ref result);
            _recordsAffected = (int)NativeMethods.duckdb_rows_changed(ref result);
            _names = new string[n];
            _columns = new VectorReader[n];
            for (int i = 0; i < n; i++)
            {
                _names[i] = NativeMethods.Utf8(NativeMethods.duckdb_column_name(ref result, (ulong)i));
                _columns[i] = VectorReader.Own(NativeMethods.duckdb_column_logical_type(ref result, (ulong)i));
            }
            IntPtr chunk;
            while ((chunk = NativeMethods.duckdb_fetch_chunk(result)) != IntPtr.Zero)
            {
                try
                {
                    ulong size = NativeMethods.duckdb_data_chunk_get_size(chunk);
                    var vectors = new IntPtr[n];
                    for (int i = 0; i < n; i++) vectors[i] = NativeMethods.duckdb_data_chunk_get_vector(chunk, (ulong)i);
                    for (ulong r = 0; r < size; r++)
                    {
                        var row = new object[n];
                        for (int i = 0; i < n; i++) row[i] = _columns[i].Read(vectors[i], r);
                        _rows.Add(row);
                    }
                }
                finally { NativeMethods.duckdb_destroy_data_chunk(ref chunk); }
            }
        }

        public override int FieldCount => _names.Length;
        public override bool HasRows => _rows.Count > 0;
        public override bool IsClosed => _closed;
        public override int RecordsAffected => _recordsAffected;
        public override int Depth => 0;

        public override bool Read()
        {
            if (_closed) throw new InvalidOperationException("Reader is closed.");
            if (_row + 1 >= _rows.Count) { _row = _rows.Count; return false; }
            _row++;
            return true;
        }

        public override bool NextResult() => false;
        public override void Close() => _closed = true;

        // DataTable.Load builds its columns from GetName/GetFieldType when there is no schema table
        public override DataTable GetSchemaTable() => null;

        public override string GetName(int ordinal) => _names[ordinal];
        public override string GetDataTypeName(int ordinal) => _columns[ordinal].TypeName;
        public override Type GetFieldType(int ordinal) => _columns[ordinal].FieldType;

        public override int GetOrdinal(string name)
        {
            int i = Array.IndexOf(_names, name);
            if (i < 0) i = Array.FindIndex(_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new IndexOutOfRangeException($"Column '{name}' is not in the result.");
            return i;
        }

        public override object GetValue(int ordinal)
        {
            if (_closed) throw new InvalidOperationException("Reader is closed.");
            if (_row < 0 || _row >= _rows.Count) throw new InvalidOperationException("No current row; call Read first.");
            return _rows[_row][ordinal];
        }

        public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;

        public override string GetString(int ordinal)
        {
            object v = GetValue(ordinal);
            if (v is DBNull) throw new InvalidCastException($"Column '{_names[ordinal]}' is NULL.");
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override char GetChar(int ordinal) => GetString(ordinal)[0];
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
        public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var bytes = (byte[])GetValue(ordinal);
            if (buffer == null) return bytes.Length;
            int n = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
            Array.Copy(bytes, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string s = GetString(ordinal);
            if (buffer == null) return s.Length;
            int n = (int)Math.Max(0, Math.Min(length, s.Length - dataOffset));
            s.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}
