/*
 * Tests the lobby's RSA-based security end to end. A lobby gets a fresh 1024-bit key, and child
 * peer processes connect either directly or through a Relay that forwards TCP and logs the bytes
 * going each way. Each test checks the security events on both sides and whether chosen texts show
 * up in clear in the relay's logs. RoundTrip and KeyOnTheWire read those logs, using
 * Relay.Messages to split them into lobby messages by the transport's length-prefixed frames.
 * Every relay is kept so that Dispose can close it after the base teardown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using uLobby;
using Xunit;

public class SecurityTests : LobbyTest
{
    /// <summary>
    /// Every relay made by NewRelay, so that Dispose can stop its listener and close its sockets.
    /// </summary>
    readonly List<Relay> relays = new List<Relay>();

    /// <summary>
    /// Both results come from one ExportParameters(true) call, so they describe the same key. The
    /// RSAParameters are used to decrypt captured traffic or build publickey commands. The
    /// PrivateKey is built from the Base64 of each field in the order modulus, exponent, P, Q, DP,
    /// DQ, InverseQ, D.
    /// </summary>
    static RSAParameters NewKey(out PrivateKey key)
    {
        using (var rsa = RSA.Create(1024))
        {
            var p = rsa.ExportParameters(true);
            Func<byte[], string> b = Convert.ToBase64String;
            key = new PrivateKey(b(p.Modulus), b(p.Exponent), b(p.P), b(p.Q), b(p.DP), b(p.DQ), b(p.InverseQ), b(p.D));
            return p;
        }
    }

    /// <summary>
    /// Builds the child command that sets the public key a client expects: Base64 modulus and
    /// exponent, separated by spaces.
    /// </summary>
    static string PublicKeyCommand(RSAParameters p)
    {
        return "publickey " + Convert.ToBase64String(p.Modulus) + " " + Convert.ToBase64String(p.Exponent);
    }

    /// <summary>
    /// require decides whether peers must set up security as part of connecting. The returned port
    /// is the lobby's real port, and the RSA parameters come back for decrypting relay logs.
    /// </summary>
    int SecureLobby(out RSAParameters rsa, bool require)
    {
        Listen();
        int port = StartLobby();
        PrivateKey key;
        rsa = NewKey(out key);
        Lobby.privateKey = key;
        Lobby.requireSecurityForConnecting = require;
        return port;
    }

    /// <summary>
    /// Setup commands are sent before the connect command, so settings such as publickey or keysize
    /// apply to that very connection.
    /// </summary>
    PeerProcess Join(string type, int port, out string id, params string[] setup)
    {
        var child = Child();
        foreach (var command in setup)
            child.Send(command);
        child.Send(type + " 127.0.0.1 " + port);
        // The second word of the OnConnected line is the peer id, e.g. "OnConnected Client#1"
        // gives "Client#1".
        id = child.Expect("OnConnected").Split(' ')[1];
        return child;
    }

    Relay NewRelay(int port)
    {
        var relay = new Relay(port);
        relays.Add(relay);
        return relay;
    }

    static LobbyPeer Peer(string id)
    {
        // Single throws unless exactly one lobby peer has this id.
        return Lobby.GetPeers().Single(p => Events.Id(p) == id);
    }

    /// <summary>
    /// An Echo each way between the lobby and the child; true when the relay saw a text in clear.
    /// </summary>
    bool RoundTrip(PeerProcess child, string id, Relay relay, string text, string flags = "")
    {
        // Clearing first leaves only this exchange in the logs, so an earlier message cannot cause
        // a false match.
        relay.Clear();
        // With no flags, Trim drops the trailing space, e.g. "echo secretUp".
        child.Send(("echo " + text + "Up " + flags).Trim());
        Assert.EndsWith("from " + id, Expect("Echo " + text + "Up"));
        // The lobby side sends Unencrypted whenever any flags were given, so both directions use
        // the same mode.
        Events.Echo(flags == "" ? LobbyMessageFlags.Normal : LobbyMessageFlags.Unencrypted, text + "Down", Peer(id));
        Assert.EndsWith("from Lobby#0", child.Expect("Echo " + text + "Down"));
        bool up = relay.Saw(relay.up, text + "Up"), down = relay.Saw(relay.down, text + "Down");
        // Both directions must agree, so true means the text was visible both ways and false means
        // it was visible in neither.
        Assert.Equal(up, down);
        return up;
    }

    /// <summary>
    /// The symmetric key that the client's first encrypted message carries, opened with the private key.
    /// </summary>
    static byte[] KeyOnTheWire(Relay relay, RSAParameters rsa)
    {
        // Per the comment in the second test, the lobby's messages after its plain request start
        // with 0x40. The first upward message starting with 0x40 is taken, and the bytes after
        // that first byte are decrypted with OAEP SHA-1.
        var response = Relay.Messages(relay.up).First(m => m[0] == 0x40);
        byte[] plain;
        using (var key = RSA.Create(rsa))
            plain = key.Decrypt(response.Skip(1).ToArray(), RSAEncryptionPadding.OaepSHA1);
        // The plaintext starts with 0x84, then a 4-byte length at offset 1, then that many key
        // bytes from offset 5. For example, a 16-byte key has length 16 and fills bytes 5 to 20.
        Assert.Equal(0x84, plain[0]);
        return plain.Skip(5).Take(BitConverter.ToInt32(plain, 1)).ToArray();
    }

    /// <summary>
    /// The client goes through the relay and the server connects directly, so only the client's
    /// traffic is inspected. Text is visible before InitializeSecurity and hidden after it.
    /// </summary>
    [Fact]
    public void InitializeSecurityEncryptsTheRpcsOfConnectedPeersBothWays()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, false);
        var relay = NewRelay(port);
        string clientId, serverId;
        var client = Join("client", relay.port, out clientId);
        var server = Join("server", port, out serverId);
        Assert.True(RoundTrip(client, clientId, relay, "before"));

        Lobby.InitializeSecurity();

        // The lobby raises both security events for each peer; only the first event is checked on
        // the server child.
        foreach (var id in new[] { clientId, serverId })
        {
            Expect("OnSecurityInitialized " + id);
            Expect("uLobby_OnSecurityInitialized " + id);
        }
        client.Expect("OnSecurityInitialized " + clientId);
        client.Expect("uLobby_OnSecurityInitialized " + clientId);
        server.Expect("OnSecurityInitialized " + serverId);
        Assert.False(RoundTrip(client, clientId, relay, "secret"));
    }

    /// <summary>
    /// With security required, security is set up during connect, before the lobby reports the peer
    /// connected.
    /// </summary>
    [Fact]
    public void ClientOfALobbyThatRequiresSecurityConnectsOverTheEncryptedChannel()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, true);
        var relay = NewRelay(port);
        string id;
        var client = Join("client", relay.port, out id);
        client.Expect("OnSecurityInitialized " + id);
        Expect("OnPeerConnected " + id);
        Expect("OnSecurityInitialized " + id);

        // The plain security request, then only encrypted messages: the connect response among them.
        Assert.Equal(new byte[] { 0x83, 0x40 }, Relay.Messages(relay.down).Select(m => m[0]).Distinct());
        Assert.False(RoundTrip(client, id, relay, "secret"));
    }

    /// <summary>
    /// Security started for one peer must not reach the other. Ending it for that peer returns its
    /// RPCs to plain text. Starting and ending it for all affects both peers.
    /// </summary>
    [Fact]
    public void SecurityOfOnePeerAndOfAllEndsOnBothSidesAndRpcsGoPlain()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, false);
        var relay = NewRelay(port);
        string a, b;
        var first = Join("client", relay.port, out a);
        var second = Join("client", port, out b);

        Lobby.InitializeSecurity(Peer(a));
        Expect("OnSecurityInitialized " + a);
        first.Expect("OnSecurityInitialized " + a);
        Frames(300);
        Assert.False(second.Has("OnSecurityInitialized"));
        // The lobby's recorded events must show no security start beyond the one already expected
        // for a.
        Assert.DoesNotContain(events, e => e.StartsWith("OnSecurityInitialized"));
        Assert.False(RoundTrip(first, a, relay, "secret"));

        Lobby.UninitializeSecurity(Peer(a));
        // A Normal echo sent right after UninitializeSecurity must still reach the child before
        // the uninitialized events are checked.
        Events.Echo(LobbyMessageFlags.Normal, "disabling", Peer(a));
        first.Expect("Echo disabling");
        Expect("OnSecurityUninitialized " + a);
        first.Expect("OnSecurityUninitialized " + a);
        Assert.True(RoundTrip(first, a, relay, "plain"));

        Lobby.InitializeSecurity();
        Expect("OnSecurityInitialized " + a);
        Expect("OnSecurityInitialized " + b);
        first.Expect("OnSecurityInitialized " + a);
        second.Expect("OnSecurityInitialized " + b);
        Assert.False(RoundTrip(first, a, relay, "again"));

        Lobby.UninitializeSecurity();
        Expect("OnSecurityUninitialized " + a);
        Expect("OnSecurityUninitialized " + b);
        first.Expect("OnSecurityUninitialized " + a);
        second.Expect("OnSecurityUninitialized " + b);
        Assert.True(RoundTrip(first, a, relay, "open"));
    }

    /// <summary>
    /// A client whose expected key is the lobby's own connects securely. One expecting another key
    /// fails with RSAPublicKeyMismatch and is never reported connected on either side.
    /// </summary>
    [Fact]
    public void ClientsExpectedPublicKeyMustBeTheLobbysOwn()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, true);
        PrivateKey other;
        var otherRsa = NewKey(out other);

        string id;
        var good = Join("client", port, out id, PublicKeyCommand(rsa));
        good.Expect("OnSecurityInitialized " + id);
        Expect("OnPeerConnected " + id);

        var bad = Child();
        bad.Send(PublicKeyCommand(otherRsa));
        bad.Send("client 127.0.0.1 " + port);
        Assert.Equal("OnFailedToConnect RSAPublicKeyMismatch", bad.Expect("OnFailedToConnect"));
        Frames(300);
        Assert.False(bad.Has("OnConnected"));
        Assert.DoesNotContain(events, e => e.StartsWith("OnPeerConnected"));

        // A connected client that the lobby then asks for security with another key leaves.
        Lobby.requireSecurityForConnecting = false;
        string lateId;
        var late = Join("client", port, out lateId, PublicKeyCommand(otherRsa));
        Lobby.InitializeSecurity(Peer(lateId));
        Assert.Equal("OnFailedToConnect RSAPublicKeyMismatch", late.Expect("OnFailedToConnect"));
        Expect("OnPeerDisconnected " + lateId);
    }

    /// <summary>
    /// The password and security settings set before DisconnectImmediate must still hold once
    /// StartLobby runs again.
    /// </summary>
    [Fact]
    public void SecuritySettingsOutlastALobbyRestartAndAFailedConnect()
    {
        RSAParameters rsa;
        SecureLobby(out rsa, true);
        Lobby.incomingPassword = "sesame";
        Lobby.DisconnectImmediate();
        int port = StartLobby();
        PrivateKey other;
        var otherRsa = NewKey(out other);

        var client = Child();
        client.Send("client 127.0.0.1 " + port);
        Assert.Equal("OnFailedToConnect InvalidPassword", client.Expect("OnFailedToConnect"));
        client.Send(PublicKeyCommand(otherRsa));
        // A connect to a free port with nothing listening times out. The next attempt still
        // carries otherRsa, which shows that a key set before a failed connect is kept.
        client.Send("client 127.0.0.1 " + LobbyTests.FreePort() + " sesame");
        Assert.Equal("OnFailedToConnect ConnectionTimeout", client.Expect("OnFailedToConnect"));
        client.Send("client 127.0.0.1 " + port + " sesame");
        Assert.Equal("OnFailedToConnect RSAPublicKeyMismatch", client.Expect("OnFailedToConnect"));

        // Only after the lobby's own key is set does the connect with the password succeed and
        // start security.
        client.Send(PublicKeyCommand(rsa));
        client.Send("client 127.0.0.1 " + port + " sesame");
        client.Expect("OnSecurityInitialized " + client.Expect("OnConnected").Split(' ')[1]);
    }

    /// <summary>
    /// RawPeer speaks the protocol directly. Here an UnsecurityResponse the lobby never asked for
    /// must not end security: no uninitialized event is raised, and both Unencrypted and Normal
    /// echoes still arrive.
    /// </summary>
    [Fact]
    public void PeersSecurityEndsOnlyWhenTheLobbyAskedAndWithoutAPeerToo()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, true);
        using (var raw = new RawPeer(port))
        {
            raw.Secure(Lobby.privateKey.publicKey);
            raw.Send(Message.InternalCode.ConnectRequest, LobbyPeerType.Client);
            Expect("OnSecurityInitialized Client#1");

            raw.Send(Message.InternalCode.UnsecurityResponse);
            raw.Send(LobbyMessageFlags.Unencrypted, "Echo", Message.InternalCode.None, LobbyTests.EchoArgs("plain"));
            Expect("Echo plain");
            Assert.DoesNotContain(events, e => e.StartsWith("OnSecurityUninitialized"));
            raw.Send(LobbyMessageFlags.Normal, "Echo", Message.InternalCode.None, LobbyTests.EchoArgs("sealed"));
            Expect("Echo sealed");
        }

        // A connection whose security the lobby ends before it has asked to connect.
        using (var raw = new RawPeer(port))
        {
            // The counter is read before securing, so Pump waits until the lobby has actually
            // received the security response before security is ended.
            long received = Lobby.statistics.packetsReceived;
            raw.Secure(Lobby.privateKey.publicKey);
            Pump(() => Lobby.statistics.packetsReceived > received, "the security response");
            var printed = Printed(() =>
            {
                Lobby.UninitializeSecurity();
                raw.Send(LobbyMessageFlags.Unencrypted, "", Message.InternalCode.UnsecurityResponse);
                raw.Send(LobbyMessageFlags.Unencrypted, "", Message.InternalCode.ConnectRequest, LobbyPeerType.Client);
                Expect("OnPeerConnected Client#2");
            });
            // Printed captures output during the action; no exception text may appear even though
            // no lobby peer exists yet for this connection.
            Assert.DoesNotContain("Exception", printed);
        }
    }

    /// <summary>
    /// A SymmetricKey rebuilt from copies of the key and IV must be equal and hash alike, so a
    /// HashSet lookup finds it.
    /// </summary>
    [Fact]
    public void EqualSymmetricKeysHashAlike()
    {
        var key = SymmetricKey.Generate(128);

        Assert.Contains(new SymmetricKey(key.key.ToArray(), key.iv.ToArray()), new HashSet<SymmetricKey> { key });
    }

    /// <summary>
    /// Each AES size gets a new relay and client, and the decrypted key must be bits/8 bytes long,
    /// e.g. 128 gives 16. A size of 100 is refused in the child with ArgumentException.
    /// </summary>
    [Fact]
    public void ClientsSymmetricKeyHasTheSizeSetAndOnlyAesSizesAreTaken()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, true);
        foreach (var bits in new[] { 128, 192, 256 })
        {
            var relay = NewRelay(port);
            string id;
            var client = Join("client", relay.port, out id, "keysize " + bits);
            client.Expect("OnSecurityInitialized " + id);
            Assert.Equal(bits / 8, KeyOnTheWire(relay, rsa).Length);
            Assert.False(RoundTrip(client, id, relay, "size" + bits));
        }

        var wrong = Child();
        wrong.Send("keysize 100");
        Assert.StartsWith("Error ArgumentException", wrong.Expect("Error"));
    }

    [Fact]
    public void UnencryptedRpcGoesPlainOverASecuredConnection()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, true);
        var relay = NewRelay(port);
        string id;
        var client = Join("client", relay.port, out id);
        client.Expect("OnSecurityInitialized " + id);

        // The "Unencrypted" flag makes both sides send plain, so the text is seen even though the
        // connection is secured.
        Assert.True(RoundTrip(client, id, relay, "open", "Unencrypted"));
    }

    [Fact]
    public void SecurityResponseIsSealedWithTheLobbysPublicKey()
    {
        RSAParameters rsa;
        int port = SecureLobby(out rsa, false);
        var relay = NewRelay(port);
        string id;
        Join("client", relay.port, out id);

        Lobby.InitializeSecurity();
        Expect("OnSecurityInitialized " + id);

        // SelectMany joins the bytes of all upward messages. The key must appear nowhere in them,
        // so it travels only inside the RSA-sealed block.
        var key = KeyOnTheWire(relay, rsa);
        var up = Relay.Messages(relay.up).SelectMany(m => m).ToArray();
        Assert.False(Relay.Contains(up, key));
    }

    /// <summary>
    /// The base teardown runs first, then each relay closes its listener and sockets.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        foreach (var relay in relays)
            relay.Dispose();
    }
}

/// <summary>
/// Forwards TCP connections to the lobby's port and records the bytes each way.
/// </summary>
public sealed class Relay : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, which is read back into port after Start.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly List<TcpClient> sockets = new List<TcpClient>();
    /// <summary>
    /// up holds bytes from the connecting peer toward the lobby and down holds the lobby's replies.
    /// Each list is also its own lock.
    /// </summary>
    public readonly List<byte> up = new List<byte>(), down = new List<byte>();
    public readonly int port;

    public Relay(int lobbyPort)
    {
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // For each accepted connection, the accept thread opens a new connection to the lobby and
        // starts one pipe each way. Once Dispose stops the listener, AcceptTcpClient throws and
        // the catch ends the loop.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var from = listener.AcceptTcpClient();
                    var to = new TcpClient("127.0.0.1", lobbyPort);
                    lock (sockets)
                        sockets.AddRange(new[] { from, to });
                    Pipe(from, to, up);
                    Pipe(to, from, down);
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Copies until a read returns 0 or throws. Each chunk is logged under the log's lock before it
    /// is forwarded. Both sockets are then closed, which also stops the pipe running the other way.
    /// </summary>
    static void Pipe(TcpClient from, TcpClient to, List<byte> log)
    {
        new Thread(() =>
        {
            var buffer = new byte[8192];
            int count;
            try
            {
                while ((count = from.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (log)
                        log.AddRange(buffer.Take(count));
                    to.GetStream().Write(buffer, 0, count);
                }
            }
            catch (Exception) { }
            from.Close();
            to.Close();
        }) { IsBackground = true }.Start();
    }

    public void Clear()
    {
        lock (up) up.Clear();
        lock (down) down.Clear();
    }

    public bool Saw(List<byte> log, string text)
    {
        // A snapshot is searched for the UTF-8 bytes of text.
        lock (log)
            return Contains(log.ToArray(), Encoding.UTF8.GetBytes(text));
    }

    public static bool Contains(byte[] bytes, byte[] part)
    {
        // An empty part always matches, since IndexOf finds it at 0.
        return bytes.AsSpan().IndexOf(part) >= 0;
    }

    /// <summary>
    /// The lobby messages in the transport's data frames (length, kind 4, channel, message).
    /// </summary>
    public static List<byte[]> Messages(List<byte> log)
    {
        // The log is copied under its lock, so pipe threads can keep appending while it is parsed.
        byte[] b;
        lock (log)
            b = log.ToArray();
        var messages = new List<byte[]>();
        // Each frame is a 4-byte length followed by that many bytes, and an incomplete trailing
        // frame ends the loop. Example: length 10 at i covers i+4 to i+13, with kind at i+4,
        // channel at i+5 and an 8-byte message from i+6. The next frame then starts at i+14.
        for (int i = 0; i + 4 <= b.Length && i + 4 + BitConverter.ToInt32(b, i) <= b.Length; i += 4 + BitConverter.ToInt32(b, i))
            if (b[i + 4] == 4)
                messages.Add(b.Skip(i + 6).Take(BitConverter.ToInt32(b, i) - 2).ToArray());
        return messages;
    }

    public void Dispose()
    {
        // Stopping the listener ends the accept loop, and closing the sockets ends every pipe.
        listener.Stop();
        lock (sockets)
            foreach (var socket in sockets)
                socket.Close();
    }
}
