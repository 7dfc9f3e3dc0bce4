using System;

namespace uLobby
{
	/// <summary>
	/// A hashed connection password. The empty string gives the empty hash, which turns the
	/// password check off.
	/// </summary>
	internal class Password
	{
		public static readonly Password empty = new Password("");

		public readonly byte[] hash;

		public Password(string password)
		{
			hash = String.IsNullOrEmpty(password) ? new byte[0] : SaltedPasswordHash.GeneratePasswordHash(password);
		}

		/// <summary>
		/// A hash as received, e.g. in a connection's hail data.
		/// </summary>
		public Password(byte[] hash)
		{
			this.hash = hash;
		}

		public bool isEmpty
		{
			get { return hash.Length == 0; }
		}

		public override bool Equals(object other)
		{
			var password = other as Password;
			return password != null && KeyUtility.IsEqual(hash, password.hash);
		}

		public override int GetHashCode()
		{
			return hash.Length;
		}
	}
}
