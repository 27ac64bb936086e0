/*
 * Kinds of packet body, written in the last header field; Zipped means a gzip body.
 */
namespace Garrino.Efir.Communication.Protocols
{
    public enum EfirPacketType
    {
        Unknown = 0,
        Raw = 1,
        Zipped = 2
    } // EfirPacketType
}
