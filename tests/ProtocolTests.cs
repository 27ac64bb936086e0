/*
 * Tests for the binary protocol layer. BinV5ProtocolFormatter writes packets as a hex header
 * followed by zero-terminated section data, and parses them back out of a BinProtocolBuffer. The
 * buffer finds, cuts and removes zero-terminated items, and grows up to a limit. FeedBuffer stands
 * in for a socket reader: it copies bytes into the free space and records what the buffer reports.
 * Parse takes the first complete packet off a buffer and asserts that there is no closing cause,
 * so calling it again reads the next packet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Garrino.Efir.Communication;
using Garrino.Efir.Communication.Protocols;
using Xunit;
using BinProtocolBuffer = Garrino.Efir.Communication.Protocols.BinProtocolBuffer;

public class ProtocolTests
{
	static readonly Encoding Enc = Encoding.GetEncoding(1251);

	/// <summary>Buffer that takes bytes as a socket reader would and records what it reports.</summary>
	class FeedBuffer : BinProtocolBuffer
	{
		/// <summary>
		/// The length the buffer last reported growing to.
		/// </summary>
		public int IncreasedTo;
		/// <summary>
		/// Whether a synchronization request was already set when the overrun was reported.
		/// </summary>
		public bool OverrunSeenSync;

		public FeedBuffer(int size, int threshold, int max) : base(size, threshold, max, "test") { }

		/// <summary>
		/// The order matters. RequestSpace comes first so the buffer can grow or drop data, the
		/// copy goes to EmptyBufferIndex, and ShrinkBuffer then moves that index past the new
		/// bytes.
		/// </summary>
		public void Feed(byte[] data)
		{
			RequestSpace();
			System.Buffer.BlockCopy(data, 0, Buffer, EmptyBufferIndex, data.Length);
			ShrinkBuffer(data.Length);
		}

		protected override void ReportBufferIncreased(int length) { IncreasedTo = length; }
		protected override void ReportBufferOverrun() { OverrunSeenSync = IsSynchronizationRequested; }
	}

	/// <summary>
	/// Expects an even number of arguments, alternating name and value.
	/// </summary>
	static DataSection Section(string name, params string[] nameValues)
	{
		var ds = new DataSection(name);
		for (var i = 0; i < nameValues.Length; i += 2) ds.AddParameter(nameValues[i], nameValues[i + 1]);
		return ds;
	}

	static List<DataSection> Parse(BinV5ProtocolFormatter f, BinProtocolBuffer buff, out uint window)
	{
		var parsed = new List<DataSection>();
		ClosingCause cause;
		byte[] rest;
		// The return value is the packet's window number.
		window = f.ParseFirstPacket(buff, parsed, out cause, out rest);
		Assert.Equal(ClosingCause.NotSpecified, cause);
		return parsed;
	}

	[Fact]
	public void FormatPacket_WritesHeaderAndSections_AndZipsLargeBodies()
	{
		// The header holds the window 1A, the body length and the type, in hex and separated by
		// semicolons. The body is 9 bytes: 0x03, S, space, 2, zero, k, zero, в (one byte in 1251)
		// and zero.
		var packet = BinV5ProtocolFormatter.FormatPacket(0x1A, new List<IDataSectionResult> { Section("S", "k", "в") }, true);
		Assert.Equal("\x02" + "1A;9;1\0\x03S 2\0k\0в\0", Enc.GetString(packet));

		// A byte body is written as it is, so "abc" gives length 3.
		Assert.Equal("\x02" + "2;3;1\0abc", Enc.GetString(BinV5ProtocolFormatter.FormatPacket(2, Enc.GetBytes("abc"), true)));

		// A 201-byte body with zipping allowed is compressed. The type field becomes 2, and the
		// length field counts the bytes after the header's zero.
		var big = BinV5ProtocolFormatter.FormatPacket(3, Enc.GetBytes(new string('x', 201)), true);
		var headerEnd = Array.IndexOf(big, (byte)0);
		var header = Enc.GetString(big, 0, headerEnd).Split(';');
		Assert.Equal("2", header[2]); // EfirPacketType.Zipped
		Assert.Equal(big.Length - headerEnd - 1, int.Parse(header[1], NumberStyles.HexNumber));
		// With zipping off, the same body stays plain with length C9, which is 201. At 200 bytes
		// (C8) it stays plain even with zipping on, so compression starts above 200 bytes.
		Assert.StartsWith("\x02" + "3;C9;1\0", Enc.GetString(BinV5ProtocolFormatter.FormatPacket(3, Enc.GetBytes(new string('x', 201)), false)));
		Assert.StartsWith("\x02" + "3;C8;1\0", Enc.GetString(BinV5ProtocolFormatter.FormatPacket(3, Enc.GetBytes(new string('x', 200)), true)));
	}

	[Fact]
	public void ParseFirstPacket_ReadsBackFormattedSections()
	{
		var f = new BinV5ProtocolFormatter();
		var packet = BinV5ProtocolFormatter.FormatPacket(7, new List<IDataSectionResult> { Section("Params", "b", "2", "a", "Привет"), Section("Empty") }, false);
		var buff = new BinProtocolBuffer(packet, "in");

		uint window;
		var parsed = Parse(f, buff, out window);

		Assert.Equal(7u, window);
		Assert.Equal(new[] { "Params", "Empty" }, parsed.Select(s => s.Name));
		Assert.Equal(2, parsed[0].ColumnsCount);
		Assert.Equal(7u, parsed[0].WindowNumber);
		Assert.Equal("Привет", parsed[0]["a"]);
		// Values keep the insertion order b, a, unlike the name lookup, which uses the sorted map.
		Assert.Equal(new[] { "b", "2", "a", "Привет" }, parsed[0].Values);
		Assert.True(parsed[1].IsEmpty);
		// Bytes that have been parsed are removed from the front of the buffer, so the index is
		// back to 0.
		Assert.Equal(0, buff.EmptyBufferIndex);
	}

	[Fact]
	public void ParseFirstPacket_HandlesZippedTwoPacketsAndPartialData()
	{
		var f = new BinV5ProtocolFormatter();
		var table = new DataSection("T");
		// One row of 100 columns gives a body large enough to be zipped.
		for (var i = 0; i < 100; i++) table.AddData("value" + i);
		var zipped = BinV5ProtocolFormatter.FormatPacket(1, new List<IDataSectionResult> { table }, true);
		var small = BinV5ProtocolFormatter.FormatPacket(2, new List<IDataSectionResult> { Section("P", "n", "v") }, true);

		var buff = new FeedBuffer(4096, 10, 8192);
		// Both packets arrive in one feed. The first Parse takes only the zipped packet, and the
		// small packet's bytes stay in the buffer.
		buff.Feed(zipped.Concat(small).ToArray());
		uint window;
		var parsed = Parse(f, buff, out window);
		Assert.Equal(EfirPacketType.Zipped, f.PacketType);
		Assert.Equal(1u, window);
		Assert.Equal(100, parsed.Single().ColumnsCount);
		Assert.Equal(table.Values, parsed[0].Values);
		Assert.Equal(small.Length, buff.EmptyBufferIndex);

		parsed = Parse(f, buff, out window);
		Assert.Equal(2u, window);
		Assert.Equal("v", parsed.Single()["n"]);

		// Only part of the body has arrived: nothing is parsed or taken off until the rest comes.
		buff.Feed(small.Take(small.Length - 3).ToArray());
		Assert.Empty(Parse(f, buff, out window));
		Assert.Equal(small.Length - 3, buff.EmptyBufferIndex);
		buff.Feed(small.Skip(small.Length - 3).ToArray());
		// Once the last 3 bytes arrive, the packet parses and the buffer is empty again.
		Assert.Equal("P", Parse(f, buff, out window).Single().Name);
		Assert.Equal(0, buff.EmptyBufferIndex);
	}

	[Fact]
	public void ParseFirstPacket_ReportsBadHeaderAndMissingSeparator()
	{
		var f = new BinV5ProtocolFormatter();
		var parsed = new List<DataSection>();
		ClosingCause cause;
		byte[] rest;

		// A first byte other than 0x02 gives a bad header, and rest holds the header bytes up to
		// and including its zero.
		f.ParseFirstPacket(new BinProtocolBuffer(Enc.GetBytes("\x05" + "1;2;1\0ab"), "in"), parsed, out cause, out rest);
		Assert.Equal(ClosingCause.BadCommandHeader, cause);
		Assert.Equal("\x05" + "1;2;1\0", Enc.GetString(rest));

		// Two header fields instead of three are also a bad header.
		f.ParseFirstPacket(new BinProtocolBuffer(Enc.GetBytes("\x02" + "1;2\0ab"), "in"), parsed, out cause, out rest);
		Assert.Equal(ClosingCause.BadCommandHeader, cause);

		// Fields that are no hex number or packet type are a bad header too.
		foreach (var header in new[] { "\x02" + "zz;2;1\0", "\x02" + "1;zz;1\0", "\x02" + "1;2;Big\0" })
		{
			f.ParseFirstPacket(new BinProtocolBuffer(Enc.GetBytes(header + "ab"), "in"), parsed, out cause, out rest);
			Assert.Equal(ClosingCause.BadCommandHeader, cause);
			Assert.Equal(header, Enc.GetString(rest));
		}

		// Thirty-one bytes without a zero can no longer be a header, so the packet is illegal and
		// rest is null.
		f.ParseFirstPacket(new BinProtocolBuffer(Enc.GetBytes(new string('1', 31)), "in"), parsed, out cause, out rest);
		Assert.Equal(ClosingCause.IllegalCommandPacket, cause);
		Assert.Null(rest);

		// Thirty bytes may still be an unfinished header.
		f.ParseFirstPacket(new BinProtocolBuffer(Enc.GetBytes(new string('1', 30)), "in"), parsed, out cause, out rest);
		Assert.Equal(ClosingCause.NotSpecified, cause);
		Assert.Empty(parsed);
	}

	[Fact]
	public void ObjectToString_GivesEmptyForNullAndPointForFractions()
	{
		var f = new BinV5ProtocolFormatter();
		var culture = Thread.CurrentThread.CurrentCulture;
		// The ru-RU culture uses a comma as its decimal separator, and the checks show that
		// numbers still get a point. The finally block puts the thread's culture back.
		Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
		try
		{
			Assert.Equal("", f.ObjectToString(null));
			Assert.Equal("", f.ObjectToString(DBNull.Value));
			Assert.Equal("1.5", f.ObjectToString(1.5m));
			Assert.Equal("2.25", f.ObjectToString(2.25f));
			Assert.Equal("0.125", f.ObjectToString(0.125d));
			// Strings pass through unchanged, comma included.
			Assert.Equal("1,5", f.ObjectToString("1,5"));
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void BinProtocolBuffer_FindsCutsAndRemovesItems()
	{
		// The search starts at index 3 and finds the zero after CD at index 5.
		var buff = new BinProtocolBuffer(Enc.GetBytes("AB\0CD\0E"), "in");
		Assert.Equal(5, buff.GetSeparatorIndex(3));
		// The item is cut together with its zero, so 7 − 3 leaves EmptyBufferIndex at 4.
		Assert.Equal("AB", Enc.GetString(buff.CutFirstItem()));
		Assert.Equal(4, buff.EmptyBufferIndex);
		Assert.Equal("CD", Enc.GetString(buff.CutFirstItem()));
		Assert.Null(buff.CutFirstItem()); // "E" has no terminator yet
		// -1 means there is no zero in the remaining data.
		Assert.Equal(-1, buff.GetSeparatorIndex(0));
		Assert.Equal(1, buff.EmptyBufferIndex);

		buff = new BinProtocolBuffer(Enc.GetBytes("abcdef"), "in");
		buff.RemoveBufferData(2);
		Assert.Equal("cdef", Enc.GetString(buff.Buffer, 0, buff.EmptyBufferIndex));
		// Removing more bytes than the buffer holds just empties it.
		buff.RemoveBufferData(10);
		Assert.Equal(0, buff.EmptyBufferIndex);
		Assert.Null(buff.CutFirstItem());

		buff = new BinProtocolBuffer(Enc.GetBytes("x\0"), "in");
		// Resetting drops the held data, so even the complete item x is gone.
		buff.ResetBuffer();
		Assert.Null(buff.CutFirstItem());
	}

	[Fact]
	public void BaseNamespaceBuffer_CutsAndRemovesItems()
	{
		// The class of the same name in the parent namespace cuts and removes items the same way.
		// After AB is cut, removing 1 byte from CD leaves D.
		var buff = new Garrino.Efir.Communication.BinProtocolBuffer(Enc.GetBytes("AB\0CD"), "in");
		Assert.Equal("AB", Enc.GetString(buff.CutFirstItem()));
		Assert.Null(buff.CutFirstItem());
		buff.RemoveBufferData(1);
		Assert.Equal("D", Enc.GetString(buff.Buffer, 0, buff.EmptyBufferIndex));
		Assert.Equal(-1, buff.GetSeparatorIndex(0));
	}

	[Fact]
	public void BinProtocolBuffer_GrowsThenDropsDataPastTheLimit()
	{
		// Starts at 100 bytes with a limit of 200.
		var buff = new FeedBuffer(100, 10, 200);
		buff.Feed(new byte[95]);
		buff.Feed(new byte[1]); // 5 bytes free, under a tenth: grows by one step
		Assert.Equal(200, buff.IncreasedTo);
		Assert.Equal(200, buff.Buffer.Length);

		// With 96 of 200 bytes used, 95 more makes 191 and leaves 9 free, which is again under a
		// tenth.
		buff.Feed(new byte[95]);
		buff.Feed(new byte[1]); // another step would pass 200: everything is dropped
		// The overrun is reported after the synchronization request is set. After the drop, only
		// the single byte fed last remains.
		Assert.True(buff.OverrunSeenSync);
		Assert.True(buff.IsSynchronizationRequested);
		Assert.Equal(1, buff.EmptyBufferIndex);
	}
}
