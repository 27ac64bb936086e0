/*
 * Lists the supported protocols and exposes a settable protocol formatter.
 */
namespace Garrino.Efir.Communication.Protocols
{
	public enum Protocol { Efir5Binary }

	public interface IProtocolProvider
	{
		IProtocolFormatter Formatter { get; set; }
	}
}
