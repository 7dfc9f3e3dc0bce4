// Plays the engine's part (it runs the frames) and uses the library as a game would:
//   lobby PORT                          starts a lobby with the database and prints its events
//   client HOST PORT NAME PASSWORD      registers NAME, logs in, lists the game servers, logs out
using System;
using System.Threading;
using UnityEngine;
using uLobby;

static class Program
{
    static bool done;
    static int exitCode;

    /// <summary>
    /// Sets up the handlers and starts either the lobby or the client, then runs frames until a
    /// handler calls Stop. A wrong argument list returns 2 before any frame runs. A port that is
    /// not a number makes int.Parse throw.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "lobby")
            Lobby(int.Parse(args[1]));
        else if (args.Length == 5 && args[0] == "client")
            Client(args[1], int.Parse(args[2]), args[3], args[4]);
        else
        {
            Console.WriteLine("usage: lobby PORT | client HOST PORT NAME PASSWORD");
            return 2;
        }

        // The loop only ends through Stop. EngineHost.Quit then runs once, and Main returns the
        // code that Stop was given.
        while (!done)
        {
            EngineHost.Frame();
            Thread.Sleep(1);
        }
        EngineHost.Quit();
        return exitCode;
    }

    /// <summary>
    /// Stop is the one way out of the frame loop: 0 reports success and 1 a failure reported by a
    /// handler. A later call overwrites the code an earlier call set.
    /// </summary>
    static void Stop(int code)
    {
        exitCode = code;
        done = true;
    }

    static void Lobby(int port)
    {
        // Cancelling the event keeps Ctrl+C from ending the process at once, so the loop finishes,
        // EngineHost.Quit runs and the exit code is 0.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Stop(0); };
        uLobby.Lobby.OnLobbyInitialized += () => Console.WriteLine("Lobby listening on port " + port);
        uLobby.Lobby.OnPeerConnected += peer => Console.WriteLine("Peer connected: " + peer);
        uLobby.Lobby.OnPeerDisconnected += peer => Console.WriteLine("Peer disconnected: " + peer);
        AccountManager.OnAccountRegistered += account => Console.WriteLine("Account registered: " + account.name);
        AccountManager.OnAccountLoggedIn += account => Console.WriteLine("Account logged in: " + account.name);
        AccountManager.OnAccountLoggedOut += account => Console.WriteLine("Account logged out: " + account.name);

        var error = uLobby.Lobby.InitializeLobby(64, port, "localhost", 8087);
        // On an error the run stops with code 1. On success the lobby keeps running and printing
        // events until Ctrl+C.
        if (error != LobbyConnectionError.NoError)
        {
            Console.WriteLine("Failed to start the lobby: " + error);
            Stop(1);
        }
    }

    static void Client(string host, int port, string name, string password)
    {
        // Each handler starts the next step: connect, register, log in, list servers, log out. The
        // log-out handler ends the run with 0. All handlers are added before ConnectAsClient so
        // the whole chain is in place when it starts.
        uLobby.Lobby.OnConnected += () =>
        {
            Console.WriteLine("Connected to the lobby");
            AccountManager.RegisterAccount(name, password);
        };
        uLobby.Lobby.OnFailedToConnect += error =>
        {
            Console.WriteLine("Failed to connect: " + error);
            Stop(1);
        };
        AccountManager.OnAccountRegistered += account =>
        {
            Console.WriteLine("Registered account " + account.name);
            AccountManager.LogIn(name, password);
        };
        AccountManager.OnRegisterFailed += (accountName, error) =>
        {
            Console.WriteLine("Did not register " + accountName + ": " + error);
            // A refused registration still goes on to log in, so the run can go on with an account
            // of that name that already exists.
            AccountManager.LogIn(name, password);
        };
        AccountManager.OnAccountLoggedIn += account =>
        {
            Console.WriteLine("Logged in to account " + account.name + " (ID " + account.id + ")");
            // GetServers is only enumerated, so the count is kept in the loop. With no servers, 0
            // is printed.
            int count = 0;
            foreach (var server in ServerRegistry.GetServers())
            {
                Console.WriteLine("Game server " + server.host + ":" + server.port);
                count++;
            }
            Console.WriteLine("Game servers: " + count);
            AccountManager.LogOut();
        };
        AccountManager.OnLogInFailed += (accountName, error) =>
        {
            Console.WriteLine("Log-in failed: " + error);
            Stop(1);
        };
        AccountManager.OnAccountLoggedOut += account =>
        {
            Console.WriteLine("Logged out of account " + account.name);
            Stop(0);
        };

        uLobby.Lobby.ConnectAsClient(host, port);
    }
}
