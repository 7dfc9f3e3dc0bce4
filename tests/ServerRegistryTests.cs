/*
 * Tests the server registry. Server children add, update and remove entries, and the tests check
 * the events that clients and the lobby see, the lists clients get from the servers command, and
 * the registry's success and failure counters. Events print a server as id@host:port:data, where
 * the data is a text and a number. Bytes builds that same data for registry calls made on the
 * lobby side.
 */
using System;
using System.Reflection;
using uLobby;
using Xunit;

public class ServerRegistryTests : LobbyTest
{
    static byte[] Bytes(string text, int number)
    {
        // A string and then an int are written into a uLink BitStream. Its raw bytes are read
        // through the non-public _data property by reflection.
        var stream = new uLink.BitStream(true);
        stream.Write(text);
        stream.Write(number);
        return (byte[])stream.GetType().GetProperty("_data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stream);
    }

    string Servers(PeerProcess client)
    {
        // Asks the child for its list and returns the line starting with "Servers".
        client.Send("servers");
        return client.Expect("Servers");
    }

    [Fact]
    public void ServersAddedWithAndWithoutHostReachClientsAndLobby()
    {
        int port = StartLobby();
        var client = Connected("client", port);
        var server = Connected("server", port);
        var other = Connected("server", port);

        // Peer ids count every peer that joined, so after one client the servers are Server#2 and
        // Server#3.
        server.Send("addserver 10.0.0.5 7777 alpha 5");
        Assert.Equal("OnServerAdded Server#2@10.0.0.5:7777:alpha,5", client.Expect("OnServerAdded"));
        Assert.Equal("OnServerAdded Server#2@10.0.0.5:7777:alpha,5", Expect("OnServerAdded"));
        // Without a host, the entry takes the peer's own address, 127.0.0.1.
        other.Send("addserver 7778 beta 6");
        Assert.Equal("OnServerAdded Server#3@127.0.0.1:7778:beta,6", client.Expect("OnServerAdded"));

        Assert.Equal("Servers Server#2@10.0.0.5:7777:alpha,5 Server#3@127.0.0.1:7778:beta,6", Servers(client));
    }

    /// <summary>
    /// Waits for the client to see each add, so both entries are in place before the test
    /// continues.
    /// </summary>
    void TwoServersAdded(out PeerProcess client, out PeerProcess server, out PeerProcess other)
    {
        int port = StartLobby();
        client = Connected("client", port);
        server = Connected("server", port);
        other = Connected("server", port);
        server.Send("addserver 7777 alpha 5");
        client.Expect("OnServerAdded");
        other.Send("addserver 7778 beta 6");
        client.Expect("OnServerAdded");
    }

    [Fact]
    public void UpdatedServerDataReachesClients()
    {
        PeerProcess client, server, other;
        TwoServersAdded(out client, out server, out other);

        other.Send("updateserver gamma 9");

        Assert.Equal("OnServerDataUpdated Server#3@127.0.0.1:7778:gamma,9", client.Expect("OnServerDataUpdated"));
        Assert.Equal("Servers Server#2@127.0.0.1:7777:alpha,5 Server#3@127.0.0.1:7778:gamma,9", Servers(client));
        // updateserver with no data fails in the child with ArgumentException.
        other.Send("updateserver");
        Assert.StartsWith("Error ArgumentException", other.Expect("Error"));
    }

    [Fact]
    public void RemovedOrDisconnectedServerLeavesClientsLists()
    {
        PeerProcess client, server, other;
        TwoServersAdded(out client, out server, out other);

        server.Send("removeserver");
        Assert.Equal("OnServerRemoved Server#2", client.Expect("OnServerRemoved"));
        Assert.Equal("Servers Server#3@127.0.0.1:7778:beta,6", Servers(client));

        // Disconnecting a server removes its entry just as removeserver does; the list then ends
        // after "Servers ".
        other.Send("disconnect 0");
        Assert.Equal("OnServerRemoved Server#3", client.Expect("OnServerRemoved"));
        Assert.Equal("Servers ", Servers(client));
    }

    [Fact]
    public void ClientConnectingLaterReceivesTheCurrentList()
    {
        int port = StartLobby();
        var server = Connected("server", port);
        server.Send("addserver 7777 alpha 5");
        Expect("OnServerAdded");

        var client = Connected("client", port);

        // Once the client sees this echo sent after it connected, it has received what the lobby
        // sent before it, including the list.
        Events.Echo(LobbyMessageFlags.Normal, "after", Lobby.GetClients()[0]);
        client.Expect("Echo after");

        Assert.Equal("Servers Server#1@127.0.0.1:7777:alpha,5", Servers(client));
    }

    [Fact]
    public void RepeatedAddsAndUnknownUpdatesOrRemovesAreIgnoredAndCountedAsFailed()
    {
        int port = StartLobby();
        var server = Connected("server", port);

        server.Send("updateserver gamma 9");
        server.Send("removeserver");
        server.Send("addserver 7777 alpha 5");
        server.Send("addserver 7778 beta 6");
        // The update and remove fail because no entry exists yet, and the second add from the same
        // server fails. Pump waits until both adds are counted.
        Pump(() => ServerRegistry.statistics.serverAdds == 2, "two adds");

        Assert.Equal(1, (long)ServerRegistry.statistics.serverAdds.successful);
        Assert.Equal(1, (long)ServerRegistry.statistics.serverAdds.failed);
        Assert.Equal(1, (long)ServerRegistry.statistics.serverDataUpdates.failed);
        Assert.Equal(1, (long)ServerRegistry.statistics.serverRemoves.failed);
        Assert.Equal("Server#1@127.0.0.1:7777:alpha,5", Events.Server(Assert.Single(ServerRegistry.GetServers())));
        Assert.Single(events, e => e.StartsWith("OnServerAdded"));
    }

    [Fact]
    public void MasterOperationsOnTheLobbyReachClientsAndAuthorityRefusesServers()
    {
        int port = StartLobby();
        var client = Connected("client", port);
        var server = Connected("server", port);
        var peer = Lobby.GetServers()[0];

        // Master calls made on the lobby register a server peer under any host and port.
        ServerRegistry.Master.AddServer(peer, "10.0.0.9", 9000, Bytes("alpha", 5));
        Assert.Equal("OnServerAdded Server#2@10.0.0.9:9000:alpha,5", client.Expect("OnServerAdded"));
        Assert.Equal("OnServerAdded Server#2@10.0.0.9:9000:alpha,5", Expect("OnServerAdded"));
        ServerRegistry.Master.UpdateServerData(peer, Bytes("gamma", 9));
        Assert.Equal("OnServerDataUpdated Server#2@10.0.0.9:9000:gamma,9", client.Expect("OnServerDataUpdated"));
        ServerRegistry.Master.RemoveServer(peer);
        Assert.Equal("OnServerRemoved Server#2", client.Expect("OnServerRemoved"));

        // Once isAuthoritative is set, a server's own addserver is counted but not registered. The
        // echo that follows shows the add has been handled.
        ServerRegistry.Master.isAuthoritative = true;
        Listen();
        server.Send("addserver 7777 alpha 5");
        server.Send("echo after");
        Expect("Echo after");

        Assert.Empty(ServerRegistry.GetServers());
        Assert.Equal(1, (long)ServerRegistry.statistics.serverAdds);
    }

    [Fact]
    public void OnlyServerPeersCanBeRegistered()
    {
        int port = StartLobby();
        var client = Connected("client", port);

        // Master refuses a client peer with ArgumentException, while a client's own addserver
        // fails in the child with InvalidOperationException.
        Assert.Throws<ArgumentException>(() => ServerRegistry.Master.AddServer(Lobby.GetClients()[0], "10.0.0.9", 9000, Bytes("alpha", 5)));
        client.Send("addserver 7777 alpha 5");
        Assert.StartsWith("Error InvalidOperationException", client.Expect("Error"));
        Assert.Empty(ServerRegistry.GetServers());
    }

    [Fact]
    public void GetServersThrowsWhenNotConnected()
    {
        Assert.Throws<InvalidOperationException>(() => ServerRegistry.GetServers());
    }

    public override void Dispose()
    {
        // isAuthoritative is reset only while the lobby is up and connected, and before the base
        // teardown runs.
        if (Lobby.isLobby && Lobby.isConnected)
            ServerRegistry.Master.isAuthoritative = false;
        base.Dispose();
    }
}
