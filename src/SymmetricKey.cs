/*
 * Holds a symmetric key and its IV, compares them by content, makes random ones and serializes
 * them on uLink streams. Two instances are equal when both byte arrays match byte for byte, and
 * the hash is built from the Base64 text of both arrays, so it agrees with Equals.
 */
using System.Text;

using uLink;

namespace uLobby
{
	/// <exclude/>
	internal class SymmetricKey
	{
		public readonly byte[] key;
		public readonly byte[] iv;

		public const int DEFAULT_KEY_BITS = 128;

		public SymmetricKey(byte[] key, byte[] iv)
		{
			this.key = key;
			this.iv = iv;
		}

		public override bool Equals(object other)
		{
			if (other == null || !(other is SymmetricKey))
				return false;
			SymmetricKey key = other as SymmetricKey;
			if (!KeyUtility.IsEqual(this.key, key.key))
				return false;
			if (!KeyUtility.IsEqual(iv, key.iv))
				return false;
			return true;
		}

		public override int GetHashCode()
		{
			// Combines the two Base64 hashes with the constants 17 and 29, so swapping key and IV
			// usually changes the result.
			return (17 * 29 + System.Convert.ToBase64String(key).GetHashCode()) * 29 + System.Convert.ToBase64String(iv).GetHashCode();
		}

		#region Operations

		public static SymmetricKey Generate()
		{
			return Generate(DEFAULT_KEY_BITS);
		}

		public static SymmetricKey Generate(int bitStrength)
		{
			using (var rnd = System.Security.Cryptography.RandomNumberGenerator.Create())
			{
				// Key length is bitStrength/8 with integer division: 128 gives 16 bytes, and 130
				// also gives 16.
				byte[] key = new byte[bitStrength / 8];
				rnd.GetBytes(key);
				// The IV is always 16 bytes, whatever the key strength.
				byte[] iv = new byte[16];
				rnd.GetBytes(iv);
				return new SymmetricKey(key, iv);
			}
		}

		#endregion

		internal static void _WriteToULinkStream(BitStream stream, object value, params object[] codecOptions)
		{
			var key = (SymmetricKey)value;
			stream.Write<byte[]>(key.key);
			stream.Write<byte[]>(key.iv);
		}

		internal static object _ReadFromULinkStream(BitStream stream, params object[] codecOptions)
		{
			// Arguments are evaluated left to right, so the key is read before the IV, matching
			// the write order.
			return new SymmetricKey(stream.Read<byte[]>(), stream.Read<byte[]>());
		}
	}
}
