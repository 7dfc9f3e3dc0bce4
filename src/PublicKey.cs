/*
 * Holds RSA public and private keys as byte arrays built by KeyUtility.GetBytes from strings, and
 * gives them to .NET cryptography as RSAParameters. Both key types compare by content through
 * KeyUtility.IsEqual. A private key builds its public key from its own modulus and exponent, so
 * the two agree under Equals and GetHashCode. Public keys are written to and read from uLink
 * streams as the modulus followed by the exponent.
 */
using System;
using System.Security.Cryptography;

using uLink;

namespace uLobby
{
	/// <summary>
	/// An RSA public key, made from its base64 modulus and exponent.
	/// </summary>
	public class PublicKey
	{
		internal readonly byte[] modulus;
		internal readonly byte[] exponent;

		public PublicKey(string modulus, string exponent)
			: this(KeyUtility.GetBytes(modulus), KeyUtility.GetBytes(exponent))
		{
		}

		internal PublicKey(byte[] modulus, byte[] exponent)
		{
			// The arrays are kept, not copied, so the publicKey of a PrivateKey shares that key's
			// arrays.
			this.modulus = modulus;
			this.exponent = exponent;
		}

		internal RSAParameters _ToParameters()
		{
			return new RSAParameters { Modulus = modulus, Exponent = exponent };
		}

		public override bool Equals(object other)
		{
			var key = other as PublicKey;
			return key != null && KeyUtility.IsEqual(modulus, key.modulus) && KeyUtility.IsEqual(exponent, key.exponent);
		}

		public override int GetHashCode()
		{
			// Only the modulus feeds the hash. This agrees with Equals because keys that are equal
			// always have equal moduli.
			return Convert.ToBase64String(modulus).GetHashCode();
		}

		internal static void _WriteToULinkStream(BitStream stream, object value, params object[] codecOptions)
		{
			var key = (PublicKey)value;
			stream.Write<byte[]>(key.modulus);
			stream.Write<byte[]>(key.exponent);
		}

		internal static object _ReadFromULinkStream(BitStream stream, params object[] codecOptions)
		{
			// C# evaluates arguments left to right, so the first read gives the modulus, matching
			// the write order above.
			return new PublicKey(stream.Read<byte[]>(), stream.Read<byte[]>());
		}
	}

	/// <summary>
	/// An RSA private key, made from the base64 parts of the key.
	/// </summary>
	public class PrivateKey
	{
		readonly RSAParameters _parameters;

		public PrivateKey(string modulus, string exponent, string p, string q, string dp, string dq, string inverseQ, string d)
		{
			_parameters = new RSAParameters
			{
				Modulus = KeyUtility.GetBytes(modulus),
				Exponent = KeyUtility.GetBytes(exponent),
				P = KeyUtility.GetBytes(p),
				Q = KeyUtility.GetBytes(q),
				DP = KeyUtility.GetBytes(dp),
				DQ = KeyUtility.GetBytes(dq),
				InverseQ = KeyUtility.GetBytes(inverseQ),
				D = KeyUtility.GetBytes(d)
			};
		}

		/// <summary>
		/// The public key that goes with this private key.
		/// </summary>
		public PublicKey publicKey
		{
			get { return new PublicKey(_parameters.Modulus, _parameters.Exponent); }
		}

		internal RSAParameters _ToParameters()
		{
			return _parameters;
		}

		public override bool Equals(object other)
		{
			var key = other as PrivateKey;
			// Only the modulus, the exponent and D are compared. P, Q, DP, DQ and InverseQ are
			// left out of equality.
			return key != null && publicKey.Equals(key.publicKey) && KeyUtility.IsEqual(_parameters.D, key._parameters.D);
		}

		public override int GetHashCode()
		{
			return publicKey.GetHashCode();
		}
	}
}
