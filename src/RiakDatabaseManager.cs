namespace uLobby
{
    /// <summary>
    /// Storage manager for Riak via <see cref="uGameDB"/>.
    /// </summary>
    /// <seealso cref="IStorageManager"/>
    public class RiakDatabaseManager : IStorageManager
    {
        /// <summary>
        /// Whether management is ready.
        /// </summary>
        /// <seealso cref="IStorageManager"/>
        public bool isReadyToUse { get { return Lobby.isConnectedToRiak; } }

        /// <summary>
        /// Initializes the implementation.
        /// </summary>
        /// <seealso cref="IStorageManager"/>
        public void Initialize()
        {
            // Delegates to Lobby. isReadyToUse becomes true once Lobby reports a Riak connection.
            Lobby._ConnectToDatabase();
        }

        /// <summary>
        /// Sets the storage connection parameters.
        /// </summary>
        /// <param name="databaseURL">The database URL.</param>
        /// <param name="databasePort">The database port.</param>
        public void SetDatabaseConnectionParameters(string databaseURL, int databasePort)
        {
            // Forwards to Lobby, as this class keeps no state of its own.
            Lobby._SetDatabaseConnectionParameters(databaseURL, databasePort);
        }
    }
}
