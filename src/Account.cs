/*
 * Represents a lobby account as its name, ID and opaque serialized game data, and serializes it
 * field by field for both uLink and uGameDB bit streams. Both codec pairs use the same layout
 * (name, then ID, then data bytes), so each reader must consume fields in the order its writer
 * emits them. Identity rests only on the ID: equality, hashing and the implicit conversion to
 * AccountID all ignore the name and data.
 */
using System;

using uLink;
using BitStream = uLink.BitStream;

namespace uLobby
{
	public class Account : IAccount
	{
		private byte[] _data;

		public string name { get; private set; }
		public AccountID id { get; private set; }
		/// <summary>
		/// Each read builds a new BitStream over the stored bytes rather than handing out the field
		/// itself.
		/// </summary>
		public BitStream data { get { return new BitStream(_data, true); } }

		internal Account(string name, AccountID id, byte[] data)
		{
			this.name = name;
			this.id = id;
			_data = data;
		}

		/// <summary>
		/// Copies only name, ID and data from the record; the password hash is not carried into the
		/// account.
		/// </summary>
		internal Account(AccountRecord record)
			: this(record.name, record.id, record.data)
		{
		}

		/// <summary>
		/// Lets an Account be passed wherever an AccountID is expected; a null account throws
		/// NullReferenceException when it is converted.
		/// </summary>
		public static implicit operator AccountID(Account account)
		{
			return account.id;
		}

		//-------------------------------------------------------------

		#region Implementation of BitStreamCodec "invasive" static methods.

		/// <exclude/>
		internal static object _ReadFromULinkStream(BitStream stream, params object[] codecOptions)
		{
			return new Account(
				stream.ReadString(),
				stream.Read<AccountID>(),
				stream.Read<byte[]>());
		}

		internal static void _WriteToULinkStream(BitStream stream, object value, params object[] codecOptions)
		{
			var account = (Account)value;
			stream.Write(account.name);
			stream.Write(account.id);
			stream.Write(account._data);
		}

		//----

		internal static object _ReadFromUGameDBStream(uGameDB.BitStream stream, params object[] codecOptions)
		{
			return new Account(
				stream.ReadString(),
				stream.Read<AccountID>(),
				stream.Read<byte[]>());
		}

		internal static void _WriteToUGameDBStream(uGameDB.BitStream stream, object value, params object[] codecOptions)
		{
			var account = (Account)value;
			stream.Write(account.name);
			stream.Write(account.id);
			stream.Write(account._data);
		}

		#endregion

		//-------------------------------------------------------------

		#region Object overrides

		public static bool operator ==(Account a1, Account a2)
		{
			// The casts to object avoid re-entering this operator; two nulls compare equal, and a
			// null on one side only compares unequal.
			if ((object)a1 == null) return (object)a2 == null;
			return a1.Equals(a2);
		}

		public static bool operator !=(Account a1, Account a2)
		{
			return !(a1 == a2);
		}

		public override bool Equals(object o)
		{
			// Requires the exact same runtime type, so a derived-class instance never equals a
			// base Account even when the IDs match.
			if (o == null || o.GetType() != GetType())
				return false;
			else
				return id == ((Account)o).id;
		}

		public override int GetHashCode()
		{
			// Hashes only the ID, matching Equals, so accounts that are equal always land in the
			// same hash bucket.
			return 391 + id.GetHashCode();
		}

		public override string ToString()
		{
			return "Name: " + name + ", ID: " + (id != null ? id.ToString() : null) + ", data: " + Utility.DataToString(_data);
		}

		#endregion
	}
}
