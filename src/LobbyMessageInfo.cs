using uLink;

namespace uLobby
{
    /// <summary>
    /// Lobby message info.
    /// </summary>
    public struct LobbyMessageInfo
    {
        // Variables.

        /// <summary>
        /// The message sender.
        /// </summary>
        public readonly LobbyPeer sender;

        // Contructors.

        internal LobbyMessageInfo(LobbyPeer sender)
        {
            // A default-constructed instance has a null sender.
            this.sender = sender;
        }
    }
}
