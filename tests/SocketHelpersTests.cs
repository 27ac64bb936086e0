/*
 * Tests for SocketHelpers on a real loopback connection. One checks that keep-alive gets switched
 * on for a connected socket, the other that a SocketError code maps to the system's text.
 */
using System.Net;
using System.Net.Sockets;
using Garrino.Efir.Communication;
using Xunit;

public class SocketHelpersTests
{
	[Fact]
	public void SetKeepAliveOptions_TurnsKeepAliveOnForAConnectedSocket()
	{
		// Port 0 lets the system pick a free port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		try
		{
			using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				sock.Connect(listener.LocalEndpoint);
				SocketHelpers.SetKeepAliveOptions(sock, true, 5000, 1000);
				// Only on or off is checked here. The times 5000 and 1000 are not read back.
				Assert.NotEqual(0, (int)sock.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive));
			}
		}
		finally
		{
			listener.Stop();
		}
	}

	[Fact]
	public void GetErrorDescription_GivesTheSystemText()
	{
		Assert.Contains("refused", SocketHelpers.GetErrorDescription(SocketError.ConnectionRefused).ToLowerInvariant());
	}
}
