using System;
using System.Security.Cryptography;
using Lidgren.Network;

namespace uLobby
{
	internal static class SymmetricEncryption
	{
		/// <summary>
		/// The AES key sizes in bits.
		/// </summary>
		public static bool IsValidKeySize(int bits)
		{
			return bits == 128 || bits == 192 || bits == 256;
		}

		public static byte[] Encrypt(SymmetricKey key, byte[] data)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = key.key;
				return aes.EncryptCbc(data, key.iv);
			}
		}

		public static byte[] Decrypt(SymmetricKey key, byte[] data)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = key.key;
				return aes.DecryptCbc(data, key.iv);
			}
		}
	}

	/// <summary>
	/// The encryption of one connection. The lobby's layer holds its private key, a client's the
	/// lobby's public key. While enabling, the lobby's request goes out plain and the client's
	/// response, which carries the symmetric key, goes out encrypted with the public key; once
	/// enabled both sides use the symmetric key; while disabling the lobby sends plain and still
	/// decrypts. An encrypted buffer starts with Message.ENCRYPTED_SIGNATURE.
	/// </summary>
	internal class SecurityLayer
	{
		readonly PrivateKey _privateKey;
		readonly PublicKey _publicKey;
		SymmetricKey _symmetricKey;

		public LobbySecurityStatus status { get; private set; }

		public SecurityLayer(PrivateKey privateKey)
		{
			_privateKey = privateKey;
			_publicKey = privateKey.publicKey;
			status = LobbySecurityStatus.Enabling;
		}

		public SecurityLayer(PublicKey publicKey)
		{
			_publicKey = publicKey;
			status = LobbySecurityStatus.Enabling;
		}

		public PublicKey GetPublicKey()
		{
			return _publicKey;
		}

		public void Enable(SymmetricKey symmetricKey)
		{
			_symmetricKey = symmetricKey;
			status = LobbySecurityStatus.Enabled;
		}

		public void BeginDisabling()
		{
			status = LobbySecurityStatus.Disabling;
		}

		public static bool IsEncrypted(NetBuffer buffer)
		{
			return buffer._length > buffer._position && buffer._data[buffer._position] == Message.ENCRYPTED_SIGNATURE;
		}

		public bool ServerEncrypt(ref NetBuffer buffer)
		{
			return status != LobbySecurityStatus.Enabled || _Encrypt(ref buffer, data => SymmetricEncryption.Encrypt(_symmetricKey, data));
		}

		public bool ServerDecrypt(ref NetBuffer buffer)
		{
			if (status == LobbySecurityStatus.Enabling)
			{
				using (var rsa = RSA.Create(_privateKey._ToParameters()))
					return _Decrypt(ref buffer, data => rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA1));
			}
			return _Decrypt(ref buffer, data => SymmetricEncryption.Decrypt(_symmetricKey, data));
		}

		public bool ClientEncrypt(ref NetBuffer buffer)
		{
			if (status == LobbySecurityStatus.Enabling)
			{
				using (var rsa = RSA.Create(_publicKey._ToParameters()))
					return _Encrypt(ref buffer, data => rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1));
			}
			return _Encrypt(ref buffer, data => SymmetricEncryption.Encrypt(_symmetricKey, data));
		}

		public bool ClientDecrypt(ref NetBuffer buffer)
		{
			return status == LobbySecurityStatus.Enabled && _Decrypt(ref buffer, data => SymmetricEncryption.Decrypt(_symmetricKey, data));
		}

		static bool _Encrypt(ref NetBuffer buffer, Func<byte[], byte[]> encrypt)
		{
			try
			{
				buffer = NetBuffer.FromData(Utility.ConcatenateArrays(new[] { Message.ENCRYPTED_SIGNATURE }, encrypt(buffer._ToArray())));
				return true;
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		static bool _Decrypt(ref NetBuffer buffer, Func<byte[], byte[]> decrypt)
		{
			try
			{
				var data = buffer._ToArray();
				buffer = NetBuffer.FromData(decrypt(new ArraySegment<byte>(data, buffer._position + 1, data.Length - buffer._position - 1).ToArray()));
				return true;
			}
			catch (CryptographicException)
			{
				return false;
			}
		}
	}
}
