/*
 * Holds one server registry entry: the server's peer, host, port and raw data bytes, with a codec
 * pair that writes and reads these four fields in the same order. Equality and hashing use only
 * the peer. Two entries for the same peer therefore match even when host, port or data differ,
 * which is how the registry finds and removes entries.
 */
using System;
using System.Net;
using uLink;
using BitStream = uLink.BitStream;

namespace uLobby {
    /// <summary>
    ///   Contains info about an entry in the server registry.
    /// </summary>
    public class ServerInfo {
        internal ServerInfo(LobbyPeer peer, string host, int port, byte[] data) {
            this.peer = peer;
            this.host = host;
            this.port = port;
            this._data = data;
        }

        /// <summary>
        ///   Gets the peer associated to the server.
        /// </summary>
        /// <returns>
        ///   The peer associated to the server.
        /// </returns>
        public LobbyPeer peer { get; private set; }

        /// <summary>
        ///   Gets the host on which the server is running.
        /// </summary>
        /// <returns>
        ///   The host with which the server is running.
        /// </returns>
        public string host { get; private set; }

        /// <summary>
        ///   Gets the port on which the server is running.
        /// </summary>
        /// <returns>
        ///   The port with which the server is running.
        /// </returns>
        public int port { get; private set; }

        /// <summary>
        ///   Gets the endpoint for the server.
        /// </summary>
        /// <returns>
        ///   The endpoint for the server.
        /// </returns>
        [Obsolete("Use the \"host\" and \"port\" properties instead")]
        public NetworkEndPoint endpoint {
            // Resolves host on every read, so each call may do an address lookup and always
            // returns a new endpoint.
            get { return new NetworkEndPoint(NetworkUtility.ResolveAddress(host), port); }
            private set { }
        }

        /// <summary>
        ///   Gets the data for the server.
        /// </summary>
        /// <returns>
        ///   The data for the server.
        /// </returns>
        public BitStream data {
            get {
                // An empty array means no data was set and is reported as null; otherwise each
                // read wraps _data in a new BitStream.
                if (_data.Length == 0)
                    return null;
                return new BitStream(_data, true);
            }
        }

        /// <summary>
        /// Internal and writable so the registry can swap in new data on an update without creating
        /// a new entry.
        /// </summary>
        internal byte[] _data;

        internal static object _ReadFromStream(BitStream stream, params object[] codecOptions) {
            // The read order here must match the write order in _WriteToStream: peer, host, port,
            // data.
            return new ServerInfo(stream.Read<LobbyPeer>(),
                                  stream.ReadString(),
                                  stream.ReadInt32(),
                                  stream.Read<byte[]>());
        }

        internal static void _WriteToStream(BitStream stream, object value, params object[] codecOptions) {
            var server = (ServerInfo) value;
            stream.Write(server.peer);
            stream.Write(server.host);
            stream.Write(server.port);
            stream.Write(server._data);
        }

        public static bool operator ==(ServerInfo server1, ServerInfo server2) {
            // The cast to object avoids calling this operator recursively. A null left side equals
            // only a null right side; otherwise Equals decides.
            if ((object)server1 == null)
                return (object)server2 == null;
            return server1.Equals(server2);
        }

        public static bool operator !=(ServerInfo server1, ServerInfo server2) {
            return !(server1 == server2);
        }

        public override bool Equals(object o) {
            // Instances of a subclass never equal a plain ServerInfo, since the exact runtime
            // types must match.
            if (o == null || o.GetType() != GetType())
                return false;
            return peer == ((ServerInfo)o).peer;
        }

        public override int GetHashCode() {
            return peer.GetHashCode();
        }

        public override string ToString() {
            return "Peer: " + peer + ", host: " + host + ", port: " + port + ", data: " +
                   Utility.DataToString(_data);
        }
    }
}
