/*
 * Presents a sequence of objects as a forward-only IDataReader whose columns are read by
 * reflection from the current item. Read advances the enumerator taken in the constructor. Every
 * typed getter goes through GetValue, which converts enums, ShortGuids, empty Guids and extreme
 * DateTimes when convertToDbValues is set. GetFieldType reports the same converted types, so the
 * types it declares match the values returned. There is one result set and no schema table, and
 * Close only stops further reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Talberia.Reflection
{
    /// <summary>
    /// A forward-only IDataReader over a list of objects: one column per public readable property
    /// of the item type, in declaration order.
    /// </summary>
    public class ObjectDataReader : IDataReader
    {
        private readonly IEnumerator _items;
        private readonly PropertyInfo[] _properties;
        private readonly bool _convertToDbValues;
        /// <summary>
        /// Set by Close and Dispose; once set, Read returns false.
        /// </summary>
        private bool _closed;

        /// <param name="convertToDbValues">Sends enums as their key, and Guid.Empty, empty ShortGuids,
        /// DateTime.MinValue and MaxValue as NULL, the way the connector writes parameters.</param>
        public ObjectDataReader(IEnumerable items, bool convertToDbValues)
        {
            // The item type comes from the collection's IEnumerable<T> interface. A non-generic
            // collection falls back to its first item's type, and if that collection is empty,
            // First throws.
            var itemType = items.GetType().GetInterface(typeof(IEnumerable<>).Name)?.GetGenericArguments()[0]
                ?? items.Cast<object>().First().GetType();
            // Indexers, which need arguments, and write-only properties are not columns.
            _properties = itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
            _items = items.GetEnumerator();
            _convertToDbValues = convertToDbValues;
        }

        public int FieldCount
        {
            get
            {
                return _properties.Length;
            }
        }

        public int Depth
        {
            get
            {
                // Items are flat rows, so there is no nesting.
                return 0;
            }
        }

        public bool IsClosed
        {
            get
            {
                return _closed;
            }
        }

        /// <summary>-1, as for a SELECT: reading items changes no records. A bulk copy counts the rows
        /// it copied itself.</summary>
        public int RecordsAffected
        {
            get
            {
                return -1;
            }
        }

        public object this[int i]
        {
            get
            {
                return GetValue(i);
            }
        }

        public object this[string name]
        {
            get
            {
                return GetValue(GetOrdinal(name));
            }
        }

        public bool Read()
        {
            // _closed is tested first, so the enumerator is never advanced after Close.
            return !_closed && _items.MoveNext();
        }

        public bool NextResult()
        {
            // The items form the only result set.
            return false;
        }

        public void Close()
        {
            _closed = true;
        }

        public void Dispose()
        {
            Close();
        }

        public string GetName(int i)
        {
            return _properties[i].Name;
        }

        public int GetOrdinal(string name)
        {
            // Names are matched case-insensitively and the first match wins; an unknown name
            // throws IndexOutOfRangeException.
            for (int i = 0; i < _properties.Length; i++)
                if (string.Equals(_properties[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            throw new IndexOutOfRangeException(name);
        }

        public Type GetFieldType(int i)
        {
            // A Nullable property reports its underlying type, since a null value comes back as
            // DBNull; int? reports Int32.
            var type = Nullable.GetUnderlyingType(_properties[i].PropertyType) ?? _properties[i].PropertyType;
            // These two cases mirror GetValue, where enums are sent as key text and ShortGuids as
            // Guids.
            if (_convertToDbValues && type.IsEnum)
                return typeof(string);
            if (_convertToDbValues && type == typeof(ShortGuid))
                return typeof(Guid);
            return type;
        }

        public string GetDataTypeName(int i)
        {
            return GetFieldType(i).Name;
        }

        public object GetValue(int i)
        {
            // The property is read from the current item on every call, so getters run again for
            // IsDBNull and for each typed getter.
            var value = _properties[i].GetValue(_items.Current, null);
            if (value == null)
                return DBNull.Value;
            if (!_convertToDbValues)
                return value;
            // An enum value with no named member gives its number as text.
            if (value is Enum)
                return ((Enum)value).GetKey();
            // Converting first lets an empty ShortGuid fall into the Guid.Empty check below.
            if (value is ShortGuid)
                value = ((ShortGuid)value).ToGuid();
            if ((value is Guid && (Guid)value == Guid.Empty) || (value is DateTime && ((DateTime)value == DateTime.MinValue || (DateTime)value == DateTime.MaxValue)))
                return DBNull.Value;
            return value;
        }

        public int GetValues(object[] values)
        {
            // Only as many values as both the buffer and the field count allow are filled; a
            // buffer of 3 with 5 fields gets 3.
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public bool IsDBNull(int i)
        {
            // With convertToDbValues set, a Guid.Empty or DateTime.MinValue property also counts
            // as null here.
            return GetValue(i) == DBNull.Value;
        }

        public bool GetBoolean(int i)
        {
            // The direct casts need the stored type exactly, and DBNull makes them throw
            // InvalidCastException. The Convert-based getters below accept other numeric types,
            // such as a byte property read through GetInt32.
            return (bool)GetValue(i);
        }

        public byte GetByte(int i)
        {
            return (byte)GetValue(i);
        }

        public char GetChar(int i)
        {
            return (char)GetValue(i);
        }

        public DateTime GetDateTime(int i)
        {
            return (DateTime)GetValue(i);
        }

        public decimal GetDecimal(int i)
        {
            return Convert.ToDecimal(GetValue(i));
        }

        public double GetDouble(int i)
        {
            return Convert.ToDouble(GetValue(i));
        }

        public float GetFloat(int i)
        {
            return Convert.ToSingle(GetValue(i));
        }

        public Guid GetGuid(int i)
        {
            return (Guid)GetValue(i);
        }

        public short GetInt16(int i)
        {
            return Convert.ToInt16(GetValue(i));
        }

        public int GetInt32(int i)
        {
            return Convert.ToInt32(GetValue(i));
        }

        public long GetInt64(int i)
        {
            return Convert.ToInt64(GetValue(i));
        }

        public string GetString(int i)
        {
            // Convert.ToString turns DBNull into an empty string and other values into their text.
            return Convert.ToString(GetValue(i));
        }

        public IDataReader GetData(int i)
        {
            throw new NotSupportedException();
        }

        public DataTable GetSchemaTable()
        {
            // No schema table is offered, so callers map columns through GetName and GetOrdinal.
            return null;
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            var bytes = (byte[])GetValue(i);
            // A null buffer asks for the length, which is returned without copying.
            if (buffer == null)
                return bytes.Length;
            // At most length bytes are copied from fieldOffset onward, and an offset past the end
            // copies none; 10 bytes at offset 8 with length 4 copy 2.
            int count = (int)Math.Max(0, Math.Min(length, bytes.Length - fieldOffset));
            Array.Copy(bytes, fieldOffset, buffer, bufferoffset, count);
            return count;
        }

        public long GetChars(int i, long fieldOffset, char[] buffer, int bufferoffset, int length)
        {
            // Characters come from GetString, so a non-string value is read as its text.
            var chars = GetString(i).ToCharArray();
            if (buffer == null)
                return chars.Length;
            int count = (int)Math.Max(0, Math.Min(length, chars.Length - fieldOffset));
            Array.Copy(chars, fieldOffset, buffer, bufferoffset, count);
            return count;
        }
    }
}
