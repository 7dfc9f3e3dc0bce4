// Stand-in for the Lidgren message transport: its buffer, configuration, channels, statuses and
// clock, as the library calls them. The transport itself is in Transport.cs.
using System;
using System.Buffers.Binary;
using System.Text;

namespace Lidgren.Network
{
    /// <summary>
    /// A byte-aligned message buffer with one read position.
    /// </summary>
    public class NetBuffer
    {
        internal byte[] _data = new byte[16];
        internal int _length;
        internal int _position;

        public static NetBuffer FromData(byte[] data)
        {
            var buffer = new NetBuffer();
            buffer._Reset(data);
            return buffer;
        }

        public int PositionBits
        {
            get { return _position * 8; }
            set { _position = value / 8; }
        }

        public int LengthBits
        {
            get { return _length * 8; }
        }

        public void Write(byte value)
        {
            _Append(1)[0] = value;
        }

        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            BinaryPrimitives.WriteInt32LittleEndian(_Append(4), bytes.Length);
            bytes.CopyTo(_Append(bytes.Length));
        }

        public void Write(ulong value)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(_Append(8), value);
        }

        /// <summary>
        /// Writes the low bits of the value, rounded up to whole bytes.
        /// </summary>
        public void Write(ulong value, int numberOfBits)
        {
            var span = _Append((numberOfBits + 7) / 8);
            for (int i = 0; i < span.Length; i++)
                span[i] = (byte)(value >> (8 * i));
        }

        public byte ReadByte()
        {
            return _Take(1)[0];
        }

        public string ReadString()
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(_Take(4));
            return Encoding.UTF8.GetString(_Take(length));
        }

        public ulong ReadUInt64()
        {
            return BinaryPrimitives.ReadUInt64LittleEndian(_Take(8));
        }

        internal byte[] _ToArray()
        {
            return new ReadOnlySpan<byte>(_data, 0, _length).ToArray();
        }

        internal void _Reset(byte[] data)
        {
            _data = (byte[])data.Clone();
            _length = data.Length;
            _position = 0;
        }

        Span<byte> _Append(int count)
        {
            if (_length + count > _data.Length)
                Array.Resize(ref _data, Math.Max(_data.Length * 2, _length + count));
            var span = new Span<byte>(_data, _length, count);
            _length += count;
            return span;
        }

        ReadOnlySpan<byte> _Take(int count)
        {
            if (count < 0 || _position + count > _length)
                throw new InvalidOperationException("Read past the end of the buffer");
            var span = new ReadOnlySpan<byte>(_data, _position, count);
            _position += count;
            return span;
        }
    }

    /// <summary>
    /// Reliable channels hold the ReliableUnordered bits.
    /// </summary>
    public enum NetChannel : byte
    {
        Unreliable = 0x00,
        ReliableUnordered = 0x10,
        ReliableInOrder1 = 0x11
    }

    public enum NetConnectionStatus : byte
    {
        None,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected
    }

    public class NetConfiguration
    {
        public readonly string AppName;
        public int StartPort;
        public int EndPort;
        public int MaxConnections = 32;
        /// <summary>
        /// The local address to bind; null binds any.
        /// </summary>
        public string AddressStr;
        public int MaximumTransmissionUnit = 1400;
        /// <summary>
        /// Seconds of sending nothing after which a ping goes out.
        /// </summary>
        public float PingFrequency = 10f;
        /// <summary>
        /// Seconds of hearing nothing after which a connection is dropped.
        /// </summary>
        public float TimeoutDelay = 60f;
        /// <summary>
        /// A connection not approved within HandshakeAttemptsMaxCount * HandshakeAttemptRepeatDelay
        /// seconds fails.
        /// </summary>
        public int HandshakeAttemptsMaxCount = 5;
        public float HandshakeAttemptRepeatDelay = 2.5f;
        public int m_receiveBufferSize = 131071;
        public int m_sendBufferSize = 131071;
        public int m_throttleBytesPerSecond;

        public NetConfiguration(string appName)
        {
            AppName = appName;
        }
    }

    public static class NetTime
    {
        /// <summary>
        /// Milliseconds of this machine's local clock, counted from its start.
        /// </summary>
        public static ulong NowInMillis
        {
            get { return (ulong)Environment.TickCount64; }
        }
    }
}
