/*
 * Declares how data sections become packet bytes and how one packet at a time is pulled from a
 * BinProtocolBuffer, giving the window number, parsed sections, closing cause and rejected bytes,
 * and exposing the last header's body length and type.
 */
using System.Collections.Generic;
using System.Text;

namespace Garrino.Efir.Communication.Protocols
{
    public interface IProtocolFormatter
    {
        int PacketDataLen
        {
            get;
        }

        EfirPacketType PacketType
        {
            get;
        }

        Encoding Encoding
        {
            get;
        }

        string ObjectToString(object val);

        byte[] FormatPacket(uint windowNumber, IList<IDataSectionResult> sections, bool enableComress);
        byte[] FormatPacket(uint windowNumber, byte[] formattedSections, bool enableComress);

        void Close();

        uint ParseFirstPacket(BinProtocolBuffer buff, IList<DataSection> parsedSections, out ClosingCause sessionClosingCause, out byte[] unrecognizedPart);
    } // IProtocolFormatter
}
