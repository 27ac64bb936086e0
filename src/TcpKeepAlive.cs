/*
 * Three unsigned fields laid out in declared order with one-byte packing, so the struct occupies
 * 12 bytes.
 */
namespace Garrino.Efir.Communication
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct TcpKeepAlive
    {
        public uint onoff;
        public uint keepalivetime;
        public uint keepaliveinterval;
    } // TcpKeepAlive
}
