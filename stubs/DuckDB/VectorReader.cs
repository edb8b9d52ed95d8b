// Stands in for DuckDB.NET.Data's vector readers (DuckDB.NET is served only for net8+): turns the cells of a
// native libduckdb data chunk into .NET values. Nested types (lists, structs, maps, arrays, unions), intervals,
// TIME WITH TIME ZONE and bit strings come out as text in DuckDB's own style.
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using static DuckDB.NET.Data.NativeMethods;

namespace DuckDB.NET.Data
{
    internal sealed unsafe class VectorReader
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        // duckdb_type numbers of the C API, by index
        internal static readonly string[] TypeNames =
        {
            "INVALID", "BOOLEAN", "TINYINT", "SMALLINT", "INTEGER", "BIGINT", "UTINYINT", "USMALLINT",
            "UINTEGER", "UBIGINT", "FLOAT", "DOUBLE", "TIMESTAMP", "DATE", "TIME", "INTERVAL", "HUGEINT",
            "VARCHAR", "BLOB", "DECIMAL", "TIMESTAMP_S", "TIMESTAMP_MS", "TIMESTAMP_NS", "ENUM", "LIST",
            "STRUCT", "MAP", "UUID", "UNION", "BIT", "TIME WITH TIME ZONE", "TIMESTAMP WITH TIME ZONE",
            "UHUGEINT", "ARRAY", "ANY", "BIGNUM", "NULL", "STRING_LITERAL", "INTEGER_LITERAL", "TIME_NS"
        };

        internal readonly int Id;
        private VectorReader[] _children;
        private string[] _names;
        private ulong _arraySize;
        private int _scale, _internal;
        private string[] _dictionary;

        private VectorReader(IntPtr type)
        {
            Id = duckdb_get_type_id(type);
            switch (Id)
            {
                case 24: _children = new[] { Own(duckdb_list_type_child_type(type)) }; break;
                case 33:
                    _children = new[] { Own(duckdb_array_type_child_type(type)) };
                    _arraySize = duckdb_array_type_array_size(type);
                    break;
                case 26: _children = new[] { Own(duckdb_map_type_key_type(type)), Own(duckdb_map_type_value_type(type)) }; break;
                case 25:
                    int n = (int)duckdb_struct_type_child_count(type);
                    _names = Enumerable.Range(0, n).Select(i => Utf8Free(duckdb_struct_type_child_name(type, (ulong)i))).ToArray();
                    _children = Enumerable.Range(0, n).Select(i => Own(duckdb_struct_type_child_type(type, (ulong)i))).ToArray();
                    break;
                case 28:
                    int m = (int)duckdb_union_type_member_count(type);
                    _children = Enumerable.Range(0, m).Select(i => Own(duckdb_union_type_member_type(type, (ulong)i))).ToArray();
                    break;
                case 19:
                    _scale = duckdb_decimal_scale(type);
                    _internal = duckdb_decimal_internal_type(type);
                    break;
                case 23:
                    _internal = duckdb_enum_internal_type(type);
                    _dictionary = Enumerable.Range(0, (int)duckdb_enum_dictionary_size(type))
                        .Select(i => Utf8Free(duckdb_enum_dictionary_value(type, (ulong)i))).ToArray();
                    break;
            }
        }

        // reader for a logical type handed to us; destroys it
        internal static VectorReader Own(IntPtr type)
        {
            try { return new VectorReader(type); }
            finally { duckdb_destroy_logical_type(ref type); }
        }

        internal string TypeName => Id >= 0 && Id < TypeNames.Length ? TypeNames[Id] : "UNKNOWN";

        internal Type FieldType
        {
            get
            {
                switch (Id)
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
                    case 14: case 39: return typeof(TimeSpan);
                    case 16: case 32: return typeof(BigInteger);
                    case 18: return typeof(byte[]);
                    case 19: return typeof(decimal);
                    case 27: return typeof(Guid);
                    case 36: return typeof(object);
                    default: return typeof(string);
                }
            }
        }

        internal object Read(IntPtr vector, ulong row)
        {
            ulong* valid = (ulong*)duckdb_vector_get_validity(vector);
            if (valid != null && (valid[row >> 6] & (1UL << (int)(row & 63))) == 0) return DBNull.Value;
            byte* data = (byte*)duckdb_vector_get_data(vector);
            switch (Id)
            {
                case 1: return data[row] != 0;
                case 2: return ((sbyte*)data)[row];
                case 3: return ((short*)data)[row];
                case 4: return ((int*)data)[row];
                case 5: return ((long*)data)[row];
                case 6: return data[row];
                case 7: return ((ushort*)data)[row];
                case 8: return ((uint*)data)[row];
                case 9: return ((ulong*)data)[row];
                case 10: return ((float*)data)[row];
                case 11: return ((double*)data)[row];
                case 12: case 31: return Epoch.AddTicks(((long*)data)[row] * 10);
                case 20: return Epoch.AddTicks(((long*)data)[row] * TimeSpan.TicksPerSecond);
                case 21: return Epoch.AddTicks(((long*)data)[row] * TimeSpan.TicksPerMillisecond);
                case 22: return Epoch.AddTicks(((long*)data)[row] / 100);
                case 13: return Epoch.AddDays(((int*)data)[row]);
                case 14: return new TimeSpan(((long*)data)[row] * 10);
                case 39: return new TimeSpan(((long*)data)[row] / 100);
                case 30: return TimeTz(((ulong*)data)[row]);
                case 15: return Interval(data + row * 16);
                case 16: return new BigInteger(((long*)data)[row * 2 + 1]) * Two64 + ((ulong*)data)[row * 2];
                case 32: return new BigInteger(((ulong*)data)[row * 2 + 1]) * Two64 + ((ulong*)data)[row * 2];
                case 27:
                    ulong hi = ((ulong*)data)[row * 2 + 1] ^ 0x8000000000000000UL, lo = ((ulong*)data)[row * 2];
                    return Guid.ParseExact(hi.ToString("x16") + lo.ToString("x16"), "N");
                case 17: return Encoding.UTF8.GetString(Bytes(data + row * 16));
                case 18: return Bytes(data + row * 16);
                case 29: return Bits(Bytes(data + row * 16));
                case 19: return Decimal(data, row);
                case 23:
                    ulong index = _internal == 6 ? data[row] : _internal == 7 ? ((ushort*)data)[row] : ((uint*)data)[row];
                    return _dictionary[index];
                // Lists and maps come back here as one string in DuckDB's text style. DuckDB.NET
                // gives them as .NET List and Dictionary objects instead.
                case 24: case 26:
                    ulong offset = ((ulong*)data)[row * 2], length = ((ulong*)data)[row * 2 + 1];
                    IntPtr child = duckdb_list_vector_get_child(vector);
                    if (Id == 24)
                        return "[" + Join(length, k => _children[0].Show(child, offset + k)) + "]";
                    IntPtr keys = duckdb_struct_vector_get_child(child, 0), values = duckdb_struct_vector_get_child(child, 1);
                    return "{" + Join(length, k => _children[0].Show(keys, offset + k) + "=" + _children[1].Show(values, offset + k)) + "}";
                // Fixed-size arrays also come back as text, unlike DuckDB.NET, which returns them
                // as .NET lists.
                case 33:
                    IntPtr items = duckdb_array_vector_get_child(vector);
                    return "[" + Join(_arraySize, k => _children[0].Show(items, row * _arraySize + k)) + "]";
                case 25:
                    return "{" + Join((ulong)_children.Length, k => "'" + _names[k] + "': " +
                        _children[k].Show(duckdb_struct_vector_get_child(vector, k), row)) + "}";
                case 28:
                    // a union is a struct vector whose first child holds the member's tag
                    byte tag = ((byte*)duckdb_vector_get_data(duckdb_struct_vector_get_child(vector, 0)))[row];
                    return _children[tag].Show(duckdb_struct_vector_get_child(vector, (ulong)tag + 1), row);
                case 36: return DBNull.Value;
                default:
                    throw new NotSupportedException($"DuckDB type {TypeName} is not read by this stand-in; cast it to VARCHAR in SQL.");
            }
        }

        // a cell as text inside a nested value
        private string Show(IntPtr vector, ulong row)
        {
            object v = Read(vector, row);
            switch (v)
            {
                case DBNull _: return "NULL";
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case DateTime d: return Id == 13 ? d.ToString("yyyy-MM-dd") : d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture);
                case TimeSpan t: return t.ToString(@"hh\:mm\:ss\.FFFFFF", CultureInfo.InvariantCulture).TrimEnd('.');
                case double _: case float _:
                    string x = Convert.ToString(v, CultureInfo.InvariantCulture);
                    return x.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? x + ".0" : x;
                case byte[] blob: return Blob(blob);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        private static readonly BigInteger Two64 = BigInteger.One << 64;

        private static string Join(ulong count, Func<ulong, string> item)
        {
            var sb = new StringBuilder();
            for (ulong k = 0; k < count; k++) sb.Append(k == 0 ? "" : ", ").Append(item(k));
            return sb.ToString();
        }

        // duckdb_string_t: 4-byte length, then up to 12 bytes inline or a 4-byte prefix and a pointer
        private static byte[] Bytes(byte* s)
        {
            int len = *(int*)s;
            byte* chars = len <= 12 ? s + 4 : *(byte**)(s + 8);
            var bytes = new byte[len];
            for (int i = 0; i < len; i++) bytes[i] = chars[i];
            return bytes;
        }

        private object Decimal(byte* data, ulong row)
        {
            BigInteger unscaled =
                _internal == 3 ? ((short*)data)[row] :
                _internal == 4 ? ((int*)data)[row] :
                _internal == 5 ? ((long*)data)[row] :
                new BigInteger(((long*)data)[row * 2 + 1]) * Two64 + ((ulong*)data)[row * 2];
            string digits = BigInteger.Abs(unscaled).ToString().PadLeft(_scale + 1, '0');
            string text = (unscaled.Sign < 0 ? "-" : "") + digits.Insert(digits.Length - _scale, ".");
            try { return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture); }
            catch (OverflowException) { return double.Parse(text, CultureInfo.InvariantCulture); }
        }

        // interval: months, days, microseconds, written as DuckDB does ("1 year 2 months 3 days 04:05:06")
        private static string Interval(byte* p)
        {
            int months = *(int*)p, days = *(int*)(p + 4);
            long micros = *(long*)(p + 8);
            var parts = new System.Collections.Generic.List<string>();
            void Add(long n, string unit) { if (n != 0) parts.Add(n + " " + unit + (Math.Abs(n) == 1 ? "" : "s")); }
            Add(months / 12, "year");
            Add(months % 12, "month");
            Add(days, "day");
            if (micros != 0 || parts.Count == 0)
                parts.Add((micros < 0 ? "-" : "") + new TimeSpan(Math.Abs(micros) * 10).ToString(@"hh\:mm\:ss\.FFFFFF").TrimEnd('.'));
            return string.Join(" ", parts);
        }

        // TIME WITH TIME ZONE: microseconds in the upper 40 bits, (15:59:59 - offset seconds) in the lower 24
        private static string TimeTz(ulong bits)
        {
            var time = new TimeSpan((long)(bits >> 24) * 10).ToString(@"hh\:mm\:ss\.FFFFFF").TrimEnd('.');
            int offset = 57599 - (int)(bits & 0xFFFFFF), abs = Math.Abs(offset);
            string zone = (offset < 0 ? "-" : "+") + (abs / 3600).ToString("00");
            if (abs % 3600 != 0) zone += ":" + (abs / 60 % 60).ToString("00");
            if (abs % 60 != 0) zone += ":" + (abs % 60).ToString("00");
            return time + zone;
        }

        // BIT: the first byte counts the padding bits at the front of the second byte
        private static string Bits(byte[] b)
        {
            var sb = new StringBuilder();
            for (int i = b[0]; i < (b.Length - 1) * 8; i++) sb.Append((b[1 + i / 8] >> (7 - i % 8)) & 1);
            return sb.ToString();
        }

        private static string Blob(byte[] b) =>
            string.Concat(b.Select(x => x >= 32 && x < 127 && x != '\\' ? ((char)x).ToString() : "\\x" + x.ToString("X2")));
    }
}
