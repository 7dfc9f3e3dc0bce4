/*
 * Loads and saves an account's friend list record as coroutines over a uGameDB bucket keyed by the
 * account ID value. Reads check FriendManager's cache first and fall back to the bucket, treating
 * a missing record as an empty list. Writes update the cache before storing. Both paths cache only
 * for accounts that AccountManager.Master reports as logged in. Failures are reported through the
 * request passed in rather than thrown, and a result is set only when the caller drives the
 * returned enumerator to its end.
 */
using System.Collections;

namespace uLobby {
    /// <summary>
    ///   Implements friend operations for safe backend using Riak.
    /// </summary>
    public class RiakFriendOperations : IFriendOperations {
        public IEnumerator GetFriendListRecordCoroutine(AccountID accountID, Request<FriendListRecord> request) {
            return _GetFriendListRecordCoroutine(accountID, request);
        }

        public IEnumerator SetFriendListRecordCoroutine(AccountID accountID, FriendListRecord record, Request request) {
            return _SetFriendListRecordCoroutine(accountID, record, request);
        }

        internal static IEnumerator _GetFriendListRecordCoroutine(AccountID accountID, Request<FriendListRecord> request) {
            FriendListRecord friendListRecord;

            // A cache hit ends the coroutine at once, with no bucket read and no account loading.
            if (FriendManager.TryGetCachedFriendListRecord(accountID, out friendListRecord)) {
                Log.Debug(LogFlags.Friend, "Returning cached friend list");
                request.result = friendListRecord;
                yield break;
            }

            var loadRequest = friendListsBucket.Get(accountID.value);
            yield return loadRequest.WaitUntilDone();

            if (loadRequest.isSuccessful) {
                friendListRecord = loadRequest.GetValue<FriendListRecord>();
                // The stored record is completed by loading the friends' accounts. A true return
                // from _PropagateException ends the coroutine before any result is set.
                var loadAccountsRequest = friendListRecord.LoadAccounts(accountID);
                yield return loadAccountsRequest.WaitUntilDone();
                if (loadAccountsRequest._PropagateException(request))
                    yield break;
                Log.Info(LogFlags.Friend, "Loaded friend list record ", friendListRecord,
                         " for account with ID ", accountID);
            }
            else if (loadRequest.GetError() == uGameDB.RequestError.NotFound) {
                // NotFound is not treated as an error: an account with no saved friend list gets a
                // new empty record, which is returned and cached like a loaded one.
                friendListRecord = new FriendListRecord();
                Log.Info(LogFlags.Friend, "No friend list record found for account with ID ", accountID,
                         ", returning empty friend list record");
            }
            else {
                request._OnException(new FriendException("Failed loading friend list record for account with ID " +
                                                         accountID + ", error: " + loadRequest.GetError()));
                yield break;
            }

            request.result = friendListRecord;

            // Records of accounts that are not logged in are returned but not cached, so the next
            // lookup for them reads the bucket again.
            if (AccountManager.Master.IsLoggedIn(accountID))
                FriendManager.SetCachedFriendListRecord(accountID, friendListRecord);
        }

        internal static IEnumerator _SetFriendListRecordCoroutine(AccountID accountID, FriendListRecord record,
                                                                  Request request) {
            Log.Debug(LogFlags.Friend, "Setting friend list record of account with ID ", accountID,
                      " to record ", record);

            // The cache is updated before the write completes, so after a failed save the cache
            // holds the new record while the bucket still has the old one.
            if (AccountManager.Master.IsLoggedIn(accountID))
                FriendManager.SetCachedFriendListRecord(accountID, record);

            var setRecordRequest = friendListsBucket.Set(accountID.value, record, uGameDB.Encoding.Binary);
            yield return setRecordRequest.WaitUntilDone();
            if (!setRecordRequest.isSuccessful)
                request._OnException(new FriendException("Failed saving friend list record for account with ID " +
                                                         accountID + ", error: " + setRecordRequest.GetErrorString()));
        }

        /// <summary>
        /// Shared by every read and write; all friend list records live in this one bucket under
        /// the account ID value.
        /// </summary>
        private static uGameDB.Bucket friendListsBucket = new uGameDB.Bucket("uLobby FriendLists");
    }
}
