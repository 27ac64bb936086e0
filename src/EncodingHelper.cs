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
			bool first = true;
			byte[] separatorBytes = enc.GetBytes("&");
			byte[] equalsBytes = enc.GetBytes("=");
			foreach (KeyValuePair<string, string> param in parmColl)
			{
				if (!first)
				{
					stmOut.Write(separatorBytes, 0, separatorBytes.Length);
				}
				else
				{
					first = false;
				}
				byte[] encoded = UrlEncodeToBytes(param.Key, enc);
				if (encoded != null)
				{
					stmOut.Write(encoded, 0, encoded.Length);
					stmOut.Write(equalsBytes, 0, equalsBytes.Length);
					encoded = UrlEncodeToBytes(param.Value, enc);
					if (encoded != null)
					{
						stmOut.Write(encoded, 0, encoded.Length);
					}
				}
			}
		}

		public static byte[] EncodeParams(IEnumerable<KeyValuePair<string, string>> parmColl, Encoding enc)
		{
			MemoryStream memoryStream = new MemoryStream();
			EncodeParams(parmColl, enc, memoryStream);
			return memoryStream.ToArray();
		}

		public static string UrlEncode(string str, Encoding e)
		{
			if (str == null)
			{
				return null;
			}
			// The escaped bytes are pure ASCII, so decoding them as ASCII gives the escaped text.
			return Encoding.ASCII.GetString(UrlEncodeToBytes(str, e));
		}

		public static byte[] UrlEncodeToBytes(string str, Encoding e)
		{
			if (str == null)
			{
				return null;
			}
			byte[] bytes = e.GetBytes(str);
			return UrlEncodeBytesToBytesInternal(bytes, 0, bytes.Length, false);
		}

		private static char IntToHex(int n)
		{
			if (n <= 9)
			{
				return (char)(n + '0');
			}
			return (char)(n - 10 + 'a');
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
			int cSpaces = 0;
			int cUnsafe = 0;
			for (int i = 0; i < count; i++)
			{
				char ch = (char)bytes[offset + i];
				if (ch == ' ')
				{
					cSpaces++;
				}
				else
				{
					if (!IsSafe(ch))
					{
						cUnsafe++;
					}
				}
			}
			if (!alwaysCreateReturnValue && cSpaces == 0 && cUnsafe == 0)
			{
				return bytes;
			}
			byte[] expandedBytes = new byte[count + cUnsafe * 2];
			int pos = 0;
			for (int j = 0; j < count; j++)
			{
				byte b = bytes[offset + j];
				char ch = (char)b;
				if (IsSafe(ch))
				{
					expandedBytes[pos++] = b;
				}
				else
				{
					if (ch == ' ')
					{
						expandedBytes[pos++] = (byte)'+';
					}
					else
					{
						expandedBytes[pos++] = (byte)'%';
						expandedBytes[pos++] = (byte)IntToHex(b >> 4 & 15);
						expandedBytes[pos++] = (byte)IntToHex(b & 15);
					}
				}
			}
			return expandedBytes;
		}
	}
}
