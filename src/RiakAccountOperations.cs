using System.Collections;
using uGameDB;
using uLink;

namespace uLobby
{
    /// <summary>
    /// Account operations using Riak via <see cref="uGameDB"/>.
    /// </summary>
    /// <seealso cref="IAccountOperations"/>
    public class RiakAccountOperations : IAccountOperations
    {
        /// <summary>
        /// Records are keyed by ID value. The second bucket indexes account names to ID strings.
        /// </summary>
        static Bucket accountsBucket = new Bucket("uLobby Accounts");
        static Bucket accountNameToIDBucket = new Bucket("uLobby AccountNameToID");

        /// <summary>
        /// The account creation coroutine.
        /// </summary>
        /// <param name="account">The account to create.</param>
        /// <param name="request">Request for the result and feedback</param>
        /// <returns>Coroutine enumerator</returns>
        /// <seealso cref="IAccountOperations"/>
        public IEnumerator AddAccountCoroutine(AccountRecord account, Request<AccountRecord> request)
        {
            return _AddAccountCoroutine(account, request);
        }

        /// <summary>
        /// The account get coroutine.
        /// </summary>
        /// <param name="accountID">The account ID to get.</param>
        /// <param name="accountName">The account name to get.</param>
        /// <param name="exceptionIfInvalid">Whether to throw an exception, or return null, if there is no such account.</param>
        /// <param name="request">Request for the result and feedback</param>
        /// <remarks>
        /// ID takes precedence over name.
        /// </remarks>
        /// <returns>Coroutine enumerator</returns>
        /// <seealso cref="IAccountOperations"/>
        public IEnumerator GetAccountCoroutine(AccountID accountID, string accountName, bool exceptionIfInvalid, Request<Account> request)
        {
            return _GetAccountCoroutine(accountID, accountName, exceptionIfInvalid, request);
        }

        /// <summary>
        /// The account record get coroutine.
        /// </summary>
        /// <param name="accountID">The account ID to get.</param>
        /// <param name="request">Request for the result and feedback</param>
        /// <returns>Coroutine enumerator</returns>
        /// <seealso cref="IAccountOperations"/>
        public IEnumerator GetAccountRecordCoroutine(AccountID accountID, Request<AccountRecord> request)
        {
            return _GetAccountRecordCoroutine(accountID, request);
        }

        /// <summary>
        /// The account record get coroutine, looking up via account name.
        /// </summary>
        /// <param name="name">The account name to get.</param>
        /// <param name="request">Request for the result and feedback</param>
        /// <returns>Coroutine enumerator</returns>
        /// <seealso cref="IAccountOperations"/>
        public IEnumerator GetAccountRecordCoroutine(string name, Request<AccountRecord> request)
        {
            return _GetAccountRecordCoroutine(name, request);
        }

        /// <summary>
        /// The account update coroutine.
        /// </summary>
        /// <param name="account">The account to update.</param>
        /// <param name="update">The update values.</param>
        /// <param name="request">Request for the result and feedback</param>
        /// <returns>Coroutine enumerator</returns>
        /// <seealso cref="IAccountOperations"/>
        public IEnumerator UpdateAccountCoroutine(IAccount account, AccountUpdate update, Request<Account> request)
        {
            return _UpdateAccountCoroutine(account, update, request);
        }

        /// <summary>
        /// The account ID generation coroutine.
        /// </summary>
        /// <param name="request">Request for the result and feedback</param>
        /// <returns>Coroutine enumerator</returns>
        /// <seealso cref="IAccountOperations"/>
        public IEnumerator GetNewAccountIDCoroutine(Request<AccountID> request)
        {
            return _GetNewAccountIDCoroutine(request);
        }

        // Implementation.

        static IEnumerator _AddAccountCoroutine(AccountRecord account, Request<AccountRecord> request)
        {
            // Defers the work by one frame, so nothing runs inside the call that started the
            // coroutine.
            yield return null;

            // Using the ID as the key is more direct, so we don't need another query when searching for an ID.
            SetRequest<AccountRecord> setAccountRequest = accountsBucket.Set(account.id.value, account);
            // Both writes start before either is awaited, so they proceed together. If only one
            // succeeds, the other stays stored.
            SetRequest<string> setNameToIDRequest = accountNameToIDBucket.Set(account.name, account.id.value);

            // Waits for both writes before checking, so neither failure is reported early.
            yield return setAccountRequest.WaitUntilDone();
            yield return setNameToIDRequest.WaitUntilDone();

            // The account write is checked first. If both fail, only its error is reported.
            if (!setAccountRequest.isSuccessful)
            {
                request._OnException(new AccountException("Failed saving account " + account.name + " to database, error: " + setAccountRequest.GetErrorString()));

                AccountManager.Master.IncrementFailureInStats();

                yield break;
            }

            if (!setNameToIDRequest.isSuccessful)
            {
                request._OnException(new AccountException("Failed saving account " + account.name + " to database, error: " + setNameToIDRequest.GetErrorString()));

                AccountManager.Master.IncrementFailureInStats();

                yield break;
            }

            // The result is set only when both writes succeeded.
            request.result = account;
        }

        static IEnumerator _GetAccountCoroutine(AccountID accountID, string accountName, bool exceptionIfInvalid, Request<Account> request)
        {
            // A non-null ID wins, and the name is used only when the ID is null.
            var getRecordRequest = accountID != null ? AccountManager.Master._GetAccountRecord(accountID) : AccountManager.Master._GetAccountRecord(accountName);

            yield return getRecordRequest.WaitUntilDone();

            // Only database errors arrive here. A missing record comes back as a null result.
            if (getRecordRequest._PropagateException(request))
                yield break;

            if (getRecordRequest.result != null)
            {
                request.result = new Account(getRecordRequest.result);
            }
            else
            {
                // AccountError.InvalidAccount separates a missing account from a database failure.
                if (exceptionIfInvalid)
                    request._OnException(new AccountException("Account with " + (accountID != null ? "ID " + accountID : "name " + accountName) + " does not exist", AccountError.InvalidAccount));
                else
                    request.result = null;
            }
        }

        static IEnumerator _GetAccountRecordCoroutine(AccountID accountID, Request<AccountRecord> request)
        {
            // Keyed by the ID string, matching the key used in _AddAccountCoroutine.
            GetRequest getAccountRequest = accountsBucket.Get(accountID.value);

            yield return getAccountRequest.WaitUntilDone();

            if (getAccountRequest.isSuccessful)
            {
                request.result = getAccountRequest.GetValue<AccountRecord>();
            }
            else
            {
                // NotFound is not a failure. The request succeeds with a null result, and any
                // other error fails it.
                if (getAccountRequest.GetError() == RequestError.NotFound)
                    request.result = null;
                else
                    request._OnException(new AccountException(getAccountRequest.GetErrorString()));
            }
        }

        static IEnumerator _GetAccountRecordCoroutine(string name, Request<AccountRecord> request)
        {
            // A two-step lookup: first name to ID, then ID to record.
            GetRequest getAccountIDRequest = accountNameToIDBucket.Get(name);

            yield return getAccountIDRequest.WaitUntilDone();

            if (!getAccountIDRequest.isSuccessful)
            {
                if (getAccountIDRequest.GetError() == RequestError.NotFound)
                    request.result = null;
                else
                    request._OnException(new AccountException(getAccountIDRequest.GetErrorString()));

                yield break;
            }

            // If the name index points to an ID with no record, the final result is null.
            var getAccountRequest = AccountManager.Master._GetAccountRecord(new AccountID(getAccountIDRequest.GetValue<string>()));

            yield return getAccountRequest.WaitUntilDone();

            if (getAccountRequest._PropagateException(request))
                yield break;

            request.result = getAccountRequest.result;
        }

        static IEnumerator _UpdateAccountCoroutine(IAccount account, AccountUpdate update, Request<Account> request)
        {
            // Reads the stored record again so that only changed fields overwrite it.
            var getRecordRequest = AccountManager.Master._GetAccountRecord(account.id);

            yield return getRecordRequest.WaitUntilDone();

            if (getRecordRequest._PropagateException(request))
                yield break;

            AccountRecord record = getRecordRequest.result;

            if (update._passwordChanged)
            {
                // The new password is hashed from the stored record's name and the password, then
                // salted.
                record.passwordHash = SaltedPasswordHash.GenerateSaltedPasswordHash(AccountManager._GeneratePasswordHash(record.name, update._password));
            }

            if (update._dataChanged)
            {
                record.data = update._data;
            }

            Log.Info(LogFlags.Account, "Updating account with ID ", account.id, " with update ", update);

            // Only the accounts bucket is written. The name index is left untouched because the
            // name is never changed here.
            SetRequest<AccountRecord> setRequest = accountsBucket.Set(account.id.value, record);

            yield return setRequest.WaitUntilDone();

            if (!setRequest.isSuccessful)
            {
                request._OnException(new AccountException("Failed updating account with ID " + account.id + ", error: " + setRequest.GetErrorString()));

                AccountManager.Master.IncrementFailureInStats();

                yield break;
            }

            // Counted only after a successful write.
            AccountManager.Master.IncrementStats();

            request.result = new Account(record);
        }

        // Utility.

        static internal IEnumerator _GetNewAccountIDCoroutine(Request<AccountID> request)
        {
            // Each attempt costs one database lookup, up to maxAccountIDGenerationAttempts lookups
            // in all.
            for (int attempt = 0; attempt < AccountManager.maxAccountIDGenerationAttempts; ++attempt)
            {
                AccountID randomID = new AccountID(Utility.GetRandomIdentifier(AccountManager.accountIDLengthInBytes));

                var accountExistsRequest = AccountManager.Master.AccountExists(randomID);

                yield return accountExistsRequest.WaitUntilDone();

                if (accountExistsRequest._PropagateException(request))
                    yield break;

                if (!accountExistsRequest.result)
                {
                    // attempt is zero-based, so attempt + 1 is the number of tries made.
                    Log.Debug(LogFlags.Account, "Generated new account ID ", randomID.value, " after ", Utility.Quantify(attempt + 1, "attempt"));

                    request.result = randomID;

                    yield break;
                }
            }

            // Reached only when every generated ID already existed.
            request._OnException(new AccountException("Failed to generate account ID after " + AccountManager.maxAccountIDGenerationAttempts + " attempts"));
        }
    }
}
