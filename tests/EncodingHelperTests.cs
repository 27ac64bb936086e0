/*
 * Tests for EncodingHelper's form encoding. Text is turned into bytes with the given encoding,
 * each byte outside the unreserved set becomes %xx in lower-case hex, and a space becomes +.
 * Name=value pairs are joined with & into either a byte array or a stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garrino.Efir.Communication;
using Xunit;

public class EncodingHelperTests
{
	static readonly Encoding Win1251 = Encoding.GetEncoding(1251);

	[Fact]
	public void UrlEncode_EscapesEncodedBytes()
	{
		// Under code page 1251 the Cyrillic letter is the single byte %e6, while !'()*-._ pass
		// through unchanged.
		Assert.Equal("a+b%26%e6!'()*-._", EncodingHelper.UrlEncode("a b&ж!'()*-._", Win1251));
		// Under UTF-8 the same letter takes two bytes and so two escapes, and + itself is escaped.
		Assert.Equal("%d0%b6%2b", EncodingHelper.UrlEncode("ж+", Encoding.UTF8));
		Assert.Equal(Encoding.ASCII.GetBytes("x%3d"), EncodingHelper.UrlEncodeToBytes("x=", Win1251));
		Assert.Null(EncodingHelper.UrlEncode(null, Win1251));
	}

	[Fact]
	public void EncodeParams_JoinsPairsInOrder()
	{
		var pairs = new[]
		{
			new KeyValuePair<string, string>("a", "x y"),
			new KeyValuePair<string, string>("b", "&"),
			new KeyValuePair<string, string>(null, "skipped"),
			new KeyValuePair<string, string>("имя", null)
		};
		// The pair with a null name writes nothing but keeps its & separator, which gives &&. A
		// null value gives an empty value after =.
		Assert.Equal("a=x+y&b=%26&&%e8%ec%ff=", Encoding.ASCII.GetString(EncodingHelper.EncodeParams(pairs, Win1251)));

		var stream = new MemoryStream();
		EncodingHelper.EncodeParams(new[] { new KeyValuePair<string, string>("k", "я") }, Encoding.UTF8, stream);
		Assert.Equal("k=%d1%8f", Encoding.ASCII.GetString(stream.ToArray()));
	}
}
