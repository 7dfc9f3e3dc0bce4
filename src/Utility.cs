using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace uLobby
{
	internal static class Utility
	{
		/// <summary>
		/// The values written in order to a uLink stream; Account.data and ServerInfo.data read
		/// them back.
		/// </summary>
		public static byte[] GetDataBytes(object[] data)
		{
			var stream = new uLink.BitStream(true);
			foreach (object value in data)
				stream.Write(value);
			return stream._data;
		}

		public static string DataToString(byte[] data)
		{
			return data == null ? "null" : "[" + BitConverter.ToString(data) + "]";
		}

		/// <summary>
		/// For example, 1 gives "1 system" and 3 gives "3 systems".
		/// </summary>
		public static string Quantify(this int count, string noun)
		{
			return count + " " + noun + (count == 1 ? "" : "s");
		}

		public static UnityEngine.Coroutine StartCoroutine(IEnumerator routine)
		{
			return InternalHelper.Instance.StartCoroutine(routine);
		}

		/// <summary>
		/// Random bytes written as hexadecimal text.
		/// </summary>
		public static string GetRandomIdentifier(int byteCount)
		{
			return Convert.ToHexString(RandomNumberGenerator.GetBytes(byteCount));
		}

		public static T[] ConcatenateArrays<T>(T[] first, T[] second)
		{
			return first.Concat(second).ToArray();
		}

		public static string ListToString<T>(this IEnumerable<T> list)
		{
			return "[" + string.Join(", ", list) + "]";
		}
	}
}
