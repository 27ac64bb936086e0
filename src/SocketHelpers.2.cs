/*
 * Provides two socket helpers. One sets TCP keep-alive timing through the KeepAliveValues IO
 * control; the other turns a SocketError code into the system message text by way of
 * SocketException.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Garrino.Efir.Communication
{
	public static class SocketHelpers
	{
		public static void SetKeepAliveOptions(Socket sock, bool onoffVal, uint keppAliveTimeVal, uint keepAliveIntervalVal) {
			sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
			var tcpKA = new TcpKeepAlive {
				onoff = (uint)(onoffVal ? 1 : 0),
				keepalivetime = keppAliveTimeVal,
				keepaliveinterval = keepAliveIntervalVal
			};
			// The control takes the struct's raw marshaled bytes, which GetStructBytes produces.
			sock.IOControl(IOControlCode.KeepAliveValues, GetStructBytes(tcpKA), null);
		}
		public static string GetErrorDescription(SocketError errCode) {
			var se = new SocketException((int)errCode);
			return se.Message;
		}

		/// <summary>
		/// Get bytes array of structure members
		/// </summary>
		private static byte[] GetStructBytes(object obj) {
			// Pins the array so StructureToPtr can copy the struct's marshaled layout into it,
			// then unpins it.
			int objsize = Marshal.SizeOf(obj);
			var pobj = new byte[objsize];

			var gch = GCHandle.Alloc(pobj, GCHandleType.Pinned);
			IntPtr pstrFiles = gch.AddrOfPinnedObject();
			Marshal.StructureToPtr(obj, pstrFiles, false);
			gch.Free();

			return pobj;
		}
	}
}
