// Stand-in for uLink's serialization: byte-aligned streams of values, with codecs registered per
// type. ByteStream is the one implementation that uLink.BitStream and uGameDB.BitStream share;
// each keeps its own codec registry.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace uLink
{
    public abstract class ByteStream<TStream> where TStream : ByteStream<TStream>
    {
        internal static readonly Dictionary<Type, Func<TStream, object>> _readers = new Dictionary<Type, Func<TStream, object>>();
        internal static readonly Dictionary<Type, Action<TStream, object>> _writers = new Dictionary<Type, Action<TStream, object>>();

        byte[] _buffer;
        int _length;

        /// <summary>
        /// The read position in bytes.
        /// </summary>
        internal int _position;

        /// <summary>
        /// The flag is only stored here: no type code is written or checked, whatever its value. A
        /// type-safe uLink stream, by contrast, tags each value with its type code.
        /// </summary>
        public bool isTypeSafe { get; private set; }

        protected ByteStream(byte[] data, int position, bool isTypeSafe)
        {
            _buffer = (byte[])data.Clone();
            _length = data.Length;
            _position = position;
            this.isTypeSafe = isTypeSafe;
        }

        /// <summary>
        /// Every byte written, including those the stream started with.
        /// </summary>
        internal byte[] _data
        {
            get { return new ReadOnlySpan<byte>(_buffer, 0, _length).ToArray(); }
        }

        internal static void _AddCodec(Type type, Func<TStream, object> reader, Action<TStream, object> writer)
        {
            _readers[type] = reader;
            _writers[type] = writer;
        }

        // Writing.

        public void Write(object value)
        {
            Assert(value != null, "Cannot write a null value without its type");
            _Write(value.GetType(), value);
        }

        public void Write<T>(T value)
        {
            _Write(typeof(T) == typeof(object) && value != null ? value.GetType() : typeof(T), value);
        }

        public void WriteByte(byte value)
        {
            _Append(1)[0] = value;
        }

        public void WriteUInt32(uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(_Append(4), value);
        }

        void _Write(Type type, object value)
        {
            Action<TStream, object> writer;
            if (_writers.TryGetValue(type, out writer))
            {
                writer((TStream)this, value);
                return;
            }

            if (type.IsEnum)
            {
                var underlying = Enum.GetUnderlyingType(type);
                _Write(underlying, Convert.ChangeType(value, underlying));
            }
            else if (type == typeof(bool)) WriteByte((bool)value ? (byte)1 : (byte)0);
            else if (type == typeof(byte)) WriteByte((byte)value);
            else if (type == typeof(int)) BinaryPrimitives.WriteInt32LittleEndian(_Append(4), (int)value);
            else if (type == typeof(uint)) WriteUInt32((uint)value);
            else if (type == typeof(long)) BinaryPrimitives.WriteInt64LittleEndian(_Append(8), (long)value);
            else if (type == typeof(ulong)) BinaryPrimitives.WriteUInt64LittleEndian(_Append(8), (ulong)value);
            else if (type == typeof(float)) BinaryPrimitives.WriteSingleLittleEndian(_Append(4), (float)value);
            else if (type == typeof(string))
            {
                var bytes = value == null ? null : Encoding.UTF8.GetBytes((string)value);
                _WriteLength(bytes == null ? -1 : bytes.Length);
                if (bytes != null)
                    bytes.CopyTo(_Append(bytes.Length));
            }
            else if (type == typeof(byte[]))
            {
                var bytes = (byte[])value;
                _WriteLength(bytes == null ? -1 : bytes.Length);
                if (bytes != null)
                    bytes.CopyTo(_Append(bytes.Length));
            }
            else if (type.IsArray)
            {
                var array = (Array)value;
                _WriteLength(array == null ? -1 : array.Length);
                if (array != null)
                    foreach (var element in array)
                        _Write(type.GetElementType(), element);
            }
            else
                throw new NotSupportedException("No codec for type " + type);
        }

        void _WriteLength(int length)
        {
            BinaryPrimitives.WriteInt32LittleEndian(_Append(4), length);
        }

        Span<byte> _Append(int count)
        {
            if (_length + count > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
            var span = new Span<byte>(_buffer, _length, count);
            _length += count;
            return span;
        }

        // Reading.

        public T Read<T>()
        {
            return (T)_Read(typeof(T));
        }

        public string ReadString()
        {
            return (string)_Read(typeof(string));
        }

        public byte ReadByte()
        {
            return _Take(1)[0];
        }

        public bool ReadBoolean()
        {
            return ReadByte() != 0;
        }

        public int ReadInt32()
        {
            return BinaryPrimitives.ReadInt32LittleEndian(_Take(4));
        }

        public uint ReadUInt32()
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(_Take(4));
        }

        internal object _Read(Type type)
        {
            Func<TStream, object> reader;
            if (_readers.TryGetValue(type, out reader))
                return reader((TStream)this);

            if (type.IsEnum)
                return Enum.ToObject(type, _Read(Enum.GetUnderlyingType(type)));
            if (type == typeof(bool)) return ReadBoolean();
            if (type == typeof(byte)) return ReadByte();
            if (type == typeof(int)) return ReadInt32();
            if (type == typeof(uint)) return ReadUInt32();
            if (type == typeof(long)) return BinaryPrimitives.ReadInt64LittleEndian(_Take(8));
            if (type == typeof(ulong)) return BinaryPrimitives.ReadUInt64LittleEndian(_Take(8));
            if (type == typeof(float)) return BinaryPrimitives.ReadSingleLittleEndian(_Take(4));

            if (type == typeof(string) || type.IsArray)
            {
                int length = ReadInt32();
                if (length < 0)
                    return null;
                if (type == typeof(string))
                    return Encoding.UTF8.GetString(_Take(length));
                if (type == typeof(byte[]))
                    return _Take(length).ToArray();

                var array = Array.CreateInstance(type.GetElementType(), length);
                for (int i = 0; i < length; i++)
                    array.SetValue(_Read(type.GetElementType()), i);
                return array;
            }

            throw new NotSupportedException("No codec for type " + type);
        }

        ReadOnlySpan<byte> _Take(int count)
        {
            Assert(count >= 0 && _position + count <= _length, "Read past the end of the stream");
            var span = new ReadOnlySpan<byte>(_buffer, _position, count);
            _position += count;
            return span;
        }

        static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }

    public class BitStream : ByteStream<BitStream>
    {
        public BitStream(bool isTypeSafe = true) : base(new byte[0], 0, isTypeSafe)
        {
        }

        public BitStream(byte[] data, bool isTypeSafe) : base(data, 0, isTypeSafe)
        {
        }

        internal BitStream(byte[] data, int position, bool isTypeSafe) : base(data, position, isTypeSafe)
        {
        }
    }

    public enum BitStreamTypeCode : byte
    {
        Undefined
    }

    public delegate object BitStreamCodecReader(BitStream stream, params object[] codecOptions);

    public delegate void BitStreamCodecWriter(BitStream stream, object value, params object[] codecOptions);

    public static class BitStreamCodec
    {
        /// <summary>
        /// Registers T, and T[] as a length and its elements.
        /// </summary>
        public static void AddAndMakeArray<T>(BitStreamCodecReader reader, BitStreamCodecWriter writer, BitStreamTypeCode typeCode = default(BitStreamTypeCode), bool isTypeSafe = true)
        {
            BitStream._AddCodec(typeof(T), stream => reader(stream), (stream, value) => writer(stream, value));
        }
    }
}
