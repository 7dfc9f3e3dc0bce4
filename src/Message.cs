/*
 * Builds and parses lobby network messages made of a one-byte header, a name string for
 * non-internal messages, and a uLink BitStream payload. CreateNew sets up an outgoing message
 * whose stream writes after the header and name. CreateFromBuffer recovers the internal code, type
 * safety and reliability from a received buffer and wraps the remainder as a stream to read from.
 * The boolean properties each read and write one bit of flags.
 */
using System;
using Lidgren.Network;
using uLink;

namespace uLobby
{
    internal class Message
    {
        public LobbyMessageFlags flags;

        /// <summary>
        /// Layout of the header byte: bits 0 to 2 hold the internal code, 0x40 marks encrypted
        /// messages and 0x80 marks type-safe payloads.
        /// </summary>
        [Flags]
        enum HeaderFlags : byte
        {
            NotInternal = 0x00,
            InternalCodeMask = 0x07,
            EncryptedSignature = 0x40,
            IsTypeSafe = 0x80
        }

        /// <summary>
        /// The values 0 to 6 fit in the three bits of InternalCodeMask; None marks a user message
        /// that carries a name.
        /// </summary>
        internal enum InternalCode : byte
        {
            None,
            ConnectRequest,
            ConnectResponse,
            SecurityRequest,
            SecurityResponse,
            UnsecurityRequest,
            UnsecurityResponse
        }

        public const byte ENCRYPTED_SIGNATURE = (byte)HeaderFlags.EncryptedSignature; // 0x40. Header signature to mark encrypted messages.

        // Properties.

        public string name { get; private set; }

        public InternalCode internalCode { get; private set; }

        public BitStream stream { get; private set; }

        public NetConnection connection { get; private set; }

        public NetChannel channel { get; private set; }

        // Constructors.

        Message()
        {
        }

        public static Message CreateNew(LobbyMessageFlags flags, string name, InternalCode internalCode)
        {
            Message message = new Message();

            message.flags = flags;
            message.name = name;
            message.internalCode = internalCode;

            // This is a new message, there is no connection yet.
            message.connection = null;
            // Reliable messages use ReliableInOrder1 and all others use Unreliable, so the
            // Unreliable flag alone picks the channel.
            message.channel = (message.isReliable ? NetChannel.ReliableInOrder1 : NetChannel.Unreliable);

            // Casting the code places it in the low three bits; for example, ConnectResponse with
            // type safety gives 0x02 | 0x80 = 0x82.
            HeaderFlags headerFlags = (HeaderFlags)internalCode;
            if (message.isTypeSafe)
                headerFlags |= HeaderFlags.IsTypeSafe;

            NetBuffer buffer = new NetBuffer();
            buffer.Write((byte)headerFlags);

            // Only user messages write a name, which matches CreateFromBuffer reading a name only
            // when the code is None.
            if (internalCode == InternalCode.None)
                buffer.Write(name);

            buffer.PositionBits = buffer.LengthBits; // Makes sure that the uLink stream is writes at the proper location.

            message.stream = uLink.Utility.ToStream(buffer, true, message.isTypeSafe);

            return message;
        }

        public static Message CreateFromBuffer(NetBuffer buffer, NetConnection connection, NetChannel channel)
        {
            Message message = new Message();

            message.connection = connection;
            message.channel = channel;

            HeaderFlags headerFlags = (HeaderFlags)buffer.ReadByte();

            // Masking drops the 0x40 and 0x80 bits, so they cannot leak into the code.
            message.internalCode = (InternalCode)(headerFlags & HeaderFlags.InternalCodeMask);
            message.isTypeSafe = ((headerFlags & HeaderFlags.IsTypeSafe) == HeaderFlags.IsTypeSafe);
            // Reliability is not stored in the header; it comes from the receiving channel, which
            // counts as reliable when its value holds every bit of ReliableUnordered.
            message.isReliable = ((channel & NetChannel.ReliableUnordered) == NetChannel.ReliableUnordered);

            if (!message.isInternal) // Doesn't bother reading the name if it is internal.
                message.name = buffer.ReadString();
            else
                message.name = string.Empty;

            // By this point the buffer's read position is past the header and the name, so the
            // stream starts at the payload.
            message.stream = uLink.Utility.ToStream(buffer, false, message.isTypeSafe);

            return message;
        }

        /// <summary>
        /// This setter, like the other two, clears or sets one bit of flags, so a cleared bit means
        /// reliable, encryptable or type-safe respectively.
        /// </summary>
        public bool isReliable
        {
            get { return ((flags & LobbyMessageFlags.Unreliable) == 0); }
            set
            {
                if (value)
                    flags &= ~LobbyMessageFlags.Unreliable;
                else
                    flags |= LobbyMessageFlags.Unreliable;
            }
        }

        public bool isEncryptable
        {
            get { return ((flags & LobbyMessageFlags.Unencrypted) == 0); }
            set
            {
                if (value)
                    flags &= ~LobbyMessageFlags.Unencrypted;
                else
                    flags |= LobbyMessageFlags.Unencrypted;
            }
        }

        public bool isInternal
        {
            get { return (internalCode != InternalCode.None); }
        }

        public bool isTypeSafe
        {
            get { return ((flags & LobbyMessageFlags.TypeUnsafe) == 0); }
            set
            {
                if (value)
                    flags &= ~LobbyMessageFlags.TypeUnsafe;
                else
                    flags |= LobbyMessageFlags.TypeUnsafe;
            }
        }

        /// <summary>
        /// For example, an internal ConnectRequest sent type unsafe on Unreliable gives
        /// "ConnectRequest", internal, type unsafe, channel: Unreliable.
        /// </summary>
        public override string ToString()
        {
            string text = "\"" + (isInternal ?
                internalCode.ToString() :
                name
            ) + "\"";

            if (isInternal)
                text += ", internal";

            if (!isEncryptable)
                text += ", unencrypted";

            if (!isTypeSafe)
                text += ", type unsafe";

            text += ", channel: " + channel.ToString();

            return text;
        }
    }
}
