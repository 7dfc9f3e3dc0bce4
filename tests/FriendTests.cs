/*
 * Tests the lobby's friend lists end to end: client processes log in and send friend commands,
 * while FriendManager.Master changes lists directly, and the tests compare the events and list
 * text that come back. Every test starts a lobby with a database in its constructor and makes
 * unique account names, so lists kept in storage by other tests do not interfere. Requests are
 * pumped until done and then checked for success, a result or an exception. Tests also count the
 * friend statistics and swap in storage that fails for one account.
 */
using System;
using System.Collections;
using System.Linq;
using uLobby;
using Xunit;

public class FriendTests : LobbyTest
{
    /// <summary>
    /// Port of the lobby started for this test, which every client process connects to.
    /// </summary>
    int port;

    /// <summary>
    /// Appends the first 8 hex digits of a new Guid to the prefix, so "a" becomes "a" plus 8 digits
    /// and names stay unique across tests.
    /// </summary>
    static string Name(string prefix)
    {
        return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// Pumps until the request is done and returns its result.
    /// </summary>
    static T Done<T>(Request<T> request)
    {
        Pump(() => request.isDone, "a request");
        return request.result;
    }

    /// <summary>
    /// Pumps until done, then fails the test through Check if the request carries an exception.
    /// </summary>
    static void Ok(Request request)
    {
        Pump(() => request.isDone, "a request");
        request.Check();
    }

    /// <summary>
    /// Pumps until done and requires an exception, returned so callers can check its type and
    /// error.
    /// </summary>
    static Exception Fails(Request request)
    {
        Pump(() => request.isDone, "a request");
        Assert.NotNull(request.exception);
        return request.exception;
    }

    static Account Register(string name)
    {
        return Done(AccountManager.Master.RegisterAccount(name, "pw"));
    }

    /// <summary>
    /// Connects a new client process, registers unless told not to, logs in and waits for both the
    /// log-in and the friend-list load that follows it.
    /// </summary>
    PeerProcess LogIn(string name, bool register = true)
    {
        var client = Connected("client", port);
        if (register)
        {
            client.Send("register " + name + " pw");
            client.Expect("OnAccountRegistered " + name);
        }
        client.Send("login " + name + " pw");
        client.Expect("OnAccountLoggedIn " + name);
        client.Expect("OnFriendListLoaded " + name);
        return client;
    }

    /// <summary>
    /// Client commands address accounts by id, so they send this value.
    /// </summary>
    static string Id(string name)
    {
        return Done(AccountManager.Master.GetAccount(name)).id.value;
    }

    /// <summary>
    /// Sorts friend and inviter names so the text does not depend on list order; with no friends
    /// and no invitations it gives " invitations=".
    /// </summary>
    static string Names(FriendList list)
    {
        return string.Join(",", list.GetFriends().Select(Events.Friend).OrderBy(s => s)) + " invitations=" +
               string.Join(",", list.GetReceivedFriendInvitations().Select(i => i.inviter.name).OrderBy(s => s));
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts its own lobby here.
    /// </summary>
    public FriendTests()
    {
        port = StartLobby(true);
    }

    [Fact]
    public void LogInLoadsTheFriendList()
    {
        string a = Name("a"), b = Name("b"), c = Name("c");
        var account = Register(a);
        // The list is set up through the master before the account logs in, so the log-in must
        // load it from storage.
        Ok(FriendManager.Master.SetFriends(account, new[] { Register(b) }));
        Ok(FriendManager.Master.SendFriendInvitation(Register(c), account));

        var client = Connected("client", port);
        client.Send("login " + a + " pw");

        // b shows offline because only a's client has logged in.
        Assert.Equal("OnFriendListLoaded " + a + " friends=" + b + ":offline invitations=" + c, client.Expect("OnFriendListLoaded"));
        client.Send("friends");
        Assert.Equal("Friends True " + b + ":offline invitations=" + c, client.Expect("Friends"));
    }

    [Fact]
    public void InvitationReachesALoggedInRecipientAndALoggedOutOneAtItsNextLogIn()
    {
        string a = Name("a"), b = Name("b"), c = Name("c");
        var inviter = LogIn(a);
        var recipient = LogIn(b);
        Register(c);

        inviter.Send("invite " + Id(b));
        Assert.Equal("OnFriendInvitationReceived " + a + " " + b, recipient.Expect("OnFriendInvitationReceived"));
        inviter.Send("invite " + Id(c));
        // The logged-out recipient gets no event, so the test waits for the second send to be
        // counted instead.
        Pump(() => FriendManager.statistics.friendInvitationSends.successful == 2, "the second invitation");

        var late = Connected("client", port);
        late.Send("login " + c + " pw");
        // The pending invitation from a appears in c's list when c logs in.
        Assert.Equal("OnFriendListLoaded " + c + " friends= invitations=" + a, late.Expect("OnFriendListLoaded"));
    }

    [Fact]
    public void InvitationToOneselfThrowsAndASecondPendingOneFailsOnTheLobby()
    {
        string a = Name("a"), b = Name("b");
        var inviter = LogIn(a);
        var recipient = LogIn(b);

        inviter.Send("invite " + Id(a));
        // Inviting oneself throws, and the client reports the exception as an Error message.
        Assert.StartsWith("Error ArgumentException", inviter.Expect("Error"));
        inviter.Send("invite " + Id(b));
        recipient.Expect("OnFriendInvitationReceived");
        // A second invitation while the first is pending reaches the lobby and fails there.
        inviter.Send("invite " + Id(b));
        Pump(() => FriendManager.statistics.friendInvitationSends.failed == 1, "the second invitation to fail");

        // After more frames the recipient still has no second invitation event, and only one send
        // counts as successful.
        Frames(300);
        Assert.False(recipient.Has("OnFriendInvitationReceived"));
        Assert.Equal(1L, (long)FriendManager.statistics.friendInvitationSends.successful);
    }

    [Fact]
    public void AcceptingMakesBothFriendsAndDecliningTellsTheInviter()
    {
        string a = Name("a"), b = Name("b"), c = Name("c");
        var inviter = LogIn(a);
        var recipient = LogIn(b);
        var other = LogIn(c);

        inviter.Send("invite " + Id(b));
        recipient.Expect("OnFriendInvitationReceived");
        recipient.Send("accept");
        // Accepting tells the inviter, then each side gets OnFriendAdded for the other.
        Assert.Equal("OnFriendInvitationAccepted " + a + " " + b, inviter.Expect("OnFriendInvitationAccepted"));
        Assert.Equal("OnFriendAdded " + b, inviter.Expect("OnFriendAdded"));
        Assert.Equal("OnFriendAdded " + a, recipient.Expect("OnFriendAdded"));
        recipient.Send("friends");
        Assert.Equal("Friends True " + a + ":online invitations=", recipient.Expect("Friends"));

        // A third account's invitation is declined: its sender is told, and neither friend list
        // changes.
        other.Send("invite " + Id(b));
        recipient.Expect("OnFriendInvitationReceived " + c);
        recipient.Send("decline");
        Assert.Equal("OnFriendInvitationDeclined " + c + " " + b, other.Expect("OnFriendInvitationDeclined"));
        recipient.Send("friends");
        Assert.Equal("Friends True " + a + ":online invitations=", recipient.Expect("Friends"));
        inviter.Send("friends");
        Assert.Equal("Friends True " + b + ":online invitations=", inviter.Expect("Friends"));
        Assert.False(other.Has("OnFriendAdded"));
    }

    [Fact]
    public void AddFriendAndRemoveFriendChangeTheList()
    {
        string a = Name("a"), b = Name("b");
        var client = LogIn(a);
        Register(b);

        // Adding by id needs no invitation; b shows offline since it never logged in.
        client.Send("addfriend " + Id(b));
        Assert.Equal("OnFriendAdded " + b, client.Expect("OnFriendAdded"));
        client.Send("friends");
        Assert.Equal("Friends True " + b + ":offline invitations=", client.Expect("Friends"));
        client.Send("removefriend " + Id(b));
        Assert.Equal("OnFriendRemoved " + b, client.Expect("OnFriendRemoved"));
        client.Send("friends");
        // Two spaces: an empty friend list followed by the empty invitation list.
        Assert.Equal("Friends True  invitations=", client.Expect("Friends"));
    }

    [Fact]
    public void FriendLoggingInAndOutIsAnnouncedOnceEach()
    {
        string a = Name("a"), b = Name("b");
        // Each account is put on the other's list, so each sees the other's log-ins and log-outs.
        Ok(FriendManager.Master.SetFriends(Register(a), new[] { Register(b) }));
        Ok(FriendManager.Master.SetFriends(Done(AccountManager.Master.GetAccount(b)), new[] { Done(AccountManager.Master.GetAccount(a)) }));
        var watcher = LogIn(a, register: false);
        var friend = Connected("client", port);

        // Two rounds check that log-in and log-out are announced again after the friend logs back
        // in.
        for (int i = 0; i < 2; i++)
        {
            friend.Send("login " + b + " pw");
            Assert.Equal("OnFriendLoggedIn " + b, watcher.Expect("OnFriendLoggedIn"));
            watcher.Send("friends");
            Assert.Equal("Friends True " + b + ":online invitations=", watcher.Expect("Friends"));
            friend.Send("logout");
            Assert.Equal("OnFriendLoggedOut " + b, watcher.Expect("OnFriendLoggedOut"));
            watcher.Send("friends");
            Assert.Equal("Friends True " + b + ":offline invitations=", watcher.Expect("Friends"));
        }
        friend.Send("login " + b + " pw");
        watcher.Expect("OnFriendLoggedIn");
        // The friend's process quits without logging out, which must still be announced as a
        // log-out.
        friend.Send("quit");
        Assert.Equal("OnFriendLoggedOut " + b, watcher.Expect("OnFriendLoggedOut"));
        // After more frames no second log-in or log-out event may have arrived.
        Frames(300);
        Assert.False(watcher.Has("OnFriendLogged"));
    }

    [Fact]
    public void FriendsAndInvitationsOutlastALogOut()
    {
        string a = Name("a"), b = Name("b"), c = Name("c");
        var client = LogIn(a);
        Register(b);
        Ok(FriendManager.Master.SendFriendInvitation(Register(c), Done(AccountManager.Master.GetAccount(a))));
        client.Send("addfriend " + Id(b));
        client.Expect("OnFriendAdded");

        // Friends and invitations are kept in storage, so they come back at the next log-in.
        client.Send("logout");
        client.Expect("OnAccountLoggedOut");
        client.Send("login " + a + " pw");

        Assert.Equal("OnFriendListLoaded " + a + " friends=" + b + ":offline invitations=" + c, client.Expect("OnFriendListLoaded"));
    }

    [Fact]
    public void MasterChangesFriendListsAndCountsItsRequests()
    {
        string a = Name("a"), b = Name("b"), c = Name("c"), d = Name("d"), e = Name("e");
        Account account = Register(a), friendB = Register(b), friendC = Register(c), inviterD = Register(d), inviterE = Register(e);
        // Logging b in makes it show online in a's list.
        LogIn(b, register: false);

        Ok(FriendManager.Master.SetFriends(account, new[] { friendB, friendC }));
        Assert.Equal(b + ":online," + c + ":offline invitations=", Names(Done(FriendManager.Master.GetFriendList(account))));
        Ok(FriendManager.Master.AddFriend(account, inviterD));
        // Adding a friend twice fails with AlreadyFriends; removing a non-friend and adding an
        // unknown account id fail as well.
        Assert.Equal(FriendError.AlreadyFriends, Assert.IsType<FriendException>(Fails(FriendManager.Master.AddFriend(account, inviterD))).error);
        Ok(FriendManager.Master.RemoveFriend(account, inviterD));
        Assert.IsType<FriendException>(Fails(FriendManager.Master.RemoveFriend(account, inviterD)));
        Assert.IsType<FriendException>(Fails(FriendManager.Master.AddFriend(account, new AccountID("missing"))));

        Ok(FriendManager.Master.SendFriendInvitation(inviterD, account));
        Ok(FriendManager.Master.SendFriendInvitation(inviterE, account));
        var invitations = Done(FriendManager.Master.GetFriendList(account)).GetReceivedFriendInvitations().ToList();
        // Accepting d's invitation makes a and d friends both ways; declining e's leaves e's list
        // empty.
        Ok(FriendManager.Master.AcceptFriendInvitation(invitations.Single(i => i.inviter == inviterD)));
        Ok(FriendManager.Master.DeclineFriendInvitation(invitations.Single(i => i.inviter == inviterE)));

        Assert.Equal(b + ":online," + c + ":offline," + d + ":offline invitations=", Names(Done(FriendManager.Master.GetFriendList(account))));
        Assert.Equal(a + ":offline invitations=", Names(Done(FriendManager.Master.GetFriendList(inviterD))));
        Assert.Equal(" invitations=", Names(Done(FriendManager.Master.GetFriendList(inviterE))));
        var s = FriendManager.statistics;
        // Five GetFriendList calls; five adds with two failed, of which only three are AddFriend
        // calls here, so two come from accepting the invitation; two removes with one failed; then
        // two sends, one accept and one decline.
        Assert.Equal(new long[] { 5, 1, 5, 2, 2, 1, 2, 1, 1 },
                     new long[] { s.friendListGets, s.friendSets, s.friendAdds, s.friendAdds.failed, s.friendRemoves, s.friendRemoves.failed,
                                  s.friendInvitationSends, s.friendInvitationAccepts, s.friendInvitationDeclines });
    }

    [Fact]
    public void ChangesToOneListAtOnceKeepEachOther()
    {
        string a = Name("a"), b = Name("b"), c = Name("c"), d = Name("d"), e = Name("e");
        Account account = Register(a), friendB = Register(b), friendC = Register(c), inviterD = Register(d), inviterE = Register(e);

        // All four requests are started before any is pumped, so they change the same list at once
        // and none may overwrite another's change.
        foreach (var change in new[] { FriendManager.Master.AddFriend(account, friendB), FriendManager.Master.AddFriend(account, friendC),
                                       FriendManager.Master.SendFriendInvitation(inviterD, account), FriendManager.Master.SendFriendInvitation(inviterE, account) })
            Ok(change);
        Assert.Equal(b + ":offline," + c + ":offline invitations=" + d + "," + e, Names(Done(FriendManager.Master.GetFriendList(account))));

        var invitations = Done(FriendManager.Master.GetFriendList(account)).GetReceivedFriendInvitations().ToList();
        // ToList starts both accepts before the first is pumped, so they also run together.
        foreach (var accept in invitations.Select(FriendManager.Master.AcceptFriendInvitation).ToList())
            Ok(accept);
        Assert.Equal(b + ":offline," + c + ":offline," + d + ":offline," + e + ":offline invitations=", Names(Done(FriendManager.Master.GetFriendList(account))));
    }

    class FailingFriendOperations : RiakFriendOperations, IFriendOperations
    {
        /// <summary>
        /// Account whose friend-list store fails; it is set only after the invitation has been
        /// sent, so that send is stored normally.
        /// </summary>
        public AccountID failing;

        IEnumerator IFriendOperations.SetFriendListRecordCoroutine(AccountID accountID, FriendListRecord record, Request request)
        {
            if (accountID != failing)
                return SetFriendListRecordCoroutine(accountID, record, request);
            // Puts the exception on the request and returns an empty enumerator, so the job ends
            // at once as a failure.
            StorageLayerUtility.RequestUtility.ThrowException(request, new InvalidOperationException("store down"));
            return new object[0].GetEnumerator();
        }
    }

    [Fact]
    public void AcceptFailsWithTheErrorOfAFailedAdd()
    {
        Lobby.DisconnectImmediate();
        var storage = new RiakDatabaseManager();
        storage.SetDatabaseConnectionParameters("localhost", 8087);
        var operations = new FailingFriendOperations();
        try
        {
            Lobby.InitializeLobby(64, 0, storage, new RiakAccountOperations(), operations);
            Account inviter = Register(Name("d")), recipient = Register(Name("r"));
            Ok(FriendManager.Master.SendFriendInvitation(inviter, recipient));
            var invitation = Done(FriendManager.Master.GetFriendList(recipient)).GetReceivedFriendInvitations().Single();
            // From here, storing the inviter's list fails, so accepting must fail with that same
            // exception.
            operations.failing = inviter.id;

            Assert.Equal("store down", Assert.IsType<InvalidOperationException>(Fails(FriendManager.Master.AcceptFriendInvitation(invitation))).Message);
        }
        finally
        {
            // Puts back a lobby with the default Riak storage and operations.
            Lobby.DisconnectImmediate();
            Lobby.InitializeLobby(64, 0, new RiakDatabaseManager(), new RiakAccountOperations(), new RiakFriendOperations());
        }
    }

    [Fact]
    public void AuthoritativeMasterRefusesClientsRequests()
    {
        string a = Name("a"), b = Name("b");
        var client = LogIn(a);
        Register(b);
        // Failed RPCs are counted from this point, so the two refused requests raise the count by
        // two.
        long failed = Lobby.statistics.rpcsReceived.failed;

        FriendManager.Master.isAuthoritative = true;
        try
        {
            client.Send("addfriend " + Id(b));
            client.Send("invite " + Id(b));
            Pump(() => Lobby.statistics.rpcsReceived.failed == failed + 2, "the requests to be refused");
        }
        finally
        {
            FriendManager.Master.isAuthoritative = false;
        }
        // Neither refused request reached the friend operations, so both counts stay zero; with
        // the flag cleared the same add then succeeds.
        Assert.Equal(0L, (long)FriendManager.statistics.friendAdds + FriendManager.statistics.friendInvitationSends);
        client.Send("addfriend " + Id(b));
        client.Expect("OnFriendAdded " + b);
    }
}
