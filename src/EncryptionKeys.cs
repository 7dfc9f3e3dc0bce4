/*
 * Registers uLink BitStream codecs for the PublicKey and SymmetricKey types, using each type's own
 * static read and write methods.
 */
using System.Security;

using uLink;

namespace uLobby
{
	/// <exclude/>
	internal class EncryptionKeys
	{
		public static void _RegisterBitStreamCodecs()
		{
			BitStreamCodec.AddAndMakeArray<PublicKey>(
				PublicKey._ReadFromULinkStream, PublicKey._WriteToULinkStream);
			BitStreamCodec.AddAndMakeArray<SymmetricKey>(
				SymmetricKey._ReadFromULinkStream, SymmetricKey._WriteToULinkStream);
		}

	}
}
