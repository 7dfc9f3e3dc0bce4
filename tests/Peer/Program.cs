// The other peer of a test: runs the engine's frames, takes one command a line on standard
// input, and writes each event as a line on standard output (Events.cs). It ends when its input
// ends or on "quit".
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UnityEngine;
using uLobby;

static class Program
{
    /// <summary>
    /// Filled by the reader thread and drained by the main loop, so library calls only happen on
    /// the thread that runs frames.
    /// </summary>
    static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
    static bool done;
    /// <summary>
    /// The most recent invitation received. With none yet, accept and decline throw
    /// NullReferenceException, which the loop prints as an Error line.
    /// </summary>
    static FriendInvitation lastInvitation;

    static void Main()
    {
        Console.Out.Flush();
        Events.Hook(Console.WriteLine);
        FriendManager.OnFriendInvitationReceived += invitation => lastInvitation = invitation;
        // This listener receives the Echo RPC and the uLobby_ messages.
        Lobby.AddListener(new GameObject().AddComponent<EchoListener>());

        // A background thread, so a blocked ReadLine does not keep the process alive. End of input
        // queues "quit", which ends the loop.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        while (!done)
        {
            // Each pass runs one engine frame, then every queued command, then sleeps 1 ms.
            EngineHost.Frame();
            string command;
            while (commands.TryDequeue(out command))
            {
                try
                {
                    // Commands are split on single spaces, so an argument cannot contain a space
                    // and two spaces in a row give an empty argument.
                    Run(command.Split(' '));
                }
                catch (Exception exception)
                {
                    // Any failure, including a missing or non-numeric argument, becomes an "Error
                    // <type> <message>" line instead of ending the peer.
                    Console.WriteLine("Error " + exception.GetType().Name + " " + exception.Message);
                }
            }
            Thread.Sleep(1);
        }
        // Quitting the engine after the loop disconnects whatever connection the peer still holds.
        EngineHost.Quit();
    }

    static void Run(string[] c)
    {
        switch (c[0])
        {
            case "lobby":
                // Any third word selects the overload that also takes "localhost" and 8087. The
                // result code is printed either way.
                Console.WriteLine("Result " + (c.Length > 2 ? Lobby.InitializeLobby(64, int.Parse(c[1]), "localhost", 8087) : Lobby.InitializeLobby(64, int.Parse(c[1]))));
                break;
            case "client":
                // Without a fourth word the peer connects with an empty password.
                Lobby.ConnectAsClient(c[1], int.Parse(c[2]), c.Length > 3 ? c[3] : "");
                break;
            case "server":
                Lobby.ConnectAsServer(c[1], int.Parse(c[2]), c.Length > 3 ? c[3] : "");
                break;
            case "publickey":
                Lobby.publicKey = new PublicKey(c[1], c[2]);
                break;
            case "keysize":
                Lobby.symmetricKeySize = int.Parse(c[1]);
                break;
            case "echo":
                // Sends Echo to the lobby. An optional third word names a LobbyMessageFlags
                // member, e.g. "echo hi Unreliable".
                Events.Echo(c.Length > 2 ? (LobbyMessageFlags)Enum.Parse(typeof(LobbyMessageFlags), c[2]) : LobbyMessageFlags.Normal, c[1], Lobby.lobby);
                break;
            case "disconnect":
                Lobby.Disconnect(int.Parse(c[1]));
                break;
            case "quit":
                done = true;
                break;
            case "register":
                // Sends the third argument as a string followed by every later word as an int. For
                // example, "register user1 pw team 3 4" sends "team", 3, 4, which Events.Data
                // reads back as "team,3"; with no third argument the data array is empty.
                AccountManager.RegisterAccount(c[1], c[2], c.Skip(3).Take(1).Cast<object>().Concat(c.Skip(4).Select(s => (object)int.Parse(s))).ToArray());
                break;
            case "login":
                AccountManager.LogIn(c[1], c[2]);
                break;
            case "logout":
                AccountManager.LogOut();
                break;
            case "addserver":
                // Five words pass a host before the port. With four, the overload without a host
                // is used.
                if (c.Length > 4)
                    ServerRegistry.AddServer(c[1], int.Parse(c[2]), c[3], int.Parse(c[4]));
                else
                    ServerRegistry.AddServer(int.Parse(c[1]), c[2], int.Parse(c[3]));
                break;
            case "updateserver":
                if (c.Length > 2)
                    ServerRegistry.UpdateServerData(c[1], int.Parse(c[2]));
                else
                    ServerRegistry.UpdateServerData();
                break;
            case "removeserver":
                ServerRegistry.RemoveServer();
                break;
            case "servers":
                // Prints each registered server as Events.Server formats it, separated by spaces.
                Console.WriteLine("Servers " + string.Join(" ", ServerRegistry.GetServers().Select(Events.Server)));
                break;
            case "invite":
                FriendManager.SendFriendInvitation(new AccountID(c[1]));
                break;
            case "accept":
                lastInvitation.Accept();
                break;
            case "decline":
                lastInvitation.Decline();
                break;
            case "addfriend":
                FriendManager.AddFriend(new AccountID(c[1]));
                break;
            case "removefriend":
                FriendManager.RemoveFriend(new AccountID(c[1]));
                break;
            case "friends":
                var list = FriendManager.GetFriendList();
                Console.WriteLine("Friends " + FriendManager.isFriendListLoaded + " " + string.Join(",", list.GetFriends().Select(Events.Friend)) +
                                  " invitations=" + string.Join(",", list.GetReceivedFriendInvitations().Select(i => i.inviter.name)));
                break;
            default:
                Console.WriteLine("Error unknown command " + c[0]);
                break;
        }
    }
}
