/*
 * Holds a player's friends and received friend invitations for the lobby. FriendListRecord is the
 * stored form: two dictionaries keyed by account ID, where a null value marks an entry known only
 * by ID until LoadAccounts fetches its Account through AccountManager.Master and fills it in.
 * FriendList is the public view, serving a copied snapshot of a record when built from one and
 * otherwise asking FriendManager on each call. The record and its entries have paired uLink and
 * uGameDB codecs; the uLink ones carry full values while the uGameDB record codec stores only IDs,
 * so a record read from uGameDB needs LoadAccounts before its entries are usable. IDAllocator
 * hands out unused uint IDs and persists its cursor and allocated set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace uLobby
{
    /// <summary>
    /// Empty subclass kept under the old name, so code written against it compiles with a warning
    /// and gets all of FriendManager's behavior.
    /// </summary>
    [Obsolete("FriendListManager has been renamed to FriendManager")]
    public class FriendListManager : FriendManager
    {
    }
    
    public class FriendList
    {
        private FriendManager _friendManager;
        /// <summary>
        /// Both caches stay null when built without a record; the getters treat null as the signal
        /// to ask FriendManager instead.
        /// </summary>
        private List<FriendInfo> _cachedFriends;
        private List<FriendInvitation> _cachedFriendInvitations;

        public Account account { get; private set; }

        internal FriendList(FriendManager friendManager, Account account)
        {
            _friendManager = friendManager;
            this.account = account;
        }

        internal FriendList(FriendManager friendManager, Account account, FriendListRecord record) : this(friendManager, account)
        {
            // The List constructor copies the record's values, so later changes to the record do
            // not show here, and entries LoadAccounts has not yet filled are copied as null.
            _cachedFriends = new List<FriendInfo>(record.GetFriendInfoList());
            _cachedFriendInvitations = new List<FriendInvitation>(record.GetFriendInvitations());
        }

        public IEnumerable<FriendInfo> GetFriends()
        {
            // Without a cached snapshot every call goes to FriendManager, so two calls may return
            // different contents.
            return _cachedFriends == null ? _friendManager._GetFriends() : _cachedFriends;
        }

        public IEnumerable<FriendInvitation> GetReceivedFriendInvitations()
        {
            return _cachedFriendInvitations == null ? _friendManager._GetFriendInvitations() : _cachedFriendInvitations;
        }
        
        [Obsolete("This method has been renamed to GetFriends")]
        public IEnumerable<FriendInfo> GetFriendInfoList()
        {
            return GetFriends();
        }
    }

    public class FriendListRecord
    {
        /// <summary>
        /// Keyed by friend account ID; a null value is a placeholder added by ID only, later
        /// replaced by LoadAccounts or UpdateFriend.
        /// </summary>
        private Dictionary<AccountID, FriendInfo> _accountIDToFriendInfo =
            new Dictionary<AccountID, FriendInfo>();

        /// <summary>
        /// Keyed by inviter account ID, with the same null-placeholder rule as the friend
        /// dictionary.
        /// </summary>
        private Dictionary<AccountID, FriendInvitation> _inviterIDToInvitation =
            new Dictionary<AccountID, FriendInvitation>();

        internal FriendListRecord()
        {
        }

        /// <summary>
        /// Used by the uLink reader; a repeated account ID in either sequence trips the
        /// Assert.State check in the Add methods.
        /// </summary>
        internal FriendListRecord(IEnumerable<FriendInfo> friendInfoList, IEnumerable<FriendInvitation> friendInvitations)
        {
            foreach (var friendInfo in friendInfoList)
            {
                AddFriend(friendInfo);
            }

            foreach (var invitation in friendInvitations)
            {
                AddFriendInvitation(invitation);
            }
        }

        /// <summary>
        /// Used by the uGameDB reader, which stores only IDs, so every entry starts as a null
        /// placeholder.
        /// </summary>
        internal FriendListRecord(IEnumerable<IAccount> friends, IEnumerable<AccountID> friendInviters)
        {
            foreach (var friend in friends)
            {
                AddFriend(friend);
            }

            foreach (var inviter in friendInviters)
            {
                AddFriendInvitation(inviter);
            }
        }

        internal void AddFriend(FriendInfo friendInfo)
        {
            // A repeated ID is reported through Assert.State; the line below would otherwise
            // silently replace the earlier entry.
            Assert.State(!_accountIDToFriendInfo.ContainsKey(friendInfo.account.id), "Tried adding already existing friend");
            _accountIDToFriendInfo[friendInfo.account.id] = friendInfo;
        }

        internal void AddFriend(IAccount friend)
        {
            Assert.State(!_accountIDToFriendInfo.ContainsKey(friend.id), "Tried adding already existing friend");
            // Null marks a friend known only by ID; LoadAccounts looks for exactly these null
            // values.
            _accountIDToFriendInfo[friend.id] = null;
        }

        internal void RemoveFriend(IAccount friend)
        {
            // Dictionary.Remove on an absent key just returns false, so removing a non-friend is a
            // no-op.
            _accountIDToFriendInfo.Remove(friend.id);
        }

        internal void UpdateFriend(FriendInfo friendInfo)
        {
            // Unlike AddFriend, this requires the entry to exist already, and it also replaces a
            // null placeholder.
            Assert.State(_accountIDToFriendInfo.ContainsKey(friendInfo.account.id), "Tried updating non-existing friend");
            _accountIDToFriendInfo[friendInfo.account.id] = friendInfo;
        }

        internal IEnumerable<AccountID> GetFriends()
        {
            return _accountIDToFriendInfo.Keys;
        }

        internal FriendInfo GetFriendInfo(IAccount account)
        {
            // The Dictionary indexer throws KeyNotFoundException for an unknown account and
            // returns null for an unloaded placeholder.
            return _accountIDToFriendInfo[account.id];
        }

        internal IEnumerable<FriendInfo> GetFriendInfoList()
        {
            // May contain nulls for friends still waiting on LoadAccounts.
            return _accountIDToFriendInfo.Values;
        }

        internal IEnumerable<AccountID> GetInviterIDs()
        {
            return _inviterIDToInvitation.Keys;
        }

        internal IEnumerable<AccountID> GetFriendIDs()
        {
            return _accountIDToFriendInfo.Keys;
        }

        internal void AddFriendInvitation(FriendInvitation invitation)
        {
            Assert.State(!_inviterIDToInvitation.ContainsKey(invitation.inviter.id), "Tried adding already existing invitation");
            _inviterIDToInvitation[invitation.inviter.id] = invitation;
        }

        internal void AddFriendInvitation(IAccount inviter)
        {
            Assert.State(!_inviterIDToInvitation.ContainsKey(inviter.id), "Tried adding already existing invitation");
            _inviterIDToInvitation[inviter.id] = null;
        }

        internal void RemoveFriendInvitation(FriendInvitation invitation)
        {
            _inviterIDToInvitation.Remove(invitation.inviter);
        }

        internal FriendInvitation GetFriendInvitation(IAccount inviter)
        {
            return _inviterIDToInvitation[inviter.id];
        }

        internal IEnumerable<FriendInvitation> GetFriendInvitations()
        {
            return _inviterIDToInvitation.Values;
        }

        /// <summary>
        /// Returns the Request built by Request._Start around the coroutine; a failed account
        /// lookup is handed to that request through _PropagateException.
        /// </summary>
        internal Request LoadAccounts(IAccount ownerAccount)
        {
            return Request._Start<Request>(request => _LoadAccountsCoroutine(ownerAccount, request));
        }

        private IEnumerator _LoadAccountsCoroutine(IAccount ownerAccount, Request request)
        {
            // The owner account is fetched because every invitation filled in below uses it as the
            // recipient.
            var getOwnerAccountRequest = AccountManager.Master.TryGetAccount(ownerAccount.id);

            var getAccountRequests = new List<Request<Account>>();
            var getInviterAccountRequests = new List<Request<Account>>();

            // Only null placeholders are fetched. Requests are gathered into lists before any
            // result is written, because the dictionaries are changed later in this coroutine and
            // changing a Dictionary while enumerating it throws.
            foreach (var pair in _accountIDToFriendInfo.Where(p => p.Value == null))
            {
                getAccountRequests.Add(AccountManager.Master.TryGetAccount(pair.Key));
            }

            foreach (var pair in _inviterIDToInvitation.Where(p => p.Value == null))
            {
                getInviterAccountRequests.Add(AccountManager.Master.TryGetAccount(pair.Key));
            }

            // The count includes the owner: 2 placeholder friends and 1 placeholder inviter log 4
            // accounts.
            Log.Debug(LogFlags.Friend, "Getting ", (1 + getAccountRequests.Count + getInviterAccountRequests.Count).Quantify("account"), " from account manager");
            
            // The owner lookup is awaited first, so if it fails the coroutine stops before any
            // entry is touched.
            yield return getOwnerAccountRequest.WaitUntilDone();
            if (getOwnerAccountRequest._PropagateException(request)) yield break;

            // Requests are awaited one at a time in list order; if one fails, entries filled
            // before it keep their new values and the rest stay null.
            foreach (var getAccountRequest in getAccountRequests)
            {
                yield return getAccountRequest.WaitUntilDone();
                if (getAccountRequest._PropagateException(request)) yield break;
                
                var account = getAccountRequest.result;
                // The entry is keyed by the fetched account's id and replaced with the FriendInfo
                // that FriendManager._CreateFriendInfo builds from it.
                _accountIDToFriendInfo[account.id] = FriendManager._CreateFriendInfo(account);
            }

            foreach (var getAccountRequest in getInviterAccountRequests)
            {
                yield return getAccountRequest.WaitUntilDone();
                if (getAccountRequest._PropagateException(request)) break;
                
                var account = getAccountRequest.result;
                // Nothing follows this loop, so the plain break above ends the coroutine just as
                // yield break would.
                _inviterIDToInvitation[account.id] = new FriendInvitation(account, getOwnerAccountRequest.result);
            }
        }

        internal static void _WriteToULinkStream(uLink.BitStream stream, object value, params object[] codecOptions)
        {
            var record = (FriendListRecord) value;
            // Only values are written; the reader rebuilds the keys from each info's account.id
            // and each invitation's inviter.id. The friend array must come before the invitation
            // array to match _ReadFromULinkStream.
            stream.Write(record._accountIDToFriendInfo.Values.ToArray());
            stream.Write(record._inviterIDToInvitation.Values.ToArray());
        }

        internal static object _ReadFromULinkStream(uLink.BitStream stream, params object[] codecOptions)
        {
            var infoList = stream.Read<FriendInfo[]>();
            var invitations = stream.Read<FriendInvitation[]>();
            return new FriendListRecord(infoList, invitations);
        }

        internal static void _WriteToUGameDBStream(uGameDB.BitStream stream, object value, params object[] codecOptions)
        {
            var record = (FriendListRecord) value;
            // Only IDs are stored, so online state and invitation recipients are not kept; the
            // reader recreates every entry as a null placeholder.
            stream.Write(record._accountIDToFriendInfo.Keys.ToArray());
            stream.Write(record._inviterIDToInvitation.Keys.ToArray());
        }
        
        internal static object _ReadFromUGameDBStream(uGameDB.BitStream stream, params object[] codecOptions)
        {
            var friendIDs = stream.Read<AccountID[]>();
            var inviterIDs = stream.Read<AccountID[]>();
            return new FriendListRecord(friendIDs, inviterIDs);
        }

        public override string ToString()
        {
            return "[" + _accountIDToFriendInfo.Count.Quantify("friend") + "]";
        }
    }

    public class FriendInfo
    {
        public Account account { get; internal set; }
        /// <summary>
        /// Written by the uLink codec but not by the uGameDB one.
        /// </summary>
        public bool isOnline { get; internal set; }

        internal FriendInfo(Account account, bool isOnline = false)
        {
            this.account = account;
            this.isOnline = isOnline;
        }

        internal static object _ReadFromULinkStream(uLink.BitStream stream, params object[] codecOptions)
        {
            return new FriendInfo(stream.Read<Account>(), stream.ReadBoolean());
        }

        internal static void _WriteToULinkStream(uLink.BitStream stream, object value, params object[] codecOptions)
        {
            var info = (FriendInfo) value;
            stream.Write(info.account);
            stream.Write(info.isOnline);
        }

        internal static object _ReadFromUGameDBStream(uGameDB.BitStream stream, params object[] codecOptions)
        {
            // The uGameDB form carries no online flag, so a read-back FriendInfo is offline
            // through the constructor default.
            return new FriendInfo(stream.Read<Account>());
        }

        internal static void _WriteToUGameDBStream(uGameDB.BitStream stream, object value, params object[] codecOptions)
        {
            var info = (FriendInfo) value;
            stream.Write(info.account);
        }
    }

    public class FriendInvitation
    {
        public Account inviter { get; private set; }
        public Account recipient { get; private set; }

        internal FriendInvitation(Account inviter, Account recipient)
        {
            this.inviter = inviter;
            this.recipient = recipient;
        }

        public void Accept()
        {
            FriendManager._AcceptFriendInvitation(this);
        }

        public void Decline()
        {
            FriendManager._DeclineFriendInvitation(this);
        }

        public static bool operator ==(FriendInvitation i1, FriendInvitation i2)
        {
            // A null i1 yields true only when i2 is also null; i2 is cast to object so that null
            // check does not call back into this operator.
            return i1?.Equals(i2) ?? ((object) i2) == null;
        }

        public static bool operator !=(FriendInvitation i1, FriendInvitation i2)
        {
            return !(i1 == i2);
        }

        public override bool Equals(object o)
        {
            // The exact GetType comparison means an instance of a derived type never equals a base
            // FriendInvitation.
            if (o == null || o.GetType() != GetType()) return false;
            var i = (FriendInvitation) o;
            // Both accounts are compared with Account's == operator.
            return inviter == i.inviter && recipient == i.recipient;
        }

        public override int GetHashCode()
        {
            // Hashes on the inviter alone, one of the two fields Equals compares, so invitations
            // from one inviter to different recipients share a hash.
            return inviter.GetHashCode();
        }

        internal static object _ReadFromULinkStream(uLink.BitStream stream, params object[] codecOptions)
        {
            var inviter = stream.Read<Account>();
            var recipient = stream.Read<Account>();
            return new FriendInvitation(inviter, recipient);
        }

        internal static void _WriteToULinkStream(uLink.BitStream stream, object value, params object[] codecOptions)
        {
            var invitation = (FriendInvitation) value;
            stream.Write(invitation.inviter);
            stream.Write(invitation.recipient);
        }

        internal static object _ReadFromUGameDBStream(uGameDB.BitStream stream, params object[] codecOptions)
        {
            var inviter = stream.Read<Account>();
            var recipient = stream.Read<Account>();
            return new FriendInvitation(inviter, recipient);
        }

        internal static void _WriteToUGameDBStream(uGameDB.BitStream stream, object value, params object[] codecOptions)
        {
            var invitation = (FriendInvitation) value;
            stream.Write(invitation.inviter);
            stream.Write(invitation.recipient);
        }
        
        public override string ToString()
        {
            return "[Inviter: " + inviter + ", recipient: " + recipient + "]";
        }
    }

    public class FriendException : FriendListException
    {
        /// <summary>
        /// Hides the base class's error property; both constructors set it, Unknown when no error
        /// is given.
        /// </summary>
        public FriendError error { get; private set; }

        internal FriendException(string message) : base(message)
        {
            error = FriendError.Unknown;
        }

        /// <summary>
        /// The error is passed to the base as well, so both error properties hold the same value.
        /// </summary>
        internal FriendException(string message, FriendError error) : base(message, error)
        {
            this.error = error;
        }
    }
    
    /// <summary>Use <see cref="FriendException"/> instead</summary>
    [Obsolete("Use FriendException instead")]
    public class FriendListException : ApplicationException
    {
        public FriendError error { get; private set; }

        internal FriendListException(string message) : base(message)
        {
            error = FriendError.Unknown;
        }

        internal FriendListException(string message, FriendError error) : base(message)
        {
            this.error = error;
        }
    }

    internal class IDAllocator
    {
        /// <summary>
        /// The next candidate ID to try, not a count of allocations.
        /// </summary>
        private uint index = 0;
        /// <summary>
        /// Looked up with List.Contains, a linear scan, on every allocate and deallocate.
        /// </summary>
        private List<uint> allocatedIDs;

        static IDAllocator()
        {
            // The static constructor registers this type's uGameDB codec once, before the first
            // instance is created or a static member is used.
            uGameDB.BitStreamCodec.AddAndMakeArray<IDAllocator>(_ReadFromStream, _WriteToStream);
        }
        
        internal IDAllocator()
        {
            allocatedIDs = new List<uint>();
        }

        internal IDAllocator(IEnumerable<uint> initialAllocatedIDs)
        {
            allocatedIDs = new List<uint>(initialAllocatedIDs);
        }

        /// <summary>
        /// Scans upward from index for a free value. With index 5 and IDs {5, 6} allocated, it
        /// skips to 7, returns 7 and leaves index at 8.
        /// </summary>
        internal uint AllocateID()
        {
            var first = index;
            while (allocatedIDs.Contains(index))
            {
                // The uint index wraps from its maximum to 0 by itself.
                index++;
                // Arriving back at the starting value means every uint was checked and found
                // allocated.
                if (index == first)
                    throw new InvalidOperationException("No more IDs to allocate");
            }

            var id = index;
            allocatedIDs.Add(id);
            // The cursor moves past the returned ID, so freed IDs are reused only once it comes
            // round again: after allocating 0 and 1 and freeing 0, the next call returns 2.
            index++;
            return id;
        }

        internal void DeallocateID(uint id)
        {
            // Freeing an ID twice, or one never handed out, throws here rather than passing
            // silently.
            if (!allocatedIDs.Contains(id))
                throw new InvalidOperationException("ID " + id + " is not allocated");
            allocatedIDs.Remove(id);
        }
        
        private static object _ReadFromStream(uGameDB.BitStream stream, params object[] codecOptions)
        {
            var index = stream.Read<uint>();
            var allocatedIDs = stream.Read<uint[]>();
            // The object initializer restores the cursor after the constructor has copied the IDs;
            // index must be read before the array, the same order _WriteToStream writes them.
            return new IDAllocator(allocatedIDs) { index = index };
        }

        private static void _WriteToStream(uGameDB.BitStream stream, object value, params object[] codecOptions)
        {
            var alloc = (IDAllocator) value;
            stream.Write(alloc.index);
            stream.Write(alloc.allocatedIDs.ToArray());
        }
        
        public override string ToString()
        {
            return "Index: " + index + ", allocated IDs: " + allocatedIDs.ListToString();
        }
    }
}
