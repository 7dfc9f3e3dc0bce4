/*
 * Handles account registration, login and logout in two roles. On a client or server, the public
 * static methods hash the password and send RPCs to the lobby; the lobby's reply RPCs update the
 * local login state and raise events. On the lobby, the nested Master class runs each operation as
 * a coroutine-backed Request against the database and keeps the peer-to-account login map. The
 * private RPC handlers feed client requests into Master and send back any failures. Mutable state
 * lives in one static Data instance, which Start marks initialized and Stop replaces; a peer
 * disconnect triggers an automatic logout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using uLink;
using uGameDB;

namespace uLobby
{
    public class AccountManager : ISystem
    {
        #region System

        /// <summary>
        /// Stop swaps in a new instance, which clears logins, pending registrations and statistics
        /// in one step. The event delegate fields below and Master._isAuthoritative are outside
        /// Data, so they survive Stop.
        /// </summary>
        static Data d;
        static OnAccountRegisteredHandler _OnAccountRegisteredEvent;
        static OnAccountLoggedInHandler _OnAccountLoggedInEvent;
        static OnAccountLoggedOutHandler _OnAccountLoggedOutEvent;
        static OnRegisterFailedHandler _OnRegisterFailedEvent;
        static OnLogInFailedHandler _OnLogInFailedEvent;

        internal AccountManager()
        {
        }

        /// <summary>
        /// Runs once before the type is first used. It creates the initial Data and registers the
        /// stream codecs: AccountID and Account for both uLink and uGameDB, AccountRecord only for
        /// uGameDB.
        /// </summary>
        static AccountManager()
        {
            d = new Data();
            uLink.BitStreamCodec.AddAndMakeArray<AccountID>(AccountID._ReadFromULinkStream, AccountID._WriteToULinkStream);
            uLink.BitStreamCodec.AddAndMakeArray<Account>(Account._ReadFromULinkStream, Account._WriteToULinkStream);
            uGameDB.BitStreamCodec.AddAndMakeArray<AccountID>(AccountID._ReadFromUGameDBStream, AccountID._WriteToUGameDBStream);
            uGameDB.BitStreamCodec.AddAndMakeArray<Account>(Account._ReadFromUGameDBStream, Account._WriteToUGameDBStream);
            uGameDB.BitStreamCodec.AddAndMakeArray<AccountRecord>(AccountRecord._ReadFromUGameDBStream, AccountRecord._WriteToUGameDBStream);
        }

        void ISystem.Start()
        {
            Log.Debug(LogFlags.Account, "Starting account manager");
            Lobby.OnPeerDisconnected += _OnPeerDisconnected;
            // Checked by _AssertIsReady; until Start runs, every public Master member fails its
            // readiness assertion.
            d.isInitialized = true;
        }

        void ISystem.Stop()
        {
            Log.Debug(LogFlags.Account, "Stopping account manager");
            // Discarding Data forgets which peers were logged in, without raising logout events or
            // sending logout RPCs.
            d = new Data();
            Lobby.OnPeerDisconnected -= _OnPeerDisconnected;
        }

        #endregion

        #region Public

        #region General

        /// <summary>
        /// Set only by the lobby's reply RPCs below, not by LogIn itself, which merely sends the
        /// request.
        /// </summary>
        public static bool isLoggedIn
        {
            get { return d.isLoggedIn; }
        }

        public static Account loggedInAccount
        {
            get { return d.loggedInAccount; }
        }

        public static Statistics statistics
        {
            get { return d.statistics; }
        }

        /// <summary>
        /// Passed to Request._Start as counters. Registrations, logins, logouts and record reads
        /// and writes are counted; lookups such as GetAccount or AccountExists pass null and are
        /// not tracked here.
        /// </summary>
        public class Statistics
        {
            public readonly OperationStatistic accountRegistrations = new OperationStatistic();
            public readonly OperationStatistic logins = new OperationStatistic();
            public readonly OperationStatistic logouts = new OperationStatistic();
            public readonly OperationStatistic databaseReads = new OperationStatistic();
            public readonly OperationStatistic databaseWrites = new OperationStatistic();

            internal Statistics()
            {
            }
        }

        /// <summary>
        /// Fire-and-forget: the outcome arrives later through OnAccountRegistered or
        /// OnRegisterFailed, when the lobby replies.
        /// </summary>
        public static void RegisterAccount(string name, string password, params object[] data)
        {
            Assert.ArgumentNotNull(name, "name");
            Assert.ArgumentNotNull(password, "password");
            Assert.ArgumentArrayNotNull(data, "data");
            _AssertIsReadyServerOrClient("register a new account");

            // Hashed locally from name and password, so the plaintext password is not sent; the
            // lobby salts this hash again before storing it.
            var passwordHash = _GeneratePasswordHash(name, password);

            Log.Debug(LogFlags.Account, "Sending register account request with name ", name, data.Length == 0 ? " without data" : " with data");

            // The data objects are packed into a byte array here; Master stores those bytes in the
            // account record.
            Lobby.RPC("_RPCRegisterAccount", Lobby.lobby, name, passwordHash, Utility.GetDataBytes(data));
        }

        [RPC]
        protected static void _RPCOnAccountRegistered(Account account)
        {
            Log.Info(LogFlags.Account, "Registered new account ", account);
            if (_OnAccountRegisteredEvent != null)
                _OnAccountRegisteredEvent(account);
        }

        [RPC]
        protected static void _RPCOnRegisterAccountFailed(string name, AccountError error)
        {
            Log.Warning(LogFlags.Account, "Failed to register account with name ", name, ", error: ", error);
            if (_OnRegisterFailedEvent != null)
                _OnRegisterFailedEvent(name, error);
        }

        public static void LogIn(string name, string password)
        {
            Assert.ArgumentNotNull(name, "name");
            Assert.ArgumentNotNull(password, "password");
            _AssertIsReadyServerOrClient("log in");

            var passwordHash = _GeneratePasswordHash(name, password);

            Log.Debug(LogFlags.Account, "Sending login request with name ", name);

            Lobby.RPC("_RPCLogIn", Lobby.lobby, name, passwordHash);
        }

        [RPC]
        protected static void _RPCOnAccountLoggedIn(Account account)
        {
            Log.Info(LogFlags.Account, "Logged into account ", account);
            // The only place the local login flag becomes true. It stays true until the lobby
            // sends _RPCOnAccountLoggedOut or Stop replaces Data.
            d.isLoggedIn = true;
            d.loggedInAccount = account;
            if (_OnAccountLoggedInEvent != null)
                _OnAccountLoggedInEvent(account);
        }

        [RPC]
        protected static void _RPCOnLogInFailed(string name, AccountError error)
        {
            Log.Warning(LogFlags.Account, "Failed to log in to account with name ", name, ", error: ", error);
            if (_OnLogInFailedEvent != null)
                _OnLogInFailedEvent(name, error);
        }

        /// <summary>
        /// Uses only the local flag, so a logout issued before the login reply has arrived is
        /// ignored.
        /// </summary>
        public static void LogOut()
        {
            _AssertIsReadyServerOrClient("log out");

            if (!d.isLoggedIn)
            {
                Log.Debug(LogFlags.Account, "Ignoring logout request since not logged in");
                return;
            }

            Log.Debug(LogFlags.Account, "Sending logout request for account ", d.loggedInAccount);

            Lobby.RPC("_RPCLogOut", Lobby.lobby);
        }

        [RPC]
        protected static void _RPCOnAccountLoggedOut()
        {
            // A logout notice is expected only after a login notice; the assertion fails
            // otherwise.
            Assert.State(d.isLoggedIn && d.loggedInAccount != null, "Received log out RPC when not logged in");

            var account = d.loggedInAccount;
            d.isLoggedIn = false;
            d.loggedInAccount = null;

            Log.Info(LogFlags.Account, "Logged out from account ", account);
            if (_OnAccountLoggedOutEvent != null)
                _OnAccountLoggedOutEvent(account);
        }

        public delegate void OnAccountRegisteredHandler(Account account);
        public static event OnAccountRegisteredHandler OnAccountRegistered
        {
            add { _OnAccountRegisteredEvent += value; }
            remove { _OnAccountRegisteredEvent -= value; }
        }

        public delegate void OnAccountLoggedInHandler(Account account);
        public static event OnAccountLoggedInHandler OnAccountLoggedIn
        {
            add { _OnAccountLoggedInEvent += value; }
            remove { _OnAccountLoggedInEvent -= value; }
        }

        public delegate void OnAccountLoggedOutHandler(Account account);
        public static event OnAccountLoggedOutHandler OnAccountLoggedOut
        {
            add { _OnAccountLoggedOutEvent += value; }
            remove { _OnAccountLoggedOutEvent -= value; }
        }

        public delegate void OnRegisterFailedHandler(string name, AccountError error);
        public static event OnRegisterFailedHandler OnRegisterFailed
        {
            add { _OnRegisterFailedEvent += value; }
            remove { _OnRegisterFailedEvent -= value; }
        }

        public delegate void OnLogInFailedHandler(string name, AccountError error);
        public static event OnLogInFailedHandler OnLogInFailed
        {
            add { _OnLogInFailedEvent += value; }
            remove { _OnLogInFailedEvent -= value; }
        }

        #endregion

        #region Lobby

        /// <summary>
        /// Lobby-side API. Each public member asserts that the process is connected as lobby,
        /// connected to the database and started, except the password-string LogIn, which gets this
        /// check through the overload it calls.
        /// </summary>
        public static class Master
        {
            /// <summary>
            /// When true, _PreRequest rejects the register, login and logout RPCs from clients and
            /// servers, leaving those operations to lobby code that calls Master directly.
            /// </summary>
            static bool _isAuthoritative;
            public static bool isAuthoritative
            {
                get
                {
                    _AssertIsReadyLobby();
                    return _isAuthoritative;
                }
                set
                {
                    _AssertIsReadyLobby();
                    _isAuthoritative = value;
                }
            }

            #region Account management

            public static Request<Account> RegisterAccount(string name, string password, params object[] data)
            {
                _AssertIsReadyLobby();
                Assert.ArgumentNotNull(name, "name");
                Assert.ArgumentNotNull(password, "password");
                Assert.ArgumentArrayNotNull(data, "data");

                return _RegisterAccount(name, _GeneratePasswordHash(name, password), Utility.GetDataBytes(data));
            }

            /// <summary>
            /// For callers that already hold a hash made the way _GeneratePasswordHash makes it,
            /// and data already packed into bytes.
            /// </summary>
            public static Request<Account> RegisterAccount(string name, byte[] passwordHash, byte[] data)
            {
                _AssertIsReadyLobby();
                Assert.ArgumentNotNull(name, "name");
                Assert.ArgumentNotNull(passwordHash, "passwordHash");
                Assert.ArgumentNotNull(data, "data");

                return _RegisterAccount(name, passwordHash, data);
            }

            /// <summary>
            /// Skips the readiness assertions; _RPCRegisterAccount reaches it after _PreRequest has
            /// already checked. Counted under accountRegistrations.
            /// </summary>
            internal static Request<Account> _RegisterAccount(string name, byte[] passwordHash, byte[] data)
            {
                return Request._Start<Request<Account>>(request => _RegisterAccountCoroutine(name, passwordHash, data, request), d.statistics.accountRegistrations);
            }

            /// <summary>
            /// On success, request.result is the account as stored. A name that is already pending
            /// fails at once without touching the database. A name found to exist leaves the try
            /// block, so the finally releases it before NameAlreadyRegistered is reported. A
            /// database error propagates through _PropagateException and returns without that
            /// warning.
            /// </summary>
            static IEnumerator _RegisterAccountCoroutine(string name, byte[] passwordHash, byte[] data, Request<Account> request)
            {
                // This request may be run by a different master simultaneously (d will be shared),
                // so do not allow 2 simultaneous operations with the same requested name
                if (!d.pendingRegistrations.Contains(name))
                {
                    try
                    {
                        // Reserved before the first yield, so a second registration of the same
                        // name started while this one waits on the database sees it and fails
                        // fast.
                        d.pendingRegistrations.Add(name);

                        // A non-null result means the name is taken, and control falls through to
                        // the NameAlreadyRegistered error below.
                        var existsRequest = TryGetAccount(name);
                        yield return existsRequest.WaitUntilDone();
                        if (existsRequest._PropagateException(request))
                            yield break;

                        if (existsRequest.result == null)
                        {
                            var getNewIDRequest = _GetNewAccountID();
                            yield return getNewIDRequest.WaitUntilDone();
                            if (getNewIDRequest._PropagateException(request))
                                yield break;
                            var id = getNewIDRequest.result;

                            // Not setting the password hash in the account,
                            // so it cannot accidentally leak to clients
                            var account = new Account(name, id, data);
                            // The incoming hash is salted again; only this salted form goes into
                            // the stored AccountRecord.
                            var saltedPasswordHash = SaltedPasswordHash.GenerateSaltedPasswordHash(passwordHash);
                            Log.Info(LogFlags.Account, "Registering new account ", account);

                            var addRequest = _AddAccountRecord(
                                new AccountRecord(
                                    name,
                                    saltedPasswordHash,
                                    id,
                                    data
                                )
                            );
                            yield return addRequest.WaitUntilDone();
                            if (addRequest._PropagateException(request))
                                yield break;

                            // Rebuilt from the record the write returned, so the event and the
                            // result reflect what was stored rather than the local inputs.
                            account = new Account(addRequest.result.name, addRequest.result.id, addRequest.result.data);
                            if (_OnAccountRegisteredEvent != null)
                                _OnAccountRegisteredEvent(account);
                            request.result = account;
                            yield break;
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the try, including yield break after an error,
                        // so a failed attempt does not keep the name reserved.
                        d.pendingRegistrations.Remove(name);
                    }
                }

                Log.Warning(LogFlags.Account, "Request to register account with name ", name, " failed - name already registered");
                request._OnException(new AccountException("Request to register account with name " + name + " failed - name already registered", AccountError.NameAlreadyRegistered));
            }

            /// <summary>
            /// Lobby code may call this to log in any connected peer other than the lobby's own;
            /// the _RPCLogIn path also comes through here with the client's hash.
            /// </summary>
            public static Request<Account> LogIn(LobbyPeer peer, string accountName, byte[] accountPasswordHash)
            {
                _AssertIsReadyLobby();
                Assert.ArgumentNotNull(peer, "peer");
                Assert.ArgumentNotNull(accountName, "accountName");
                Assert.ArgumentNotNull(accountPasswordHash, "accountPasswordHash");
                Assert.Argument(Lobby.IsPeerConnected(peer), "Peer must be connected to lobby to log it in");
                Assert.State(peer != Lobby.peer, "Peer must be a peer other than the lobby itself to login");

                return Request._Start<Request<Account>>(request => _LogInCoroutine(peer, accountName, accountPasswordHash, request), d.statistics.logins);
            }

            public static Request<Account> LogIn(LobbyPeer peer, string accountName, string accountPassword)
            {
                Assert.ArgumentNotNull(accountPassword, "accountPassword");
                // Hashes exactly as clients do, so a password given here matches the salted hash
                // stored from a client's registration under the same name.
                return LogIn(peer, accountName, _GeneratePasswordHash(accountName, accountPassword));
            }

            static IEnumerator _LogInCoroutine(LobbyPeer peer, string accountName, byte[] accountPasswordHash, Request<Account> request)
            {
                var getRequest = _GetAccountRecord(accountName);
                yield return getRequest.WaitUntilDone();
                if (getRequest._PropagateException(request))
                    yield break;

                string errorMessage;
                AccountError errorType;

                // The checks run in order and the first match wins. A missing record gives
                // NameNotRegistered, a wrong password InvalidPassword, an account held by any peer
                // or a peer already holding an account AlreadyLoggedIn, and a vanished peer
                // Unknown. For example, the correct password for an account another peer holds
                // yields AlreadyLoggedIn.
                if (getRequest.result == null)
                {
                    errorMessage = "Failed to log in to account with name " + accountName + " since no account with this name is registered";
                    errorType = AccountError.NameNotRegistered;
                }
                else if (!getRequest.result.passwordHash.PasswordEquals(accountPasswordHash))
                {
                    errorMessage = "Failed to log in to account with name " + accountName + " since the password was invalid";
                    errorType = AccountError.InvalidPassword;
                }
                else if (d.peerToLoggedInAccount.Values.Any(a => a.name == accountName))
                {
                    // Matched by name across every logged-in peer, a linear scan of the login map.
                    errorMessage = "Failed to log in to account with name " + accountName + " since the account is already logged in to";
                    errorType = AccountError.AlreadyLoggedIn;
                }
                else if (d.peerToLoggedInAccount.ContainsKey(peer))
                {
                    errorMessage = "Failed to log in to account with name " + accountName + " since peer " + peer + " is already logged in";
                    errorType = AccountError.AlreadyLoggedIn;
                }
                else if (!Lobby.IsPeerConnected(peer))
                {
                    // A peer that disconnected during the read has already had its log out.
                    errorMessage = "Failed to log in to account with name " + accountName + " since peer " + peer + " disconnected";
                    // Unknown makes the RPC-side _LogInCoroutine rethrow instead of sending a
                    // failure RPC to the peer.
                    errorType = AccountError.Unknown;
                }
                else
                {
                    Log.Info(LogFlags.Account, "Logging in peer ", peer, " to account with name ", accountName);

                    var account = new Account(getRequest.result);
                    // This map entry is the whole lobby-side login state. The same Account object
                    // is sent to the peer, passed to the event and returned as the result.
                    d.peerToLoggedInAccount[peer] = account;

                    Lobby.RPC("_RPCOnAccountLoggedIn", peer, account);
                    if (_OnAccountLoggedInEvent != null)
                        _OnAccountLoggedInEvent(account);

                    request.result = account;
                    yield break;
                }

                Log.Warning(LogFlags.Account, errorMessage);
                request._OnException(new AccountException(errorMessage, errorType));
            }

            /// <summary>
            /// Counted under logouts; fails with NotLoggedIn when the peer has no entry.
            /// </summary>
            public static Request LogOut(LobbyPeer peer)
            {
                _AssertIsReadyLobby();
                Assert.ArgumentNotNull(peer, "peer");

                return Request._Start<Request>(request => _LogOutCoroutine(peer, request), d.statistics.logouts);
            }

            static IEnumerator _LogOutCoroutine(LobbyPeer peer, Request request)
            {
                if (!d.peerToLoggedInAccount.ContainsKey(peer))
                {
                    var errorMessage = "Failed to log out peer " + peer + " since it is not logged in";
                    Log.Warning(LogFlags.Account, errorMessage);
                    request._OnException(new AccountException(errorMessage, AccountError.NotLoggedIn));
                    yield break;
                }

                var account = d.peerToLoggedInAccount[peer];
                // Removed before any RPC or event, so handlers already see the peer as logged out.
                d.peerToLoggedInAccount.Remove(peer);

                Log.Info(LogFlags.Account, "Logging out peer ", peer, " from account ", account);

                // A peer that is no longer connected gets no RPC, but the logout event still fires
                // for it.
                if (Lobby.IsPeerConnected(peer))
                    Lobby.RPC("_RPCOnAccountLoggedOut", peer);
                if (_OnAccountLoggedOutEvent != null)
                    _OnAccountLoggedOutEvent(account);
            }

            public static bool IsLoggedIn(IAccount account)
            {
                _AssertIsReadyLobby("check if an account is logged in");
                Assert.ArgumentNotNull(account, "account");
                // Matches by AccountID through its value-equality operator, whereas the login
                // duplicate check matches by name.
                return d.peerToLoggedInAccount.Values.Any(a => a.id == account.id);
            }

            public static bool IsLoggedIn(LobbyPeer peer)
            {
                _AssertIsReadyLobby("check if a peer is logged in");
                Assert.ArgumentNotNull(peer, "peer");
                return d.peerToLoggedInAccount.ContainsKey(peer);
            }

            public static Account GetLoggedInAccount(LobbyPeer peer)
            {
                _AssertIsReadyLobby("get logged in account");
                Assert.ArgumentNotNull(peer, "peer");
                Account account;
                if (!d.peerToLoggedInAccount.TryGetValue(peer, out account))
                    return null;
                return account;
            }

            public static IEnumerable<Account> GetLoggedInAccounts()
            {
                _AssertIsReadyLobby("get logged in accounts");
                // Copied into a new list, so the caller can hold or enumerate it while logins
                // change.
                return new List<Account>(d.peerToLoggedInAccount.Values);
            }

            public static LobbyPeer GetLoggedInPeer(IAccount account)
            {
                _AssertIsReadyLobby("get logged in peer");
                Assert.ArgumentNotNull(account, "account");
                // Any confirms a match first, so First cannot throw; the method returns null when
                // no peer holds the account.
                if (d.peerToLoggedInAccount.Values.Any(a => a.id == account.id))
                    return d.peerToLoggedInAccount.First(p => p.Value.id == account.id).Key;
                return null;
            }

            public static Request<bool> AccountExists(IAccount account)
            {
                _AssertIsReadyLobby("check if account exists");
                Assert.ArgumentNotNull(account, "account");

                return Request._Start<Request<bool>>(request => _AccountExistsCoroutine(account, request), null);
            }

            static IEnumerator _AccountExistsCoroutine(IAccount account, Request<bool> request)
            {
                // Uses TryGetAccount, whose null result for a missing account becomes false rather
                // than a failed request.
                var getRequest = TryGetAccount(account.id);
                yield return getRequest.WaitUntilDone();
                if (getRequest._PropagateException(request))
                    yield break;

                request.result = getRequest.result != null;
            }

            public static Request<Account> GetAccount(AccountID accountID)
            {
                _AssertIsReadyLobby("get accounts");
                Assert.ArgumentNotNull(accountID, "accountID");

                Log.Debug(LogFlags.Account, "Getting account with ID ", accountID);

                // Passes true for the third GetAccountCoroutine argument, where the TryGetAccount
                // variants pass false; everything else is identical.
                return Request._Start<Request<Account>>(request => Lobby._AccountOperations.GetAccountCoroutine(accountID, null, true, request), null);
            }

            public static Request<Account> GetAccount(string name)
            {
                _AssertIsReadyLobby("get accounts");
                Assert.ArgumentNotNull(name, "name");

                Log.Debug(LogFlags.Account, "Getting account with name ", name);

                return Request._Start<Request<Account>>(request => Lobby._AccountOperations.GetAccountCoroutine(null, name, true, request), null);
            }

            public static Request<Account> TryGetAccount(AccountID accountID)
            {
                _AssertIsReadyLobby("get accounts");
                Assert.ArgumentNotNull(accountID, "accountID");

                Log.Debug(LogFlags.Account, "Trying to get account with ID ", accountID);

                return Request._Start<Request<Account>>(request => Lobby._AccountOperations.GetAccountCoroutine(accountID, null, false, request), null);
            }

            public static Request<Account> TryGetAccount(string name)
            {
                _AssertIsReadyLobby("get accounts");
                Assert.ArgumentNotNull(name, "name");

                Log.Debug(LogFlags.Account, "Trying to get account with name ", name);

                return Request._Start<Request<Account>>(request => Lobby._AccountOperations.GetAccountCoroutine(null, name, false, request), null);
            }

            internal static Request<AccountRecord> _GetAccountRecord(AccountID accountID)
            {
                return Request._Start<Request<AccountRecord>>(request => Lobby._AccountOperations.GetAccountRecordCoroutine(accountID, request), d.statistics.databaseReads);
            }

            static Request<AccountRecord> _AddAccountRecord(AccountRecord account)
            {
                return Request._Start<Request<AccountRecord>>(request => Lobby._AccountOperations.AddAccountCoroutine(account, request), d.statistics.databaseWrites);
            }

            internal static Request<AccountRecord> _GetAccountRecord(string name)
            {
                return Request._Start<Request<AccountRecord>>(request => Lobby._AccountOperations.GetAccountRecordCoroutine(name, request), d.statistics.databaseReads);
            }

            public static Request<Account> UpdateAccount(IAccount account, AccountUpdate update)
            {
                _AssertIsReadyLobby("update accounts");
                Assert.ArgumentNotNull(account, "account");
                Assert.ArgumentNotNull(update, "update");
                // An empty update is rejected and _Validate runs synchronously, before any Request
                // is started.
                Assert.Argument(!update._isEmpty, "Account update cannot be empty");

                update._Validate();

                return Request._Start<Request<Account>>(request => Lobby._AccountOperations.UpdateAccountCoroutine(account, update, request), null);
            }

            /// <summary>
            /// Not counted in statistics; _RegisterAccountCoroutine calls this only after
            /// confirming the name is free.
            /// </summary>
            static Request<AccountID> _GetNewAccountID()
            {
                return Request._Start<Request<AccountID>>(request => Lobby._AccountOperations.GetNewAccountIDCoroutine(request), null);
            }

            /// <summary>
            /// Both helpers touch only databaseWrites: this one bumps its failed counter, the next
            /// one its main counter.
            /// </summary>
            internal static void IncrementFailureInStats()
            {
                d.statistics.databaseWrites.failed.Increment(1);
            }

            internal static void IncrementStats()
            {
                d.statistics.databaseWrites.Increment(1);
            }

            #endregion
        }

        #region Obsolete

        /// <summary>
        /// These wrappers forward unchanged; note that LobbyFindAccount maps to TryGetAccount, not
        /// GetAccount.
        /// </summary>
        [Obsolete("This method has been renamed to RegisterAccount")]
        public static void Register(string name, string password, params object[] data)
        {
            RegisterAccount(name, password, data);
        }

        [Obsolete("This method has been renamed to Master.RegisterAccount")]
        public static Request<Account> LobbyRegister(string name, byte[] passwordHash, byte[] data)
        {
            return Master.RegisterAccount(name, passwordHash, data);
        }

        [Obsolete("This method has been renamed to Master.AccountExists")]
        public static Request<bool> LobbyAccountExists(Account account)
        {
            return Master.AccountExists(account);
        }

        [Obsolete("This method has been renamed to Master.GetAccount")]
        public static Request<Account> LobbyFindAccount(string name)
        {
            return Master.TryGetAccount(name);
        }

        #endregion

        #endregion

        #endregion

        #region Private

        /// <summary>
        /// isLoggedIn and loggedInAccount serve the client/server role; the login map and the
        /// pending set serve the lobby role.
        /// </summary>
        class Data
        {
            public bool isInitialized;
            public bool isLoggedIn;
            public Account loggedInAccount;
            public Statistics statistics = new Statistics();
            /// <summary>
            /// Keyed by peer, so each peer holds at most one account; the login checks also keep
            /// each account name to one peer.
            /// </summary>
            public Dictionary<LobbyPeer, Account> peerToLoggedInAccount = new Dictionary<LobbyPeer, Account>();
            /// <summary>
            /// Holds the names with a registration in flight, checked and added before any database
            /// access.
            /// </summary>
            public HashSet<string> pendingRegistrations = new HashSet<string>();
        }

        #region Lobby

        /// <summary>
        /// Byte length for generated account IDs and the retry limit for generating one, exposed
        /// through the internal properties below.
        /// </summary>
        const int _AccountIDLengthInBytes = 6;
        const int _MaxAccountIDGenerationAttempts = 10;

        internal static int accountIDLengthInBytes
        {
            get { return _AccountIDLengthInBytes; }
        }

        internal static int maxAccountIDGenerationAttempts
        {
            get { return _MaxAccountIDGenerationAttempts; }
        }


        /// <summary>
        /// Entry point for register requests from clients and servers. _PreRequest asserts lobby
        /// readiness and non-authoritative mode before the coroutine starts.
        /// </summary>
        [RPC]
        protected static void _RPCRegisterAccount(string name, byte[] passwordHash, byte[] data, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Account, "Received register request with name ", name, data.Length == 0 ? " without data" : " with data");

            _PreRequest();
            Utility.StartCoroutine(_RegisterAccountCoroutine(name, passwordHash, data, info));
        }

        static IEnumerator _RegisterAccountCoroutine(string name, byte[] passwordHash, byte[] data, LobbyMessageInfo info)
        {
            var registerRequest = Master._RegisterAccount(name, passwordHash, data);
            yield return registerRequest.WaitUntilDone();
            if (registerRequest.isSuccessful)
            {
                Lobby.RPC("_RPCOnAccountRegistered", info.sender, registerRequest.result);
            }
            else
            {
                // Any failure other than NameAlreadyRegistered is rethrown inside the coroutine,
                // so the sender gets no failure RPC for it.
                var ex = (AccountException)registerRequest.exception;
                if (ex.error == AccountError.NameAlreadyRegistered)
                {
                    Lobby.RPC("_RPCOnRegisterAccountFailed", info.sender, name, AccountError.NameAlreadyRegistered);
                }
                else
                {
                    throw ex;
                }
            }
        }

        [RPC]
        protected static void _RPCLogIn(string name, byte[] passwordHash, LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Account, "Received login request with name ", name);

            _PreRequest();
            Utility.StartCoroutine(_LogInCoroutine(name, passwordHash, info));
        }

        static IEnumerator _LogInCoroutine(string name, byte[] passwordHash, LobbyMessageInfo info)
        {
            var logInRequest = Master.LogIn(info.sender, name, passwordHash);
            yield return logInRequest.WaitUntilDone();
            // Success needs no reply here because Master.LogIn has already sent
            // _RPCOnAccountLoggedIn to the peer.
            if (!logInRequest.isSuccessful)
            {
                var ex = (AccountException)logInRequest.exception;
                // NameNotRegistered, InvalidPassword and AlreadyLoggedIn go back to the sender;
                // Unknown, the disconnected-peer case, is rethrown.
                if (ex.error != AccountError.Unknown)
                {
                    Lobby.RPC("_RPCOnLogInFailed", info.sender, name, ex.error);
                }
                else
                {
                    throw ex;
                }
            }
        }

        [RPC]
        protected static void _RPCLogOut(LobbyMessageInfo info)
        {
            Log.Debug(LogFlags.Account, "Received logout request from ", info.sender);

            _PreRequest();
            // Acts only on info.sender, so a requester can log out only its own peer.
            _CheckedLogOut(info.sender);
        }

        static void _CheckedLogOut(LobbyPeer peer)
        {
            Utility.StartCoroutine(_CheckedLogOutCoroutine(peer));
        }

        static IEnumerator _CheckedLogOutCoroutine(LobbyPeer peer)
        {
            var logOutRequest = Master.LogOut(peer);
            yield return logOutRequest.WaitUntilDone();
            if (!logOutRequest.isSuccessful)
            {
                var ex = (AccountException)logOutRequest.exception;
                // NotLoggedIn is tolerated, so a logout request arriving after a
                // disconnect-triggered logout, or the reverse, stays quiet; other errors are
                // rethrown.
                if (ex.error != AccountError.NotLoggedIn)
                    throw logOutRequest.exception;
            }
        }

        #endregion

        #region Common event handlers

        /// <summary>
        /// Subscribed in Start and removed in Stop.
        /// </summary>
        static void _OnPeerDisconnected(LobbyPeer peer)
        {
            // Need to check this due to the order in which server events are raised upon disconnection
            if (Lobby.isConnected && d.peerToLoggedInAccount.ContainsKey(peer))
            {
                Log.Info(LogFlags.Account, "Logging out account for peer ", peer, " since it disconnected");
                _CheckedLogOut(peer);
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Shared guard for the three request RPCs.
        /// </summary>
        static void _PreRequest()
        {
            _AssertIsReadyLobby("use this method");
            Assert.State(!Master.isAuthoritative, "Ignoring request since account manager is authoritative");
        }

        static void _AssertIsReady()
        {
            Assert.State(Lobby.isConnected, "Account manager not yet connected to lobby");
            Assert.State(d.isInitialized, "Account manager not yet initialized");
        }

        /// <summary>
        /// Checks lobby role and database connection, then the shared readiness check, which also
        /// requires Start to have run.
        /// </summary>
        static void _AssertIsReadyLobby(string operationDescription = "use this method")
        {
            Assert.State(Lobby.isConnected && Lobby.isLobby, "Must be connected as lobby to " + operationDescription);
            Assert.State(Lobby.isConnectedToDatabase, "Must be connected to database to use account manager");
            _AssertIsReady();
        }

        /// <summary>
        /// Unlike the lobby checks, this does not require Start to have run.
        /// </summary>
        static void _AssertIsReadyServerOrClient(string operationDescription)
        {
            Assert.State(Lobby.isConnected && (Lobby.isServer || Lobby.isClient), "Must be connected as server or client to " + operationDescription);
        }

        // Because salts only stored on lobby, might not be able to compute hashes on clients
        // Could pick fixed salt that's hardcoded, but that isn't very useful anyway since it just delays the attacker
        internal static byte[] _GeneratePasswordHash(string accountName, string accountPassword)
        {
            // The name is appended to the password before hashing; for example, password "pw" and
            // name "bob" hash the string "pwbob". Clients and the lobby compute it the same way,
            // so their hashes match.
            return SaltedPasswordHash.GeneratePasswordHash(accountPassword + accountName);
        }

        #endregion

        #endregion
    }
}
