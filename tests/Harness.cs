// What the tests share: this process is one peer, run frame by frame; the other peers run the
// test peer program (Peer/) as child processes, driven by commands and read by their event lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using uLobby;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class LobbyTest : IDisposable
{
    static LobbyTest current;
    readonly List<PeerProcess> children = new List<PeerProcess>();
    readonly List<MonoBehaviour> listeners = new List<MonoBehaviour>();

    /// <summary>
    /// This process's event lines, in order; Expect takes them out.
    /// </summary>
    protected readonly List<string> events = new List<string>();

    static LobbyTest()
    {
        Events.Hook(line => current?.events.Add(line));
        EchoListener.write = line => current?.events.Add(line);
    }

    protected LobbyTest()
    {
        current = this;
    }

    /// <summary>
    /// Starts this process as a lobby on a free port and returns the port.
    /// </summary>
    protected int StartLobby(bool database = false)
    {
        var result = database ? Lobby.InitializeLobby(64, 0, "localhost", 8087) : Lobby.InitializeLobby(64, 0);
        Assert.Equal(LobbyConnectionError.NoError, result);
        return Lobby.peer.endpoint.port;
    }

    protected EchoListener Listen()
    {
        var listener = new GameObject().AddComponent<EchoListener>();
        Lobby.AddListener(listener);
        listeners.Add(listener);
        return listener;
    }

    protected PeerProcess Child()
    {
        var child = new PeerProcess();
        children.Add(child);
        return child;
    }

    /// <summary>
    /// A child that is connected as a client or server to the lobby on the port.
    /// </summary>
    protected PeerProcess Connected(string type, int port)
    {
        var child = Child();
        child.Send(type + " 127.0.0.1 " + port);
        child.Expect("OnConnected");
        return child;
    }

    /// <summary>
    /// A child that runs a lobby on a free port, with the database; its port is child.port.
    /// </summary>
    protected PeerProcess ChildLobby(bool database = true)
    {
        var child = Child();
        child.Send("lobby 0" + (database ? " db" : ""));
        child.port = int.Parse(child.Expect("OnLobbyInitialized").Split(' ')[1]);
        return child;
    }

    /// <summary>
    /// Runs frames until the condition holds; fails after the timeout.
    /// </summary>
    public static void Pump(Func<bool> condition, string what, int timeoutMs = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("Timed out waiting for " + what + "; events here: " + string.Join(" | ", current.events));
            EngineHost.Frame();
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Runs frames for a while.
    /// </summary>
    public static void Frames(int ms)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < ms)
        {
            EngineHost.Frame();
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Waits for this process's next event line that starts with the prefix and takes it out.
    /// </summary>
    protected string Expect(string prefix, int timeoutMs = 15000)
    {
        return Take(events, prefix, timeoutMs);
    }

    internal static string Take(List<string> lines, string prefix, int timeoutMs)
    {
        string line = null;
        Pump(() =>
        {
            lock (lines)
            {
                line = lines.FirstOrDefault(l => l.StartsWith(prefix));
                if (line != null)
                    lines.Remove(line);
                return line != null;
            }
        }, "\"" + prefix + "\"" + " (lines: " + string.Join(" | ", lines) + ")", timeoutMs);
        return line;
    }

    /// <summary>
    /// Runs the action and returns what this process printed meanwhile, such as an exception that
    /// escaped a frame.
    /// </summary>
    protected static string Printed(Action action)
    {
        var printed = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(stdout);
        }
        return printed.ToString();
    }

    public virtual void Dispose()
    {
        foreach (var child in children)
            child.Dispose();
        if (Lobby.connectionStatus != LobbyConnectionStatus.Disconnected)
            Lobby.DisconnectImmediate();
        foreach (var listener in listeners)
            Lobby.RemoveListener(listener);
        Lobby.incomingPassword = "";
        Lobby.privateKey = null;
        Lobby.requireSecurityForConnecting = false;
        current = null;
    }
}

/// <summary>
/// A peer in a child process (Peer/Program.cs).
/// </summary>
public class PeerProcess : IDisposable
{
    readonly Process process;
    public readonly List<string> lines = new List<string>();
    public int port;

    public PeerProcess()
    {
        var testDirectory = AppContext.BaseDirectory;
        var configuration = new DirectoryInfo(testDirectory).Parent.Name;
        var program = Path.GetFullPath(Path.Combine(testDirectory, "..", "..", "..", "Peer", "bin", configuration, "net10.0", "Peer.dll"));

        var start = new ProcessStartInfo("dotnet", "\"" + program + "\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) =>
        {
            if (e.Data != null)
                lock (lines)
                    lines.Add(e.Data);
        };
        process.BeginOutputReadLine();
    }

    public void Send(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>
    /// Runs this process's frames until the child writes a line that starts with the prefix, and
    /// takes that line out.
    /// </summary>
    public string Expect(string prefix, int timeoutMs = 15000)
    {
        return LobbyTest.Take(lines, prefix, timeoutMs);
    }

    public bool Has(string prefix)
    {
        lock (lines)
            return lines.Any(l => l.StartsWith(prefix));
    }

    public void Dispose()
    {
        try
        {
            Send("quit");
            if (!process.WaitForExit(3000))
                process.Kill();
        }
        catch (Exception)
        {
            process.Kill();
        }
    }
}

/// <summary>
/// A peer that writes the transport's frames itself, to send the lobby in this process what the
/// library's own peers never send.
/// </summary>
sealed class RawPeer : IDisposable
{
    readonly TcpClient socket;
    SecurityLayer security;

    /// <summary>
    /// Connects with no password and waits until the lobby has approved the connection.
    /// </summary>
    public RawPeer(int port)
    {
        socket = new TcpClient("127.0.0.1", port);
        Write(1, new byte[0]);
        LobbyTest.Pump(() => socket.Available > 0, "the lobby's approval");
    }

    /// <summary>
    /// Sends a message as the library writes it, encrypted once Secure has run unless the flags
    /// say otherwise.
    /// </summary>
    public void Send(LobbyMessageFlags flags, string name, Message.InternalCode code, params object[] args)
    {
        var message = Message.CreateNew(flags, name, code);
        uLink.ParameterWriter.WriteUnprepared(message.stream, args);
        var buffer = uLink.Utility.ToBuffer(message.stream);
        if (security != null && message.isEncryptable)
            security.ClientEncrypt(ref buffer);
        Write(4, new[] { (byte)message.channel }.Concat(buffer._ToArray()).ToArray());
    }

    public void Send(Message.InternalCode code, params object[] args)
    {
        Send(LobbyMessageFlags.Normal, "", code, args);
    }

    /// <summary>
    /// Answers the lobby's security request with a new symmetric key, as a client does.
    /// </summary>
    public void Secure(PublicKey lobbyKey)
    {
        security = new SecurityLayer(lobbyKey);
        var key = SymmetricKey.Generate(128);
        Send(Message.InternalCode.SecurityResponse, key);
        security.Enable(key);
    }

    void Write(byte kind, byte[] payload)
    {
        socket.GetStream().Write(BitConverter.GetBytes(payload.Length + 1).Concat(new[] { kind }).Concat(payload).ToArray());
    }

    public void Dispose()
    {
        socket.Close();
    }
}
