using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using uLink;
using uLobby;
using Xunit;

public class LobbyTests : LobbyTest
{
    /// <summary>
    /// Builds the seven arguments in the order EchoListener.Echo declares them, one of each kind
    /// (string, int, float, bool, byte array, enum, int array). A received line such as "Echo one 7
    /// 2.5 True 01-02-03 Server 4,5,6" therefore shows every type arrived intact.
    /// </summary>
    internal static object[] EchoArgs(string text)
    {
        return new object[] { text, 7, 2.5f, true, new byte[] { 1, 2, 3 }, LobbyPeerType.Server, new[] { 4, 5, 6 } };
    }

    /// <summary>
    /// Binds port 0 so the OS picks an unused loopback TCP port, reads which port it got, then
    /// releases it. The port stays free only until something else binds it, so a caller that
    /// connects there expects nothing to answer.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void ClientRpcRunsTheLobbysRpcMethodWithItsArguments()
    {
        Listen();
        int port = StartLobby();
        var client = Connected("client", port);

        client.Send("echo hello");

        // The bytes print through BitConverter.ToString as dash-separated hex. The trailing "from
        // Client#1" is Events.Id of the sender, because the first peer to join this lobby gets ID
        // 1.
        Assert.Equal("Echo hello 7 2.5 True 01-02-03 Server 4,5,6 from Client#1", Expect("Echo"));
    }

    [Fact]
    public void LobbyStartsOnAFreePortAfterATakenOne()
    {
        Listen();
        // The blocker holds a port on every interface. InitializeLobby on that same port is
        // expected to fail creating its socket, and the assertions check that the failure left the
        // lobby disconnected and raised no event.
        var blocker = new TcpListener(IPAddress.Any, 0);
        blocker.Start();
        try
        {
            Assert.Equal(LobbyConnectionError.CreateSocketOrThreadFailure, Lobby.InitializeLobby(8, ((IPEndPoint)blocker.LocalEndpoint).Port));
            Assert.Equal(LobbyConnectionStatus.Disconnected, Lobby.connectionStatus);
            Assert.Empty(events);
        }
        finally
        {
            blocker.Stop();
        }

        // Once the blocker has stopped, starting again must work, and the initialized event must
        // carry the port the lobby bound.
        int port = StartLobby();
        Assert.Equal("OnLobbyInitialized " + port, Expect("OnLobbyInitialized"));
        Expect("uLobby_OnLobbyInitialized");
        // While acting as lobby, this process's own LobbyPeer is the same object as Lobby.lobby.
        Assert.True(Lobby.isLobby && Lobby.isConnected && Lobby.peer == Lobby.lobby);
        Connected("client", port);
    }

    [Fact]
    public void LobbyListsTheClientsAndServersThatConnect()
    {
        Listen();
        int port = StartLobby();
        var client = Connected("client", port);
        Expect("OnPeerConnected Client#1");
        Expect("uLobby_OnPeerConnected Client#1");
        var server = Connected("server", port);
        Expect("OnPeerConnected Server#2");
        client.Expect("uLobby_OnConnected");
        server.Expect("uLobby_OnConnected");

        // IDs count up across both types (Client#1 then Server#2). GetPeers has no fixed order, so
        // the IDs are sorted before comparing.
        Assert.Equal(new[] { "Client#1", "Server#2" }, Lobby.GetPeers().Select(Events.Id).OrderBy(s => s));
        Assert.Equal(new[] { "Client#1" }, Lobby.GetClients().Select(Events.Id));
        Assert.Equal(new[] { "Server#2" }, Lobby.GetServers().Select(Events.Id));
        // IsPeerConnected also holds for the lobby's own peer, not only for remote ones.
        Assert.True(Lobby.GetPeers().All(Lobby.IsPeerConnected) && Lobby.IsPeerConnected(Lobby.lobby));
    }

    [Fact]
    public void PeerConnectsByEndpointAsServerAndAsClient()
    {
        Listen();
        // Here the lobby runs in the other peer and this process connects to it, the reverse of
        // most tests.
        var lobby = ChildLobby(false);
        var endpoint = new NetworkEndPoint(IPAddress.Loopback, lobby.port);

        Assert.Equal(LobbyConnectionError.NoError, Lobby.ConnectAsServer(endpoint));
        Assert.Equal("OnConnected Server#1", Expect("OnConnected"));
        Expect("uLobby_OnConnected");
        Assert.True(Lobby.isServer && !Lobby.isClient && !Lobby.isLobby);
        Assert.Equal(LobbyPeerType.Server, Lobby.peerType);
        Assert.Equal(LobbyPeerType.Lobby, Lobby.lobby.type);
        lobby.Expect("OnPeerConnected Server#1");

        // DisconnectImmediate clears Lobby.peer, so the next connect starts fresh. The lobby then
        // hands out ID 2, because it does not reuse the ID Server#1 had.
        Lobby.DisconnectImmediate();
        Expect("OnDisconnected");
        Assert.Null(Lobby.peer);

        Lobby.ConnectAsClient(endpoint);
        Assert.Equal("OnConnected Client#2", Expect("OnConnected"));
        Assert.True(Lobby.isClient && Lobby.peerType == LobbyPeerType.Client);
        lobby.Expect("OnPeerConnected Client#2");
    }

    [Fact]
    public void LobbyPasswordRefusesAMissingOrWrongOneAndTakesTheRightOne()
    {
        int port = StartLobby();
        // Set after the lobby has started, yet it is applied to each later connect. With no fourth
        // word Program sends an empty password, "open" is wrong, and only "sesame" gets in.
        Lobby.incomingPassword = "sesame";
        var client = Child();

        client.Send("client 127.0.0.1 " + port);
        Assert.Equal("OnFailedToConnect InvalidPassword", client.Expect("OnFailedToConnect"));
        client.Send("client 127.0.0.1 " + port + " open");
        Assert.Equal("OnFailedToConnect InvalidPassword", client.Expect("OnFailedToConnect"));
        client.Send("client 127.0.0.1 " + port + " sesame");
        client.Expect("OnConnected Client");
        // The two refused attempts never became peers.
        Assert.Single(Lobby.GetPeers());
    }

    [Fact]
    public void ConnectingWhereNothingListensOrToAFullLobbyFails()
    {
        // FreePort gives a port with nothing listening, so the handshake gets no answer and ends
        // as ConnectionTimeout.
        Lobby.ConnectAsClient("127.0.0.1", FreePort());
        Assert.Equal("OnFailedToConnect ConnectionTimeout", Expect("OnFailedToConnect"));
        Assert.Equal(LobbyConnectionStatus.Disconnected, Lobby.connectionStatus);

        // A lobby for one peer on port 0; the port it actually bound is read back from its own
        // endpoint. The second client finds the lobby full and gets ConnectionFailed.
        Assert.Equal(LobbyConnectionError.NoError, Lobby.InitializeLobby(1, 0));
        int port = Lobby.peer.endpoint.port;
        Connected("client", port);
        var second = Child();
        second.Send("client 127.0.0.1 " + port);
        Assert.Equal("OnFailedToConnect ConnectionFailed", second.Expect("OnFailedToConnect"));
        Assert.Single(Lobby.GetPeers());
    }

    [Fact]
    public void LobbyRpcsReachOnePeerOrAListThroughEachOverload()
    {
        int port = StartLobby();
        var first = Connected("client", port);
        var second = Connected("server", port);
        // Sorting by Id puts Client#1 before Server#2, so peers[0] is the first child's peer and
        // peers[1] the second's.
        var peers = Lobby.GetPeers().OrderBy(Events.Id).ToList();
        LobbyPeer client = peers[0], server = peers[1];

        Lobby.RPC("Echo", client, EchoArgs("one"));
        Assert.Equal("Echo one 7 2.5 True 01-02-03 Server 4,5,6 from Lobby#0", first.Expect("Echo"));
        Lobby.RPC(LobbyMessageFlags.Unreliable, "Echo", server, EchoArgs("two"));
        second.Expect("Echo two");
        Lobby.RPC("Echo", peers, EchoArgs("three"));
        // The list names the client twice. After 200 more frames the first child has no further
        // Echo line, so the duplicate target got "four" only once.
        Lobby.RPC(LobbyMessageFlags.TypeUnsafe, "Echo", new[] { client, server, client }, EchoArgs("four"));
        foreach (var child in new[] { first, second })
        {
            child.Expect("Echo three");
            child.Expect("Echo four");
        }
        Frames(200);
        Assert.False(first.Has("Echo"));
    }

    [Fact]
    public void LobbyRpcToItselfRunsAtOnceAndARemovedListenerNoLonger()
    {
        var listener = Listen();
        int port = StartLobby();
        var client = Connected("client", port);

        // Sending to Lobby.peer calls the local listener before RPC returns, which is why events
        // is checked without waiting.
        Lobby.RPC("Echo", Lobby.peer, EchoArgs("self"));
        Assert.Contains("Echo self 7 2.5 True 01-02-03 Server 4,5,6 from Lobby#0", events);

        Assert.True(Lobby.RemoveListener(listener));
        client.Send("echo lost");
        // With no listener, the incoming Echo is counted as a failed RPC. Waiting for that count
        // shows the message arrived before asserting that nothing was written.
        Pump(() => Lobby.statistics.rpcsReceived.failed == 1, "the failed RPC");
        Assert.DoesNotContain(events, e => e.StartsWith("Echo lost"));

        Lobby.AddListener(listener);
        client.Send("echo found");
        Expect("Echo found");
        // The two successes are the self RPC and "found"; "lost" was only counted as failed.
        Assert.Equal(2L, Lobby.statistics.rpcsReceived.successful);
    }

    [Fact]
    public void LobbyDropsAnRpcBeforeTheConnectRequestAndTheCodesOnlyClientsTake()
    {
        Listen();
        int port = StartLobby();
        // RawPeer sends single messages with chosen internal codes, so they can arrive in an order
        // a normal peer would not use.
        using (var raw = new RawPeer(port))
        {
            // Printed captures the output of the block. No "Exception" text means the lobby
            // dropped the early RPC and the security codes without throwing.
            var printed = Printed(() =>
            {
                raw.Send(LobbyMessageFlags.Normal, "Echo", Message.InternalCode.None, EchoArgs("early"));
                raw.Send(Message.InternalCode.SecurityRequest, new PublicKey(new byte[128], new byte[] { 1, 0, 1 }));
                raw.Send(Message.InternalCode.UnsecurityRequest);
                raw.Send(Message.InternalCode.ConnectRequest, LobbyPeerType.Client);
                Expect("OnPeerConnected Client#1");
            });

            Assert.DoesNotContain("Exception", printed);
            Assert.DoesNotContain(events, e => e.StartsWith("Echo early"));
            // After ConnectRequest the same RPC is accepted and credited to the raw peer as
            // Client#1.
            raw.Send(LobbyMessageFlags.Normal, "Echo", Message.InternalCode.None, EchoArgs("late"));
            Assert.EndsWith("from Client#1", Expect("Echo late"));
        }
    }

    [Fact]
    public void PeerDisconnectIsSeenOnBothSides()
    {
        int port = StartLobby();
        var client = Connected("client", port);
        Expect("OnPeerConnected Client#1");

        // The child calls Lobby.Disconnect(2000). Its own OnDisconnected is awaited for up to 2500
        // ms to cover that timeout.
        client.Send("disconnect 2000");
        Expect("OnPeerDisconnected Client#1");
        Assert.Empty(Lobby.GetPeers());
        client.Expect("OnDisconnected", 2500);
    }

    [Fact]
    public void LobbyDisconnectsEveryPeerOrOne()
    {
        int port = StartLobby();
        var first = Connected("client", port);
        var second = Connected("client", port);
        var third = Connected("server", port);
        var peer = Lobby.GetPeers().Single(p => Events.Id(p) == "Client#1");

        // Closing one peer leaves the other two listed.
        Lobby.CloseConnection(peer, true);
        first.Expect("OnDisconnected");
        Expect("OnPeerDisconnected Client#1");
        Assert.Equal(2, Lobby.GetPeers().Count);

        // Disconnect on the lobby ends every remaining peer and then the lobby itself.
        Lobby.Disconnect(1000);
        second.Expect("OnDisconnected");
        third.Expect("OnDisconnected");
        Expect("OnDisconnected");
        Assert.Equal(LobbyConnectionStatus.Disconnected, Lobby.connectionStatus);
    }

    [Fact]
    public void DisconnectImmediateAndQuittingTheEngineDisconnect()
    {
        var lobby = ChildLobby(false);
        Lobby.ConnectAsClient("127.0.0.1", lobby.port);
        Expect("OnConnected");

        Lobby.DisconnectImmediate();
        // DisconnectImmediate raises OnDisconnected before it returns, so it is already the last
        // event.
        Assert.Equal("OnDisconnected", events.Last());
        lobby.Expect("OnPeerDisconnected Client#1");

        Lobby.ConnectAsClient("127.0.0.1", lobby.port);
        Expect("OnConnected");
        // Quitting the engine likewise disconnects before it returns.
        EngineHost.Quit();
        Assert.Equal("OnDisconnected", events.Last());
        Assert.Equal(LobbyConnectionStatus.Disconnected, Lobby.connectionStatus);
        lobby.Expect("OnPeerDisconnected Client");
    }

    [Fact]
    public void StatisticsCountPeersRpcsAndTraffic()
    {
        Listen();
        int port = StartLobby();
        var client = Connected("client", port);
        Connected("server", port);
        var stats = Lobby.statistics;
        // Two peers, one server and one client; peerConnects is checked through both its total and
        // its successful count.
        Assert.Equal(new long[] { 2, 1, 1, 2, 2 }, new long[] { stats.peers, stats.servers, stats.clients, stats.peerConnects, stats.peerConnects.successful });

        client.Send("echo counted");
        Expect("Echo counted");
        Lobby.RPC("Echo", Lobby.GetPeers(), EchoArgs("back"));
        client.Expect("Echo back");
        // The lobby also sent each peer the server list when it connected.
        Assert.Equal(new long[] { 1, 1, 0, 4, 4 }, new long[] { stats.rpcsReceived, stats.rpcsReceived.successful, stats.rpcsReceived.failed, stats.rpcsSent, stats.rpcsSent.successful });
        Assert.True(stats.bytesSent > 0 && stats.bytesReceived > 0 && stats.packetsSent > 0 && stats.packetsReceived > 0);

        client.Send("disconnect 200");
        Expect("OnPeerDisconnected");
        // The leaving peer was the only client, so clients drops to 0 while servers stays 1.
        Assert.Equal(new long[] { 1, 1, 0, 1 }, new long[] { stats.peers, stats.servers, stats.clients, stats.peerDisconnects });
    }

    [Fact]
    public void ConfigReachesTheTransport()
    {
        try
        {
            // The bound address must follow localIP. The finally block resets localIP because
            // config is static.
            Lobby.config.localIP = "127.0.0.1";
            StartLobby();
            Assert.Equal(IPAddress.Loopback, Lobby.peer.endpoint.ipAddress);
            Lobby.DisconnectImmediate();
        }
        finally
        {
            Lobby.config.localIP = null;
        }

        // A listener that never answers the handshake: the connect fails after the retries.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Saved so the finally block can restore them for later tests.
        var (retries, delay) = (Lobby.config.handshakeRetriesMaxCount, Lobby.config.handshakeRetryDelay);
        try
        {
            Lobby.config.handshakeRetriesMaxCount = 2;
            Lobby.config.handshakeRetryDelay = 0.25f;
            var clock = Stopwatch.StartNew();
            Lobby.ConnectAsClient("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port);
            Assert.Equal("OnFailedToConnect ConnectionTimeout", Expect("OnFailedToConnect", 5000));
            // With two retries 0.25 s apart, the failure must not come before 400 ms, and the 3000
            // ms upper bound shows the shortened settings took effect.
            Assert.InRange(clock.ElapsedMilliseconds, 400, 3000);
        }
        finally
        {
            Lobby.config.handshakeRetriesMaxCount = retries;
            Lobby.config.handshakeRetryDelay = delay;
            silent.Stop();
        }
    }

    [Fact]
    public void LogLevelsAndFlagsChooseTheMessagesAndWritersWhereTheyGo()
    {
        var written = new List<string>();
        var (info, debug, minLevel) = (Log.infoWriter, Log.debugWriter, Log.minLevel);
        Log.infoWriter = (flags, args) => written.Add("info " + flags + " " + LogUtility.ToString(args));
        Log.debugWriter = (flags, args) => written.Add("debug " + flags + " " + LogUtility.ToString(args));
        try
        {
            // At Warning, starting a lobby writes nothing through either writer.
            Log.minLevel = LogLevel.Warning;
            StartLobby();
            Assert.Empty(written);
            Lobby.DisconnectImmediate();

            // Only the Lobby flag is raised. GetMinLevel over Lobby|Client is Off because Client
            // stays Off, while Lobby alone gives Info for both min and max.
            Log.SetLevel(LogFlags.Lobby, LogLevel.Info);
            Assert.Equal(LogLevel.Info, Log.GetMaxLevel(LogFlags.Lobby));
            Assert.Equal(LogLevel.Off, Log.GetMinLevel(LogFlags.Lobby | LogFlags.Client));
            Assert.Equal(LogLevel.Info, Log.GetMinLevel(LogFlags.Lobby));
            StartLobby();
            Assert.Contains("info Lobby Lobby initialized on port 0", written);
            Assert.DoesNotContain(written, w => w.StartsWith("debug"));

            Log.SetLevel(LogFlags.Lobby, LogLevel.Off);
            // With the Lobby flag Off but minLevel at Debug, a disconnect message must still come
            // out through one of the writers.
            Log.minLevel = LogLevel.Debug;
            Lobby.DisconnectImmediate();
            Assert.Contains(written, w => w.StartsWith("debug Lobby Starting") || w.StartsWith("info Lobby Lobby disconnecting"));
        }
        finally
        {
            (Log.infoWriter, Log.debugWriter, Log.minLevel) = (info, debug, minLevel);
            // Resets every flag's level so later tests start with no per-flag levels.
            Log.SetLevel(LogFlags.All, LogLevel.Off);
        }
    }
}
