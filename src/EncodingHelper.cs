/*
 * Form-encodes name/value pairs for an application/x-www-form-urlencoded body, into a caller's
 * stream or into a new array. Each string is converted with the given encoding and then escaped
 * byte by byte: letters, digits and !'()*-._ pass through, a space becomes '+', and any other byte
 * becomes '%' followed by two lowercase hex digits.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garrino.Efir.Communication
{
	public static class EncodingHelper
	{
		/// <summary>
		/// Writes pairs in enumeration order, with '&amp;' before each pair after the first; (a, "x
		/// y") then (b, "&amp;") gives a=x+y&amp;b=%26. A null name writes neither name nor value,
		/// and a null value leaves just "name=".
		/// </summary>
		public static void EncodeParams(IEnumerable<KeyValuePair<string, string>> parmColl, Encoding enc, Stream stmOut)
		{
			bool flag = true;
			byte[] bytes = enc.GetBytes("&");
			byte[] bytes2 = enc.GetBytes("=");
			foreach (KeyValuePair<string, string> current in parmColl)
			{
				if (!flag)
				{
					stmOut.Write(bytes, 0, bytes.Length);
				}
				else
				{
					flag = false;
				}
				byte[] array = EncodingHelper.UrlEncodeToBytes(current.Key, enc);
				if (array != null)
				{
					stmOut.Write(array, 0, array.Length);
					stmOut.Write(bytes2, 0, bytes2.Length);
					array = EncodingHelper.UrlEncodeToBytes(current.Value, enc);
					if (array != null)
					{
						stmOut.Write(array, 0, array.Length);
					}
				}
			}
		}

		public static byte[] EncodeParams(IEnumerable<KeyValuePair<string, string>> parmColl, Encoding enc)
		{
			MemoryStream memoryStream = new MemoryStream();
			EncodingHelper.EncodeParams(parmColl, enc, memoryStream);
			return memoryStream.ToArray();
		}

		public static string UrlEncode(string str, Encoding e)
		{
			if (str == null)
			{
				return null;
			}
			// The escaped bytes are pure ASCII, so decoding them as ASCII gives the escaped text.
			return Encoding.ASCII.GetString(EncodingHelper.UrlEncodeToBytes(str, e));
		}

		public static byte[] UrlEncodeToBytes(string str, Encoding e)
		{
			if (str == null)
			{
				return null;
			}
			byte[] bytes = e.GetBytes(str);
			return EncodingHelper.UrlEncodeBytesToBytesInternal(bytes, 0, bytes.Length, false);
		}

		private static char IntToHex(int n)
		{
			if (n <= 9)
			{
				return (char)(n + 48);
			}
			return (char)(n - 10 + 97);
		}

		private static bool IsSafe(char ch)
		{
			if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
			{
				return true;
			}
			switch (ch)
			{
			case '!':
			case '\'':
			case '(':
			case ')':
			case '*':
			case '-':
			case '.':
			case '_':
				return true;
			}
			return false;
		}

		/// <summary>
		/// First counts spaces and other unsafe bytes so the output can be sized exactly: a space
		/// stays one byte ('+'), and any other unsafe byte grows to three. When there is nothing to
		/// escape and alwaysCreateReturnValue is false, the input array itself is returned, not a
		/// copy.
		/// </summary>
		public static byte[] UrlEncodeBytesToBytesInternal(byte[] bytes, int offset, int count, bool alwaysCreateReturnValue)
		{
			int num = 0;
			int num2 = 0;
			for (int i = 0; i < count; i++)
			{
				char c = (char)bytes[offset + i];
				if (c == ' ')
				{
					num++;
				}
				else
				{
					if (!EncodingHelper.IsSafe(c))
					{
						num2++;
					}
				}
			}
			if (!alwaysCreateReturnValue && num == 0 && num2 == 0)
			{
				return bytes;
			}
			byte[] array = new byte[count + num2 * 2];
			int num3 = 0;
			for (int j = 0; j < count; j++)
			{
				byte b = bytes[offset + j];
				char c2 = (char)b;
				if (EncodingHelper.IsSafe(c2))
				{
					array[num3++] = b;
				}
				else
				{
					if (c2 == ' ')
					{
						array[num3++] = 43;
					}
					else
					{
						array[num3++] = 37;
						array[num3++] = (byte)EncodingHelper.IntToHex(b >> 4 & 15);
						array[num3++] = (byte)EncodingHelper.IntToHex((int)(b & 15));
					}
				}
			}
			return array;
		}
	}
}
