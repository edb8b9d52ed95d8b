// Stands in for DuckDB.NET.Data.DuckDBDataReader (DuckDB.NET is served only for net8+): reads a materialized
// native libduckdb result cell by cell through the C API's duckdb_value_* functions. Lists, structs, maps,
// intervals and blobs come out as DuckDB's text form of the value.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Numerics;

namespace DuckDB.NET.Data
{
    public class DuckDBDataReader : DbDataReader
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        // duckdb_type numbers of the C API
        private static readonly string[] TypeNames =
        {
            "INVALID", "BOOLEAN", "TINYINT", "SMALLINT", "INTEGER", "BIGINT", "UTINYINT", "USMALLINT",
            "UINTEGER", "UBIGINT", "FLOAT", "DOUBLE", "TIMESTAMP", "DATE", "TIME", "INTERVAL", "HUGEINT",
            "VARCHAR", "BLOB", "DECIMAL", "TIMESTAMP_S", "TIMESTAMP_MS", "TIMESTAMP_NS", "ENUM", "LIST",
            "STRUCT", "MAP", "UUID", "UNION", "BIT", "TIME WITH TIME ZONE", "TIMESTAMP WITH TIME ZONE",
            "UHUGEINT", "ARRAY", "ANY", "BIGNUM", "NULL", "STRING_LITERAL", "INTEGER_LITERAL", "TIME_NS"
        };

        private IntPtr _result;
        private readonly int _fieldCount;
        private readonly long _rowCount;
        private readonly int _recordsAffected;
        private readonly string[] _names;
        private readonly int[] _types;
        private long _row = -1;

        internal DuckDBDataReader(IntPtr result)
        {
            _result = result;
            _fieldCount = (int)NativeMethods.duckdb_column_count(result);
            _rowCount = (long)NativeMethods.duckdb_row_count(result);
            _recordsAffected = (int)NativeMethods.duckdb_rows_changed(result);
            _names = new string[_fieldCount];
            _types = new int[_fieldCount];
            for (int i = 0; i < _fieldCount; i++)
            {
                _names[i] = NativeMethods.Utf8(NativeMethods.duckdb_column_name(result, (ulong)i));
                _types[i] = NativeMethods.duckdb_column_type(result, (ulong)i);
            }
        }

        public override int FieldCount => _fieldCount;
        public override bool HasRows => _rowCount > 0;
        public override bool IsClosed => _result == IntPtr.Zero;
        public override int RecordsAffected => _recordsAffected;
        public override int Depth => 0;

        public override bool Read()
        {
            if (IsClosed) throw new InvalidOperationException("Reader is closed.");
            if (_row + 1 >= _rowCount) { _row = _rowCount; return false; }
            _row++;
            return true;
        }

        public override bool NextResult() => false;

        public override void Close()
        {
            if (IsClosed) return;
            DuckDBCommand.Free(_result);
            _result = IntPtr.Zero;
        }

        // DataTable.Load builds its columns from GetName/GetFieldType when there is no schema table
        public override DataTable GetSchemaTable() => null;

        public override string GetName(int ordinal) => _names[ordinal];

        public override int GetOrdinal(string name)
        {
            int i = Array.IndexOf(_names, name);
            if (i < 0) i = Array.FindIndex(_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new IndexOutOfRangeException($"Column '{name}' is not in the result.");
            return i;
        }

        public override string GetDataTypeName(int ordinal)
        {
            int t = _types[ordinal];
            return t >= 0 && t < TypeNames.Length ? TypeNames[t] : "UNKNOWN";
        }

        public override Type GetFieldType(int ordinal)
        {
            switch (_types[ordinal])
            {
                case 1: return typeof(bool);
                case 2: return typeof(sbyte);
                case 3: return typeof(short);
                case 4: return typeof(int);
                case 5: return typeof(long);
                case 6: return typeof(byte);
                case 7: return typeof(ushort);
                case 8: return typeof(uint);
                case 9: return typeof(ulong);
                case 10: return typeof(float);
                case 11: return typeof(double);
                case 12: case 13: case 20: case 21: case 22: case 31: return typeof(DateTime);
                case 14: return typeof(TimeSpan);
                case 16: case 32: case 35: return typeof(BigInteger);
                case 19: return typeof(decimal);
                case 27: return typeof(Guid);
                case 36: return typeof(object);
                default: return typeof(string);
            }
        }

        public override bool IsDBNull(int ordinal) =>
            NativeMethods.duckdb_value_is_null(Current(ordinal), (ulong)ordinal, (ulong)_row);

        public override object GetValue(int ordinal)
        {
            IntPtr r = Current(ordinal);
            ulong c = (ulong)ordinal, row = (ulong)_row;
            if (NativeMethods.duckdb_value_is_null(r, c, row)) return DBNull.Value;
            switch (_types[ordinal])
            {
                case 1: return NativeMethods.duckdb_value_boolean(r, c, row);
                case 2: return NativeMethods.duckdb_value_int8(r, c, row);
                case 3: return NativeMethods.duckdb_value_int16(r, c, row);
                case 4: return NativeMethods.duckdb_value_int32(r, c, row);
                case 5: return NativeMethods.duckdb_value_int64(r, c, row);
                case 6: return NativeMethods.duckdb_value_uint8(r, c, row);
                case 7: return NativeMethods.duckdb_value_uint16(r, c, row);
                case 8: return NativeMethods.duckdb_value_uint32(r, c, row);
                case 9: return NativeMethods.duckdb_value_uint64(r, c, row);
                case 10: return NativeMethods.duckdb_value_float(r, c, row);
                case 11: return NativeMethods.duckdb_value_double(r, c, row);
                case 13: return Epoch.AddDays(NativeMethods.duckdb_value_date(r, c, row));
                case 14: return new TimeSpan(NativeMethods.duckdb_value_time(r, c, row) * 10);
                case 12: case 20: case 21: case 22: case 31:
                    return Epoch.AddTicks(NativeMethods.duckdb_value_timestamp(r, c, row) * 10);
                case 16: case 32: case 35: return BigInteger.Parse(Text(r, c, row), CultureInfo.InvariantCulture);
                case 19:
                    return decimal.TryParse(Text(r, c, row), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d)
                        ? d : (object)NativeMethods.duckdb_value_double(r, c, row);
                case 27: return Guid.Parse(Text(r, c, row));
                default: return Text(r, c, row);
            }
        }

        public override string GetString(int ordinal)
        {
            if (IsDBNull(ordinal)) throw new InvalidCastException($"Column '{_names[ordinal]}' is NULL.");
            return Text(Current(ordinal), (ulong)ordinal, (ulong)_row);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, _fieldCount);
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

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
            throw new NotSupportedException("Blobs are read as text by this stand-in.");
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
            throw new NotSupportedException("Use GetString.");

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        private IntPtr Current(int ordinal)
        {
            if (IsClosed) throw new InvalidOperationException("Reader is closed.");
            if (_row < 0 || _row >= _rowCount) throw new InvalidOperationException("No current row; call Read first.");
            if (ordinal < 0 || ordinal >= _fieldCount) throw new IndexOutOfRangeException($"No column {ordinal}.");
            return _result;
        }

        // DuckDB's own text form of any value (duckdb_value_varchar casts to VARCHAR); freed with duckdb_free
        private static string Text(IntPtr r, ulong c, ulong row)
        {
            IntPtr p = NativeMethods.duckdb_value_varchar(r, c, row);
            try { return NativeMethods.Utf8(p); }
            finally { if (p != IntPtr.Zero) NativeMethods.duckdb_free(p); }
        }
    }
}
