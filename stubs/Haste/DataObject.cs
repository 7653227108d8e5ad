// Working replacement for the Haste transport's DataObject: typed values under byte keys that keep
// their exact type across the wire (see Wire.cs for the codec), built for this project.
using System;
using System.Collections.Generic;

namespace Haste.Data
{
    /// <summary>
    /// The type tag a value carries on the wire.
    /// </summary>
    internal enum DataType : byte
    {
        Null,
        String,
        Int32,
        Int16,
        Byte,
        Boolean,
        Float,
        Bytes,
        Int16s,
        Floats,
        Strings,
        Booleans,
        DataObject
    }

    /// <summary>
    /// One value of a DataObject together with its type tag.
    /// </summary>
    public sealed class DataValue
    {
        internal DataValue(DataType type, object value)
        {
            Type = value == null ? DataType.Null : type;
            Value = value;
        }

        internal DataType Type { get; }

        /// <summary>
        /// The value as set (a string, int, short, byte, bool, float, one of their arrays, a
        /// DataObject, or null).
        /// </summary>
        public object Value { get; }
    }

    /// <summary>
    /// Typed values under byte keys. Setting a key again replaces its value; enumeration gives
    /// the pairs in the order the keys were first set.
    /// </summary>
    public sealed class DataObject
    {
        private readonly Dictionary<byte, DataValue> _values = new Dictionary<byte, DataValue>();

        /// <summary>
        /// The number of keys.
        /// </summary>
        public int Count
        {
            get { return _values.Count; }
        }

        /// <summary>
        /// Whether a value is set under the key.
        /// </summary>
        public bool ContainsKey(byte key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>
        /// The value under the key. Throws KeyNotFoundException for a missing key and
        /// InvalidCastException for a value of another type; a null value gives null.
        /// </summary>
        public T GetValue<T>(byte key)
        {
            DataValue entry;
            if (!_values.TryGetValue(key, out entry))
            {
                throw new KeyNotFoundException("DataObject has no key " + key);
            }
            if (entry.Value is T value)
            {
                return value;
            }
            if (entry.Value == null && default(T) == null)
            {
                return default(T);
            }
            throw new InvalidCastException(string.Format("DataObject key {0} holds {1}, not {2}", key, entry.Type, typeof(T).Name));
        }

        public void SetString(byte key, string value) { Set(key, DataType.String, value); }

        public void SetInt32(byte key, int value) { Set(key, DataType.Int32, value); }

        public void SetInt16(byte key, short value) { Set(key, DataType.Int16, value); }

        public void SetByte(byte key, byte value) { Set(key, DataType.Byte, value); }

        public void SetBoolean(byte key, bool value) { Set(key, DataType.Boolean, value); }

        public void SetFloat(byte key, float value) { Set(key, DataType.Float, value); }

        public void SetBytes(byte key, byte[] value) { Set(key, DataType.Bytes, value); }

        public void SetInt16s(byte key, short[] value) { Set(key, DataType.Int16s, value); }

        public void SetFloats(byte key, float[] value) { Set(key, DataType.Floats, value); }

        public void SetStrings(byte key, string[] value) { Set(key, DataType.Strings, value); }

        public void SetBooleans(byte key, bool[] value) { Set(key, DataType.Booleans, value); }

        public void SetDataObject(byte key, DataObject value) { Set(key, DataType.DataObject, value); }

        internal void Set(byte key, DataType type, object value)
        {
            _values[key] = new DataValue(type, value);
        }

        /// <summary>
        /// The pairs of key and value.
        /// </summary>
        public IEnumerator<KeyValuePair<byte, DataValue>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }
    }
}
