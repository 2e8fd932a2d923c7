// Stand-in for UniversalNetFrame451, the maker's network framework: only the members that the
// communicator and the TLV stand-in use.
using System.Net;
using System.Runtime.InteropServices;

namespace UniversalNetFrame451
{
    /// <summary>
    /// One open TCP link.
    /// </summary>
    public class TcpConnection
    {
        public TcpConnection(IPEndPoint remoteEndPoint)
        {
            RemoteEndPoint = remoteEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; }
    }
}

namespace UniversalNetFrame451.IO
{
    public static class StructConverter
    {
        /// <summary>
        /// Reads a struct from the start of the bytes; false, with null, when they are too few.
        /// </summary>
        public static bool TryGetStruct<T>(byte[] data, out T? value) where T : struct
        {
            value = null;

            if (data == null || data.Length < Marshal.SizeOf<T>()) return false;

            value = MemoryMarshal.Read<T>(data);

            return true;
        }
    }
}
