/*
 * Byte-array comparison and whitespace-tolerant Base64 decoding for keys.
 */
using System;
using System.Text;

namespace uLobby
{
	internal static class KeyUtility
	{
		public static bool IsEqual(byte[] a, byte[] b)
		{
			// Arrays of different lengths are unequal without comparing any bytes.
			if (a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		public static byte[] GetBytes(string base64)
		{
			var sb = new StringBuilder();
			// Strips all whitespace so that wrapped or indented Base64 text decodes; other invalid
			// characters make FromBase64String throw.
			foreach (char c in base64)
				if (!Char.IsWhiteSpace(c))
					sb.Append(c);
			return Convert.FromBase64String(sb.ToString());
		}
	}
}
