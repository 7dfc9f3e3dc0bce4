/*
 * Holds an account's stored form, which is its name, salted password hash, ID and raw data bytes,
 * and serializes it for uGameDB streams only. Unlike Account, it keeps the password hash, and
 * Account's record constructor drops that hash.
 */
using System;

using uLink;

namespace uLobby
{
	public class AccountRecord
	{
		public string name;
		public SaltedPasswordHash passwordHash;
		public AccountID id;
		public byte[] data;				// unstructured game data (in serialized form)

		internal AccountRecord(string name, SaltedPasswordHash passwordHash, AccountID id, byte[] data)
		{
			this.name = name;
			this.passwordHash = passwordHash;
			this.id = id;
			this.data = data;
		}

		//-------------------------------------------------------------

		#region Implementation of BitStreamCodec "invasive" static methods.

		internal static object _ReadFromUGameDBStream(uGameDB.BitStream stream, params object[] codecOptions)
		{
			// C# evaluates arguments left to right, so fields are read in the same order
			// _WriteToUGameDBStream writes them: name, hash, ID, data.
			return new AccountRecord(
				stream.ReadString(),
				stream.Read<SaltedPasswordHash>(),
				stream.Read<AccountID>(),
				stream.Read<byte[]>());
		}

		internal static void _WriteToUGameDBStream(uGameDB.BitStream stream, object value, params object[] codecOptions)
		{
			var rec = (AccountRecord)value;
			stream.Write(rec.name);
			stream.Write(rec.passwordHash);
			stream.Write(rec.id);
			stream.Write(rec.data);
		}

		#endregion

		//-------------------------------------------------------------

		#region Object overrides

		public override string ToString()
		{
			// Leaves the data bytes out and shows null parts as empty text.
			return "Name: " + name + ", password hash: [" + (passwordHash != null ? passwordHash.ToString() : null) + "], ID: " + (id != null ? id.ToString() : null);
		}

		#endregion
	}
}
