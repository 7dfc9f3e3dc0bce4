/*
 * Keeps each account's friends and pending friend invitations, split between the lobby and a
 * connected client or server. A client or server sends an RPC such as _RPCAddFriend to the lobby.
 * The lobby checks the sender and calls the matching Master method, whose coroutine holds the
 * account's record, reads it from the database, changes it, writes it back, rereads it and sends
 * the result to the owner's peer in a reply RPC such as _RPCOnFriendAdded. The reply handlers
 * patch the local FriendListRecord and raise the public events. Mutable state lives in one Data
 * object, d, which is replaced on stop and on a client's logout, while the lobby also caches
 * records by account to push online-status changes to records that list an account.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using uLink;

namespace uLobby {

	/// <summary>
	/// Implements ISystem so Start and Stop attach and detach the account login handlers. Apart
	/// from _GetFriends and _GetFriendInvitations, its methods and fields are static and share the
	/// state in d.
	/// </summary>
	public class FriendManager : ISystem {

		/// <summary>
		/// The instance handed to every FriendList constructed in this class.
		/// </summary>
		static FriendManager _friendManager = new FriendManager();

		internal FriendManager() {} // ISystem objects must have an internal constructor

		/// <summary>
		/// Holds all mutable state. _Reset swaps in a fresh Data rather than clearing fields, so
		/// the client record, loaded flag, lobby cache, holds and statistics counters all return to
		/// their initial values together.
		/// </summary>
		static Data d = new Data();

		/// <summary>
		/// Registers read and write functions for FriendListRecord, FriendInfo and FriendInvitation
		/// with both the uLink codec, which carries RPC arguments, and the uGameDB codec. It runs
		/// once before the class is first used, so these types can travel in the RPCs below.
		/// </summary>
		static FriendManager() {
			uLink.BitStreamCodec.AddAndMakeArray<FriendListRecord>(FriendListRecord._ReadFromULinkStream, FriendListRecord._WriteToULinkStream, default(uLink.BitStreamTypeCode), false);
			uLink.BitStreamCodec.AddAndMakeArray<FriendInfo>(FriendInfo._ReadFromULinkStream, FriendInfo._WriteToULinkStream, default(uLink.BitStreamTypeCode), false);
			uLink.BitStreamCodec.AddAndMakeArray<FriendInvitation>(FriendInvitation._ReadFromULinkStream, FriendInvitation._WriteToULinkStream, default(uLink.BitStreamTypeCode), false);

			uGameDB.BitStreamCodec.AddAndMakeArray<FriendListRecord>(FriendListRecord._ReadFromUGameDBStream, FriendListRecord._WriteToUGameDBStream, default(uGameDB.BitStreamTypeCode), false);
			uGameDB.BitStreamCodec.AddAndMakeArray<FriendInfo>(FriendInfo._ReadFromUGameDBStream, FriendInfo._WriteToUGameDBStream, default(uGameDB.BitStreamTypeCode), false);
			uGameDB.BitStreamCodec.AddAndMakeArray<FriendInvitation>(FriendInvitation._ReadFromUGameDBStream, FriendInvitation._WriteToUGameDBStream, default(uGameDB.BitStreamTypeCode), false);
		}

		private class Data {
			/// <summary>
			/// Client or server side: the FriendList for the logged-in account. It is created at
			/// login, before any record has arrived.
			/// </summary>
			public FriendList friendList;
			/// <summary>
			/// Client or server side: the latest record pushed by the lobby.
			/// _RPCOnFriendListUpdated replaces it whole, and the other _RPCOn handlers patch it in
			/// place.
			/// </summary>
			public FriendListRecord friendListRecord;
			/// <summary>
			/// Set by the first _RPCOnFriendListUpdated since the last reset; every client-side
			/// operation asserts it through _AssertIsReadyServerOrClient.
			/// </summary>
			public bool isFriendListLoaded;
			/// <summary>
			/// Lobby side: records keyed by account ID. An entry is dropped when its account logs
			/// out and whenever its record is written, and _OnAccountStatusChanged scans the
			/// entries to find whose records list a given account.
			/// </summary>
			public Dictionary<AccountID, FriendListRecord> accountIDToFriendListRecord = new Dictionary<AccountID, FriendListRecord>();
			/// <summary>
			/// The request that holds each record while it changes it; see _HoldFriendListRecord.
			/// </summary>
			public Dictionary<AccountID, Request> accountIDToFriendListChange = new Dictionary<AccountID, Request>();
			/// <summary>
			/// Counters passed to Request._Start by each Master operation; they are lost on reset
			/// along with the rest of Data.
			/// </summary>
			public Statistics statistics = new Statistics();
		}

		////////// State //////////

		public static bool isFriendListLoaded {
			get {
				// Checks only the connection role, not login or the loaded list, so the flag can
				// be read before the record arrives.
				Assert.State(Lobby.isConnected && (Lobby.isServer || Lobby.isClient), "Must be connected as server or client to check if friend list is loaded");
				return d.isFriendListLoaded;
			}
		}

		////////// Events //////////

		static OnFriendListLoadedHandler _OnFriendListLoadedEvent;
		static OnFriendAddedHandler      _OnFriendAddedEvent;
		static OnFriendRemovedHandler    _OnFriendRemovedEvent;
		static OnFriendLoggedInHandler   _OnFriendLoggedInEvent;
		static OnFriendLoggedOutHandler  _OnFriendLoggedOutEvent;

		static OnFriendInvitationReceivedHandler  _OnFriendInvitationReceivedEvent;
		static OnFriendInvitationAcceptedHandler  _OnFriendInvitationAcceptedEvent;
		static OnFriendInvitationDeclinedHandler  _OnFriendInvitationDeclinedEvent;

		public delegate void OnFriendListLoadedHandler(FriendList friendList);
		public delegate void OnFriendAddedHandler(Account friend);
		public delegate void OnFriendRemovedHandler(Account friend);
		public delegate void OnFriendLoggedInHandler(Account friend);
		public delegate void OnFriendLoggedOutHandler(Account friend);

		public delegate void OnFriendInvitationReceivedHandler(FriendInvitation invitation);
		public delegate void OnFriendInvitationAcceptedHandler(FriendInvitation invitation);
		public delegate void OnFriendInvitationDeclinedHandler(FriendInvitation invitation);

		// @cond UNDOCUMENTED
		
		public static event OnFriendListLoadedHandler OnFriendListLoaded {
			// The backing delegates are plain static fields outside Data, so subscribers stay
			// attached across _Reset and must remove themselves. Each raise site checks for null
			// because no handler may be attached.
			add    {_OnFriendListLoadedEvent += value;}
			remove {_OnFriendListLoadedEvent -= value;}
		}

		public static event OnFriendAddedHandler OnFriendAdded {
			add    {_OnFriendAddedEvent += value;}
			remove {_OnFriendAddedEvent -= value;}
		}

		public static event OnFriendRemovedHandler OnFriendRemoved {
			add    {_OnFriendRemovedEvent += value;}
			remove {_OnFriendRemovedEvent -= value;}
		}

		public static event OnFriendLoggedInHandler OnFriendLoggedIn {
			add    {_OnFriendLoggedInEvent += value;}
			remove {_OnFriendLoggedInEvent -= value;}
		}

		public static event OnFriendLoggedOutHandler OnFriendLoggedOut {
			add    {_OnFriendLoggedOutEvent += value;}
			remove {_OnFriendLoggedOutEvent -= value;}
		}

		public static event OnFriendInvitationReceivedHandler OnFriendInvitationReceived {
			add    {_OnFriendInvitationReceivedEvent += value;}
			remove {_OnFriendInvitationReceivedEvent -= value;}
		}

		public static event OnFriendInvitationAcceptedHandler OnFriendInvitationAccepted {
			add    {_OnFriendInvitationAcceptedEvent += value;}
			remove {_OnFriendInvitationAcceptedEvent -= value;}
		}

		public static event OnFriendInvitationDeclinedHandler OnFriendInvitationDeclined {
			add    {_OnFriendInvitationDeclinedEvent += value;}
			remove {_OnFriendInvitationDeclinedEvent -= value;}
		}

		/// @endcond

		////////// Statistics //////////

		public class Statistics {

			internal Statistics() {}

			/// <summary>
			/// Each field counts one Master operation and is the second argument of that
			/// operation's Request._Start call, for example friendAdds for AddFriend.
			/// </summary>
			public readonly OperationStatistic friendListGets               = new OperationStatistic();
			public readonly OperationStatistic friendSets                   = new OperationStatistic();
			public readonly OperationStatistic friendAdds                   = new OperationStatistic();
			public readonly OperationStatistic friendRemoves                = new OperationStatistic();
			public readonly OperationStatistic friendInvitationSends        = new OperationStatistic();
			public readonly OperationStatistic friendInvitationAccepts      = new OperationStatistic();
			public readonly OperationStatistic friendInvitationDeclines     = new OperationStatistic();
		}

		public static Statistics statistics {
			get {return d.statistics;}
		}



		////////// ISystem interface //////////

		void ISystem.Start() {
			// Lobby and client share these two handlers; each handler branches on Lobby.isLobby.
			Log.Debug(LogFlags.Friend, "Starting friend manager");
			AccountManager.OnAccountLoggedIn  += _OnAccountLoggedIn;
			AccountManager.OnAccountLoggedOut += _OnAccountLoggedOut;
		}

		void ISystem.Stop() {
			Log.Debug(LogFlags.Friend, "Stopping friend manager");
			AccountManager.OnAccountLoggedIn  -= _OnAccountLoggedIn;
			AccountManager.OnAccountLoggedOut -= _OnAccountLoggedOut;
			
			// State is cleared after unsubscribing, so no login event can fill d again once it has
			// been reset.
			_Reset();
		}
		
		static void _Reset() {
			Log.Debug(LogFlags.Friend, "Resetting friend manager");
			d = new Data();
		}



		////////// Client/server methods //////////

		public static FriendList GetFriendList() {
			// Returns the FriendList made at login; the assertion requires the record to have
			// loaded first.
			_AssertIsReadyServerOrClient("get friend list");
			
			return d.friendList;
		}
		
		/// <summary>
		/// Instance methods that read the client copy of the record, behind the same readiness
		/// checks as the static client calls.
		/// </summary>
		internal IEnumerable<FriendInfo> _GetFriends() {
			_AssertIsReadyServerOrClient("get friends");

			return d.friendListRecord.GetFriendInfoList();
		}

		internal IEnumerable<FriendInvitation> _GetFriendInvitations() {
			_AssertIsReadyServerOrClient("get friend invitations");

			return d.friendListRecord.GetFriendInvitations();
		}

		public static void AddFriend(IAccount friend) {
			_AssertIsReadyServerOrClient("add friends");
			Assert.ArgumentNotNull(friend, "friend");
			// Sends only the friend's ID. The local record does not change until the lobby answers
			// with _RPCOnFriendAdded, and no reply is sent if the lobby's request fails.
			Lobby.RPC("_RPCAddFriend", Lobby.lobby, friend.id);
		}

		[RPC]
		protected static void _RPCOnFriendAdded(FriendInfo friendInfo) {
			Log.Info(LogFlags.Friend, "Account ", _AccountToString(friendInfo.account), " added as a friend");
			// The FriendInfo comes from the record that the lobby reread after writing.
			d.friendListRecord.AddFriend(friendInfo);

			if (_OnFriendAddedEvent != null) {
				_OnFriendAddedEvent(friendInfo.account);
			}
		}

		public static void RemoveFriend(IAccount friend) {
			_AssertIsReadyServerOrClient("remove friends");
			Assert.ArgumentNotNull(friend, "friend");
			Lobby.RPC("_RPCRemoveFriend", Lobby.lobby, friend.id);
		}

		[RPC]
		protected static void _RPCOnFriendRemoved(AccountID friendID) {
			Log.Info(LogFlags.Friend, "Account with ID ", friendID, " removed as a friend");			
			// The account is read before the entry is removed, because afterwards the record no
			// longer has it to pass to the event.
			Account account = d.friendListRecord.GetFriendInfo(friendID).account;
			d.friendListRecord.RemoveFriend(friendID);

			if (_OnFriendRemovedEvent != null) {
				_OnFriendRemovedEvent(account);
			}
		}

		public static void SendFriendInvitation(IAccount recipient) {
			_AssertIsReadyServerOrClient("send friend invitation");
			Assert.ArgumentNotNull(recipient, "recipient");
			// Compares IDs, so a self-invitation is caught here before any RPC. The lobby repeats
			// the check through _AssertCanBeAddedAsFriends.
			Assert.Argument(recipient.id != AccountManager.loggedInAccount.id, "Cannot send friend invitation from account to itself");
			Lobby.RPC("_RPCSendFriendInvitation", Lobby.lobby, recipient.id);
		}

		[RPC]
		protected static void _RPCOnFriendInvitationReceived(FriendInvitation invitation) {
			Log.Info(LogFlags.Friend, "Received friend invitation from account ", _AccountToString(invitation.inviter));
			// The invitation is added locally only on this notice, which the lobby sends after the
			// recipient's record has been written and reread.
			d.friendListRecord.AddFriendInvitation(invitation);
			
			if (_OnFriendInvitationReceivedEvent != null) {
				_OnFriendInvitationReceivedEvent(invitation);
			}
		}

		internal static void _AcceptFriendInvitation(FriendInvitation invitation) {
			_AssertIsReadyServerOrClient("accept friend invitation");
			// Sends the whole invitation. The lobby checks that this peer's account is its
			// recipient and that the stored record still holds an equal invitation.
			Lobby.RPC("_RPCAcceptFriendInvitation", Lobby.lobby, invitation);
		}

		[RPC]
		protected static void _RPCOnFriendInvitationAccepted(FriendInvitation invitation) {
			Log.Info(LogFlags.Friend, "Friend invitation accepted: ", invitation);			

			// Raised on the inviter's side. The inviter's record gains the new friend through the
			// separate _RPCOnFriendAdded sent by the lobby's AddFriend.
			if (_OnFriendInvitationAcceptedEvent != null) {
				_OnFriendInvitationAcceptedEvent(invitation);
			}
		}

		internal static void _DeclineFriendInvitation(FriendInvitation invitation) {
			_AssertIsReadyServerOrClient("decline friend invitation");
			Lobby.RPC("_RPCDeclineFriendInvitation", Lobby.lobby, invitation);
		}
		
		[RPC]
		protected static void _RPCOnFriendInvitationDeclined(FriendInvitation invitation) {
			Log.Info(LogFlags.Friend, "Friend invitation declined: ", invitation);			

			if (_OnFriendInvitationDeclinedEvent != null) {
				_OnFriendInvitationDeclinedEvent(invitation);
			}
		}

		[RPC]
		protected static void _RPCOnFriendInvitationRemoved(FriendInvitation invitation) {
			Log.Info(LogFlags.Friend, "Friend invitation removed: ", invitation);			
			// Sent to the recipient after an accept or decline has finished, following the
			// inviter's accepted or declined notice.
			d.friendListRecord.RemoveFriendInvitation(invitation);
		}

		[RPC]
		protected static void _RPCOnFriendStatusChanged(FriendInfo friendInfo) {
			if (friendInfo.isOnline) {
				Log.Info(LogFlags.Friend, "Friend logged in: ", _AccountToString(friendInfo.account));
				
				if (_OnFriendLoggedInEvent != null) {
					_OnFriendLoggedInEvent(friendInfo.account);
				}

			} else {
				Log.Info(LogFlags.Friend, "Friend logged out: ", _AccountToString(friendInfo.account));
				
				if (_OnFriendLoggedOutEvent != null) {
					_OnFriendLoggedOutEvent(friendInfo.account);
				}
			}
			
			// Runs after the events, so a handler that reads the friend list still sees the
			// previous online status.
			d.friendListRecord.UpdateFriend(friendInfo);
		}

		private static void _OnAccountLoggedIn(Account account) {
			// On the lobby, a login starts loading the account's own record and pushing it to its
			// peer, and marks the account online in every cached record that lists it.
			if (Lobby.isLobby) {
				Log.Debug(LogFlags.Friend, "Account ", _AccountToString(account), " logged in, loading friend list");
				Utility.StartCoroutine(_SendFriendListCoroutine(account));
				_OnAccountStatusChanged(account, isOnline: true);

			} else {
				// On a client or server, the FriendList is created at once, but isFriendListLoaded
				// stays false until the lobby's _RPCOnFriendListUpdated arrives.
				d.friendList = new FriendList(_friendManager, account);
			}
		}

		[RPC]
		internal static void _RPCOnFriendListUpdated(FriendListRecord record) {
			Log.Debug(LogFlags.Friend, "Received friend list record ", record);

			// Replaces the whole local record each time, including after Master.SetFriends.
			d.friendListRecord = record;

			// The loaded event fires only for the first record since the last reset; later pushes
			// replace the record silently.
			if (!d.isFriendListLoaded) {
				d.isFriendListLoaded = true;

				if (_OnFriendListLoadedEvent != null) {
					_OnFriendListLoadedEvent(GetFriendList());
				}
			}
		}

		private static void _OnAccountLoggedOut(Account account) {
			// Status is sent before any cache removal. The removal drops only the logged-out
			// account's own record, and other records that list it stay cached.
			_OnAccountStatusChanged(account, isOnline: false);

			if (Lobby.isLobby) {
				d.accountIDToFriendListRecord.Remove(account.id);
			} else {
				// A client or server holds state for just its own account, so logout discards all
				// of it.
				_Reset();
			}
		}

		private static void _AssertIsReadyServerOrClient(string operationDescription) {
			// Every client-side operation passes these three checks in order: connection role,
			// then login, then loaded list.
			Assert.State(Lobby.isConnected && (Lobby.isServer || Lobby.isClient), "Must be connected as server or client to "+operationDescription);
			Assert.State(AccountManager.isLoggedIn, "Must be logged in to an account to "+operationDescription);
			Assert.State(d.isFriendListLoaded, "Friend list must be loaded before attempting to "+operationDescription);
		}

		private static string _AccountToString(Account account) {
			return "["+account+"]";
		}



		////////// Internal helper methods //////////

		internal static bool TryGetCachedFriendListRecord(AccountID accountID, out FriendListRecord value) {
			// Lobby cache accessors. SetCachedFriendListRecord overwrites any existing entry for
			// the key.
			return d.accountIDToFriendListRecord.TryGetValue(accountID, out value);
		}

		internal static void SetCachedFriendListRecord(AccountID key, FriendListRecord value) {
			d.accountIDToFriendListRecord[key] = value;
		}

		[RPC]
		protected static void _RPCAddFriend(AccountID friendID, LobbyMessageInfo info) {
			Log.Debug(LogFlags.Friend, "Received add friend request from ", info.sender);
			// Refuses the request unless this process is a database-connected lobby and
			// Master.isAuthoritative is false.
			_PreRequest();
			
			// The account to change is looked up from the sending peer's login rather than taken
			// from the RPC arguments.
			Account account = AccountManager.Master.GetLoggedInAccount(info.sender);
			Assert.State(account != null, "Received add friend request from peer that is not logged in");

			Request._Check(Master.AddFriend(account, friendID));
		}

		[RPC]
		protected static void _RPCRemoveFriend(AccountID friendID, LobbyMessageInfo info) {
			Log.Debug(LogFlags.Friend, "Received remove friend request from ", info.sender);
			_PreRequest();

			Account account = AccountManager.Master.GetLoggedInAccount(info.sender);
			Assert.State(account != null, "Peer is not logged in");

			Request._Check(Master.RemoveFriend(account, friendID));
		}

		[RPC]
		protected static void _RPCSendFriendInvitation(AccountID recipientID, LobbyMessageInfo info) {
			Log.Debug(LogFlags.Friend, "Received send friend invitation request from ", info.sender);
			_PreRequest();
			
			Account inviter = AccountManager.Master.GetLoggedInAccount(info.sender);
			Assert.State(inviter != null, "Peer is not logged in");

			Request._Check(Master.SendFriendInvitation(inviter, recipientID));
		}

		[RPC]
		protected static void _RPCAcceptFriendInvitation(FriendInvitation invitation, LobbyMessageInfo info) {
			Log.Debug(LogFlags.Friend, "Received accept friend invitation request from ", info.sender);
			_PreRequest();
			// Besides being logged in, the sender's account must be the invitation's recipient, so
			// the inviter cannot accept or decline through this path.
			_VerifyFriendInvitation(invitation, info.sender);

			Request._Check(Master.AcceptFriendInvitation(invitation));
		}

		[RPC]
		protected static void _RPCDeclineFriendInvitation(FriendInvitation invitation, LobbyMessageInfo info) {
			Log.Debug(LogFlags.Friend, "Received decline friend invitation request from ", info.sender);
			_PreRequest();
			_VerifyFriendInvitation(invitation, info.sender);

			Request._Check(Master.DeclineFriendInvitation(invitation));
		}

		private static void _VerifyFriendInvitation(FriendInvitation invitation, LobbyPeer sender) {
			Account account = AccountManager.Master.GetLoggedInAccount(sender);
			Assert.State(account != null, "Peer is not logged in");
			Assert.State(account == invitation.recipient, "Peer tried to operate on invitation for which it is not the recipient");
		}

		private static void _SendRPC(string rpcName, IAccount account, params object[] args) {
			// Delivery requires the account to be logged in now. Otherwise the RPC is dropped
			// after a debug line, and the account next gets its record through the full push at
			// its next login.
			LobbyPeer peer = AccountManager.Master.GetLoggedInPeer(account);

			if (peer == null) {
				Log.Debug(LogFlags.Friend, "Ignoring sending RPC \"", rpcName, "\" to peer of account with ID ", account.id, ", since it is not logged in");
				return;
			}

			Log.Debug(LogFlags.Friend, "Sending RPC \"", rpcName, "\" to peer ", peer);
			Lobby.RPC(rpcName, peer, args);
		}

		private static void _UpdateFriendOnlineStatus(FriendInfo info) {
			// Sets isOnline from whether the lobby has the account logged in at the moment of the
			// call.
			info.isOnline = AccountManager.Master.IsLoggedIn(info.account);
		}

		private static void _OnAccountStatusChanged(Account account, bool isOnline) {
			Log.Info(LogFlags.Friend, "Status of account ", _AccountToString(account), " changed: isOnline: ", isOnline);
			
			// Scans every cached record. For each record that lists the account, it sets the
			// cached FriendInfo's isOnline in place and sends it to the record's owner.
			// SingleOrDefault throws if one record lists the same account twice.
			foreach (var entry in d.accountIDToFriendListRecord) {
				FriendInfo friendInfo = entry.Value.GetFriendInfoList().SingleOrDefault(info => {return info.account == account;});
				
				if (friendInfo != null) {
					friendInfo.isOnline = isOnline;
					_SendRPC("_RPCOnFriendStatusChanged", entry.Key, friendInfo);
				}
			}
		}

		internal static FriendInfo _CreateFriendInfo(Account account) {
			// Starts offline, then takes isOnline from the lobby's current logins.
			FriendInfo info = new FriendInfo(account, false);
			_UpdateFriendOnlineStatus(info);
			return info;
		}

		////////// Sending friend list to client //////////

		private static IEnumerator _SendFriendListCoroutine(Account account) {
			// Runs on the lobby at each login: it reads the record and pushes it whole. If the
			// account logged out in the meantime, _SendRPC drops the push.
			var getRecordRequest = _GetFriendListRecord(account);
			yield return getRecordRequest.WaitUntilDone();
			getRecordRequest.Check();
			_SendRPC("_RPCOnFriendListUpdated", account, getRecordRequest.result);
		}



		////////// Setting and getting friend list record //////////

		private static Request<FriendListRecord> _SetFriendListRecord(IAccount account, FriendListRecord record) {
			// Wraps the write-then-reread coroutine in its own request, whose result is the reread
			// record rather than the one passed in.
			return Request._Start<Request<FriendListRecord>>(request => {
				return _SetFriendListRecordAndLoadAccountsCoroutine(account.id, record, request);
			});
		}

		internal static IEnumerator _SetFriendListRecordAndLoadAccountsCoroutine(AccountID accountID, FriendListRecord record, Request<FriendListRecord> request) {
			// Set in database
			var setFriendListRecordRequest = Request._Start<Request>(r => {return Lobby._FriendOperations.SetFriendListRecordCoroutine(accountID, record, r);});
			yield return setFriendListRecordRequest.WaitUntilDone();
			// A failed write stops here and leaves the cache untouched. After a successful write,
			// the cached entry is dropped, so TryGetCachedFriendListRecord misses for this account
			// until an entry is set again.
			if (setFriendListRecordRequest._PropagateException(request)) yield break;
			
			// Remove from cache
			d.accountIDToFriendListRecord.Remove(accountID);

			// Reload from database to load all accounts
			var getFriendListRecordRequest = Request._Start<Request<FriendListRecord>>(r => {return Lobby._FriendOperations.GetFriendListRecordCoroutine(accountID, r);});
			yield return getFriendListRecordRequest.WaitUntilDone();
			if (getFriendListRecordRequest._PropagateException(request)) yield break;
			
			// Callers send this reread record to peers, not the record they built.
			request.result = getFriendListRecordRequest.result;
		}
		
		/// <summary>
		/// Waits until no other request changes the account's record, then holds it for this request
		/// until the request is done, so that no change writes over one that it did not read.
		/// </summary>
		private static UnityEngine.Coroutine _HoldFriendListRecord(IAccount account, Request request) {
			return Utility.StartCoroutine(_HoldFriendListRecordCoroutine(account.id, request));
		}

		/// <summary>
		/// Polls once per frame until no request holds this account, then takes the hold and
		/// releases it when the request's OnDone fires. For example, if AddFriend A holds account 7
		/// and AddFriend B arrives, B loops until A's release, then reads the record A wrote.
		/// </summary>
		private static IEnumerator _HoldFriendListRecordCoroutine(AccountID accountID, Request request) {
			while (d.accountIDToFriendListChange.ContainsKey(accountID)) yield return null;
			d.accountIDToFriendListChange[accountID] = request;
			request.OnDone += r => _ReleaseFriendListRecord(accountID, r);
		}

		private static void _ReleaseFriendListRecord(AccountID accountID, Request request) {
			// Removes the entry only while this request is still the holder. For example, accept
			// request A releases recipient 7 early, AddFriend B then holds 7, and when A finishes
			// its OnDone call finds B and leaves B's hold in place.
			Request holder;
			if (d.accountIDToFriendListChange.TryGetValue(accountID, out holder) && holder == request)
				d.accountIDToFriendListChange.Remove(accountID);
		}

		private static Request<FriendListRecord> _GetFriendListRecord(IAccount account) {
			// A plain read with no hold; callers that change the record take the hold before
			// calling it.
			return Request._Start<Request<FriendListRecord>>(request => {
				return Lobby._FriendOperations.GetFriendListRecordCoroutine(account.id, request);
			});
		}


		////////// Misc //////////

		private static void _PreRequest() {
			// While the lobby is authoritative, the RPC handlers refuse client requests, but
			// Master methods called on the lobby still run.
			_AssertIsReadyLobby();
			Assert.State(!Master.isAuthoritative, "Ignoring request since friend manager is authoritative");
		}

		private static void _AssertIsReadyLobby(string operationDescription = "use this method") {
			// The default description appears only in the first message.
			Assert.State(Lobby.isConnected && Lobby.isLobby, "Must be connected as lobby to "+operationDescription);
			Assert.State(Lobby.isConnectedToDatabase, "Must be connected to database to use friend manager");
		}

		private static Request _AssertAccountExists(IAccount account, string errorMessage) {
			return _AssertAccountsExist(new IAccount[]{account}, errorMessage);
		}

		private static Request _AssertAccountsExist<TAccount>(IEnumerable<TAccount> accounts, string errorMessage) where TAccount : IAccount {
			return Request._Start<Request>(request => {
				// The accounts are copied into a list before the coroutine begins, so later
				// changes to the caller's sequence are not seen.
				return _AssertAccountsExistCoroutine(new List<TAccount>(accounts), errorMessage, request);
			});
		}

		private static IEnumerator _AssertAccountsExistCoroutine<TAccount>(List<TAccount> accounts, string errorMessage, Request request) where TAccount : IAccount {
			// Every existence check is started before any is awaited, so they run side by side;
			// their results are then read in input order.
			List<Request<bool>> accountExistsRequests = new List<Request<bool>>(accounts.Count);

			foreach (TAccount account in accounts) {
				accountExistsRequests.Add(AccountManager.Master.AccountExists(account));
			}

			for (int i = 0; i < accounts.Count; ++i) {
				var accountExistsRequest = accountExistsRequests[i];
				yield return accountExistsRequest.WaitUntilDone();
				if (accountExistsRequest._PropagateException(request)) yield break;

				// The first missing account in input order ends the request with a FriendException
				// carrying errorMessage and that account's ID. An empty list completes with no
				// exception.
				if (!accountExistsRequest.result) {
					request._OnException(new FriendException(errorMessage+", error: Account with ID "+accounts[i].id+" does not exist"));
					yield break;
				}
			}
		}

		private static void _AssertCanBeAddedAsFriends<TAccount>(IAccount account, IEnumerable<TAccount> friends) where TAccount : IAccount {
			// Checks only for nulls and self-reference by ID. Duplicates and existence are handled
			// in the coroutines.
			foreach (TAccount friend in friends) {
				Assert.Argument(friend != null, "Friend account was null");
				Assert.Argument(friend.id != account.id, "Account cannot be added as a friend of itself");
			}
		}

		////////// Obsolete methods //////////

		/// @deprecated This method has been renamed to Master.AcceptFriendInvitation
		[System.Obsolete("This method has been renamed to Master.AcceptFriendInvitation")]
		public static Request LobbyAcceptInvitation(FriendInvitation invitation) {
			// Forwards unchanged to the Master method.
			return Master.AcceptFriendInvitation(invitation);
		}

		/// @deprecated This method has been renamed to Master.DeclineFriendInvitation
		[System.Obsolete("This method has been renamed to Master.DeclineFriendInvitation")]
		public static Request LobbyDeclineInvitation(FriendInvitation invitation) {
			return Master.DeclineFriendInvitation(invitation);
		}

		////////// Master class //////////

		public static class Master {

			static bool _isAuthoritative;
			/// <summary>
			/// Can be read or set only on a database-connected lobby. When it is true, _PreRequest
			/// makes the client RPC handlers refuse.
			/// </summary>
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
			
			public static Request<FriendList> GetFriendList(IAccount account, bool verifyAccountExists = true) {
				_AssertIsReadyLobby();
				Assert.ArgumentNotNull(account, "account");

				return Request._Start<Request<FriendList>>(request => {
					return _GetFriendListCoroutine(account, verifyAccountExists, request);
				}, d.statistics.friendListGets);
			}

			private static IEnumerator _GetFriendListCoroutine(IAccount account, bool verifyAccountExists, Request<FriendList> request) {
				// The record read starts before the account lookup, so both run at the same time.
				var getRecordRequest = _GetFriendListRecord(account);

				Account fullAccount;
				// The lookup is skipped only when verification is off and a full Account was
				// given. Otherwise GetAccount both fetches the account and fails the request if it
				// cannot.
				if (!verifyAccountExists && account is Account) {
					fullAccount = (Account)account;
				} else {
					var getAccountRequest = AccountManager.Master.GetAccount(account.id);
					yield return getAccountRequest.WaitUntilDone();
					if (getAccountRequest._PropagateException(request)) yield break;
					fullAccount = getAccountRequest.result;
				}

				yield return getRecordRequest.WaitUntilDone();
				if (getRecordRequest._PropagateException(request)) yield break;

				// Built with the record that was read, unlike the client's FriendList, which is
				// created at login without one.
				request.result = new FriendList(_friendManager, fullAccount, getRecordRequest.result);
			}

			public static Request SetFriends<TAccount>(IAccount account, IEnumerable<TAccount> friends, bool verifyFriendsExist = true) where TAccount : IAccount {
				_AssertIsReadyLobby();
				Assert.ArgumentNotNull(account, "account");
				Assert.ArgumentNotNull(friends, "friends");
				_AssertCanBeAddedAsFriends(account, friends);

				return Request._Start<Request>(request => {
					return _SetFriendsCoroutine(account, friends, verifyFriendsExist, request);
				}, d.statistics.friendSets);
			}

			private static IEnumerator _SetFriendsCoroutine<TAccount>(IAccount account, IEnumerable<TAccount> friends, bool verifyFriendsExist, Request request) where TAccount : IAccount{
				// Distinct uses TAccount's default equality and is deferred, so each later use of
				// friends walks the caller's sequence again.
				friends = friends.Distinct();

				if (verifyFriendsExist) {
					var assertRequest = _AssertAccountsExist(friends, "Failed adding friend");
					yield return assertRequest.WaitUntilDone();
					if (assertRequest._PropagateException(request)) yield break;
				}

				// The hold comes after the existence checks and no read follows it, because the
				// new record replaces the stored one rather than changing it.
				yield return _HoldFriendListRecord(account, request);
				// Built only from the given friends and an empty AccountID array, so nothing from
				// the stored record carries over.
				FriendListRecord record = new FriendListRecord(friends.Cast<IAccount>(), new AccountID[0]);
				var setRecordRequest = _SetFriendListRecord(account, record);
				yield return setRecordRequest.WaitUntilDone();
				if (setRecordRequest._PropagateException(request)) yield break;

				record = setRecordRequest.result;
				// The owner gets the whole reread record, so its client replaces its list without
				// raising OnFriendListLoaded again.
				_SendRPC("_RPCOnFriendListUpdated", account, record);
			}

			public static Request AddFriend(IAccount account, IAccount friend, bool verifyFriendExists = true) {
				_AssertIsReadyLobby();
				Assert.ArgumentNotNull(account, "account");
				Assert.ArgumentNotNull(friend, "friend");
				_AssertCanBeAddedAsFriends(account, new IAccount[]{friend});

				return Request._Start<Request>(request => {
					return _AddFriendCoroutine(account, friend, verifyFriendExists, request);
				}, d.statistics.friendAdds);
			}

			private static IEnumerator _AddFriendCoroutine(IAccount account, IAccount friend, bool verifyFriendExists, Request request) {
				if (verifyFriendExists) {
					var assertRequest = _AssertAccountExists(friend, "Failed adding friend");
					yield return assertRequest.WaitUntilDone();
					if (assertRequest._PropagateException(request)) yield break;
				}

				yield return _HoldFriendListRecord(account, request);
				var getRecordRequest = _GetFriendListRecord(account);
				yield return getRecordRequest.WaitUntilDone();
				if (getRecordRequest._PropagateException(request)) yield break;

				FriendListRecord record;
				// The record is held from the read to the end of the request, so a second add
				// waits and reads this one's write. AlreadyFriends is the error code that
				// accepting an invitation tolerates.
				if (getRecordRequest.result.GetFriends().Contains(friend.id)) {
					string message = "Failed adding account with ID "+friend.id+" as a friend of account with ID "+account.id+", since they are already friends";
					Log.Warning(LogFlags.Friend, message);
					request._OnException(new FriendException(message, FriendError.AlreadyFriends));
					yield break;
				}

				Log.Debug(LogFlags.Friend, "Adding friend with ID ", friend.id, " as a friend of account with ID ", account.id);
				record = getRecordRequest.result;
				// Changes the record read under the hold and writes it back, so a concurrent add
				// on this account sees this one's result.
				record.AddFriend(friend);
				var setRecordRequest = _SetFriendListRecord(account, record);
				yield return setRecordRequest.WaitUntilDone();
				if (setRecordRequest._PropagateException(request)) yield break;
				
				record = setRecordRequest.result;
				// Only the account itself is told; the added friend gets no RPC from this call.
				_SendRPC("_RPCOnFriendAdded", account, record.GetFriendInfo(friend));
			}

			public static Request RemoveFriend(IAccount account, IAccount friend) {
				_AssertIsReadyLobby();
				Assert.ArgumentNotNull(account, "account");
				Assert.ArgumentNotNull(friend, "friend");
				Assert.Argument(account.id != friend.id, "Account cannot be removed as a friend of itself");

				return Request._Start<Request>(request => {
					return _RemoveFriendCoroutine(account, friend, request);
				}, d.statistics.friendRemoves);
			}

			private static IEnumerator _RemoveFriendCoroutine(IAccount account, IAccount friend, Request request) {
				// Unlike AddFriend, the friend's existence is always checked before removal.
				var assertRequest = _AssertAccountExists(friend, "Failed removing friend");
				yield return assertRequest.WaitUntilDone();
				if (assertRequest._PropagateException(request)) yield break;

				yield return _HoldFriendListRecord(account, request);
				var getRecordRequest = _GetFriendListRecord(account);
				yield return getRecordRequest.WaitUntilDone();
				if (getRecordRequest._PropagateException(request)) yield break;

				FriendListRecord record;
				// This failure carries no FriendError code, unlike the already-friends case in
				// AddFriend.
				if (!getRecordRequest.result.GetFriends().Contains(friend.id)) {
					string message = "Failed removing account with ID "+friend.id+" as a friend of account with ID "+account.id+", since they are not friends";
					Log.Warning(LogFlags.Friend, message);
					request._OnException(new FriendException(message));
					yield break;
				}

				Log.Debug(LogFlags.Friend, "Removing friend with ID ", friend.id, " as a friend of account with ID ", account.id);
				record = getRecordRequest.result;
				record.RemoveFriend(friend);
				var setRecordRequest = _SetFriendListRecord(account, record);
				yield return setRecordRequest.WaitUntilDone();
				if (setRecordRequest._PropagateException(request)) yield break;
				
				record = setRecordRequest.result;
				// Sends only the ID; the client looks up the account in its own record before
				// removing it.
				_SendRPC("_RPCOnFriendRemoved", account, friend.id);
			}

			public static Request SendFriendInvitation(IAccount inviter, IAccount recipient, bool verifyRecipientExists = true) {
				_AssertIsReadyLobby();
				Assert.ArgumentNotNull(inviter, "inviter");
				Assert.ArgumentNotNull(recipient, "recipient");
				_AssertCanBeAddedAsFriends(inviter, new IAccount[]{recipient});

				return Request._Start<Request>(request => {
					return _SendFriendInvitationCoroutine(inviter, recipient, verifyRecipientExists, request);
				}, d.statistics.friendInvitationSends);
			}

			private static IEnumerator _SendFriendInvitationCoroutine(IAccount inviter, IAccount recipient, bool verifyRecipientExists, Request request) {
				if (verifyRecipientExists) {
					var assertRequest = _AssertAccountExists(recipient, "Failed to send friend invitation");
					yield return assertRequest.WaitUntilDone();
					if (assertRequest._PropagateException(request)) yield break;
				}

				// Invitations live in the recipient's record, so that record is held, read and
				// written; the inviter's record is not touched.
				yield return _HoldFriendListRecord(recipient, request);
				var getRecordRequest = _GetFriendListRecord(recipient);
				yield return getRecordRequest.WaitUntilDone();
				if (getRecordRequest._PropagateException(request)) yield break;
				FriendListRecord record = getRecordRequest.result;

				// Allows at most one pending invitation per inviter: a second invitation from the
				// same inviter ID fails.
				if (record.GetFriendInvitations().Any(i => i.inviter.id == inviter.id)) {
					string message = "Failed to send friend invitation from account with ID "+inviter.id+" to account with ID "+recipient.id+", since an invitation has already been sent";
					Log.Warning(LogFlags.Friend, message);
					request._OnException(new FriendException(message));
					yield break;
				}

				Log.Info(LogFlags.Friend, "Inviting account with ID ", recipient.id, " to become friends with account with ID ", inviter.id);
				record.AddFriendInvitation(inviter);
				var setRecordRequest = _SetFriendListRecord(recipient, record);
				yield return setRecordRequest.WaitUntilDone();
				if (setRecordRequest._PropagateException(request)) yield break;
				
				record = setRecordRequest.result;
				// The recipient receives the invitation as stored in the reread record.
				_SendRPC("_RPCOnFriendInvitationReceived", recipient, record.GetFriendInvitation(inviter));
			}

			public static Request AcceptFriendInvitation(FriendInvitation invitation) {
				// There is no argument check here; the coroutine checks the invitation against the
				// recipient's stored record.
				_AssertIsReadyLobby();

				return Request._Start<Request>(request => {
					return _AcceptOrDeclineFriendInvitationCoroutine(invitation, accept: true, request: request);
				}, d.statistics.friendInvitationAccepts);
			}

			public static Request DeclineFriendInvitation(FriendInvitation invitation) {
				_AssertIsReadyLobby();
				
				return Request._Start<Request>(request => {
					return _AcceptOrDeclineFriendInvitationCoroutine(invitation, accept: false, request: request);
				}, d.statistics.friendInvitationDeclines);
			}

			private static IEnumerator _AcceptOrDeclineFriendInvitationCoroutine(FriendInvitation invitation, bool accept, Request request) {
				yield return _HoldFriendListRecord(invitation.recipient, request);
				var getRecordRequest = _GetFriendListRecord(invitation.recipient);
				yield return getRecordRequest.WaitUntilDone();
				if (getRecordRequest._PropagateException(request)) yield break;
				FriendListRecord record = getRecordRequest.result;

				// Uses FriendInvitation equality through Contains, so an invitation not equal to a
				// stored one fails before any friends are added.
				if (!record.GetFriendInvitations().Contains(invitation)) {
					string message = "Failed to "+(accept ? "accept" : "decline")+" non-existing invitation "+invitation;
					Log.Warning(LogFlags.Friend, message);
					request._OnException(new FriendException(message));
					yield break;
				}

				Log.Info(LogFlags.Friend, (accept ? "Accepting" : "Declining")+" friend invitation ", invitation);
				record.RemoveFriendInvitation(invitation);
				var setRecordRequest = _SetFriendListRecord(invitation.recipient, record);
				yield return setRecordRequest.WaitUntilDone();
				if (setRecordRequest._PropagateException(request)) yield break;
				// Released before the adds, since the recipient's add holds the same record.
				_ReleaseFriendListRecord(invitation.recipient.id, request);

				if (accept) {
					// Both directions start before either is awaited. For inviter 3 and recipient
					// 5, they hold records 3 and 5, so neither waits on the other, and each
					// verifies that the other account exists.
					Request addFriend1 = AddFriend(invitation.inviter, invitation.recipient);
					Request addFriend2 = AddFriend(invitation.recipient, invitation.inviter);
					yield return addFriend1.WaitUntilDone();
					yield return addFriend2.WaitUntilDone();
					
					foreach (var addFriend in new Request[]{addFriend1, addFriend2}) {
						// Any failure except AlreadyFriends fails the accept. So if 3 already
						// lists 5, the first add fails with AlreadyFriends, 5 still gains 3, and
						// the accept completes.
						if (!addFriend.isSuccessful && !(addFriend.exception is FriendException && ((FriendException)addFriend.exception).error == FriendError.AlreadyFriends)) {
							addFriend._PropagateException(request);
							yield break;
						}
					}
					
					// The inviter learns the outcome only after both friendships are written; the
					// recipient's removal notice follows for both outcomes.
					_SendRPC("_RPCOnFriendInvitationAccepted", invitation.inviter, invitation);

				} else {
					_SendRPC("_RPCOnFriendInvitationDeclined", invitation.inviter, invitation);
				}

				_SendRPC("_RPCOnFriendInvitationRemoved", invitation.recipient, invitation);
			}
		}
	}
}
