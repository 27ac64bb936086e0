/*
 * Socket utilities: one turns on TCP keep-alive with explicit timing through the KeepAliveValues
 * control code, and the other gets the system's text for a socket error code.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Garrino.Efir.Communication
{
	public static class SocketHelpers
	{
        public static void SetKeepAliveOptions(Socket sock, bool onoffVal, uint keppAliveTimeVal, uint keepAliveIntervalVal)
        {
            sock.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, 1);
            var alive = new TcpKeepAlive
            {
                onoff = (uint)(onoffVal ? 1 : 0), 
                keepalivetime = keppAliveTimeVal, 
                keepaliveinterval = keepAliveIntervalVal
            };

            // The timing struct is marshalled to raw bytes in its declared field layout and handed
            // to the control call.
            sock.IOControl(IOControlCode.KeepAliveValues, GetStructBytes(alive), null);
        }

		public static string GetErrorDescription(SocketError errCode)
		{
			// A SocketException built from the code supplies the system's message for it.
			return new SocketException((int)errCode).Message;
		}

		private static byte[] GetStructBytes(object obj)
        {
	        var bytes = new byte[Marshal.SizeOf(obj)];			// allocate the output buffer
	        // Pinning keeps the array from moving while StructureToPtr writes into it.
	        GCHandle gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);		// convert byte[] to intptr
	        var ptr = gch.AddrOfPinnedObject();
	        Marshal.StructureToPtr(obj, ptr, false);						// will copy structure to byte[]
	        gch.Free();														// free mem, don't need anymore
	        return bytes;													// return the bytes collection
        }
	}
}
