/*
 * Keeps a list of game servers on the lobby and mirrors it to every connected peer. A server peer
 * calls AddServer, RemoveServer or UpdateServerData, which only send an RPC to the lobby. The
 * lobby handlers check that the registry is not authoritative and pass the request to Master,
 * which changes the list, counts the attempt, broadcasts the change to clients and raises the
 * matching event. Clients apply those broadcasts to their own copy in their RPC handlers and raise
 * the same events. All state lives in the static Data instance d, which a peer receives in full
 * when it connects and which Stop replaces.
 */
using System;
using System.Collections.Generic;
using uLink;
using BitStream = uLink.BitStream;

namespace uLobby {
    /// <summary>
    ///   Describes the server registry system.
    /// </summary>
    public class ServerRegistry : ISystem {
        /// <summary>
        /// All state and operations are static, so an instance only serves as the ISystem hook for
        /// Start and Stop.
        /// </summary>
        internal ServerRegistry() {
        }

        /// <summary>
        ///   Occurs when a server is added to the server list.
        /// </summary>
        public static event OnServerAddedHandler OnServerAdded {
            // The events are static and backed by private delegates, so both the lobby-side Master
            // methods and the client-side RPC handlers can raise them.
            add { _OnServerAddedEvent += value; }
            remove { _OnServerAddedEvent -= value; }
        }

        /// <summary>
        ///   Occurs when a server is removed from the server list.
        /// </summary>
        public static event OnServerRemovedHandler OnServerRemoved {
            add { _OnServerRemovedEvent += value; }
            remove { _OnServerRemovedEvent -= value; }
        }

        /// <summary>
        ///   Occurs when the data for a server is updated.
        /// </summary>
        public static event OnServerDataUpdatedHandler OnServerDataUpdated {
            add { _OnServerDataUpdatedEvent += value; }
            remove { _OnServerDataUpdatedEvent -= value; }
        }

        /// <summary>
        ///   Gets server registry statistics.
        /// </summary>
        /// <returns>
        ///   The server registry statistics.
        /// </returns>
        public static Statistics statistics {
            // Reads the current Data instance, so the counts restart from zero after Stop replaces
            // it.
            get { return d.statistics; }
        }

        void ISystem.Start() {
            Log.Debug(LogFlags.ServerRegistry, "Starting server registry");

            // Listen for Lobby events
            Lobby.OnPeerConnected += _OnPeerConnected;
            // Connecting peers receive the full list and disconnecting servers are removed; both
            // handlers are active only between Start and Stop.
            Lobby.OnPeerDisconnected += _OnPeerDisconnected;
        }

        void ISystem.Stop() {
            // Stopping discards the server list and statistics by replacing d, so a later Start
            // begins with an empty registry.
            Log.Debug(LogFlags.ServerRegistry, "Stopping server registry");

            // Clear data
            d = new Data();

            // Stop listening for Lobby events
            Lobby.OnPeerConnected -= _OnPeerConnected;
            Lobby.OnPeerDisconnected -= _OnPeerDisconnected;
        }

        /// <summary>
        ///   Adds the current server to the server registry.
        /// </summary>
        /// <param name='host'>
        ///   The host at which the current server is running.
        /// </param>
        /// <param name='port'>
        ///   The port at which the current server is running.
        /// </param>
        /// <param name='data'>
        ///   The data that will be immediately set for the server in the server registry.
        /// </param>
        public static void AddServer(string host, int port, params object[] data) {
            // Only a connected server peer may register itself. The lobby records the entry under
            // the sending peer, so a server cannot add an entry for another peer.
            _AssertIsReadyServer("add server to the server registry");
            Assert.ArgumentNotNull(host, "host");
            _AddServer(host, port, data);
        }

        /// <summary>
        ///   Adds the current server to the server registry.
        /// </summary>
        /// <remarks>
        ///   This method will add the current server using the default IP address, which will simply be the externally
        ///   visible IP for this current server.
        /// </remarks>
        /// <param name='port'>
        ///   The port at which the current server is running.
        /// </param>
        /// <param name='data'>
        ///   The data that will be immediately set for the server in the server registry.
        /// </param>
        public static void AddServer(int port, params object[] data) {
            _AssertIsReadyServer("add server to the server registry");
            // A null address selects the default-address RPC, in which the lobby uses the IP
            // address it sees the sender connecting from.
            _AddServer(null, port, data);
        }

        private static void _AddServer(string ipAddress, int port, params object[] data) {
            Assert.ArgumentArrayNotNull(data, "data");
            // Missing or empty data is sent as a zero-length byte array, which ServerInfo.data
            // later reports as null.
            var dataBytes = (data != null && data.Length != 0) ? Utility.GetDataBytes(data) : new byte[0];

            if (ipAddress != null)
                Lobby.RPC("_RPCServerRegistryAddServer", Lobby.lobby, ipAddress, port, dataBytes);
            else
                Lobby.RPC("_RPCServerRegistryAddServerDefaultAddress", Lobby.lobby, port, dataBytes);
        }

        /// <summary>
        ///   Removes the current server from the server registry.
        /// </summary>
        public static void RemoveServer() {
            _AssertIsReadyServer("remove server from the server registry");
            // The lobby removes the entry registered for the sender, so no other arguments are
            // needed.
            Lobby.RPC("_RPCServerRegistryRemoveServer", Lobby.lobby);
        }

        /// <summary>
        ///   Updates the data for the current server in the server registry.
        /// </summary>
        /// <param name='data'>
        ///   The data to update with.
        /// </param>
        public static void UpdateServerData(params object[] data) {
            _AssertIsReadyServer("update data");
            Assert.ArgumentArrayNotNull(data, "data");
            // Unlike adding, an update must carry at least one value.
            Assert.Argument(data.Length != 0, "Data cannot be empty");
            Lobby.RPC("_RPCServerRegistryUpdateServerData", Lobby.lobby, Utility.GetDataBytes(data));
        }

        /// <summary>
        ///   Gets an enumerator listing the list of servers.
        /// </summary>
        /// <returns>
        ///   An enumerator listing the list of servers.
        /// </returns>
        /// <exception cref="System.InvalidOperationException">
        ///   Thrown when <c>Lobby.isConnected</c> is <c>false</c>.
        /// </exception>
        public static IEnumerable<ServerInfo> GetServers() {
            Assert.State(Lobby.isConnected, "Must be connected to lobby to get servers");

            // Returns an empty list rather than null. Otherwise the live registry list is
            // returned, so its contents change as RPCs arrive.
            if (d.servers == null)
                return new List<ServerInfo>();

            return d.servers;
        }

        [RPC]
        protected static void _RPCOnServerAdded(ServerInfo server) {
            Log.Info(LogFlags.ServerRegistry, "Server ", server.peer, " added to server registry");

            // On the client side, the lobby sends this only for a peer it did not already hold, so
            // appending keeps the same order as the lobby's list.
            d.servers.Add(server);

            if (_OnServerAddedEvent != null)
                _OnServerAddedEvent(server);
        }

        [RPC]
        protected static void _RPCOnServerRemoved(ServerInfo server) {
            Log.Info(LogFlags.ServerRegistry, "Server ", server.peer, " removed from server registry");

            // Removal goes by ServerInfo equality, which compares only the peer, so the received
            // copy finds the matching local entry.
            d.servers.Remove(server);

            if (_OnServerRemovedEvent != null)
                _OnServerRemovedEvent(server);
        }

        [RPC]
        protected static void _RPCOnServerDataUpdated(int serverIndex, byte[] data) {
            // The index comes from the lobby's list. It points at the right entry only because
            // clients start from the full list sent on connect, then append and remove by peer in
            // the same sequence as the lobby.
            var serverInfo = d.servers[serverIndex];

            Log.Debug(LogFlags.ServerRegistry, "Data for server ", serverInfo, " updated");

            // The bytes are replaced in place, so ServerInfo.data on the same object returns the
            // new data.
            serverInfo._data = data;

            if (_OnServerDataUpdatedEvent != null)
                _OnServerDataUpdatedEvent(serverInfo);
        }

        [RPC]
        protected static void _RPCOnServerListUpdated(ServerInfo[] servers, bool dummy) {
            Log.Debug(LogFlags.ServerRegistry, "Server list updated with ", Utility.Quantify(servers.Length, "server"));

            // Replaces the whole local list with the lobby's snapshot, which gives clients the
            // order that the index-based data updates rely on.
            d.servers = new List<ServerInfo>(servers);
        }

        private static void _AssertIsReadyServer(string operationDescription) {
            // Requires both a lobby connection and the server role; Assert.State throws
            // InvalidOperationException otherwise.
            Assert.State(Lobby.isConnected && Lobby.isServer, "Must be connected as server to " + operationDescription);
        }

        [RPC]
        protected static void _RPCServerRegistryAddServer(string ipAddress, int port, byte[] data,
                                                          LobbyMessageInfo info) {
            Log.Debug(LogFlags.ServerRegistry, "Handling request from ", info.sender,
                      " to add server with explicit address ", ipAddress, " and port ", port);

            // Rejects the request when the registry is authoritative, leaving changes to lobby
            // code that calls Master directly.
            _PreRequest();
            Master.AddServer(info.sender, ipAddress, port, data);
        }

        [RPC]
        protected static void _RPCServerRegistryAddServerDefaultAddress(int port, byte[] data, LobbyMessageInfo info) {
            Log.Debug(LogFlags.ServerRegistry, "Handling request from ", info.sender,
                      " to add server with default address ", info.sender.endpoint.ipAddress, " and port ", port);

            _PreRequest();
            // The stored host is the sender's IP address as the lobby sees it, converted to a
            // string.
            Master.AddServer(info.sender, info.sender.endpoint.ipAddress.ToString(), port, data);
        }

        [RPC]
        protected static void _RPCServerRegistryRemoveServer(LobbyMessageInfo messageInfo) {
            _PreRequest();
            Master.RemoveServer(messageInfo.sender);
        }

        [RPC]
        protected static void _RPCServerRegistryUpdateServerData(byte[] data, LobbyMessageInfo info) {
            _PreRequest();
            Master.UpdateServerData(info.sender, data);
        }

        private static void _OnPeerConnected(LobbyPeer peer) {
            // Every newly connected peer, whether server or client, gets a full copy of the list,
            // so later incremental RPCs apply to the same order.
            Lobby.RPC("_RPCOnServerListUpdated", peer, d.servers.ToArray(), false);
        }

        private static void _OnPeerDisconnected(LobbyPeer peer) {
            // Checking membership first means that disconnects of clients, or of servers that
            // never registered, neither log a warning nor count as failed removals.
            var server = d.servers.Find(s => s.peer == peer);
            if (server != null) {
                Log.Info(LogFlags.ServerRegistry, "Server ", peer, " disconnected, removing from server registry");
                Master.RemoveServer(peer);
            }
        }

        private static void _PreRequest() {
            // The isAuthoritative getter itself asserts a lobby connection, so this check also
            // fails on any peer that is not the lobby.
            Assert.State(!Master.isAuthoritative, "Ignoring request since server registry is authoritative");
        }

        /// <summary>
        /// Master operations require a connection as the lobby; the optional text only changes the
        /// exception message.
        /// </summary>
        private static void _AssertIsReadyLobby(string operationDescription = "use this method") {
            Assert.State(Lobby.isConnected && Lobby.isLobby, "Must be connected as lobby to " + operationDescription);
        }

        private class Data {
            /// <summary>
            /// Starts empty, so the list is not null on a fresh or stopped registry.
            /// </summary>
            public List<ServerInfo> servers = new List<ServerInfo>();
            public readonly Statistics statistics = new Statistics();
        }

        /// <summary>
        ///   Describes a set of statistics about the server registry.
        /// </summary>
        public class Statistics {
            /// <summary>
            ///   Gets a statistic describing attempts to add server to the server registry.
            /// </summary>
            /// <returns>
            ///   Statistic describing attempts to add server to the server registry.
            /// </returns>
            public readonly OperationStatistic serverAdds = new OperationStatistic();

            /// <summary>
            ///   Gets a statistic describing attempts to remove server from the server registry.
            /// </summary>
            /// <returns>
            ///   Statistic describing attempts to remove server from the server registry.
            /// </returns>
            public readonly OperationStatistic serverRemoves = new OperationStatistic();

            /// <summary>
            ///   Gets a statistic describing attempts to update data for a server.
            /// </summary>
            /// <returns>
            ///   Statistic describing attempts to update data for a server.
            /// </returns>
            public readonly OperationStatistic serverDataUpdates = new OperationStatistic();

            internal Statistics() {
            }
        }

        /// <summary>
        ///   Describes the server registry operations that only can be performed by a lobby with Master authority.
        /// </summary>
        public static class Master {
            /// <summary>
            /// Kept outside Data, so Stop does not reset it.
            /// </summary>
            private static bool _isAuthoritative;

            /// <summary>
            ///   Gets or sets whether the server registry is considered authoritative in the current lobby.
            /// </summary>
            /// <returns>
            ///   <c>true</c> if the server registry is considered authoritative in the current lobby; <c>false</c>
            ///   otherwise.
            /// </returns>
            public static bool isAuthoritative {
                get {
                    _AssertIsReadyLobby();
                    return _isAuthoritative;
                }
                set {
                    _AssertIsReadyLobby();
                    _isAuthoritative = value;
                }
            }

            /// <summary>
            ///   Adds a server to the server registry.
            /// </summary>
            /// <param name='peer'>
            ///   The peer corresponding to the server being added to the server list.
            /// </param>
            /// <param name='host'>
            ///   The host at which the server is running.
            /// </param>
            /// <param name='port'>
            ///   The port at which the server is running.
            /// </param>
            /// <param name='data'>
            ///   The data that will be immediately set for the server in the server registry.
            /// </param>
            public static void AddServer(LobbyPeer peer, string host, int port, byte[] data) {
                _AssertIsReadyLobby();
                Assert.ArgumentNotNull(peer, "peer");
                Assert.ArgumentNotNull(host, "host");
                // Only connected peers of server type can be registered; the host string is stored
                // as given, without resolving it.
                Assert.Argument(peer.type == LobbyPeerType.Server, "Only server peers can be added to the server registry");
                Assert.Argument(Lobby.IsPeerConnected(peer), "Peer must be connected to lobby to add it to the server registry");

                // Every call that passes the assertions counts as one attempt, and then exactly
                // one of successful or failed is incremented. As a result, attempts equal
                // successful plus failed.
                d.statistics.serverAdds.Increment();

                // Prevent adding peer if it already exists
                if (d.servers.Exists(s => s.peer == peer)) {
                    // A second add for the same peer keeps the first entry's host, port and data;
                    // changing the data takes UpdateServerData.
                    Log.Warning(LogFlags.ServerRegistry, "Ignoring request to add server ", peer,
                              " since it is already in the server registry");
                    d.statistics.serverAdds.failed.Increment();
                    return;
                }

                Log.Debug(LogFlags.ServerRegistry, "Adding server ", peer, " to server registry");

                d.statistics.serverAdds.successful.Increment();

                // Create server info
                var server = new ServerInfo(peer, host, port, data);

                // Add to list
                d.servers.Add(server);

                // Give clients a copy of our server info
                Lobby.RPC("_RPCOnServerAdded", Lobby.GetClients(), server);

                // The new entry is sent only to client peers, and that happens before local
                // handlers are raised. Server peers see the list only as it was sent when they
                // connected.
                if (_OnServerAddedEvent != null)
                    _OnServerAddedEvent(server);
            }

            /// <summary>
            ///   Removes a server from the server registry.
            /// </summary>
            /// <param name='peer'>
            ///   The peer corresponding to the server being removed from the server list.
            /// </param>
            public static void RemoveServer(LobbyPeer peer) {
                _AssertIsReadyLobby();
                Assert.ArgumentNotNull(peer, "peer");

                d.statistics.serverRemoves.Increment();

                // Find server info with this peer
                var serverInfo = d.servers.Find(s => s.peer == peer);
                // Removing an unknown peer is not treated as an error: it logs a warning, counts
                // as a failed removal and returns.
                if (serverInfo == null) {
                    Log.Warning(LogFlags.ServerRegistry, "Ignoring request to remove server ", peer,
                              " since it is not in the server registry");
                    d.statistics.serverRemoves.failed.Increment();
                    return;
                }

                Log.Info(LogFlags.ServerRegistry, "Removing server ", serverInfo, " from server registry");

                d.statistics.serverRemoves.successful.Increment();

                // Remove from list
                d.servers.Remove(serverInfo);

                // Give clients server info for removed server
                Lobby.RPC("_RPCOnServerRemoved", Lobby.GetClients(), serverInfo);

                // Handlers receive the removed entry, which is no longer in the list.
                if (_OnServerRemovedEvent != null)
                    _OnServerRemovedEvent(serverInfo);
            }

            /// <summary>
            ///   Updates the data for a server in the server registry.
            /// </summary>
            /// <param name='peer'>
            ///   The peer corresponding to the server for which data is being updated.
            /// </param>
            /// <param name='data'>
            ///   The raw data to update with.
            /// </param>
            public static void UpdateServerData(LobbyPeer peer, byte[] data) {
                _AssertIsReadyLobby();
                Assert.ArgumentNotNull(peer, "peer");
                Assert.ArgumentNotNull(data, "data");

                d.statistics.serverDataUpdates.Increment();

                // Find server info with this peer
                var serverIndex = d.servers.FindIndex(s => s.peer == peer);
                // The index found here is also what clients use to locate the entry, so it is sent
                // along with the data.
                if (serverIndex != -1) {
                    Log.Debug(LogFlags.ServerRegistry, "Updating data for server ", d.servers[serverIndex],
                              " in server registry");

                    d.statistics.serverDataUpdates.successful.Increment();

                    // Update server data
                    d.servers[serverIndex]._data = data;

                    // Give clients updated server data
                    Lobby.RPC("_RPCOnServerDataUpdated", Lobby.GetClients(), serverIndex, data);

                    if (_OnServerDataUpdatedEvent != null)
                        _OnServerDataUpdatedEvent(d.servers[serverIndex]);
                }
                else {
                    // Data for an unregistered peer is dropped and does not register the server.
                    Log.Warning(LogFlags.ServerRegistry, "Ignoring data update for unregistered server ", peer);
                    d.statistics.serverDataUpdates.failed.Increment();
                }
            }
        }

        /// <summary>
        ///   Describes the server added event handler.
        /// </summary>
        /// <param name="server">
        ///   The server affected by the event.
        /// </param>
        public delegate void OnServerAddedHandler(ServerInfo server);

        /// <summary>
        ///   Describes the server data updated event handler.
        /// </summary>
        /// <param name="server">
        ///   The server with updated data.
        /// </param>
        public delegate void OnServerDataUpdatedHandler(ServerInfo server);

        /// <summary>
        ///   Describes the server removed event handler.
        /// </summary>
        /// <param name="server">
        ///   The server affected by the event.
        /// </param>
        public delegate void OnServerRemovedHandler(ServerInfo server);

        private static Data d = new Data();
        private static OnServerAddedHandler _OnServerAddedEvent;
        private static OnServerRemovedHandler _OnServerRemovedEvent;
        private static OnServerDataUpdatedHandler _OnServerDataUpdatedEvent;

        static ServerRegistry() {
            // The static constructor runs before ServerRegistry is first used. It registers the
            // read and write callbacks that let ServerInfo values travel as RPC arguments.
            BitStreamCodec.AddAndMakeArray<ServerInfo>(ServerInfo._ReadFromStream,
                                                       ServerInfo._WriteToStream,
                                                       default(BitStreamTypeCode),
                                                       false);
        }
    }
}
