/*
 * Exposes internal constructors, fields and methods of uLobby types through public static
 * wrappers. These let a storage layer build accounts, records and friend data and complete
 * requests without those members being public. Each wrapper forwards its arguments unchanged to
 * one internal member, and nested classes group the wrappers by the type they open up.
 */
namespace uLobby {
    /// <summary>
    ///   Provides operations for using internal methods and constructors in the uLobby storage layer.
    /// </summary>
    public static class StorageLayerUtility {
        public static FriendInfo CreateFriendInfo(Account account) {
            return FriendManager._CreateFriendInfo(account);
        }

        public static Account CreateAccount(AccountRecord record) {
            return new Account(record);
        }

        public static Request<AccountRecord> GetAccountRecord(AccountID accountID) {
            return AccountManager.Master._GetAccountRecord(accountID);
        }

        public static AccountRecord CreateAccountRecord(string name, SaltedPasswordHash passwordHash, AccountID id, byte[] data) {
            // Arguments are in the order name, password hash, id, data; the hash is passed as a
            // SaltedPasswordHash, which carries its salt with it.
            return new AccountRecord(name, passwordHash, id, data);
        }

        public static FriendInvitation CreateFriendInvitation(Account inviter, Account recipient) {
            return new FriendInvitation(inviter, recipient);
        }

        /// <summary>
        ///   Provides operations for using internal methods in <see cref="AccountUpdate" />.
        /// </summary>
        public static class AccountUpdateUtility {
            public static bool isPasswordChanged(AccountUpdate update) {
                return update._passwordChanged;
            }

            public static string GetPassword(AccountUpdate update) {
                return update._password;
            }

            public static bool IsDataChanged(AccountUpdate update) {
                return update._dataChanged;
            }

            public static byte[] GetData(AccountUpdate update) {
                return update._data;
            }
        }

        /// <summary>
        ///   Provides operations for using internal methods in <see cref="FriendListRecord" />.
        /// </summary>
        public static class FriendListRecordUtility {
            public static FriendListRecord CreateFriendListRecord() {
                // Creates the same kind of empty record that the friend list loader uses when no
                // stored record exists.
                return new FriendListRecord();
            }

            public static System.Collections.Generic.IEnumerable<AccountID> GetFriendIDs(FriendListRecord record) {
                return record.GetFriendIDs();
            }

            public static System.Collections.Generic.IEnumerable<AccountID> GetInviterIDs(FriendListRecord record) {
                return record.GetInviterIDs();
            }

            public static void AddFriend(FriendListRecord record, FriendInfo info) {
                record.AddFriend(info);
            }

            public static void AddFriendInvitation(FriendListRecord record, FriendInvitation invitation) {
                record.AddFriendInvitation(invitation);
            }
        }

        /// <summary>
        ///   Provides operations for using constructors in <see cref="AccountException" /> and
        ///   <see cref="FriendException" />.
        /// </summary>
        public static class Exceptions {
            public static AccountException CreateAccountException(string message) {
                return new AccountException(message);
            }

            public static FriendException CreateFriendException(string message) {
                return new FriendException(message);
            }
        }

        public static class RequestUtility {
            public static void SetResult<T>(Request<T> request, T result) {
                // Sets the result the same way the friend list coroutines do when they finish
                // successfully.
                request.result = result;
            }

            public static void ThrowException(Request request, System.Exception exception) {
                // Hands the exception to the request's _OnException, the same path the friend list
                // coroutines use to report a failed load or save.
                request._OnException(exception);
            }

            public static bool PropagateException(Request thisRequest, Request otherRequest) {
                // The argument order follows the wrapped call: thisRequest's exception is
                // propagated to otherRequest. The bool result is returned unchanged, which the
                // friend list loader uses to stop early.
                return thisRequest._PropagateException(otherRequest);
            }
        }
    }
}
