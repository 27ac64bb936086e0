/*
 * Declares a delegate that builds web requests, and a struct of three UInt32 values laid out in
 * order with no padding.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Garrino.Efir.Communication
{
	public delegate WebRequest RequestFactoryCallback(string alias, string asmxName, string methodName);

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TcpKeepAlive
	{
		public UInt32 onoff;
		public UInt32 keepalivetime;
		public UInt32 keepaliveinterval;
	};	
}
