/*
 * Exercises the lobby's account features end to end. A client process and the test's own lobby
 * register, log in and log out through messages and events, while Master calls act on the lobby
 * directly. Each request is pumped until done before its result or its AccountException is read,
 * so every check sees a finished request. Tests also count the operation statistics and check the
 * order in which requests run and raise their events. Recording storage shows which storage jobs a
 * register and a log-in run. Tests that change the authoritative flag or the lobby's storage put
 * them back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using uLobby;
using Xunit;
using Master = uLobby.AccountManager.Master;

public class AccountTests : LobbyTest
{
    /// <summary>
    /// Pumps until the request reports done and hands it back, so callers read result, exception or
    /// isSuccessful only from a finished request.
    /// </summary>
    static T Done<T>(T request) where T : Request
    {
        Pump(() => request.isDone, "a request");
        return request;
    }

    /// <summary>
    /// Only for requests meant to succeed: reading result on a failed request throws, as
    /// RequestsRaiseTheirEventsAndWaitUntilDone shows, so failures go through Error instead.
    /// </summary>
    static T Result<T>(Request<T> request)
    {
        return Done(request).result;
    }

    /// <summary>
    /// Fails the test unless the finished request's exception is exactly an AccountException, then
    /// gives its error code.
    /// </summary>
    static AccountError Error(Request request)
    {
        return Assert.IsType<AccountException>(Done(request).exception).error;
    }

    /// <summary>
    /// Connects the test's own Lobby as a client of the given port and waits for its OnConnected
    /// event before any account call is made.
    /// </summary>
    void ConnectAsClient(int port)
    {
        Lobby.ConnectAsClient("127.0.0.1", port);
        Expect("OnConnected");
    }

    [Fact]
    public void ClientRegistersAnAccountWithItsDataAndATakenNameIsRefused()
    {
        ConnectAsClient(ChildLobby().port);

        AccountManager.RegisterAccount("reg", "pw", "level", 7);
        // The event carries the name, a 12-digit uppercase hex id and the account data joined with
        // commas, here "level,7".
        Assert.Matches("^OnAccountRegistered reg [0-9A-F]{12} level,7$", Expect("OnAccountRegistered"));

        // The same name with another password is refused on the name alone.
        AccountManager.RegisterAccount("reg", "other");
        Assert.Equal("OnRegisterFailed reg NameAlreadyRegistered", Expect("OnRegisterFailed"));
    }

    [Fact]
    public void ClientLogsInAndOutAndBadLogInsAreRefused()
    {
        var lobby = ChildLobby();
        ConnectAsClient(lobby.port);
        // A second client process on the same lobby, used to try the account while it is logged in
        // elsewhere.
        var other = Connected("client", lobby.port);
        AccountManager.RegisterAccount("ann", "pw");
        Expect("OnAccountRegistered ann");

        // A wrong password and an unknown name fail with different errors.
        AccountManager.LogIn("ann", "bad");
        Assert.Equal("OnLogInFailed ann InvalidPassword", Expect("OnLogInFailed"));
        AccountManager.LogIn("nobody", "pw");
        Assert.Equal("OnLogInFailed nobody NameNotRegistered", Expect("OnLogInFailed"));

        AccountManager.LogIn("ann", "pw");
        Expect("OnAccountLoggedIn ann");
        Assert.True(AccountManager.isLoggedIn);
        Assert.Equal("ann", AccountManager.loggedInAccount.name);
        // While the account is logged in here, the other client's log-in with the right password
        // is refused.
        other.Send("login ann pw");
        Assert.Equal("OnLogInFailed ann AlreadyLoggedIn", other.Expect("OnLogInFailed"));

        AccountManager.LogOut();
        Expect("OnAccountLoggedOut ann");
        Assert.False(AccountManager.isLoggedIn);
        Assert.Null(AccountManager.loggedInAccount);
        // After the log-out the account is free, so the other client's log-in now succeeds.
        other.Send("login ann pw");
        other.Expect("OnAccountLoggedIn ann");
    }

    [Fact]
    public void PeerThatDisconnectsWhileLoggedInIsLoggedOutOnTheLobby()
    {
        // The client logs in by message, so the log-in and log-out events are expected on the
        // test's lobby, not on the client.
        var client = Connected("client", StartLobby(true));
        client.Send("register accDis pw");
        client.Expect("OnAccountRegistered accDis");
        client.Send("login accDis pw");
        Expect("OnAccountLoggedIn accDis");

        // Dropping the connection without logging out must still log the account out and clear it
        // from the master's list.
        client.Send("disconnect 0");

        Expect("OnAccountLoggedOut accDis");
        Assert.Empty(Master.GetLoggedInAccounts());

        // A peer that leaves while its log-in is still being read is not left logged in.
        var leaving = Connected("client", Lobby.peer.endpoint.port);
        leaving.Send("login accDis pw");
        leaving.Send("disconnect 0");
        // No frame runs meanwhile, so the lobby reads the request and the disconnect together.
        System.Threading.Thread.Sleep(500);
        // The first log-in succeeded, so a total of two means the second one has ended, whether it
        // succeeded or failed; the check also needs no account left logged in.
        var logins = AccountManager.statistics.logins;
        Pump(() => logins.successful + logins.failed == 2 && !Master.GetLoggedInAccounts().Any(), "the second log-in to end with no account logged in");
    }

    [Fact]
    public void MasterLogsPeersInAndOutAndTracksThem()
    {
        var client = Connected("client", StartLobby(true));
        // The single connected peer, which the master logs in and out on the client's behalf.
        var peer = Lobby.GetClients().Single();
        var bob = Result(Master.RegisterAccount("accBob", "pw"));
        // Registers with the hash a client would send, made from the password followed by the
        // account name, and with empty data.
        var cat = Result(Master.RegisterAccount("accCat", SaltedPasswordHash.GeneratePasswordHash("pwaccCat"), new byte[0]));
        // This duplicate is the one failed registration counted below.
        Assert.Equal(AccountError.NameAlreadyRegistered, Error(Master.RegisterAccount("accCat", "pw")));

        Assert.Equal(bob, Result(Master.LogIn(peer, "accBob", "pw")));
        client.Expect("OnAccountLoggedIn accBob");
        Assert.True(Master.IsLoggedIn(bob));
        Assert.False(Master.IsLoggedIn(cat));
        Assert.True(Master.IsLoggedIn(peer));
        Assert.Equal(bob, Master.GetLoggedInAccount(peer));
        Assert.Equal(new[] { bob }, Master.GetLoggedInAccounts());
        Assert.Equal(peer, Master.GetLoggedInPeer(bob));
        Assert.Null(Master.GetLoggedInPeer(cat));

        Assert.True(Done(Master.LogOut(peer)).isSuccessful);
        client.Expect("OnAccountLoggedOut accBob");
        Assert.False(Master.IsLoggedIn(peer));
        Assert.Null(Master.GetLoggedInAccount(peer));
        // A second log-out of the same peer fails with NotLoggedIn; this is the failed log-out
        // counted below.
        Assert.Equal(AccountError.NotLoggedIn, Error(Master.LogOut(peer)));

        // The master also takes the client-side hash in place of the plain password.
        Assert.Equal(cat, Result(Master.LogIn(peer, "accCat", SaltedPasswordHash.GeneratePasswordHash("pwaccCat"))));
        client.Expect("OnAccountLoggedIn accCat");

        var statistics = AccountManager.statistics;
        // Each triple is total, successful, failed: three registrations with the duplicate
        // failing, two log-ins that both succeeded, and two log-outs of which the repeat failed.
        Assert.Equal(new long[] { 3, 2, 1 }, Counts(statistics.accountRegistrations));
        Assert.Equal(new long[] { 2, 2, 0 }, Counts(statistics.logins));
        Assert.Equal(new long[] { 2, 1, 1 }, Counts(statistics.logouts));
    }

    /// <summary>
    /// The statistic converts implicitly to a long that is its total, as 3 = 2 + 1 for the
    /// registrations above shows.
    /// </summary>
    static long[] Counts(OperationStatistic statistic)
    {
        return new long[] { statistic, statistic.successful, statistic.failed };
    }

    [Fact]
    public void MasterFindsAccountsByIdAndName()
    {
        StartLobby(true);
        var dan = Result(Master.RegisterAccount("accDan", "pw"));
        // An id that was never registered, for the missing-account paths.
        var none = new AccountID("none");

        Assert.True(Result(Master.AccountExists(dan)));
        Assert.False(Result(Master.AccountExists(none)));
        Assert.Equal("accDan", Result(Master.GetAccount(dan.id)).name);
        Assert.Equal(dan, Result(Master.GetAccount("accDan")));
        // TryGetAccount gives null for a missing account where GetAccount fails with
        // InvalidAccount, both by id and by name.
        Assert.Equal(dan, Result(Master.TryGetAccount(dan.id)));
        Assert.Equal(dan, Result(Master.TryGetAccount("accDan")));
        Assert.Null(Result(Master.TryGetAccount(none)));
        Assert.Null(Result(Master.TryGetAccount("nobody")));
        Assert.Equal(AccountError.InvalidAccount, Error(Master.GetAccount(none)));
        Assert.Equal(AccountError.InvalidAccount, Error(Master.GetAccount("nobody")));
    }

    [Fact]
    public void UpdateAccountChangesThePasswordAndTheData()
    {
        var client = Connected("client", StartLobby(true));
        var eve = Result(Master.RegisterAccount("accEve", "old", "x", 1));

        // The password and the data change in one update, and the returned account already holds
        // the new data.
        var updated = Result(Master.UpdateAccount(eve, new AccountUpdate { password = "new", data = new object[] { "y", 2 } }));

        Assert.Equal("y,2", Events.Data(updated.data));
        Assert.Equal("y,2", Events.Data(Result(Master.GetAccount(eve.id)).data));
        client.Send("login accEve old");
        Assert.Equal("OnLogInFailed accEve InvalidPassword", client.Expect("OnLogInFailed"));
        client.Send("login accEve new");
        Assert.Equal("OnAccountLoggedIn accEve " + eve.id + " y,2", client.Expect("OnAccountLoggedIn"));
        // An update that sets nothing is refused at once with ArgumentException, thrown by the
        // call rather than reported on a request.
        Assert.Throws<ArgumentException>(() => Master.UpdateAccount(eve, new AccountUpdate()));
    }

    [Fact]
    public void AuthoritativeLobbyRefusesClientRequestsButServesMasterCalls()
    {
        var client = Connected("client", StartLobby(true));
        var peer = Lobby.GetClients().Single();
        // While authoritative, client messages are ignored but master calls run; the finally
        // resets the flag so later tests are not affected.
        Master.isAuthoritative = true;
        try
        {
            Result(Master.RegisterAccount("accFay", "pw"));
            client.Send("register accGus pw");
            client.Send("login accFay pw");
            // The frames give the lobby time to answer; no reply of any kind may arrive for the
            // refused register and log-in.
            Frames(300);
            Assert.False(client.Has("OnAccount") || client.Has("OnRegisterFailed") || client.Has("OnLogInFailed"));
            Assert.Null(Result(Master.TryGetAccount("accGus")));

            Result(Master.LogIn(peer, "accFay", "pw"));
            client.Expect("OnAccountLoggedIn accFay");
            // A client log-out is ignored too: the peer stays logged in until the master logs it
            // out.
            client.Send("logout");
            Frames(300);
            Assert.True(Master.IsLoggedIn(peer));
            Assert.True(Done(Master.LogOut(peer)).isSuccessful);
            client.Expect("OnAccountLoggedOut accFay");
        }
        finally
        {
            Master.isAuthoritative = false;
        }
        // Only the master's calls are counted, one of each and all successful, so the refused
        // client requests leave no trace in the statistics.
        Assert.Equal(new long[] { 1, 1, 0 }, Counts(AccountManager.statistics.accountRegistrations));
        Assert.Equal(new long[] { 1, 1, 0 }, Counts(AccountManager.statistics.logins));
        Assert.Equal(new long[] { 1, 1, 0 }, Counts(AccountManager.statistics.logouts));
    }

    [Fact]
    public void RequestsRaiseTheirEventsAndWaitUntilDone()
    {
        StartLobby(true);
        Result(Master.RegisterAccount("accReq", "pw"));
        var log = new List<string>();
        var ok = Master.GetAccount("accReq");
        var bad = Master.GetAccount("nobody");
        // Handlers go on both the untyped Request events and the typed ones, each logging the
        // request, the event and the request's state.
        foreach (var request in new[] { ok, bad })
        {
            var name = request == ok ? "ok" : "bad";
            ((Request)request).OnDone += r => log.Add(name + " done " + r.isDone);
            request.OnDone += r => log.Add(name + " typed done");
            ((Request)request).OnSuccessful += r => log.Add(name + " successful " + r.isSuccessful);
            request.OnSuccessful += r => log.Add(name + " typed successful " + r.result.name);
            ((Request)request).OnException += (r, e) => log.Add(name + " exception " + r.isDone);
            request.OnException += (r, e) => log.Add(name + " typed exception " + ((AccountException)e).error);
        }
        var waited = false;
        // The coroutine waits on each request in turn through WaitUntilDone and sets waited only
        // if both report done when it resumes.
        Listen().StartCoroutine(Wait(ok, bad, () => waited = ok.isDone && bad.isDone));

        Pump(() => waited, "WaitUntilDone");

        // A failed request raises its exception events while isDone is still false and its done
        // events afterwards; a successful one raises done before successful. In each pair the
        // untyped handler runs before the typed one.
        Assert.Equal(new[] { "bad exception False", "bad typed exception InvalidAccount", "bad done True", "bad typed done" },
                     log.Where(l => l.StartsWith("bad")));
        Assert.Equal(new[] { "ok done True", "ok typed done", "ok successful True", "ok typed successful accReq" },
                     log.Where(l => l.StartsWith("ok")));
        Assert.Equal("accReq", ok.result.name);
        Assert.False(bad.isSuccessful);
        // Reading result or calling Check on the failed request throws its AccountException.
        Assert.Throws<AccountException>(() => bad.result);
        Assert.Throws<AccountException>(() => bad.Check());
    }

    static IEnumerator Wait(Request first, Request second, Action then)
    {
        yield return first.WaitUntilDone();
        yield return second.WaitUntilDone();
        then();
    }

    /// <summary>
    /// Logs start, yields one frame, then logs end and sets the result, so two steps running at
    /// once would show interleaved starts.
    /// </summary>
    static IEnumerator Step(Request<int> request, int value, List<string> log)
    {
        log.Add("start " + value);
        yield return null;
        log.Add("end " + value);
        request.result = value;
    }

    [Fact]
    public void RequestQueueRunsTypedRequestsOneAtATimeAndThoseEnqueuedWhenTheLastIsDone()
    {
        // The queue runs its requests as coroutines on the listener.
        var queue = new RequestQueue(Listen());
        var log = new List<string>();
        Request<int> third = null;

        queue.EnqueueRequest<Request<int>>(r => Step(r, 1, log));
        // The third request is enqueued from the second's OnDone handler, so the queue must take
        // new work just as it empties.
        queue.EnqueueRequest<Request<int>>(r => Step(r, 2, log)).OnDone += r => third = queue.EnqueueRequest<Request<int>>(t => Step(t, 3, log));
        Pump(() => third != null && third.isDone, "the third request");
        // Extra frames let any repeated or late step show up in the log before it is checked.
        Frames(100);

        Assert.Equal(new[] { "start 1", "end 1", "start 2", "end 2", "start 3", "end 3" }, log);
        Assert.Equal(3, third.result);
    }

    [Fact]
    public void DatabaseLobbyKeepsAccountsWithOnlyASaltedHash()
    {
        StartLobby(true);
        Assert.True(Lobby.isConnectedToDatabase);
        var id = Result(Master.RegisterAccount("accKept", "secret", "k", 5)).id;
        // The record is read only after the lobby has been disconnected and started again.
        Lobby.DisconnectImmediate();
        StartLobby(true);

        var record = Result(StorageLayerUtility.GetAccountRecord(id));

        Assert.Equal("k,5", Events.Data(StorageLayerUtility.CreateAccount(record).data));
        // The client-side hash is the hash of the password followed by the name; the record keeps
        // the hash of that client hash followed by a 32-byte salt, plus the salt.
        var clientHash = SaltedPasswordHash.GeneratePasswordHash("secretaccKept");
        Assert.True(record.passwordHash.PasswordEquals(clientHash));
        Assert.Equal(SaltedPasswordHash.GeneratePasswordHash(clientHash.Concat(record.passwordHash.salt).ToArray()), record.passwordHash.passwordHash);
        Assert.Equal(32, record.passwordHash.salt.Length);
        // Reads the raw record from the "uLobby Accounts" bucket, keyed by the account id, to
        // check that the stored hash matches.
        var stored = new uGameDB.Bucket("uLobby Accounts").Get(id.value).GetValue<AccountRecord>();
        Assert.Equal(record.passwordHash.passwordHash, stored.passwordHash.passwordHash);
    }

    /// <summary>
    /// Wraps the Riak account operations and logs each add and each get by name; re-implementing
    /// the interface makes these explicit methods take over while they call the inherited ones.
    /// </summary>
    class CallerAccountOperations : RiakAccountOperations, IAccountOperations
    {
        public readonly List<string> calls = new List<string>();

        IEnumerator IAccountOperations.AddAccountCoroutine(AccountRecord account, Request<AccountRecord> request)
        {
            calls.Add("add " + account.name);
            return AddAccountCoroutine(account, request);
        }

        IEnumerator IAccountOperations.GetAccountRecordCoroutine(string name, Request<AccountRecord> request)
        {
            calls.Add("get " + name);
            return GetAccountRecordCoroutine(name, request);
        }
    }

    [Fact]
    public void LobbyWithTheCallersStorageRunsAccountJobsThroughIt()
    {
        var storage = new RiakDatabaseManager();
        storage.SetDatabaseConnectionParameters("localhost", 8087);
        var operations = new CallerAccountOperations();
        try
        {
            Assert.Equal(LobbyConnectionError.NoError, Lobby.InitializeLobby(64, 0, storage, operations, new RiakFriendOperations()));
            Assert.True(Lobby.isConnectedToDatabase);
            var client = Connected("client", Lobby.peer.endpoint.port);

            client.Send("register accOwn pw");
            client.Expect("OnAccountRegistered accOwn");
            client.Send("login accOwn pw");
            client.Expect("OnAccountLoggedIn accOwn");

            // A registration looks the name up and then adds the account; the log-in looks it up
            // again.
            Assert.Equal(new[] { "get accOwn", "add accOwn", "get accOwn" }, operations.calls);
        }
        finally
        {
            // Starting a lobby with the default Riak storage and operations, then disconnecting,
            // leaves no recording operations behind for later tests.
            Lobby.DisconnectImmediate();
            Lobby.InitializeLobby(64, 0, new RiakDatabaseManager(), new RiakAccountOperations(), new RiakFriendOperations());
            Lobby.DisconnectImmediate();
        }
    }
}
