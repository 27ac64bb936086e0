/*
 * Builds URL form-style text. Each key and value is turned into bytes with a caller-chosen
 * encoding and then percent-escaped byte by byte. Pairs are written as key=value joined by &,
 * either to a stream or into a new byte array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Garrino.Efir.Communication
{
public static class EncodingHelper
	{
		public static byte[] EncodeParams(IEnumerable<KeyValuePair<string, string>> parmColl, Encoding enc) {
			MemoryStream outputStream = new MemoryStream();
			EncodeParams(parmColl, enc, outputStream);
			return outputStream.ToArray();
		}

		public static void EncodeParams(IEnumerable<KeyValuePair<string, string>> parmColl, Encoding enc, Stream stmOut) {
			bool first = true;
			byte[] separatorBytes = enc.GetBytes("&");
			byte[] equalsBytes = enc.GetBytes("=");
			byte[] bKey;

			foreach (var param in parmColl) {
				if (!first)
					stmOut.Write(separatorBytes, 0, separatorBytes.Length);
				else
					first = false;

				// A null key writes neither the key nor '=', while a null value still leaves
				// 'key=' in the output.
				bKey = UrlEncodeToBytes(param.Key, enc);
				if (bKey != null) {
					stmOut.Write(bKey, 0, bKey.Length);
					stmOut.Write(equalsBytes, 0, equalsBytes.Length);

					var bValue = UrlEncodeToBytes(param.Value, enc);
					if (bValue != null)
						stmOut.Write(bValue, 0, bValue.Length);
				}
			}
		}

		public static  string UrlEncode(string str, System.Text.Encoding e) {
			if (str == null)
				return null;
			// The escaped bytes are plain ASCII, so decoding them as ASCII loses nothing.
			return Encoding.ASCII.GetString(UrlEncodeToBytes(str, e));
		}

		public static byte[] UrlEncodeToBytes(string str, Encoding e) {
			if (str == null)
				return null;

			byte[] bytes = e.GetBytes(str);
			return UrlEncodeBytesToBytesInternal(bytes, 0, bytes.Length, false);
		}

		/// <summary>
		/// Counts spaces and unsafe bytes first so the output is sized exactly, with each unsafe
		/// byte growing by two. For example "a b/" becomes "a+b%2f", with lowercase hex. With
		/// nothing to escape and alwaysCreateReturnValue false, the input array itself is returned.
		/// </summary>
		public static byte[] UrlEncodeBytesToBytesInternal(byte[] bytes, int offset, int count, bool alwaysCreateReturnValue) {
			int cSpaces = 0;
			int cUnsafe = 0;

			// count them first
			for (int i = 0; i < count; i++) {
				// Each byte is read as a char in the 0–255 range, so every byte above 0x7F,
				// including each byte of a multi-byte character, fails IsSafe and is escaped.
				char ch = (char)bytes[offset + i];

				if (ch == ' ')
					cSpaces++;
				else if (!IsSafe(ch))
					cUnsafe++;
			}

			// nothing to expand?
			if (!alwaysCreateReturnValue && cSpaces == 0 && cUnsafe == 0)
				return bytes;

			// expand not 'safe' characters into %XX, spaces to +s
			byte[] expandedBytes = new byte[count + cUnsafe * 2];
			int pos = 0;

			for (int i = 0; i < count; i++) {
				byte b = bytes[offset + i];
				char ch = (char)b;

				if (IsSafe(ch)) {
					expandedBytes[pos++] = b;
				} else if (ch == ' ') {
					expandedBytes[pos++] = (byte)'+';
				} else {
					expandedBytes[pos++] = (byte)'%';
					expandedBytes[pos++] = (byte)IntToHex((b >> 4) & 0xf);
					expandedBytes[pos++] = (byte)IntToHex(b & 0x0f);
				}
			}

			return expandedBytes;
		}

		static char IntToHex(int n) {
			if (n <= 9)
				return (char)(n + (int)'0');
			else
				return (char)(n - 10 + (int)'a');
		}

		private static bool IsSafe(char ch) {
			if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9')
				return true;

			switch (ch) {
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

	}
}
