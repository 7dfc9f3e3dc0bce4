using System;
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;
using UnityEngine;
using uGameDB;
using uLink;

namespace uLobby
{
	/// <summary>
	/// Provides access to the lobby. Contains delegates that are triggered by events that happen in the lobby.
	/// </summary>
	/// <remarks>
	/// When using RPCs, the following signatures are valid for the RPC method:
	/// <code>
	///RPCMethod()
	///RPCMethod(LobbyMessageInfo info)
	///RPCMethod(uint peerID)
	///RPCMethod(uint peerID, LobbyMessageInfo info)
	///RPCMethod(LobbyMessageInfo info, uint peerID)
	///RPCMethod(IEnumerable)
	///RPCMethod(IEnumerable, LobbyMessageInfo info)
	///RPCMethod(uint peerID, IEnumerable)
	///RPCMethod(uint peerID, IEnumerable, LobbyMessageInfo info)
	///RPCMethod(LobbyMessageInfo info, uint peerID, IEnumerable)
	/// </code>
	/// where <c>LobbyMessageInfo</c> is a struct that contains information about the received RPC, and <b>IEnumerable</b>
	/// is an enumerable C# collection, array or <see cref="List{T}"/>. The collection must be the last argument.
	/// </remarks>
	public partial class Lobby
	{
		/// <summary>
		/// All mutable lobby state lives in this one object so _Reset can replace it wholesale;
		/// anything that must survive a reset has to be copied across in _Reset explicitly.
		/// </summary>
		private static Data d;

		internal const string _AppName = "uLobby";
		internal const string _EventPrefix = "uLobby_";
		internal const string _ReasonNetServerDisconnect = "Net server disconnect";
		internal const string _ReasonNetClientDisconnect = "Net client disconnect";
		/// <summary>
		/// Milliseconds. Passed to Lidgren as seconds after dividing by 1000, so 200 becomes 0.2
		/// seconds.
		/// </summary>
		internal const int _DefaultDisconnectTimeout = 200;
		/// <summary>
		/// ID zero is the lobby's own peer; client side always builds the lobby peer with ID zero.
		/// </summary>
		internal const uint _LobbyPeerID = 0u;

		internal static IAccountOperations _AccountOperations = new RiakAccountOperations();
		internal static IFriendOperations _FriendOperations = new RiakFriendOperations();
		internal static IStorageManager _StorageManager = new RiakDatabaseManager();

		#region delegates

		/// <summary>
		/// Triggered when a connection to the lobby has been successfully established.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnConnected()
		/// </summary>
		public delegate void OnConnectedHandler();

		/// <summary>
		/// Triggered when a connection to the lobby has failed to established.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnFailedToConnect(LobbyConnectionError error)
		/// where <c>error</c> is an error identifying why connection failed
		/// </summary>
		public delegate void OnFailedToConnectHandler(LobbyConnectionError error);

		/// <summary>
		/// Triggered when a previously established connection to the lobby is closed.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnDisconnected()
		/// </summary>
		public delegate void OnDisconnectedHandler();

		/// <summary>
		/// Triggered when the lobby initialization completes successfully.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnLobbyInitialized()
		/// </summary>
		public delegate void OnLobbyInitializedHandler();

		/// <summary>
		/// Triggered when a peer connects. The specified peer will always be a client or a server.
		///
		/// If an encrypted connection to this peers is enabled, <see cref="OnSecurityInitialized"/> will be triggered after this.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnPeerConnected(LobbyPeer peer)
		/// where <c>peer</c> is the LobbyPeer that has connected.
		/// </summary>
		public delegate void OnPeerConnectedHandler(LobbyPeer peer);

		/// <summary>
		/// Triggered when a peer disconnects. The specified peer will always be a client or a server.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnPeerDisconnected(LobbyPeer peer)
		/// where <c>peer</c> is the LobbyPeer that has disconnected.
		/// </summary>
		public delegate void OnPeerDisconnectedHandler(LobbyPeer peer);

		/// <summary>
		/// Triggered when an encrypted line of communication has been successfully established
		/// with the specified peer.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnSecurityInitialized(LobbyPeer peer)
		/// where <c>peer</c> is the peer with whom the security was established with (<b>Lobby.peer</b> if it was established
		/// with the lobby).
		/// </summary>
		public delegate void OnSecurityInitializedHandler(LobbyPeer peer);

		/// <summary>
		/// Triggered when an encrypted communication line has been closed gracefully with the specified peer.
		///
		/// The receiving MonoBehaviour must define the method:
		/// uLobby_OnSecurityUninitialized(LobbyPeer peer)
		/// where <c>peer</c> is the peer with whom the security was uninitialized with (<b>Lobby.peer</b> if it was
		/// uninitialized with the lobby).
		/// </summary>
		public delegate void OnSecurityUninitializedHandler(LobbyPeer peer);

		#endregion

		#region events

		private static OnConnectedHandler _OnConnectedEvent;
		private static OnFailedToConnectHandler _OnFailedToConnectEvent;
		private static OnDisconnectedHandler _OnDisconnectedEvent;
		private static OnSecurityInitializedHandler _OnSecurityInitializedEvent;
		private static OnSecurityUninitializedHandler _OnSecurityUninitializedEvent;

		/// <inheritdoc cref="OnConnectedHandler"/>
		public static event OnConnectedHandler OnConnected
		{
			add
			{
				_OnConnectedEvent += value;
			}

			remove
			{
				_OnConnectedEvent -= value;
			}
		}

		/// <inheritdoc cref="OnFailedToConnectHandler"/>
		public static event OnFailedToConnectHandler OnFailedToConnect
		{
			add
			{
				_OnFailedToConnectEvent += value;
			}

			remove
			{
				_OnFailedToConnectEvent -= value;
			}
		}

		/// <inheritdoc cref="OnDisconnectedHandler"/>
		public static event OnDisconnectedHandler OnDisconnected
		{
			add
			{
				_OnDisconnectedEvent += value;
			}

			remove
			{
				_OnDisconnectedEvent -= value;
			}
		}

		/// <inheritdoc cref="OnSecurityInitializedHandler"/>
		public static event OnSecurityInitializedHandler OnSecurityInitialized
		{
			add
			{
				_OnSecurityInitializedEvent += value;
			}

			remove
			{
				_OnSecurityInitializedEvent -= value;
			}
		}

		/// <inheritdoc cref="OnSecurityUninitializedHandler"/>
		public static event OnSecurityUninitializedHandler OnSecurityUninitialized
		{
			add
			{
				_OnSecurityUninitializedEvent += value;
			}

			remove
			{
				_OnSecurityUninitializedEvent -= value;
			}
		}

		#endregion

		// Internal class that contains local variables
		internal class Data
		{
			public LobbyPeerType        peerType            = LobbyPeerType.Disconnected;
			public LobbyConnectionStatus  connectionStatus    = LobbyConnectionStatus.Disconnected;
			/// <summary>
			/// Exactly one of netServer and netClient is set while active; netBase relies on that
			/// to pick the live one.
			/// </summary>
			public NetServer            				netServer                  = null;                                    // Non-null when this peer is the lobby
			public NetClient            				netClient                  = null;                                    // Non-null when this peer is not the lobby
			/// <summary>
			/// peerToConnection and connectionToPeer must always be updated together; _AddPeer and
			/// _DeallocateAndRemovePeer keep them mirrored.
			/// </summary>
			public Dictionary<LobbyPeer, NetConnection>	peerToConnection           = new Dictionary<LobbyPeer, NetConnection>(); // For sending messages to peers
			public Dictionary<NetConnection, LobbyPeer>	connectionToPeer           = new Dictionary<NetConnection, LobbyPeer>(); // For incoming messages to determine peer
			/// <summary>
			/// A connection gets an entry here as soon as security is requested, before its peer
			/// exists, so this map can hold connections absent from connectionToPeer.
			/// </summary>
			public Dictionary<NetConnection, SecurityLayer> connectionToSecurity       = new Dictionary<NetConnection, SecurityLayer>();
			/// <summary>
			/// Holds both user MonoBehaviours and internal systems; RPC dispatch uses every entry,
			/// event notifications only the MonoBehaviours.
			/// </summary>
			public List<object>                         listeners                  = new List<object>();                   // Delegates for RPCs
			public List<ISystem>                        systems                    = new List<ISystem>();                  // All systems in use
			public LobbyPeer                            peer                       = null;                                 // Null if not connected
			public LobbyPeer                            lobby                      = null;                                 // Null if not connected
			/// <summary>
			/// Compared against LobbyTime.zero in _Update; any non-zero value triggers
			/// DisconnectImmediate once the local clock passes it.
			/// </summary>
			public LobbyTime                            disconnectTime;                                                    // Zero if not disconnecting
			public ParameterWriterCache                 rpcWriter                  = new ParameterWriterCache(false);      // Caches patterns for RPC writing
			public Config                               config;                                                            // Config parameters
			public Statistics                           statistics;                                                        // Statistics
			public PublicKey                            publicKey                  = null;                                 // Null if public key hasn't been set
			public int                                  symmetricKeySize           = SymmetricKey.DEFAULT_KEY_BITS;        // Default key size for symmetric encryption
			public IDAllocator                          peerIDAllocator            = new IDAllocator();
			public bool                                 isDatabaseEnabled          = false;
			public bool                                 isDatabaseNodeAdded        = false;
			public string                               databaseURL                = null;
			public int                                  databasePort;
			public string                               lobbyPassword              = "";
			/// <summary>
			/// Kept alongside the plain password so connection approval compares hashes without
			/// rehashing per request; the setter updates both together.
			/// </summary>
			public Password                             lobbyPasswordHash          = Password.empty;
			public PrivateKey                           privateKey                 = null;
			public bool                                 requireSecurityForConnecting   = false;

			#region properties

			public NetBase netBase
			{
				get
				{
					// Null whenever disconnected, so callers such as Config._Apply must test it
					// before use.
					return (netServer as NetBase) ?? (netClient as NetBase);
				}
			}

			public bool isLobby
			{
				get { return peerType == LobbyPeerType.Lobby; }
			}

			public bool isServer
			{
				get { return peerType == LobbyPeerType.Server; }
			}

			public bool isClient
			{
				get { return peerType == LobbyPeerType.Client; }
			}

			public bool isConnected
			{
				get { return connectionStatus == LobbyConnectionStatus.Connected; }
			}

			public bool isConnectedToDatabase
			{
				get { return isDatabaseEnabled && Database.isConnected; }
			}

			/// <summary>
			/// Log flag representing this peer
			/// </summary>
			public LogFlags peerFlag
			{
				get
				{
					switch (peerType)
					{
						case LobbyPeerType.Lobby:	return LogFlags.Lobby;
						case LobbyPeerType.Server:	return LogFlags.Server;
						case LobbyPeerType.Client:	return LogFlags.Client;
						default:					return LogFlags.Network;
					}
				}
			}

			/// <summary>
			/// Returns the local endpoint, must be connected to get it
			/// </summary>
			public NetworkEndPoint localEndpoint
			{
				get
				{
					// ListenPort of -1 means the socket is not bound yet, so there is no endpoint
					// to return.
					Assert.State(netBase != null && netBase.ListenPort != -1, "Must be listening to get local endpoint");

					return netBase.m_socket.listenEndPoint;
				}
			}

			#endregion

			// Constructor
			public Data()
			{
				config = new Config(this);
				statistics = new Statistics(this);
			}
		}

		/// <summary>
		/// The peer associated with this connection to the lobby, <b>null</b> if not connected.
		///
		/// Use this to let other clients identify you as a client/server when sending RPCs.
		/// </summary>
		public static LobbyPeer peer
		{
			get { return d.peer; }
		}

		/// <summary>
		/// A peer object representing the lobby itself, <b>null</b> if not connected.
		///
		/// Use this to identify when receiving data from the lobby.
		/// </summary>
		public static LobbyPeer lobby
		{
			get { return d.lobby; }
		}

		/// <summary>
		/// The type of this peer, <see cref="LobbyPeerType.Disconnected"/> if not connected.
		/// </summary>
		public static LobbyPeerType peerType
		{
			get { return d.peerType; }
		}

		/// <summary>
		/// Returns the current connection status. Will be <see cref="LobbyConnectionStatus.Connected"/> if <see cref="isConnected"/>
		/// is true.
		/// </summary>
		public static LobbyConnectionStatus connectionStatus
		{
			get { return d.connectionStatus; }
		}

		/// <summary>
		/// Returns true if this peer is connected to the lobby and ready to send messages.
		/// </summary>
		public static bool isConnected
		{
			get { return d.isConnected; }
		}

		/// <summary>
		/// Returns true if this peer is the lobby.
		/// </summary>
		public static bool isLobby
		{
			get { return d.isLobby; }
		}

		/// <summary>
		/// Returns true if this peer is a server. Servers are peers connected to the lobby.
		/// </summary>
		public static bool isServer
		{
			get { return d.isServer; }
		}

		/// <summary>
		/// Returns true if this peer is a client. Clients are peer connected to the lobby.
		/// </summary>
		public static bool isClient
		{
			get { return d.isClient; }
		}

		/// <summary>
		/// Returns true if the lobby is connected to a database using database-related API.
		/// </summary>
		public static bool isConnectedToDatabase
		{
			// Reads the storage manager rather than d.isConnectedToDatabase, so a storage manager
			// handed to InitializeLobby decides; the default one reads d.isConnectedToDatabase.
			get { return _StorageManager.isReadyToUse; }
		}

		/// <summary>
		/// Sets or gets the public key used for security. Peers that have the public key can decrypt data encrypted with the
		/// associated private key. If set to null, any public key sent by the lobby is accepted.
		///
		/// Changes to this parameter only take effect after the connection to the lobby has been established.
		/// </summary>
		public static PublicKey publicKey
		{
			get { return d.publicKey; }
			set { d.publicKey = value; }
		}

		/// <summary>
		/// Gets or sets the bit size (key strength) for accounts' symmetric key that will be used for encryption.
		///
		/// The default key size is 128 bits.
		///
		/// Changes to this parameter only take effect when encryption is enabled the next time.
		/// </summary>
		public static int symmetricKeySize
		{
			get
			{
				return d.symmetricKeySize;
			}

			set
			{
				// Checked on set so an invalid size fails here instead of later during key
				// generation in a security handshake.
				Assert.Argument(SymmetricEncryption.IsValidKeySize(value), "Invalid symmetric key size specified");

				d.symmetricKeySize = value;
			}
		}

		/// <summary>
		/// Returns the configuration parameters used for the lobby.
		/// </summary>
		public static Config config
		{
			get { return d.config; }
		}

		/// <summary>
		/// Returns statistics gathered while the lobby is connected.
		/// </summary>
		public static Statistics statistics
		{
			get { return d.statistics; }
		}

		/// <summary>
		/// The private key used by the lobby when initializing security with its peers.
		/// </summary>
		public static PrivateKey privateKey
		{
			get { return d.privateKey; }
			set { d.privateKey = value; }
		}

		/// <summary>
		/// Gets or sets whether security is required to be enabled before a client has connected to the lobby.
		///
		/// If false, the developer is required to call <see cref="Lobby.InitializeSecurity"/> to start the encryption.
		/// </summary>
		public static bool requireSecurityForConnecting
		{
			get { return d.requireSecurityForConnecting; }
			set { d.requireSecurityForConnecting = value; }
		}

		/// <summary>
		/// Gets or sets the required password for incoming connection to the lobby.
		///
		/// If the password is set to a non-empty value, connecting clients and servers will only succeed if they provide
		/// the exact same password.
		/// </summary>
		public static string incomingPassword
		{
			get
			{
				return d.lobbyPassword;
			}

			set
			{
				d.lobbyPassword = value;
				// Setting an empty string gives an empty hash, which disables the password check
				// in _OnLidgrenConnectionApproval.
				d.lobbyPasswordHash = new Password(value);
			}
		}

		#region lobbyEvents

		private static OnLobbyInitializedHandler _OnLobbyInitializedEvent;
		private static OnPeerConnectedHandler _OnPeerConnectedEvent;
		private static OnPeerDisconnectedHandler _OnPeerDisconnectedEvent;

		/// <inheritdoc cref="OnLobbyInitializedHandler"/>
		public static event OnLobbyInitializedHandler OnLobbyInitialized
		{
			add
			{
				_OnLobbyInitializedEvent += value;
			}

			remove
			{
				_OnLobbyInitializedEvent -= value;
			}
		}

		/// <inheritdoc cref="OnPeerConnectedHandler"/>
		public static event OnPeerConnectedHandler OnPeerConnected
		{
			add
			{
				_OnPeerConnectedEvent += value;
			}

			remove
			{
				_OnPeerConnectedEvent -= value;
			}
		}

		/// <inheritdoc cref="OnPeerDisconnectedHandler"/>
		public static event OnPeerDisconnectedHandler OnPeerDisconnected
		{
			add
			{
				_OnPeerDisconnectedEvent += value;
			}

			remove
			{
				_OnPeerDisconnectedEvent -= value;
			}
		}

		#endregion
		#region initialization

		static Lobby()
		{
			d = new Data();

			// Internal Helper object
			InternalHelper._AddOneHelper();

			// Internal systems
			_AddSystem(new ServerRegistry());
			_AddSystem(new AccountManager());
			_AddSystem(new FriendManager());

			SaltedPasswordHash._RegisterBitStreamCodecs();
			EncryptionKeys._RegisterBitStreamCodecs();
		}

		/// <summary>
		/// Attempts to initialize the lobby as a listening server. When listening, peers may connect to it by using <see cref="ConnectAsServer(string, int)">ConnectAsServer</see>
		/// or <see cref="ConnectAsClient(string, int)">ConnectAsClient</see>.
		///
		/// After the lobby has been successfully initialized, <seealso cref="OnLobbyInitialized"/>
		/// will be called on all scripts that have added themselves as listeners.
		/// </summary>
		/// <param name="maximumConnections">The maximum number of connections this lobby will accept</param>
		/// <param name="listenPort">The port to be listening to</param>
		/// <returns>
		/// <see cref="LobbyConnectionError.NoError">LobbyConnectionError.NoError</see> if the lobby has been successfully initialized.
		///
		/// <seealso cref="LobbyConnectionError.CreateSocketOrThreadFailure">LobbyConnectionError.CreateSocketOrThreadFailure</seealso> if the lobby was unable to start its server, e.g. because the specified port was already in use.
		/// </returns>
		public static LobbyConnectionError InitializeLobby(int maximumConnections, int listenPort)
		{
			// Zero is accepted, which yields a lobby that listens but admits no connections.
			Assert.Argument(maximumConnections >= 0, "Maximum number of connections must be a non-negative number");
			Assert.State(d.connectionStatus == LobbyConnectionStatus.Disconnected, "Must be disconnected when initializing lobby");

			Log.Info(LogFlags.Lobby, "Initializing lobby with ", maximumConnections, " maximum connections listening to port ", listenPort);

			NetConfiguration lidgrenConfig = new NetConfiguration(_AppName);
			// Start and end port are the same, so Lidgren binds only this port and start fails if
			// it is taken instead of moving to another.
			lidgrenConfig.StartPort = listenPort;
			lidgrenConfig.EndPort = listenPort;
			lidgrenConfig.MaxConnections = maximumConnections;

			d.netServer = new NetServer(lidgrenConfig);
			// Without enabling approval messages, incoming connections would skip the password
			// check in _OnLidgrenConnectionApproval.
			d.netServer.SetMessageTypeEnabled(NetMessageType.ConnectionApproval, true);
			// Must follow netServer creation: _Apply returns early while netBase is null.
			config._Apply();

			try
			{
				d.netServer.Start();
			}
			catch (Exception ex)
			{
				Log.Error(LogFlags.Lobby, "Failed initializing lobby, error: ", ex);
				// Resets state so a failed start leaves the peer Disconnected and able to try
				// again.
				_Reset();
				return LobbyConnectionError.CreateSocketOrThreadFailure;
			}

			Log.Info(LogFlags.Lobby, "Lobby initialized on port ", listenPort);

			d.peerType = LobbyPeerType.Lobby;
			d.connectionStatus = LobbyConnectionStatus.Connected;
			// The peer is allocated only after status becomes Connected, because localEndpoint
			// needs the socket to be listening.
			d.peer = _AllocatePeer(LobbyPeerType.Lobby, d.localEndpoint);
			d.lobby = d.peer;

			// The database is connect after the lobby has been initialized since it can be quite time consuming, so
			// the lobby should be responsible before then
			if (d.isDatabaseEnabled)
			{
				// This will initialize the database
				_StorageManager.Initialize();
			}

			// Systems start here even when a database is enabled.
			_StartSystems();

			if (_OnLobbyInitializedEvent != null)
				_OnLobbyInitializedEvent();
			_NotifyEvent("OnLobbyInitialized");

			return LobbyConnectionError.NoError;
		}

		/// <summary>
		/// Attempts to initialize the lobby as a listening server with database support enabled.
		/// Use this method instead of <see cref="InitializeLobby(int)"/> for the lobby that connects to the distributed database.
		///
		/// After the lobby has been successfully initialized, <see cref="OnLobbyInitialized"/>
		/// will be called on all scripts that have added themselves as listeners. <see cref="isConnectedToDatabase"/> can also be used to check whether
		/// the lobby is properly connected to the database.
		/// </summary>
		/// <param name="maximumConnections">The maximum number of connections this lobby will accept</param>
		/// <param name="listenPort">The port that this lobby will be listening to; must be > 0</param>
		/// <param name="databaseURL">The IP or domain that the database (i.e. Riak KV) cluster is accessible at</param>
		/// <param name="databasePort">The port that the database <b>v2</b> API (i.e. the database's protocol buffers API) is accessible at</param>
		/// <returns>
		/// <see cref="LobbyConnectionError.NoError">LobbyConnectionError.NoError</see> if the lobby has been successfully initialized.
		///
		/// <seealso cref="LobbyConnectionError.CreateSocketOrThreadFailure">LobbyConnectionError.CreateSocketOrThreadFailure</seealso> if the lobby was unable to start its server, e.g. because the specified port was already in use.
		/// </returns>
		public static LobbyConnectionError InitializeLobby(int maximumConnections, int listenPort, string databaseURL, int databasePort)
		{
			Assert.ArgumentNotNull(databaseURL, "databaseURL");

			// Let the lobby know that we will connect to the database.
			d.isDatabaseEnabled = true;
			d.databaseURL = databaseURL;
			d.databasePort = databasePort;

			// Initialize the lobby as normal.
			return InitializeLobby(maximumConnections, listenPort);
		}

		/// <summary>
		/// Attempts to initialize the lobby as a listening server with a custom database back-end layer.
		///
		/// This is an advanced database overload of the InitializeLobby method. Typically, you want to use either <see cref="InitializeLobby(int)"/> or
		/// <see cref="InitializeLobby(int,string,int)"/>.
		/// </summary>
		/// <param name="maximumConnection">The maximum number of connections this lobby will accept</param>
		/// <param name="listenPort">The listen port</param>
		/// <param name="storageManager">The storage manager instance that will be used.</param>
		public static LobbyConnectionError InitializeLobby(int maximumConnection,
		                                                   int listenPort,
		                                                   IStorageManager storageManager,
		                                                   IAccountOperations accountOperations,
		                                                   IFriendOperations friendOperations)
		{
			Assert.ArgumentNotNull(storageManager, "storageManager");
			Assert.ArgumentNotNull(accountOperations, "accountOperations");
			Assert.ArgumentNotNull(friendOperations, "friendOperations");

			d.isDatabaseEnabled = true;

			_FriendOperations = friendOperations;
			_AccountOperations = accountOperations;
			_StorageManager = storageManager;

			return InitializeLobby(maximumConnection, listenPort);
		}

		/// <summary>
		/// Obsolete method, please use <see cref="InitializeLobby(int, int)"/> instead.
		/// </summary>
		[Obsolete("Use InitializeLobby(int, int) instead")]
		public static LobbyConnectionError InitializeLobby(int listenPort)
		{
			// 1024 is the connection limit these older overloads have always passed.
			return InitializeLobby(1024, listenPort);
		}

		/// <summary>
		/// Obsolete method, please use <see cref="InitializeLobby(int, int, string, int)"/> instead.
		/// </summary>
		[Obsolete("Use InitializeLobby(int, int, string, int) instead")]
		public static LobbyConnectionError InitializeLobby(int listenPort, string databaseURL, int databasePort)
		{
			return InitializeLobby(1024, listenPort, databaseURL, databasePort);
		}

		/// <summary>
		/// Initializes security. 
		/// </summary>
		/// <param name="includeCurrentPeers">Whether it should also initialize security for already connected peers.</param>
		public static void InitializeSecurity(bool includeCurrentPeers = true)
		{
			_AssertIsReadyLobby("initialize security");

			Log.Info(LogFlags.Security, "Initializing security");

			// Also makes every later connection start security in _OnLidgrenPeerConnected.
			d.requireSecurityForConnecting = true;
			// Initialize security for connected peers
			if (includeCurrentPeers)
				foreach (var connection in d.connectionToPeer.Keys)
					if (!d.connectionToSecurity.ContainsKey(connection))
						_InitializeSecurity(connection);
		}

		/// <summary>
		/// Initializes security between this peer and the other one. 
		/// </summary>
		public static void InitializeSecurity(LobbyPeer peer)
		{
			_AssertIsReadyLobby("initialize security");

			Assert.Argument(peer != d.lobby, "Cannot initialize security for lobby peer");
			Assert.State(Lobby.IsPeerConnected(peer), "Peer must be connected to initialize security");

			_InitializeSecurity(d.peerToConnection[peer]);
		}

		/// <summary>
		/// Ends the security between this peer and the other one. 
		/// </summary>
		/// <param name="includeCurrentPeers">Whether it should also uninitialize security for other connected peers.</param>
		public static void UninitializeSecurity(bool includeCurrentPeers = true)
		{
			_AssertIsReadyLobby("uninitialize security");

			Log.Info(LogFlags.Security, "Uninitializing security");

			// From now on new connections are not asked for security; existing layers stay until
			// handled below.
			d.requireSecurityForConnecting = false;

			if (includeCurrentPeers)
			{
				// Uninitialize security for connected peers
				foreach (NetConnection connection in d.connectionToSecurity.Keys)
				{
					LobbySecurityStatus status = d.connectionToSecurity[connection].status;
					
					if (status == LobbySecurityStatus.Enabled)
						_UninitializeSecurity(connection);
					else if (status == LobbySecurityStatus.Enabling)
						Log.Warning(LogFlags.Security, "Cannot uninitialize security for connection ", connection, " until it has been fully initialized");
				}
			}
		}

		/// <summary>
		/// Ends the security between this peer and the other one. 
		/// </summary>
		public static void UninitializeSecurity(LobbyPeer peer)
		{
			_AssertIsReadyLobby("uninitialize security");

			Assert.Argument(peer != d.lobby, "Cannot uninitialize security for lobby peer");
			Assert.State(Lobby.IsPeerConnected (peer), "Peer must be connected to uninitialize security");

			_UninitializeSecurity(d.peerToConnection[peer]);
		}

		#endregion
		#region packets

		/// <summary>
		/// Returns whether this lobby connected to the database.
		///
		/// Similar to <see cref="isConnectedToDatabase"/>.
		/// </summary>
		internal static bool isConnectedToRiak
		{
			get { return d.isConnectedToDatabase; }
		}

		internal static void _SetDatabaseConnectionParameters(string databaseURL, int databasePort)
		{
			Assert.ArgumentNotNull(databaseURL, "databaseURL");

			d.isDatabaseEnabled = true;
			d.databaseURL = databaseURL;
			d.databasePort = databasePort;
		}

		#endregion

		/// <summary>
		/// Starts connecting this peer to a remote lobby as the given peer type.
		/// </summary>
		private static LobbyConnectionError _Connect(NetworkEndPoint lobby, string password, LobbyPeerType peerType)
		{
			Assert.State(d.connectionStatus == LobbyConnectionStatus.Disconnected, "Must be disconnected when attempting to connect");
			Assert.Argument(peerType == LobbyPeerType.Server || peerType == LobbyPeerType.Client, "");

			if (peerType == LobbyPeerType.Server)
				Log.Info(LogFlags.Server, "Connecting as server to lobby on ", lobby);
			else
				Log.Info(LogFlags.Client, "Connecting as client to lobby on ", lobby);

			d.netClient = new NetClient(new NetConfiguration(_AppName));
			config._Apply();

			try
			{
				// The password goes out as hail data in hashed form; the lobby compares that hash
				// against its own hashed password.
				d.netClient.Connect(lobby, new Password(password).hash);
			}
			catch (Exception)
			{
				_Reset();
				return LobbyConnectionError.CreateSocketOrThreadFailure;
			}

			// Turned on after Connect so rejection reasons reach _OnLidgrenConnectionRejected and
			// map to a LobbyConnectionError.
			d.netClient.SetMessageTypeEnabled(NetMessageType.ConnectionRejected, true);
			d.peerType = peerType;
			// Remains Connecting until the lobby's ConnectResponse arrives; a Lidgren disconnect
			// in this state counts as a failed connect.
			d.connectionStatus = LobbyConnectionStatus.Connecting;

			return LobbyConnectionError.NoError;
		}

		/// <summary>
		/// Attempts to connect as a server to a remote lobby that is listening at the given endpoint. Should only be called while
		/// the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is limited
		/// to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on all scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="lobby">Remote host as <see cref="uLink.NetworkEndPoint">uLink.NetworkEndPoint</see>.</param>
		/// <see cref="ConnectAsServer(string, int)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsServer(NetworkEndPoint lobby)
		{
			return ConnectAsServer(lobby, String.Empty);
		}

		/// <summary>
		/// Attempts to connect as a server to a remote lobby that is listening at the given endpoint. Should only be called while
		/// the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is limited
		/// to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on all scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="lobby">Remote host as <see cref="uLink.NetworkEndPoint">uLink.NetworkEndPoint</see>.</param>
		/// <param name="password">An optional password, which the lobby may in certain cases be required to have in order to approve the connection.</param>
		/// <see cref="ConnectAsServer(string, int)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsServer(NetworkEndPoint lobby, string password)
		{
			return _Connect(lobby, password, LobbyPeerType.Server);
		}

		/// <summary>
		/// Attempts to connect as a server to a remote lobby that is listening to IP <paramref name="host"/> and port <paramref name="remotePort"/>. Should
		/// only be called while the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is
		/// limited to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="host">IP address or name of the host.</param>
		/// <param name="remotePort">Remote port as an integer.</param>
		/// <seealso cref="ConnectAsServer(NetworkEndPoint)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsServer(string host, int remotePort)
		{
			return ConnectAsServer(host, remotePort, String.Empty);
		}

		/// <summary>
		/// Attempts to connect as a server to a remote lobby that is listening to IP <paramref name="host"/> and port <paramref name="remotePort"/>. Should
		/// only be called while the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is
		/// limited to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="host">IP address or name of the host.</param>
		/// <param name="remotePort">Remote port as an integer.</param>
		/// <param name="password">An optional password, which the lobby may in certain cases be required to have in order to approve the connection.</param>
		/// <seealso cref="ConnectAsServer(NetworkEndPoint)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsServer(string host, int remotePort, string password)
		{
			return _Connect(new NetworkEndPoint(NetworkUtility.ResolveAddress(host), remotePort), password, LobbyPeerType.Server);
		}

		/// <summary>
		/// Attempts to connect as a client to a remote lobby that is listening at the given endpoint. Should only be called while
		/// the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is limited
		/// to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on all scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="lobby">Remote host as <see cref="uLink.NetworkEndPoint">uLink.NetworkEndPoint</see>.</param>
		/// <see cref="ConnectAsClient(string, int)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsClient(NetworkEndPoint lobby)
		{
			return ConnectAsClient(lobby, String.Empty);
		}

		/// <summary>
		/// Attempts to connect as a client to a remote lobby that is listening at the given endpoint. Should only be called while
		/// the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is limited
		/// to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on all scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="lobby">Remote host as <see cref="uLink.NetworkEndPoint">uLink.NetworkEndPoint</see>.</param>
		/// <param name="password">An optional password, which the lobby may in certain cases be required to have in order to approve the connection.</param>
		/// <see cref="ConnectAsClient(string, int)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsClient(NetworkEndPoint lobby, string password)
		{
			return _Connect(lobby, password, LobbyPeerType.Client);
		}

		/// <summary>
		/// Attempts to connect as a client to a remote lobby that is listening to IP <paramref name="host"/> and port <paramref name="remotePort"/>. Should
		/// only be called while the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is
		/// limited to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="host">IP address or name of the host.</param>
		/// <param name="remotePort">Remote port as an integer.</param>
		/// <seealso cref="ConnectAsClient(NetworkEndPoint)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsClient(string host, int remotePort)
		{
			return ConnectAsClient(host, remotePort, String.Empty);
		}

		/// <summary>
		/// Attempts to connect as a client to a remote lobby that is listening to IP <paramref name="host"/> and port <paramref name="remotePort"/>. Should
		/// only be called while the peer is <b>not</b> connected to any lobby. While connecting, the combined outgoing and incoming bandwidth is
		/// limited to <see cref="Config.throttleBytesPerSecond"/>.
		///
		/// After the connection is successfully established or definitively failed, <seealso cref="OnConnected"/> or
		/// <seealso cref="OnFailedToConnect"/> will be called on scripts that have added themselves as listeners.
		///
		/// If security is required on the lobby (see <see cref="requireSecurityForConnecting"/>), then connecting is a two-step process:
		/// Security must be initialized first to establish an encrypted connection to the lobby, after which the actual connecting takes
		/// place. This is all done automatically.
		/// </summary>
		/// <param name="host">IP address or name of the host.</param>
		/// <param name="remotePort">Remote port as an integer.</param>
		/// <param name="password">An optional password, which the lobby may in certain cases be required to have in order to approve the connection.</param>
		/// <seealso cref="ConnectAsClient(NetworkEndPoint)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		public static LobbyConnectionError ConnectAsClient(string host, int remotePort, string password)
		{
			return _Connect(new NetworkEndPoint(NetworkUtility.ResolveAddress(host), remotePort), password, LobbyPeerType.Client);
		}

		/// <summary>
		/// Disconnects from the lobby or disconnects peers connected to the lobby. Should only be called while the peer
		/// <b>is</b> connected to a lobby. The lobby will try to send all remaining events before closing the connection with
		/// the time specified in <paramref name="timeout"/>. After the timeout, connection will be closed anyway, regardless
		/// if an acknowledgement is received from the other peers.
		///
		/// When all connections are disconnected, the lobby will still continue its operation for <paramref name="timeout"/>
		/// milliseconds before shutting down its operations.
		/// </summary>
		/// <param name="timeout">Timeout in milliseconds.</param>
		/// <seealso cref="DisconnectImmediate"/>
		public static void Disconnect(int timeout = _DefaultDisconnectTimeout)
		{
			// A second call during the grace period does nothing, so the first timeout stays in
			// force.
			if (d.connectionStatus == LobbyConnectionStatus.Disconnecting || d.connectionStatus == LobbyConnectionStatus.Disconnected)
				return;

			if (d.isLobby)
			{
				Log.Info(LogFlags.Lobby, "Disconnecting all connected peers with a timeout of ", timeout, " milliseconds");

				foreach (NetConnection connection in d.netServer.Connections)
					_CloseConnection(connection, true, timeout);
			}
			else if (d.isServer || d.isClient)
			{
				Log.Info(d.peerFlag, "Disconnecting from lobby with a timeout of ", timeout, " milliseconds");

				// ServerConnection may be null if the handshake never got that far; there is then
				// nothing to close gracefully.
				if (d.netClient.ServerConnection != null)
					_CloseConnection(d.netClient.ServerConnection, true, timeout);
			}

			d.connectionStatus = LobbyConnectionStatus.Disconnecting;
			// The real shutdown happens later in _Update; 200 ms default means DisconnectImmediate
			// runs on the first update after 200 ms.
			d.disconnectTime = LobbyTime.localNow + new LobbyTime((ulong)timeout);
		}

		/// <summary>
		/// Closes the connection immediately without waiting for unsent messages to be delivered. Should only be called
		/// while the peer <b>is</b> connected to a lobby.
		/// </summary>
		/// <seealso cref="Disconnect"/>
		public static void DisconnectImmediate()
		{
			if (d.connectionStatus == LobbyConnectionStatus.Disconnected)
				return;

			if (d.isLobby)
				Log.Info(LogFlags.Lobby, "Lobby disconnecting immediately");
			else
				Log.Info(d.peerFlag, "Disconnecting immediately from lobby");

			// Dispose runs before the status change and _OnDisconnected, which calls _Reset and
			// swaps d.
			d.netBase.Dispose();
			d.connectionStatus = LobbyConnectionStatus.Disconnected;

			// isLobby is read before _Reset clears peerType, so the reason matches the role that
			// was active.
			_OnDisconnected(d.isLobby ? _ReasonNetServerDisconnect : _ReasonNetClientDisconnect);
		}

		/// <summary>
		/// Closes the connection to the peer. The lobby can close its connection to any peer, and servers and clients can close
		/// their connection to the lobby. The local peer should not close its connection to itself.
		/// </summary>
		/// <param name="peer">Peer to close the connection to.</param>
		/// <param name="sendDisconnectionNotification">Whether to try to send out unsent messages before closing the connection.</param>
		/// <param name="timeout">If sendDisconnectionNotification is true, the time in milliseconds to wait for a disconnection acknowledgement before closing the connection anyway.</param>
		public static void CloseConnection(LobbyPeer peer, bool sendDisconnectionNotification, int timeout = _DefaultDisconnectTimeout)
		{
			Assert.ArgumentNotNull(peer, "peer");
			Assert.State(d.connectionStatus != LobbyConnectionStatus.Disconnected, "Cannot close connection when disconnected");
			Assert.State(d.isLobby || peer == d.lobby, "Servers and clients can only close the connection to the lobby");
			Assert.State(peer != d.peer, "Peer cannot close connection to itself");

			if (d.isLobby)
			{
				if (d.peerToConnection.ContainsKey(peer))
					_CloseConnection(d.peerToConnection[peer], sendDisconnectionNotification, timeout);
			}
			else if (sendDisconnectionNotification)
				Disconnect(timeout);
			else
				DisconnectImmediate();
		}

		private static void _CloseConnection(NetConnection connection, bool sendDisconnectionNotification, int timeout)
		{
			// Prevents sending a second disconnect on a connection already closing.
			if (connection.Status == NetConnectionStatus.Disconnecting)
				return;

			Log.Debug(LogFlags.Network, "Closing connection ", connection, " with a timeout of ", timeout, " milliseconds",
					sendDisconnectionNotification ? ", sending a disconnection notification" : "");

			// Lidgren takes seconds: timeout 200 ms becomes 0.2.
			connection.Disconnect(_ReasonNetServerDisconnect, ((float)timeout) / 1000, sendDisconnectionNotification, true);
		}

		/// <summary>
		/// Registers a MonoBehaviour to the list of listeners. All listeners are invoked at certain events, see
		/// the individual delegates for event specifics.
		/// </summary>
		/// <seealso cref="RemoveListener(MonoBehaviour)"/>
		/// <seealso cref="OnConnectedHandler"/>
		/// <seealso cref="OnFailedToConnectHandler"/>
		/// <seealso cref="OnDisconnectedHandler"/>
		/// <seealso cref="OnLobbyInitializedHandler"/>
		/// <seealso cref="OnPeerConnectedHandler"/>
		/// <seealso cref="OnPeerDisconnectedHandler"/>
		/// <seealso cref="OnSecurityInitializedHandler"/>
		/// <seealso cref="OnSecurityUninitializedHandler"/>
		public static void AddListener(MonoBehaviour component)
		{
			if (!d.listeners.Contains(component))
				d.listeners.Add(component);
		}

		/// <summary>
		/// Unregisters a MonoBehaviour to the list of listeners. All listeners are invoked at certain events, see
		/// the individual delegates for event specifics.
		///
		/// Returns true if the script was found and successfully removed as a listener.
		/// </summary>
		public static bool RemoveListener(MonoBehaviour component)
		{
			return d.listeners.Remove(component);
		}

		public static void RPC(LobbyMessageFlags flags, string rpcName, IEnumerable<LobbyPeer> targets, params object[] args)
		{
			_SendRPC(flags, rpcName, targets, args);
		}

		public static void RPC(LobbyMessageFlags flags, string rpcName, LobbyPeer target, params object[] args)
		{
			// A single target is wrapped in an array so every overload shares the dedup and
			// connected checks of the collection path.
			RPC(flags, rpcName, new[] { target }, args);
		}

		public static void RPC(string rpcName, IEnumerable<LobbyPeer> targets, params object[] args)
		{
			RPC(LobbyMessageFlags.Normal, rpcName, targets, args);
		}

		public static void RPC(string rpcName, LobbyPeer target, params object[] args)
		{
			RPC(LobbyMessageFlags.Normal, rpcName, new[] { target }, args);
		}

		#region peers

		/// <summary>
		/// Returns all peers connected to the lobby. Can only be called on the lobby.
		/// </summary>
		public static List<LobbyPeer> GetPeers()
		{
			_AssertIsReadyLobby("get peers");

			// A copy is returned so callers may hold it while peers connect or disconnect.
			return new List<LobbyPeer>(d.connectionToPeer.Values);
		}

		/// <summary>
		/// Returns all servers connected to the lobby. Can only be called on the lobby.
		/// </summary>
		public static List<LobbyPeer> GetServers()
		{
			_AssertIsReadyLobby("get servers");

			return GetPeers().FindAll(p => p.type == LobbyPeerType.Server);
		}

		/// <summary>
		/// Returns all clients connected to the lobby. Can only be called on the lobby.
		/// </summary>
		public static List<LobbyPeer> GetClients()
		{
			_AssertIsReadyLobby("get clients");

			return GetPeers().FindAll(p => p.type == LobbyPeerType.Client);
		}

		/// <summary>
		/// Returns true if the peer is the lobby itself or connected to the lobby. Can only be called on the lobby.
		/// </summary>
		public static bool IsPeerConnected(LobbyPeer peer)
		{
			_AssertIsReadyLobby("check if peer is connected");

			// The lobby peer is never in connectionToPeer, so it is checked separately.
			return peer == d.lobby || GetPeers().Contains(peer);
		}

		#endregion

		#region internal systems
		#region helpers

		/// <summary>
		/// Adds an internal system to the list of systems. This is done in the static constructor of the lobby.
		/// Also adds the internal system as a public script listener.
		/// </summary>
		/// <param name="system">System to add.</param>
		internal static void _AddSystem(ISystem system)
		{
			if (!d.systems.Contains(system))
			{
				d.systems.Add(system);
				// Systems are also added as listeners so their RPC methods are found by dispatch;
				// the two lists must stay matched.
				d.listeners.Add(system);
			}
		}

		/// <summary>
		/// Removes an internal system from the list of systems. Also removes the internal system from the public script
		/// listeners.
		/// </summary>
		/// <param name="system">System to remove.</param>
		internal static void _RemoveSystem(ISystem system)
		{
			if (!d.systems.Contains(system))
				return;

			d.systems.Remove(system);
			d.listeners.Remove(system);

			system.Stop();
		}

		/// <summary>
		/// Starts all internal systems in the list of systems.
		/// </summary>
		internal static void _StartSystems()
		{
			Log.Debug(LogFlags.Lobby, "Starting ", Utility.Quantify(d.systems.Count, "system"));
			// Iterates over a copy so a system that adds or removes systems while starting does
			// not break the loop.
			foreach (var system in new List<ISystem>(d.systems))
				system.Start();
		}

		/// <summary>
		/// Stops all internal systems in the list of systems.
		///
		/// Can be called even if the systems have already been stopped.
		/// </summary>
		internal static void _StopSystems()
		{
			foreach (var system in new List<ISystem>(d.systems))
				system.Stop();
		}
		#endregion
		#region update

		/// <summary>
		/// Updates all internal systems in the list of systems.
		/// </summary>
		internal static void _Update()
		{
			// Checked before the heartbeat so an expired Disconnect grace period shuts down before
			// more messages are read.
			if (d.disconnectTime != LobbyTime.zero && LobbyTime.localNow > d.disconnectTime)
				DisconnectImmediate();

			if (d.connectionStatus != LobbyConnectionStatus.Disconnected)
			{
				// SafeHeartbeat will catch exceptions and shut down Lidgren if exceptions are encountered
				if (!NetUtility.SafeHeartbeat(d.netBase))
				{
					DisconnectImmediate();
					return;
				}

				_CheckMessages();
			}
		}

		/// <summary>
		/// Reads network messages and calls event callback methods to handle them.
		/// </summary>
		private static void _CheckMessages()
		{
			// One buffer is reused for each read; handlers must finish with it before the next
			// message is read.
			NetBuffer buffer = d.netBase.CreateBuffer();
			NetMessageType type;
			NetConnection connection;
			NetworkEndPoint senderEndPoint;
			NetChannel channel;

			while (_ReadMessage(buffer, out type, out connection, out senderEndPoint, out channel))
			{
				switch (type)
				{
					case NetMessageType.Data:
						_OnLidgrenMessage(buffer, connection, senderEndPoint, channel, false);
						break;

					case NetMessageType.StatusChanged:
						string reason = buffer.ReadString();
						NetConnectionStatus newStatus = (NetConnectionStatus)buffer.ReadByte();
						_OnLidgrenStatusChanged(connection, senderEndPoint, newStatus, reason);
						break;

					case NetMessageType.ConnectionApproval:
						_OnLidgrenConnectionApproval(connection, senderEndPoint, buffer);
						break;

					case NetMessageType.ConnectionRejected:
						_OnLidgrenConnectionRejected(connection, senderEndPoint, buffer.ReadString());
						break;

					case NetMessageType.DebugMessage:
					case NetMessageType.VerboseDebugMessage:
						Log.Debug(LogFlags.Network, "Network debug message: ", buffer.ReadString());
						break;

					case NetMessageType.BadMessageReceived:
						Log.Warning(LogFlags.BadMessage, "Network received bad message: ", buffer.ReadString());
						break;
				}

				// A handler may have disconnected and reset d; reading on would use a disposed
				// network object.
				if (d.connectionStatus == LobbyConnectionStatus.Disconnected)
					break;
			}
		}

		/// <summary>
		/// Reads a network message. This is essentially a call to the actual network layer to read the message.
		///
		/// Returns true if a message is read, false otherwise.
		/// </summary>
		private static bool _ReadMessage(NetBuffer buffer, out NetMessageType type, out NetConnection connection, out NetworkEndPoint senderEndPoint, out NetChannel channel)
		{
			Assert.State(d.connectionStatus != LobbyConnectionStatus.Disconnected, "Cannot read messages when disconnected");

			if (d.isLobby)
				return d.netServer.ReadMessage(buffer, out type, out connection, out senderEndPoint, out channel);

			// A client has only the one connection, so every message is credited to the lobby
			// connection.
			connection = d.netClient.ServerConnection;
			return d.netClient.ReadMessage(buffer, out type, out senderEndPoint, out channel);
		}

		/// <summary>
		/// Called when an actual RPC message is received from Lidgren.
		/// </summary>
		private static void _OnLidgrenMessage(NetBuffer buffer, NetConnection connection, NetworkEndPoint senderEndPoint, NetChannel channel, bool isLocal)
		{
			// Local messages have no connection, so the status check applies only to remote ones.
			if (!isLocal && connection.Status != NetConnectionStatus.Connected)
			{
				Log.Debug(LogFlags.Network | LogFlags.BadMessage, "Dropping incoming message on connection ", connection, " since the connection is not connected");
				return;
			}

			Log.Info(LogFlags.Network, "Received message from ", senderEndPoint, " on channel ", channel);

			// Decrypt
			if (SecurityLayer.IsEncrypted(buffer))
			{
				SecurityLayer security;
				if (d.connectionToSecurity.TryGetValue(connection, out security))
				{
					if ((d.isLobby && !security.ServerDecrypt(ref buffer)) || (!d.isLobby && !security.ClientDecrypt(ref buffer)))
					{
						Log.Debug(LogFlags.BadMessage | LogFlags.Security, "Dropping encrypted incoming message on connection ", connection, " since decryption failed");
						return;
					}
				}
				else
				{
					Log.Debug(LogFlags.BadMessage | LogFlags.Security, "Dropping encrypted incoming message on connection ", connection, " since security has not been initialized");
					return;
				}
			}

			// Convert the buffer to a usable message
			Message message;

			try
			{
				message = Message.CreateFromBuffer(buffer, connection, channel);
			}
			catch (Exception exception)
			{
				Log.Error(LogFlags.BadMessage, "Failed parsing an incoming message on connection ", connection, ", error: ", exception.Message);
				return;
			}

			// Execute the message
			_ExecuteRPC(message, isLocal);
		}

		/// <summary>
		/// Called when a lobby server's connection status changes.
		/// </summary>
		private static void _OnLidgrenStatusChanged(NetConnection connection, NetworkEndPoint connectionEndPoint, NetConnectionStatus newStatus, string reason)
		{
			Log.Info(LogFlags.Network, "Status of connection ", connection, " changed to ", newStatus, ", reason: ", reason);

			if (d.isLobby)
			{
				if (newStatus == NetConnectionStatus.Connected)
					_OnLidgrenPeerConnected(connection);
				else if (newStatus == NetConnectionStatus.Disconnecting)
					_OnLidgrenPeerDisconnected(connection);
			}
			else
			{
				if (newStatus == NetConnectionStatus.Connected)
					_OnLidgrenConnected();
				else if (newStatus == NetConnectionStatus.Disconnected)
				{
					// A drop before ConnectResponse is reported as a timeout failure, not as a
					// disconnect.
					if (d.connectionStatus == LobbyConnectionStatus.Connecting)
						_OnFailedToConnect(LobbyConnectionError.ConnectionTimeout);
					else
						_OnDisconnected(reason);
				}
			}
		}

		/// <summary>
		/// Called on the lobby when a peer asks to connect. Only approves the connection if the password matches.
		/// </summary>
		private static void _OnLidgrenConnectionApproval(NetConnection connection, NetworkEndPoint connectionEndPoint, NetBuffer buffer)
		{
			if (!d.lobbyPasswordHash.isEmpty)
			{
				// No hail data is treated as an empty byte array, so a peer without a password
				// fails the check rather than throwing.
				Password password = new Password(connection.RemoteHailData ?? new byte[0]);

				if (!d.lobbyPasswordHash.Equals(password))
				{
					Log.Debug(LogFlags.Lobby, connection, " was disapproved because of invalid password");
					// The reason text must match the literal tested in
					// _OnLidgrenConnectionRejected, which turns it into InvalidPassword.
					connection.Disapprove("Invalid Password");
					return;
				}
			}

			connection.Approve();
		}

		/// <summary>
		/// Called on the lobby when a network connection to a peer has been established.
		/// </summary>
		private static void _OnLidgrenPeerConnected(NetConnection connection)
		{
			if (d.requireSecurityForConnecting)
				_InitializeSecurity(connection);
		}

		/// <summary>
		/// Called on the lobby when an internal connect request is received from a server or client.
		/// </summary>
		internal static void _RPCConnectRequest(LobbyPeerType peerType, Message message)
		{
			if (peerType != LobbyPeerType.Server && peerType != LobbyPeerType.Client)
			{
				Log.Warning(LogFlags.Lobby | LogFlags.BadMessage, "Dropping connect request on connection ", message.connection, " since peerType is invalid: ", peerType);
				return;
			}

			Log.Debug(LogFlags.Lobby, peerType, " requesting to connect");

			// A repeated request on an already registered connection would break the two-way peer
			// maps, so it is dropped.
			if (d.connectionToPeer.ContainsKey(message.connection))
			{
				Log.Warning(LogFlags.Lobby | LogFlags.BadMessage, "Dropping connect request on connection ", message.connection, " since peer is already connected");
				return;
			}

			SecurityLayer security;
			// A layer that exists but is still enabling or disabling blocks the request; the
			// client sends ConnectRequest again once it enables security.
			if (d.connectionToSecurity.TryGetValue(message.connection, out security) && security.status != LobbySecurityStatus.Enabled)
			{
				Log.Warning(LogFlags.Lobby | LogFlags.Security, "Ignoring connect request until security has been initialized");
				return;
			}

			// security is null here only when TryGetValue found no layer.
			if (d.requireSecurityForConnecting && security == null)
			{
				Log.Warning(LogFlags.Lobby | LogFlags.Security, "Ignoring connect request because security is required but has not been initialized");
				return;
			}

			LobbyPeer newPeer = _AllocatePeer(peerType, message.connection.RemoteEndpoint);
			_AddPeer(newPeer, message.connection);

			// The response carries the new peer ID, which the client stores as its own peer ID.
			_InternalRPC(Message.InternalCode.ConnectResponse, message.connection, newPeer.id);
			_OnPeerConnected(newPeer, message.connection);
		}

		/// <summary>
		/// Called on the lobby when a peer has been accepted as connected.
		/// </summary>
		private static void _OnPeerConnected(LobbyPeer peer, NetConnection connection)
		{
			Log.Info(LogFlags.Lobby, "Peer ", peer, " connected");

			d.statistics.peerConnects.Increment();
			d.statistics.peerConnects.successful.Increment();
			d.statistics.peers.Increment();

			if (peer.type == LobbyPeerType.Server)
				d.statistics.servers.Increment();
			else
				d.statistics.clients.Increment();

			if (_OnPeerConnectedEvent != null)
				_OnPeerConnectedEvent(peer);
			_NotifyEvent("OnPeerConnected", peer);

			// Security may finish before the peer exists; in that case the initialized event is
			// raised now, once a peer object is there.
			if (d.connectionToSecurity.ContainsKey(connection))
				_NotifySecurityInitialized(peer);
		}

		/// <summary>
		/// Called on the lobby when the connection to a peer is being closed.
		/// </summary>
		private static void _OnLidgrenPeerDisconnected(NetConnection connection)
		{
			// The security layer is removed even for connections that never became peers.
			_RemoveSecurity(connection);

			if (!d.connectionToPeer.ContainsKey(connection))
				return;

			LobbyPeer peer = d.connectionToPeer[connection];

			d.statistics.peerDisconnects.Increment();
			d.statistics.peerDisconnects.successful.Increment();
			d.statistics.peers.Decrement();

			if (peer.type == LobbyPeerType.Server)
				d.statistics.servers.Decrement();
			else
				d.statistics.clients.Decrement();

			// Removed and ID released before events fire, so handlers already see the peer as
			// gone.
			_DeallocateAndRemovePeer(peer);

			if (_OnPeerDisconnectedEvent != null)
				_OnPeerDisconnectedEvent(peer);
			_NotifyEvent("OnPeerDisconnected", peer);
		}

		/// <summary>
		/// Called on a client when a connection to the lobby server has been successfully established. Causes the client to
		/// send an internal connect request to the lobby server. 
		/// </summary>
		private static void _OnLidgrenConnected()
		{
			_InternalRPC(Message.InternalCode.ConnectRequest, d.netClient.ServerConnection, d.peerType);
		}

		/// <summary>
		/// Called on a client when an internal connect response is received from the lobby.
		/// </summary>
		internal static void _RPCConnectResponse(uint localPeerID, Message message)
		{
			// Guards against duplicate or late responses resetting peer state after connecting.
			if (d.connectionStatus != LobbyConnectionStatus.Connecting)
			{
				Log.Warning(LogFlags.BadMessage | d.peerFlag, "Dropping connect response from lobby since already connected");
				return;
			}

			// Connection has been approved by the lobby

			d.lobby = new LobbyPeer(LobbyPeerType.Lobby, _LobbyPeerID, d.netClient.ServerConnection.RemoteEndpoint);
			_AddPeer(d.lobby, d.netClient.ServerConnection);

			d.connectionStatus = LobbyConnectionStatus.Connected;
			// Status goes to Connected before the peer is built so that systems and handlers see a
			// connected state.
			d.peer = new LobbyPeer(d.peerType, localPeerID, d.localEndpoint);

			_StartSystems();

			Log.Info(d.peerFlag, "Connected to lobby");

			if (_OnConnectedEvent != null)
				_OnConnectedEvent();
			_NotifyEvent("OnConnected");

			// Check in case the security request from the lobby arrived before the connect response
			if (d.connectionToSecurity.ContainsKey(d.netClient.ServerConnection))
				_NotifySecurityInitialized(d.peer);
		}

		/// <summary>
		/// Called on a client when the lobby does not approve, e.g. because of an invalid password.
		/// </summary>
		private static void _OnLidgrenConnectionRejected(NetConnection connection, NetworkEndPoint connectionEndPoint, string reason)
		{
			Log.Info(LogFlags.Network, "Rejected by server, reason: ", reason);

			_OnFailedToConnect(reason == "Invalid Password" ? LobbyConnectionError.InvalidPassword : LobbyConnectionError.ConnectionFailed);
		}

		private static void _OnFailedToConnect(LobbyConnectionError error)
		{
			Log.Info(LogFlags.Network, "Failed to connect to the lobby, error: ", error);

			_Reset();

			if (_OnFailedToConnectEvent != null)
				_OnFailedToConnectEvent(error);
			_NotifyEvent("OnFailedToConnect", error);
		}

		internal static void _RPCSecurityRequest(PublicKey publicKey)
		{
			// With no expected key set, any lobby key is accepted.
			if (d.publicKey != null && !d.publicKey.Equals(publicKey))
			{
				_OnFailedToConnect(LobbyConnectionError.RSAPublicKeyMismatch);
				return;
			}

			Log.Info(LogFlags.Security, "Received security request from lobby, adding security layer");

			SecurityLayer security = new SecurityLayer(publicKey);
			d.connectionToSecurity[d.netClient.ServerConnection] = security;

			Log.Info(LogFlags.Security, "Generating symmetric key of size ", d.symmetricKeySize, " bits");

			SymmetricKey symmetricKey = SymmetricKey.Generate(d.symmetricKeySize);

			// The symmetric key is sent before enabling the layer, so this response goes out
			// encrypted with the lobby's public key, which only its private key opens.
			_InternalRPC(Message.InternalCode.SecurityResponse, d.netClient.ServerConnection, symmetricKey);
			security.Enable(symmetricKey);

			// While connecting, the earlier ConnectRequest was ignored pending security, so it is
			// sent again now.
			if (d.connectionStatus == LobbyConnectionStatus.Connecting)
				_InternalRPC(Message.InternalCode.ConnectRequest, d.netClient.ServerConnection, d.peerType);
			else if (d.connectionStatus == LobbyConnectionStatus.Connected)
				_NotifySecurityInitialized(d.peer);
		}

		internal static void _RPCUnsecurityRequest()
		{
			if (!d.connectionToSecurity.ContainsKey(d.netClient.ServerConnection))
			{
				Log.Warning(LogFlags.BadMessage | d.peerFlag, "Dropping security uninitialization request from lobby since security is not initialized");
				return;
			}

			Log.Info(LogFlags.Security, "Received security uninitialization request from lobby, removing security layer");

			// Removed before the response is sent, so the response travels in plaintext as the
			// lobby expects.
			d.connectionToSecurity.Remove(d.netClient.ServerConnection);
			_InternalRPC(Message.InternalCode.UnsecurityResponse, d.netClient.ServerConnection);

			_NotifySecurityUninitialized(d.peer);
		}

		/// <summary>
		/// Called when a lobby or client has disconnected. For the lobby, when a client has disconnected, this is instead represented as a
		/// status change.
		/// </summary>
		private static void _OnDisconnected(string reason)
		{
			if (reason == _ReasonNetServerDisconnect)
				Log.Info(d.peerFlag, "Lobby disconnected");
			else if (reason == _ReasonNetClientDisconnect)
				Log.Info(d.peerFlag, "Disconnected from lobby");

			// Reset comes before the handlers so they see a disconnected state and may reconnect
			// right away.
			_Reset();

			if (_OnDisconnectedEvent != null)
				_OnDisconnectedEvent();
			_NotifyEvent("OnDisconnected");
		}
		#endregion
		#region security

		/// <summary>
		/// Sends a security request to the connection and adds a security layer for it.
		/// </summary>
		private static void _InitializeSecurity(NetConnection connection)
		{
			Assert.State(!d.connectionToSecurity.ContainsKey(connection), "Cannot initialize security since peer already has security");

			Log.Info(LogFlags.Security, "Initializing security for connection ", connection);

			SecurityLayer security = new SecurityLayer(d.privateKey);
			// The layer is stored before the request goes out so the response finds it; the
			// request is sent before enabling and is therefore unencrypted.
			d.connectionToSecurity[connection] = security;

			_InternalRPC(Message.InternalCode.SecurityRequest, connection, security.GetPublicKey());
		}

		/// <summary>
		/// Sends a security uninitialization request to the connection and starts disabling its security layer.
		/// </summary>
		private static void _UninitializeSecurity(NetConnection connection)
		{
			Assert.State(d.connectionToSecurity.ContainsKey(connection), "Cannot uninitialize security since peer does not have security");
			Assert.State(d.connectionToSecurity[connection].status == LobbySecurityStatus.Enabled, "Cannot uninitialize security while it is being initialized or uninitialized");

			Log.Info(LogFlags.Security, "Uninitializing security for connection ", connection);

			_InternalRPC(Message.InternalCode.UnsecurityRequest, connection);
			// The layer enters a disabling state instead of being removed, so messages in flight
			// stay decryptable until the peer answers.
			d.connectionToSecurity[connection].BeginDisabling();
		}

		/// <summary>
		/// Removes the security layer of the connection, if there is one.
		/// </summary>
		private static void _RemoveSecurity(NetConnection connection)
		{
			if (!d.connectionToSecurity.ContainsKey(connection))
				return;

			Log.Info(LogFlags.Security, "Removing security layer for connection ", connection);
			d.connectionToSecurity.Remove(connection);
		}

		/// <summary>
		/// Called on the lobby when a peer responds to a security request with its symmetric key.
		/// </summary>
		internal static void _RPCSecurityResponse(SymmetricKey symmetricKey, Message message)
		{
			if (!d.connectionToSecurity.ContainsKey(message.connection))
			{
				Log.Warning(LogFlags.BadMessage | LogFlags.Security, "Dropping security response from connection ", message.connection, " since it was not requested");
				return;
			}

			Log.Info(LogFlags.Security, "Enabling security layer for connection ", message.connection);
			d.connectionToSecurity[message.connection].Enable(symmetricKey);

			if (d.connectionToPeer.ContainsKey(message.connection))
				_NotifySecurityInitialized(d.connectionToPeer[message.connection]);
		}

		/// <summary>
		/// Called on the lobby when a peer confirms that security has been uninitialized.
		/// </summary>
		internal static void _RPCUnsecurityResponse(Message message)
		{
			if (!d.connectionToSecurity.ContainsKey(message.connection) || d.connectionToSecurity[message.connection].status != LobbySecurityStatus.Disabling)
			{
				Log.Warning(LogFlags.BadMessage | LogFlags.Security, "Dropping security uninitialization response from connection ", message.connection, " since it was not requested");
				return;
			}

			_RemoveSecurity(message.connection);
			if (d.connectionToPeer.ContainsKey(message.connection))
				_NotifySecurityUninitialized(d.connectionToPeer[message.connection]);
		}

		#endregion
		#region rpc

		/// <summary>
		/// Sends an internal RPC on the given connection.
		/// </summary>
		internal static void _InternalRPC(Message.InternalCode internalCode, NetConnection connection, params object[] args)
		{
			Message message = Message.CreateNew(LobbyMessageFlags.Normal, "", internalCode);
			ParameterWriter.WriteUnprepared(message.stream, args);

			_SendMessage(message, connection);
		}

		/// <summary>
		/// Sends an RPC to each of the distinct targets.
		/// </summary>
		private static void _SendRPC(LobbyMessageFlags flags, string rpcName, IEnumerable<LobbyPeer> targets, params object[] args)
		{
			// Checked before the connection test so calls with no targets are ignored even while
			// disconnected.
			if (!targets.Any())
			{
				Log.Debug(LogFlags.RPC, "Ignoring sending RPC ", _RPCToString(rpcName), " since no targets were specified");
				return;
			}

			if (!d.isConnected)
			{
				Log.Debug(LogFlags.RPC, "Ignoring sending RPC ", _RPCToString(rpcName), " since connection status is not Connected but ", d.connectionStatus);
				return;
			}

			// Distinct stops a peer listed twice from receiving the RPC twice.
			foreach (LobbyPeer target in targets.Distinct())
				_SendRPC(flags, rpcName, target, args);
		}

		/// <summary>
		/// Sends an RPC to a single target.
		/// </summary>
		private static void _SendRPC(LobbyMessageFlags flags, string rpcName, LobbyPeer target, params object[] args)
		{
			Assert.Argument(d.isLobby || target == d.lobby, "Invalid RPC target: " + target + ", servers and clients can only send RPCs to the lobby");

			// The local peer is not in peerToConnection; without this exception RPCs to self would
			// be dropped.
			if (target != d.peer && !d.peerToConnection.ContainsKey(target))
			{
				Log.Warning(LogFlags.RPC, "Ignoring sending RPC ", _RPCToString(rpcName), " since peer ", target, " is no longer connected");
				return;
			}

			d.statistics.rpcsSent.Increment();
			d.statistics.rpcsSent.successful.Increment();

			Message message = Message.CreateNew(flags, rpcName, Message.InternalCode.None);
			d.rpcWriter.Write(message.stream, rpcName, args);

			_SendMessage(message, target);
		}

		/// <summary>
		/// Sends a message to a peer. Messages to this peer itself are executed locally.
		/// </summary>
		private static void _SendMessage(Message message, LobbyPeer target)
		{
			if (target == d.peer)
			{
				// The self-send is delivered straight to the receive path with isLocal true,
				// skipping encryption and the connection checks.
				_OnLidgrenMessage(NetBuffer.FromData(message.stream._data), null, d.localEndpoint, message.channel, true);
				return;
			}

			_SendMessage(message, d.peerToConnection[target]);
		}

		/// <summary>
		/// Sends a message on a connection, encrypting it if security is enabled for the connection.
		/// </summary>
		private static void _SendMessage(Message message, NetConnection connection)
		{
			NetBuffer buffer = uLink.Utility.ToBuffer(message.stream);

			// Encryption happens before the status check, so a message to a closed connection is
			// still encrypted and then dropped.
			if (message.isEncryptable && d.connectionToSecurity.ContainsKey(connection))
			{
				SecurityLayer security = d.connectionToSecurity[connection];

				if ((d.isLobby && !security.ServerEncrypt(ref buffer)) || (!d.isLobby && !security.ClientEncrypt(ref buffer)))
				{
					Log.Error(LogFlags.BadMessage | LogFlags.Security, "Dropping outgoing message on connection ", connection, " since encryption failed");
					return;
				}
			}

			if (connection.Status != NetConnectionStatus.Connected)
			{
				Log.Debug(LogFlags.RPC, "Ignoring sending ", message.isInternal ? "internal RPC " : "RPC ", _RPCToString(message.name), " since connection ", connection, " is not connected");
				return;
			}

			Log.Info(LogFlags.RPC, "Sending ", message.isInternal ? "internal RPC " : "RPC ", _RPCToString(message), " on connection ", connection);
			connection.SendMessage(buffer, message.channel);
		}

		/// <summary>
		/// Called when a message is received. This method witll parse the message type and execute the RPC with the message
		/// contents. For internal messages, a call to <see cref="_ExecuteInternalRPC"/> will be made instead.
		/// </summary>
		private static void _ExecuteRPC(Message message, bool isLocal)
		{
			if (message.isInternal)
			{
				_ExecuteInternalRPC(message);
				return;
			}

			// A connection is a peer only once its connect request has been accepted.
			if (!isLocal && !d.connectionToPeer.ContainsKey(message.connection))
			{
				Log.Warning(LogFlags.RPC | LogFlags.BadMessage, "Dropping RPC ", _RPCToString(message), " from connection ", message.connection, " since it has not connected as a peer");
				return;
			}

			// Local RPCs have no connection to look up, so the sender is this peer.
			LobbyPeer peer = isLocal ? d.peer : _GetPeer(message.connection);
			LobbyMessageInfo info = new LobbyMessageInfo(peer);

			Log.Debug(LogFlags.RPC, "Executing RPC ", _RPCToString(message));
			d.statistics.rpcsReceived.Increment();

			if (String.IsNullOrEmpty(message.name))
			{
				Log.Debug(LogFlags.RPC | LogFlags.BadMessage, "Dropped unnamed RPC ", message);
				d.statistics.rpcsReceived.failed.Increment();
				return;
			}

			// Full RPC, execute RPC
			var rpcInstance = new RPCInstance(d.listeners.ToArray(), message.name, typeof(LobbyMessageInfo).TypeHandle);

			try
			{
				rpcInstance.Execute(message.stream, info);
			}
			catch (Exception)
			{
				d.statistics.rpcsReceived.failed.Increment();
				// Rethrown after counting so listener exceptions still reach the caller; the
				// success counter is skipped.
				throw;
			}

			d.statistics.rpcsReceived.successful.Increment();
		}

		/// <summary>
		/// Executes an internal RPC.
		/// </summary>
		private static void _ExecuteInternalRPC(Message message)
		{
			Log.Debug(LogFlags.RPC, "Executing internal RPC ", _RPCToString(message));

			// These two handlers use the connection to the lobby, which the lobby itself lacks.
			if (d.isLobby && (message.internalCode == Message.InternalCode.SecurityRequest || message.internalCode == Message.InternalCode.UnsecurityRequest))
			{
				Log.Warning(LogFlags.RPC | LogFlags.BadMessage, "Dropping internal RPC ", _RPCToString(message), " on connection ", message.connection, " since only servers and clients take it");
				return;
			}

			switch (message.internalCode)
			{
				// Server preparation
				case Message.InternalCode.ConnectRequest:
					// Request codes are handled on the lobby and response codes on clients; each
					// side's handler relies on its own role's state.
					_RPCConnectRequest(message.stream.Read<LobbyPeerType>(), message);
					break;
				case Message.InternalCode.SecurityResponse:
					_RPCSecurityResponse(message.stream.Read<SymmetricKey>(), message);
					break;
				case Message.InternalCode.UnsecurityResponse:
					_RPCUnsecurityResponse(message);
					break;

				// Client configuration
				case Message.InternalCode.ConnectResponse:
					_RPCConnectResponse(message.stream.ReadUInt32(), message);
					break;
				case Message.InternalCode.SecurityRequest:
					_RPCSecurityRequest(message.stream.Read<PublicKey>());
					break;
				case Message.InternalCode.UnsecurityRequest:
					_RPCUnsecurityRequest();
					break;
				default:
					Log.Error(LogFlags.RPC, "Unknown internal RPC: ", message.internalCode);
					break;
			}
		}
		#endregion
		#endregion

		#region reset

		/// <summary>
		/// Shuts down the network connection, stops all internal systems, and resets all variables to
		/// their original state.
		/// </summary>
		private static void _Reset()
		{
			// Systems stop before d is replaced so they can still read the old state while
			// shutting down.
			_StopSystems();

			if (d.isDatabaseEnabled && Database.isConnected)
				Database.Disconnect();

			// The network object is dropped with d, so its socket is closed here.
			if (d.netBase != null)
				d.netBase.Dispose();

			// Create a new data object with the original values
			var old = d;

			d = new Data();
			
			d.listeners = old.listeners;
			d.systems = old.systems;
			d.config = old.config;
			// Config keeps its user settings across resets but must point at the new Data, or
			// _Apply would configure the old network object.
			d.config.d = d;
			d.isDatabaseNodeAdded = old.isDatabaseNodeAdded;
			// The security and password settings are the user's too.
			d.publicKey = old.publicKey;
			d.privateKey = old.privateKey;
			d.symmetricKeySize = old.symmetricKeySize;
			d.lobbyPassword = old.lobbyPassword;
			d.lobbyPasswordHash = old.lobbyPasswordHash;
			d.requireSecurityForConnecting = old.requireSecurityForConnecting;
		}
		#endregion
		#region RPC helpers

		/// <summary>
		/// Returns a <see cref="LobbyPeer"/> that represents a connection.
		/// </summary>
		private static LobbyPeer _GetPeer(NetConnection connection)
		{
			return d.connectionToPeer[connection];
		}

		/// <summary>
		/// Adds a peer as a handle for a connection.
		/// </summary>
		private static void _AddPeer(LobbyPeer peer, NetConnection connection)
		{
			Assert.Condition(!d.peerToConnection.ContainsKey(peer), "");
			Assert.Condition(!d.connectionToPeer.ContainsKey(connection), "");

			d.peerToConnection[peer] = connection;
			d.connectionToPeer[connection] = peer;
		}

		/// <summary>
		/// Creates a peer with a newly allocated peer ID.
		/// </summary>
		private static LobbyPeer _AllocatePeer(LobbyPeerType peerType, NetworkEndPoint endpoint)
		{
			uint id = d.peerIDAllocator.AllocateID();

			return new LobbyPeer(peerType, id, endpoint);
		}

		/// <summary>
		/// Removes a peer from the connection lookups and releases its peer ID.
		/// </summary>
		private static void _DeallocateAndRemovePeer(LobbyPeer peer)
		{
			d.connectionToPeer.Remove(d.peerToConnection[peer]);
			d.peerToConnection.Remove(peer);
			d.peerIDAllocator.DeallocateID(peer.id);
		}

		private static void _AssertIsReadyLobby(string operationDescription)
		{
			Assert.State(isConnected && isLobby, "Must be connected as lobby to " + operationDescription);
		}

		#endregion
		#region event helpers

		/// <summary>
		/// Notifies the scripts that were added as listeners of an event by sending a message
		/// to them with the name of the event and the given data.
		/// </summary>
		private static void _NotifyEvent(string eventName)
		{
			foreach (var gameObject in _GetUniqueGameObjects(d.listeners))
				gameObject.SendMessage(_EventPrefix + eventName, SendMessageOptions.DontRequireReceiver);
		}

		/// <summary>
		/// Notifies the scripts that were added as listeners of an event by sending a message
		/// to them with the name of the event and the given data.
		/// </summary>
		private static void _NotifyEvent(string eventName, object o)
		{
			foreach (var gameObject in _GetUniqueGameObjects(d.listeners))
				gameObject.SendMessage(_EventPrefix + eventName, o, SendMessageOptions.DontRequireReceiver);
		}

		private static void _NotifySecurityInitialized(LobbyPeer peer)
		{
			if (_OnSecurityInitializedEvent != null)
				_OnSecurityInitializedEvent(peer);

			_NotifyEvent("OnSecurityInitialized", peer);
		}

		private static void _NotifySecurityUninitialized(LobbyPeer peer)
		{
			if (_OnSecurityUninitializedEvent != null)
				_OnSecurityUninitializedEvent(peer);

			_NotifyEvent("OnSecurityUninitialized", peer);
		}

		/// <summary>
		/// Returns a list of game objects to which are unique and a component references one of the game objects in the list.
		/// </summary>
		private static List<GameObject> _GetUniqueGameObjects(List<object> objects)
		{
			// Several listeners on one GameObject would otherwise get each SendMessage more than
			// once.
			return new List<GameObject>(objects
					.FindAll(o => o is MonoBehaviour)
					.Select(o => ((MonoBehaviour)o).gameObject)
					.Distinct());
		}
		#endregion

		#region RPC message string helpers

		private static string _RPCToString(string rpcName)
		{
			return "\"" + rpcName + "\"";
		}

		private static string _RPCToString(Message.InternalCode internalCode)
		{
			return _RPCToString(internalCode.ToString());
		}

		private static string _RPCToString(Message message)
		{
			return "["+message+"]";
		}

		#endregion

		#region database

		/// <summary>
		/// Internal startup function that initializes the server and starts connections to the database.
		/// </summary>
		internal static void _ConnectToDatabase()
		{
			Log.Info(LogFlags.Lobby, "Connecting to database on URL ", d.databaseURL, " and port ", d.databasePort);

			// Add a node (but only once)
			if (!d.isDatabaseNodeAdded)
			{
				Database.AddNode("uLobbyNode", d.databaseURL, d.databasePort);
				d.isDatabaseNodeAdded = true;
			}

			// Connect to the database server
			Database.Connect(_OnConnectToDatabaseSuccessful, _OnConnectToDatabaseFailed);
		}

		/// <summary>
		/// When a database connection has successfully been establish, this is called. The lobby systems have already
		/// been started by InitializeLobby.
		/// </summary>
		private static void _OnConnectToDatabaseSuccessful()
		{
			Log.Info(LogFlags.Lobby, "Connected to database");
		}

		/// <summary>
		/// Called when a database connection fails to be established. Logs the error.
		/// </summary>
		private static void _OnConnectToDatabaseFailed(string errorMessage)
		{
			Log.Error(LogFlags.Lobby, "Failed to connect to database, error: ", errorMessage);
		}

		#endregion

		private Lobby() {}
	}
}
