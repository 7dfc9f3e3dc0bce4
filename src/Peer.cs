using System;
using uLink;

namespace uLobby
{
    /// <summary>
    /// A lobby peer.
    /// </summary>
    public class LobbyPeer
    {
        // Properties.

        /// <summary>
        /// The peer type.
        /// </summary>
        public LobbyPeerType type { get; private set; }

        /// <summary>
        /// The peer endpoint.
        /// </summary>
        public NetworkEndPoint endpoint { get; private set; }

        // Static properties.

        /// <summary>
        /// The peer with lobby type.
        /// </summary>
        public static LobbyPeer lobby
        {
            // Returns the peer held by Lobby.lobby; this class keeps no copy of it.
            get { return Lobby.lobby; }
        }

        // Variables.

        uint _id;

        // Properties.

        internal uint id
        {
            get { return _id; }
            private set { _id = value; }
        }

        // Constructors.
 
        static LobbyPeer()
        {
            // Registers read and write handlers with uLink, so LobbyPeer values and LobbyPeer
            // arrays can be sent in a BitStream.
            BitStreamCodec.AddAndMakeArray<LobbyPeer>(_ReadFromStream, _WriteToStream); // Peer array serialization support.
        }

        internal LobbyPeer(LobbyPeerType type, uint id, NetworkEndPoint endpoint)
        {
            this.type = type;
            _id = id;
            this.endpoint = endpoint;
        }

        // Serialization.

        static object _ReadFromStream(BitStream stream, params object[] codecOptions)
        {
            // The read order must match _WriteToStream: one type byte, then the 32-bit ID.
            LobbyPeerType type = (LobbyPeerType)stream.ReadByte();
            uint id = stream.ReadUInt32();

            // The endpoint is never sent, so a received peer always has
            // NetworkEndPoint.unassigned. Only the type and ID arrive over the network.
            return new LobbyPeer(type, id, NetworkEndPoint.unassigned);
        }

        static void _WriteToStream(BitStream stream, object value, params object[] codecOptions)
        {
            LobbyPeer peer = (LobbyPeer)value;

            // The type goes out as a single byte. LobbyPeerType is byte-backed, so it fits without
            // loss.
            stream.WriteByte((byte)peer.type);
            stream.WriteUInt32(peer.id);
        }

        // Operators.

        public static bool operator ==(LobbyPeer p1, LobbyPeer p2)
        {
            // Handles a null left side here so Equals is never called on null. Two nulls compare
            // equal.
            if (object.ReferenceEquals(p1, null))
                return object.ReferenceEquals(p2, null);

            return p1.Equals(p2);
        }

        public static bool operator !=(LobbyPeer p1, LobbyPeer p2)
        {
            return !(p1 == p2);
        }

        // Methods.

        /// <summary>
        /// Checks if an object is equal to this peer.
        /// </summary>
        /// <param name="o">An object to check.</param>
        /// <returns>True if the object is equal to this peer, false if not.</returns>
        public override bool Equals(object o)
        {
            // Comparing exact runtime types means an instance of a derived type never equals a
            // plain LobbyPeer with the same ID.
            if (o == null || this.GetType() != o.GetType())
                return false;

            // Only the ID is compared. A received peer with an unassigned endpoint still equals
            // the live peer that has the same ID.
            return id == ((LobbyPeer)o)._id;
        }

        /// <summary>
        /// Generates a hash code for this peer.
        /// </summary>
        /// <returns>The generates hash code.</returns>
        public override int GetHashCode()
        {
            // Uses only the ID, so it agrees with Equals. Example: ID 9 gives 400. In an unchecked
            // context, ID 4294967295 casts to -1 and gives 390.
            return (391 + (int)_id);
        }

        /// <summary>
        /// Converts the peer type to string.
        /// </summary>
        /// <returns>The string conversion.</returns>
        public override string ToString()
        {
            return "[" + type.ToString() + ", ID: " + id.ToString() + ", " + (string)endpoint + "]";
        }
    }

}
