// Stand-in for the Lidgren message transport: a small working replacement over TCP. No threads:
// non-blocking sockets are polled by the heartbeat that the game's frame runs. Each frame on the
// wire is a 4-byte length, a kind byte and its payload.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using uLink;

namespace Lidgren.Network
{
    public class NetStatistics
    {
        public long BytesSent;
        public long BytesReceived;
        public long PacketsSent;
        public long PacketsReceived;
    }

    public class NetSocket
    {
        public NetworkEndPoint listenEndPoint;
    }

    public static class NetUtility
    {
        /// <summary>
        /// Runs the heartbeat; false when it threw.
        /// </summary>
        public static bool SafeHeartbeat(NetBase netBase)
        {
            try
            {
                netBase._Heartbeat();
                return true;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error: network heartbeat failed: " + exception);
                return false;
            }
        }
    }

    public abstract class NetBase : IDisposable
    {
        internal struct Incoming
        {
            public NetMessageType type;
            public NetConnection connection;
            public NetChannel channel;
            public byte[] data;
            // The status the connection takes when this message is read, so that messages read
            // before it still see the connection as it was.
            public NetConnectionStatus? status;
        }

        readonly Queue<Incoming> _incoming = new Queue<Incoming>();
        NetMessageType _enabled = NetMessageType.Data | NetMessageType.StatusChanged;

        public NetConfiguration Configuration { get; private set; }
        public NetStatistics Statistics { get; private set; }
        public int ListenPort { get; protected set; }
        public NetSocket m_socket = new NetSocket();

        protected NetBase(NetConfiguration config)
        {
            Configuration = config;
            Statistics = new NetStatistics();
            ListenPort = -1;
        }

        public NetBuffer CreateBuffer()
        {
            return new NetBuffer();
        }

        internal void SetMessageTypeEnabled(NetMessageType type, bool enabled)
        {
            _enabled = enabled ? (_enabled | type) : (_enabled & ~type);
        }

        internal bool _IsEnabled(NetMessageType type)
        {
            return (_enabled & type) == type;
        }

        public virtual void Dispose()
        {
            foreach (var connection in _AllConnections())
                connection._Close();
            _incoming.Clear();
        }

        internal abstract IEnumerable<NetConnection> _AllConnections();

        internal virtual void _Heartbeat()
        {
            foreach (var connection in _AllConnections())
                connection._Poll();
        }

        internal void _Enqueue(NetMessageType type, NetConnection connection, byte[] data, NetChannel channel = NetChannel.Unreliable, NetConnectionStatus? status = null)
        {
            if (_IsEnabled(type))
                _incoming.Enqueue(new Incoming { type = type, connection = connection, channel = channel, data = data, status = status });
            else if (status != null)
                connection.Status = status.Value;
        }

        internal void _EnqueueStatus(NetConnection connection, NetConnectionStatus status, string reason)
        {
            var buffer = new NetBuffer();
            buffer.Write(reason);
            buffer.Write((byte)status);
            _Enqueue(NetMessageType.StatusChanged, connection, buffer._ToArray(), NetChannel.Unreliable, status);
        }

        internal bool _ReadMessage(NetBuffer buffer, out NetMessageType type, out NetConnection connection, out NetworkEndPoint endpoint, out NetChannel channel)
        {
            if (_incoming.Count == 0)
            {
                type = NetMessageType.None;
                connection = null;
                endpoint = null;
                channel = NetChannel.Unreliable;
                return false;
            }

            var message = _incoming.Dequeue();
            buffer._Reset(message.data);
            type = message.type;
            connection = message.connection;
            endpoint = connection != null ? connection.RemoteEndpoint : null;
            channel = message.channel;
            if (message.status != null)
                connection.Status = message.status.Value;
            return true;
        }

        internal Socket _CreateSocket()
        {
            return _Configure(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
        }

        internal Socket _Configure(Socket socket)
        {
            socket.ReceiveBufferSize = Configuration.m_receiveBufferSize;
            socket.SendBufferSize = Configuration.m_sendBufferSize;
            socket.NoDelay = true;
            socket.Blocking = false;
            return socket;
        }

        internal IPAddress _LocalAddress()
        {
            return string.IsNullOrEmpty(Configuration.AddressStr) ? IPAddress.Any : NetworkUtility.ResolveAddress(Configuration.AddressStr);
        }
    }

    public class NetServer : NetBase
    {
        Socket _listener;
        readonly List<NetConnection> _connections = new List<NetConnection>();

        public NetServer(NetConfiguration config) : base(config)
        {
        }

        /// <summary>
        /// The connections that have not ended, as a copy.
        /// </summary>
        public List<NetConnection> Connections
        {
            get { return _connections.Where(c => !c._isClosed).ToList(); }
        }

        /// <summary>
        /// Binds StartPort on AddressStr, or on any address; throws when the port is taken.
        /// </summary>
        public void Start()
        {
            var socket = _CreateSocket();
            try
            {
                socket.Bind(new IPEndPoint(_LocalAddress(), Configuration.StartPort));
                socket.Listen(64);
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            _listener = socket;
            var local = (IPEndPoint)socket.LocalEndPoint;
            ListenPort = local.Port;
            m_socket.listenEndPoint = new NetworkEndPoint(local.Address, local.Port);
        }

        internal bool ReadMessage(NetBuffer buffer, out NetMessageType type, out NetConnection connection, out NetworkEndPoint endpoint, out NetChannel channel)
        {
            return _ReadMessage(buffer, out type, out connection, out endpoint, out channel);
        }

        internal override IEnumerable<NetConnection> _AllConnections()
        {
            return _connections.ToArray();
        }

        internal override void _Heartbeat()
        {
            while (_listener != null && _listener.Poll(0, SelectMode.SelectRead))
            {
                var socket = _Configure(_listener.Accept());
                var remote = (IPEndPoint)socket.RemoteEndPoint;
                _connections.Add(new NetConnection(this, socket, new NetworkEndPoint(remote.Address, remote.Port)));
            }

            base._Heartbeat();
            _connections.RemoveAll(c => c._isClosed);
        }

        internal void _OnHail(NetConnection connection)
        {
            int taken = _connections.Count(c => c != connection && c._isActive);
            if (taken >= Configuration.MaxConnections)
            {
                connection.Disapprove("Server full");
                return;
            }

            if (_IsEnabled(NetMessageType.ConnectionApproval))
                _Enqueue(NetMessageType.ConnectionApproval, connection, new byte[0]);
            else
                connection.Approve();
        }

        public override void Dispose()
        {
            base.Dispose();
            if (_listener != null)
                _listener.Dispose();
            _listener = null;
            ListenPort = -1;
        }
    }

    public class NetClient : NetBase
    {
        public NetConnection ServerConnection { get; private set; }

        public NetClient(NetConfiguration config) : base(config)
        {
        }

        public void Connect(NetworkEndPoint endpoint, byte[] hailData)
        {
            var socket = _CreateSocket();
            socket.Bind(new IPEndPoint(_LocalAddress(), 0));
            var local = (IPEndPoint)socket.LocalEndPoint;
            ListenPort = local.Port;
            m_socket.listenEndPoint = new NetworkEndPoint(local.Address, local.Port);

            ServerConnection = new NetConnection(this, socket, endpoint);
            ServerConnection._Connect(hailData);
        }

        internal bool ReadMessage(NetBuffer buffer, out NetMessageType type, out NetworkEndPoint endpoint, out NetChannel channel)
        {
            NetConnection connection;
            return _ReadMessage(buffer, out type, out connection, out endpoint, out channel);
        }

        internal override IEnumerable<NetConnection> _AllConnections()
        {
            return ServerConnection == null ? new NetConnection[0] : new[] { ServerConnection };
        }
    }

    public class NetConnection
    {
        enum Kind : byte { Hail = 1, Approve, Reject, Data, Disconnect, Ping }

        readonly NetBase _owner;
        readonly Socket _socket;
        readonly List<byte> _received = new List<byte>();
        readonly List<byte> _unsent = new List<byte>();
        readonly byte[] _readBuffer = new byte[8192];
        bool _isConnectingSocket;
        bool _isApproved;
        bool _isShutDown;
        bool _isDisconnectingReported;
        ulong _startTime;
        ulong _lastReceived;
        ulong _lastSent;
        ulong _closeTime;
        string _closeReason;

        internal bool _isClosed;
        internal bool _isHailed;

        public NetConnectionStatus Status { get; internal set; }
        public NetworkEndPoint RemoteEndpoint { get; private set; }
        public byte[] RemoteHailData { get; private set; }

        internal NetConnection(NetBase owner, Socket socket, NetworkEndPoint remoteEndpoint)
        {
            _owner = owner;
            _socket = socket;
            RemoteEndpoint = remoteEndpoint;
            Status = NetConnectionStatus.Connecting;
            _startTime = _lastReceived = _lastSent = NetTime.NowInMillis;
        }

        /// <summary>
        /// True while the connection holds a place: hailed, and neither refused nor ending.
        /// </summary>
        internal bool _isActive
        {
            get { return _isHailed && !_isClosed && _closeReason == null; }
        }

        public void Approve()
        {
            _isApproved = true;
            _Send(Kind.Approve, new byte[0]);
            _owner._EnqueueStatus(this, NetConnectionStatus.Connected, "Connected");
        }

        public void Disapprove(string reason)
        {
            _Send(Kind.Reject, Encoding.UTF8.GetBytes(reason));
            _BeginClose(reason, 1f);
        }

        /// <summary>
        /// Ends the connection: with a notification, the other side is told and what is unsent
        /// still goes out within lingerSeconds; without one, the socket closes at once.
        /// </summary>
        public void Disconnect(string reason, float lingerSeconds, bool sendDisconnectionNotification, bool unused)
        {
            if (_isClosed || _closeReason != null)
                return;

            Status = NetConnectionStatus.Disconnecting;
            _ReportDisconnecting(reason);

            if (sendDisconnectionNotification)
            {
                _Send(Kind.Disconnect, Encoding.UTF8.GetBytes(reason));
                _BeginClose(reason, lingerSeconds);
            }
            else
                _Lost(reason);
        }

        public void SendMessage(NetBuffer data, NetChannel channel)
        {
            // The channel is only carried as the payload's first byte, and every message goes down
            // one TCP stream. So messages sent as unreliable are never dropped or reordered here,
            // unlike Lidgren, whose unreliable messages travel over UDP and can be lost or arrive
            // out of order.
            var payload = new byte[data._length + 1];
            payload[0] = (byte)channel;
            Array.Copy(data._data, 0, payload, 1, data._length);
            _Send(Kind.Data, payload);
        }

        public override string ToString()
        {
            return "[NetConnection to " + RemoteEndpoint + "]";
        }

        internal void _Connect(byte[] hailData)
        {
            _isConnectingSocket = true;
            RemoteHailData = hailData;
            try
            {
                _socket.Connect(new IPEndPoint(RemoteEndpoint.ipAddress, RemoteEndpoint.port));
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.WouldBlock || exception.SocketErrorCode == SocketError.InProgress)
            {
            }
        }

        internal void _Poll()
        {
            if (_isClosed)
                return;

            if (_isConnectingSocket && (_socket.Poll(0, SelectMode.SelectWrite) || _socket.Poll(0, SelectMode.SelectError)))
            {
                if ((int)_socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) != 0)
                {
                    _Lost("Failed to connect");
                    return;
                }

                _isConnectingSocket = false;
                var local = (IPEndPoint)_socket.LocalEndPoint;
                _owner.m_socket.listenEndPoint = new NetworkEndPoint(local.Address, local.Port);
                _Send(Kind.Hail, RemoteHailData ?? new byte[0]);
            }

            if (!_isConnectingSocket)
            {
                _Flush();
                if (!_Receive())
                    return;
            }

            ulong now = NetTime.NowInMillis;
            var config = _owner.Configuration;

            if (_closeReason != null)
            {
                if (now >= _closeTime)
                    _Lost(_closeReason);
                else if (!_isShutDown && _unsent.Count == 0)
                {
                    _socket.Shutdown(SocketShutdown.Send);
                    _isShutDown = true;
                }
            }
            else if (!_isApproved)
            {
                if (now - _startTime > (ulong)(config.HandshakeAttemptsMaxCount * config.HandshakeAttemptRepeatDelay * 1000))
                    _Lost("Failed to establish connection");
            }
            else if (now - _lastReceived > (ulong)(config.TimeoutDelay * 1000))
                _Lost("Connection timed out");
            else if (now - _lastSent > (ulong)(config.PingFrequency * 1000))
                _Send(Kind.Ping, new byte[0]);
        }

        // Reads what has arrived and handles each whole frame; false when the connection ended.
        bool _Receive()
        {
            while (!_isClosed && _socket.Poll(0, SelectMode.SelectRead))
            {
                int count;
                try
                {
                    count = _socket.Receive(_readBuffer);
                }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.WouldBlock)
                {
                    break;
                }
                catch (SocketException)
                {
                    count = 0;
                }

                if (count > 0)
                {
                    _owner.Statistics.BytesReceived += count;
                    _lastReceived = NetTime.NowInMillis;
                    _received.AddRange(new ArraySegment<byte>(_readBuffer, 0, count));
                }
                _HandleFrames();

                if (count == 0)
                    _Lost(_closeReason ?? "Connection closed by remote peer");
            }
            return !_isClosed;
        }

        void _HandleFrames()
        {
            while (_received.Count >= 5 && !_isClosed)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(_received.GetRange(0, 4).ToArray());
                if (_received.Count < 4 + length)
                    break;

                var frame = _received.GetRange(4, length).ToArray();
                _received.RemoveRange(0, 4 + length);
                _owner.Statistics.PacketsReceived++;
                _Handle((Kind)frame[0], new ArraySegment<byte>(frame, 1, frame.Length - 1).ToArray());
            }
        }

        void _Handle(Kind kind, byte[] payload)
        {
            // Once the connection is ending, what still arrives is dropped.
            if (_closeReason != null)
                return;

            switch (kind)
            {
                case Kind.Hail:
                    var server = _owner as NetServer;
                    if (server == null || _isHailed)
                        return;
                    _isHailed = true;
                    RemoteHailData = payload;
                    server._OnHail(this);
                    break;

                case Kind.Approve:
                    _isApproved = true;
                    _owner._EnqueueStatus(this, NetConnectionStatus.Connected, "Connected");
                    break;

                case Kind.Reject:
                    var refusal = Encoding.UTF8.GetString(payload);
                    var reason = new NetBuffer();
                    reason.Write(refusal);
                    _owner._Enqueue(NetMessageType.ConnectionRejected, this, reason._ToArray());
                    _Lost(refusal);
                    break;

                case Kind.Data:
                    _owner._Enqueue(NetMessageType.Data, this, new ArraySegment<byte>(payload, 1, payload.Length - 1).ToArray(), (NetChannel)payload[0]);
                    break;

                case Kind.Disconnect:
                    var farewell = Encoding.UTF8.GetString(payload);
                    _ReportDisconnecting(farewell);
                    _BeginClose(farewell, 1f);
                    break;
            }
        }

        void _Send(Kind kind, byte[] payload)
        {
            if (_isClosed || _isShutDown || _closeReason != null)
                return;

            var header = new byte[5];
            BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length + 1);
            header[4] = (byte)kind;
            _unsent.AddRange(header);
            _unsent.AddRange(payload);
            _owner.Statistics.PacketsSent++;
            _lastSent = NetTime.NowInMillis;
            if (!_isConnectingSocket)
                _Flush();
        }

        void _Flush()
        {
            while (_unsent.Count > 0 && !_isClosed)
            {
                int count;
                try
                {
                    count = _socket.Send(_unsent.ToArray());
                }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.WouldBlock)
                {
                    return;
                }
                catch (SocketException)
                {
                    _Lost("Connection lost");
                    return;
                }

                _owner.Statistics.BytesSent += count;
                _unsent.RemoveRange(0, count);
            }
        }

        // Sends what is left, then shuts the socket down; the connection ends when the other side
        // has closed too, or at the latest after lingerSeconds.
        void _BeginClose(string reason, float lingerSeconds)
        {
            if (_closeReason != null)
                return;
            _closeReason = reason;
            _closeTime = NetTime.NowInMillis + (ulong)(lingerSeconds * 1000);
        }

        // A server reports an approved connection's end as Disconnecting, then Disconnected.
        void _ReportDisconnecting(string reason)
        {
            if (_owner is NetServer && _isApproved && !_isDisconnectingReported)
            {
                _isDisconnectingReported = true;
                _owner._EnqueueStatus(this, NetConnectionStatus.Disconnecting, reason);
            }
        }

        internal void _Lost(string reason)
        {
            if (_isClosed)
                return;

            _ReportDisconnecting(reason);
            _Close();
            if (_isApproved || !(_owner is NetServer))
                _owner._EnqueueStatus(this, NetConnectionStatus.Disconnected, reason);
        }

        internal void _Close()
        {
            _isClosed = true;
            _socket.Dispose();
        }
    }
}
