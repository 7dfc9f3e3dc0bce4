// Writes every event of the library as one line, "Name arg arg ...", and holds the [RPC] method
// that the tests send; shared by the test peer program and the tests.
using System;
using System.Linq;
using UnityEngine;
using uLobby;

public static class Events
{
    /// <summary>
    /// The peer's type and ID, e.g. "Client#3".
    /// </summary>
    public static string Id(LobbyPeer peer)
    {
        // Takes the number after "ID: " in the peer's ToString text. If there is no match,
        // Groups[1].Value is empty and the result ends in "#", e.g. "Client#".
        return peer.type + "#" + System.Text.RegularExpressions.Regex.Match(peer.ToString(), @"ID: (\d+)").Groups[1].Value;
    }

    /// <summary>
    /// Reads a string and then an Int32, the layout Program's register and addserver commands send,
    /// giving e.g. "name,3". A null stream prints "-", and so does a read that throws
    /// InvalidOperationException.
    /// </summary>
    public static string Data(uLink.BitStream data)
    {
        if (data == null)
            return "-";
        try { return data.ReadString() + "," + data.ReadInt32(); }
        catch (InvalidOperationException) { return "-"; }
    }

    public static string Server(ServerInfo s)
    {
        return Id(s.peer) + "@" + s.host + ":" + s.port + ":" + Data(s.data);
    }

    public static string Friend(FriendInfo f)
    {
        return f.account.name + (f.isOnline ? ":online" : ":offline");
    }

    /// <summary>
    /// Adds one lambda per event and never removes them, so calling it twice in one process writes
    /// every event twice.
    /// </summary>
    public static void Hook(Action<string> write)
    {
        Lobby.OnConnected += () => write("OnConnected " + Id(Lobby.peer));
        Lobby.OnFailedToConnect += error => write("OnFailedToConnect " + error);
        Lobby.OnDisconnected += () => write("OnDisconnected");
        // The port is read from Lobby.peer when the event fires; the tests compare it with the
        // port StartLobby returned.
        Lobby.OnLobbyInitialized += () => write("OnLobbyInitialized " + Lobby.peer.endpoint.port);
        Lobby.OnPeerConnected += peer => write("OnPeerConnected " + Id(peer));
        Lobby.OnPeerDisconnected += peer => write("OnPeerDisconnected " + Id(peer));
        Lobby.OnSecurityInitialized += peer => write("OnSecurityInitialized " + Id(peer));
        Lobby.OnSecurityUninitialized += peer => write("OnSecurityUninitialized " + Id(peer));

        AccountManager.OnAccountRegistered += a => write("OnAccountRegistered " + a.name + " " + a.id + " " + Data(a.data));
        AccountManager.OnRegisterFailed += (name, error) => write("OnRegisterFailed " + name + " " + error);
        AccountManager.OnAccountLoggedIn += a => write("OnAccountLoggedIn " + a.name + " " + a.id + " " + Data(a.data));
        AccountManager.OnLogInFailed += (name, error) => write("OnLogInFailed " + name + " " + error);
        AccountManager.OnAccountLoggedOut += a => write("OnAccountLoggedOut " + a.name);

        ServerRegistry.OnServerAdded += s => write("OnServerAdded " + Server(s));
        ServerRegistry.OnServerDataUpdated += s => write("OnServerDataUpdated " + Server(s));
        ServerRegistry.OnServerRemoved += s => write("OnServerRemoved " + Id(s.peer));

        // Friends print as "name:online" or "name:offline", invitations as inviter names, each
        // list joined by commas.
        FriendManager.OnFriendListLoaded += list => write("OnFriendListLoaded " + list.account.name +
            " friends=" + string.Join(",", list.GetFriends().Select(Friend)) +
            " invitations=" + string.Join(",", list.GetReceivedFriendInvitations().Select(i => i.inviter.name)));
        FriendManager.OnFriendAdded += a => write("OnFriendAdded " + a.name);
        FriendManager.OnFriendRemoved += a => write("OnFriendRemoved " + a.name);
        FriendManager.OnFriendLoggedIn += a => write("OnFriendLoggedIn " + a.name);
        FriendManager.OnFriendLoggedOut += a => write("OnFriendLoggedOut " + a.name);
        FriendManager.OnFriendInvitationReceived += i => write("OnFriendInvitationReceived " + i.inviter.name + " " + i.recipient.name);
        FriendManager.OnFriendInvitationAccepted += i => write("OnFriendInvitationAccepted " + i.inviter.name + " " + i.recipient.name);
        FriendManager.OnFriendInvitationDeclined += i => write("OnFriendInvitationDeclined " + i.inviter.name + " " + i.recipient.name);
    }

    /// <summary>
    /// Sends the Echo RPC with one value of each kind.
    /// </summary>
    public static void Echo(LobbyMessageFlags flags, string text, params LobbyPeer[] targets)
    {
        // Sends the same values in the same order as LobbyTests.EchoArgs, so both sides produce
        // the same Echo line.
        Lobby.RPC(flags, "Echo", targets, text, 7, 2.5f, true, new byte[] { 1, 2, 3 }, LobbyPeerType.Server, new[] { 4, 5, 6 });
    }
}

/// <summary>
/// A listener: its Echo RPC and the engine's messages to listeners are written as lines.
/// </summary>
public class EchoListener : MonoBehaviour
{
    /// <summary>
    /// Static, so one assignment redirects every EchoListener; it defaults to standard output.
    /// </summary>
    public static Action<string> write = Console.WriteLine;

    /// <summary>
    /// The parameters must match the sent arguments in order. The trailing LobbyMessageInfo is not
    /// among the sent values and carries the sender used for "from &lt;Id&gt;".
    /// </summary>
    [uLink.RPC]
    void Echo(string text, int number, float real, bool flag, byte[] bytes, LobbyPeerType kind, int[] numbers, LobbyMessageInfo info)
    {
        write("Echo " + text + " " + number + " " + real + " " + flag + " " + BitConverter.ToString(bytes) + " " + kind + " " +
              string.Join(",", numbers) + " from " + Events.Id(info.sender));
    }

    /// <summary>
    /// Listener messages are written with their uLobby_ prefix, so tests can tell them apart from
    /// the events Hook writes.
    /// </summary>
    void uLobby_OnLobbyInitialized() { write("uLobby_OnLobbyInitialized"); }
    void uLobby_OnConnected() { write("uLobby_OnConnected"); }
    void uLobby_OnPeerConnected(LobbyPeer peer) { write("uLobby_OnPeerConnected " + Events.Id(peer)); }
    void uLobby_OnSecurityInitialized(LobbyPeer peer) { write("uLobby_OnSecurityInitialized " + Events.Id(peer)); }
}
