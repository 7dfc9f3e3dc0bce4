/*
 * Declares the message-type bit flags, a single-method equality interface, and the public lobby
 * enumerations and service interfaces. These cover account and friend error codes, coroutine-style
 * account and friend storage operations, storage readiness, start/stop, connection and security
 * states, per-message flags and log filtering. Nothing here has a body.
 */
using System;
namespace Lidgren.Network
{
	/// <summary>
	/// Each member is a distinct power of two, so values can be OR-combined and tested bit by bit;
	/// None is zero and sets no bits.
	/// </summary>
	[Flags]
	internal enum NetMessageType
	{
		None = 0,
		Data = 1,
		OutOfBandData = 2,
		StatusChanged = 4,
		ServerDiscovered = 8,
		ConnectionApproval = 0x10,
		Receipt = 0x20,
		DebugMessage = 0x40,
		VerboseDebugMessage = 0x80,
		BadMessageReceived = 0x100,
		ConnectionRejected = 0x200,
		NATIntroduction = 0x400,
		PongReceived = 0x800
	}
}
namespace uLink
{
	/// <summary>
	/// Declared in uLink, so it is a different type from
	/// System.Collections.Generic.IEqualityComparer. It has only Equals and no GetHashCode.
	/// </summary>
	internal interface IEqualityComparer<T>
	{
		bool Equals(T a, T b);
	}
}
namespace uLobby
{
	/// <summary>
	/// Byte-backed with implicit values starting at zero, so Unknown is 6.
	/// </summary>
	public enum AccountError : byte
	{
		NameAlreadyRegistered,
		NameNotRegistered,
		AlreadyLoggedIn,
		NotLoggedIn,
		InvalidPassword,
		InvalidAccount,
		Unknown
	}
	public enum FriendError : byte
	{
		AlreadyFriends,
		Unknown
	}
	public interface IAccount
	{
		AccountID id { get; }
	}
	public interface IAccountOperations
	{
		/// <summary>
		/// Each operation returns an IEnumerator to be stepped as a coroutine. Its outcome type
		/// appears only in the Request argument, not in the return value.
		/// </summary>
		System.Collections.IEnumerator AddAccountCoroutine(AccountRecord account, Request<AccountRecord> request);
		System.Collections.IEnumerator GetAccountCoroutine(AccountID accountID, string accountName, bool exceptionIfInvalid, Request<Account> request);
		System.Collections.IEnumerator GetAccountRecordCoroutine(AccountID accountID, Request<AccountRecord> request);
		System.Collections.IEnumerator GetAccountRecordCoroutine(string name, Request<AccountRecord> request);
		System.Collections.IEnumerator UpdateAccountCoroutine(IAccount account, AccountUpdate update, Request<Account> request);
		System.Collections.IEnumerator GetNewAccountIDCoroutine(Request<AccountID> request);
	}
	public interface IFriendOperations
	{
		System.Collections.IEnumerator GetFriendListRecordCoroutine(AccountID accountID, Request<FriendListRecord> request);
		System.Collections.IEnumerator SetFriendListRecordCoroutine(AccountID accountID, FriendListRecord record, Request request);
	}
	public interface IStorageManager
	{
		bool isReadyToUse { get; }
		void Initialize();
	}
	internal interface ISystem
	{
		void Start();
		void Stop();
	}
	public enum LobbyConnectionError
	{
		NoError,
		CreateSocketOrThreadFailure,
		ConnectionTimeout,
		ConnectionFailed,
		RSAPublicKeyMismatch,
		InvalidPassword
	}
	public enum LobbyConnectionStatus
	{
		Connected,
		Connecting,
		Disconnected,
		Disconnecting
	}
	/// <summary>
	/// Normal is zero, so a value with none of the other bits set equals Normal.
	/// </summary>
	[Flags]
	public enum LobbyMessageFlags
	{
		Normal = 0x0,
		Unreliable = 0x1,
		Unencrypted = 0x2,
		TypeUnsafe = 0x4
	}
	public enum LobbyPeerType : byte
	{
		Lobby,
		Server,
		Client,
		/// <summary>
		/// Members keep their positional values: Connecting is 3 and Disconnected is 4. Removing
		/// Connecting would shift Disconnected to 3.
		/// </summary>
		[Obsolete("Use Lobby.connectionStatus for connection information")]
		Connecting,
		Disconnected
	}
	public enum LobbySecurityStatus : byte
	{
		Disabled,
		Enabling,
		Enabled,
		Disabling
	}
	[Flags]
	public enum LogFlags : uint
	{
		None = 0x0,
		Lobby = 0x1,
		Client = 0x2,
		Server = 0x4,
		RPC = 0x8,
		Network = 0x10,
		BadMessage = 0x20,
		Encryption = 0x40,
		Security = 0x80,
		ServerRegistry = 0x100,
		Account = 0x200,
		Friend = 0x400,
		/// <summary>
		/// User-defined bits count downward from bit 30: UserDefined1 is 0x40000000 and
		/// UserDefined9 is bit 22. All also sets bit 31 and the unnamed bits 11 to 21.
		/// </summary>
		UserDefined9 = 0x400000,
		UserDefined8 = 0x800000,
		UserDefined7 = 0x1000000,
		UserDefined6 = 0x2000000,
		UserDefined5 = 0x4000000,
		UserDefined4 = 0x8000000,
		UserDefined3 = 0x10000000,
		UserDefined2 = 0x20000000,
		UserDefined1 = 0x40000000,
		All = 0xFFFFFFFF
	}
	public enum LogLevel : byte
	{
		Off,
		Error,
		Warning,
		Info,
		Debug,
		/// <summary>
		/// Informational and Full reuse the values of Info (3) and Debug (4), so they compare equal
		/// to those members.
		/// </summary>
		[Obsolete("NetworkLogLevel.Informational is deprecated, please use NetworkLogLevel.Info instead")]
		Informational = 3,
		[Obsolete("NetworkLogLevel.Full is deprecated, please use NetworkLogLevel.Debug instead")]
		Full = 4
	}
}
