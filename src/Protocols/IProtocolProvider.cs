/*
 * Names the supported wire protocol and gives access to a replaceable packet formatter.
 */
namespace Garrino.Efir.Communication.Protocols
{
    public enum Protocol
    {
        Efir5Binary
    } // Protocol

    public interface IProtocolProvider
    {
        IProtocolFormatter Formatter { get; set; }
    } // IProtocolProvider
}
