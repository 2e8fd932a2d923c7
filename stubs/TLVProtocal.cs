// Stand-in for TLVProtocal, the maker's TLV library: a client that speaks TLV frames over real TCP.
// Frame, both ways: kind (1 byte, TlvKind), tag (1 byte), length (4 bytes, little-endian), value.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UniversalNetFrame451;

namespace TLVProtocal
{
    public class TlvData
    {
        public TlvData(byte tag, byte[] rawData)
        {
            Tag = tag;
            RawData = rawData;
        }

        public byte Tag { get; }

        public byte[] RawData { get; }
    }

    /// <summary>
    /// What the client calls on the side that owns it.
    /// </summary>
    public interface ITlvProvider
    {
        void Received(TlvData data);

        TlvData RequestReply(TlvData tlvData);

        void Connected(TcpConnection connection);

        void Disconnected(TcpConnection connection);
    }

    public interface ITlvCommunicatorClient : IDisposable
    {
        bool Initialize(ITlvProvider provider, bool noDelay, int timeout);

        bool Open(string ip, ushort port);

        bool SendNotify(TlvData data);
    }

    public static class TlvFactory
    {
        public static ITlvCommunicatorClient GetTlvClient()
        {
            return new TlvClient();
        }
    }

    public enum TlvKind : byte
    {
        Notify,
        Request,
        Reply,
    }

    /// <summary>
    /// The one place where frames are read and written.
    /// </summary>
    public static class TlvFrame
    {
        public static void Write(Stream stream, TlvKind kind, TlvData data)
        {
            var frame = new byte[6 + data.RawData.Length];
            frame[0] = (byte)kind;
            frame[1] = data.Tag;
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(2), data.RawData.Length);
            data.RawData.CopyTo(frame, 6);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// The next frame, or null when the link closes.
        /// </summary>
        public static (TlvKind Kind, TlvData Data)? Read(Stream stream)
        {
            var head = new byte[6];
            if (stream.ReadAtLeast(head, head.Length, false) < head.Length) return null;

            var value = new byte[BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(2))];
            if (stream.ReadAtLeast(value, value.Length, false) < value.Length) return null;

            return ((TlvKind)head[0], new TlvData(head[1], value));
        }
    }

    internal class TlvClient : ITlvCommunicatorClient
    {
        private readonly object _writeLock = new object();

        private ITlvProvider _provider;

        private bool _noDelay;

        private int _timeout;

        private TcpClient _tcp;

        public bool Initialize(ITlvProvider provider, bool noDelay, int timeout)
        {
            if (provider == null) return false;

            _provider = provider;
            _noDelay = noDelay;
            _timeout = timeout;

            return true;
        }

        public bool Open(string ip, ushort port)
        {
            var tcp = new TcpClient { NoDelay = _noDelay };

            // The connect blocks this thread and needs no other. One that has not finished in time is
            // cut off by closing the socket under it; state tells which came first (1 connected, 2 time).
            var state = 0;
            using (new Timer(_ => { if (Interlocked.CompareExchange(ref state, 2, 0) == 0) tcp.Dispose(); }, null, _timeout, Timeout.Infinite))
            {
                try
                {
                    tcp.Connect(ip, port);
                }
                catch
                {
                    tcp.Dispose();
                    return false;
                }
            }

            if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return false;

            _tcp = tcp;

            var remote = (IPEndPoint)tcp.Client.RemoteEndPoint;
            if (remote.Address.IsIPv4MappedToIPv6) remote = new IPEndPoint(remote.Address.MapToIPv4(), remote.Port);

            var connection = new TcpConnection(remote);

            _provider.Connected(connection);

            Task.Factory.StartNew(() => ReadFrames(tcp, connection), TaskCreationOptions.LongRunning);

            return true;
        }

        public bool SendNotify(TlvData data)
        {
            return Send(_tcp, TlvKind.Notify, data);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _tcp, null)?.Dispose();
        }

        private bool Send(TcpClient tcp, TlvKind kind, TlvData data)
        {
            if (tcp == null) return false;

            try
            {
                lock (_writeLock)
                {
                    TlvFrame.Write(tcp.GetStream(), kind, data);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ReadFrames(TcpClient tcp, TcpConnection connection)
        {
            try
            {
                while (TlvFrame.Read(tcp.GetStream()) is { } frame)
                {
                    if (frame.Kind == TlvKind.Request)
                        Send(tcp, TlvKind.Reply, _provider.RequestReply(frame.Data));
                    else if (frame.Kind == TlvKind.Notify)
                        _provider.Received(frame.Data);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                //the link broke, or Dispose closed it
            }

            // A link closed by Dispose ends without a Disconnected call.
            if (Interlocked.CompareExchange(ref _tcp, null, tcp) == tcp)
            {
                tcp.Dispose();
                _provider.Disconnected(connection);
            }
        }
    }
}
