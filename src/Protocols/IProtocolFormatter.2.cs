/*
 * Packet types and the contract for a protocol formatter.
 */
using System.Collections.Generic;
using Garrino.Efir.Communication;
using System;
using System.Text;

namespace Garrino.Efir.Communication.Protocols
{
	public enum EfirPacketType { Unknown, Raw, Zipped }

	public interface IProtocolFormatter
	{
		Int32 PacketDataLen { get; }
		EfirPacketType PacketType { get; }
		Encoding Encoding { get; }
		string ObjectToString(object val);
		/// <summary>
		/// Builds a packet for a window number from sections or from already formatted bytes, with
		/// an optional compression flag.
		/// </summary>
		Byte[] FormatPacket(UInt32 windowNumber, IList<IDataSectionResult> sections, Boolean enableComress);
		byte[] FormatPacket(UInt32 windowNumber, byte[] formattedSections, Boolean enableComress);
		void Close();
		/// <summary>
		/// Parses sections from a buffer and returns a UInt32. It reports the closing cause and any
		/// unrecognised bytes through out parameters.
		/// </summary>
		UInt32 ParseFirstPacket(BinProtocolBuffer buff,
		  IList<DataSection> parsedSections, out ClosingCause sessionClosingCause, out byte[] unrecognizedPart);
	}
}
