// Stand-in for the Mini8 gateway (the lower machine): a TCP server that takes one link, prints each
// frame it receives and sends the frames typed on standard input.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TLVProtocal;

namespace Device
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"listening on {listener.LocalEndpoint}");

            using (var link = listener.AcceptTcpClient())
            {
                listener.Stop();
                Console.WriteLine($"link from {link.Client.RemoteEndPoint}");

                var stream = link.GetStream();
                Task.Factory.StartNew(() => PrintFrames(stream), TaskCreationOptions.LongRunning);

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var kind = words.Length > 0 && words[0] == "?" ? TlvKind.Request : TlvKind.Notify;
                    var start = kind == TlvKind.Request ? 1 : 0;

                    try
                    {
                        var data = new TlvData(byte.Parse(words[start]), Convert.FromHexString(string.Concat(words[(start + 1)..])));
                        TlvFrame.Write(stream, kind, data);
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                    {
                        Console.WriteLine("type TAG HEX for a notify, ? TAG HEX for a request");
                    }
                }
            }
        }

        private static void PrintFrames(Stream stream)
        {
            try
            {
                while (TlvFrame.Read(stream) is { } frame)
                {
                    var value = frame.Data.RawData;
                    Console.WriteLine($"{frame.Kind} tag {frame.Data.Tag}: {Convert.ToHexString(value)} \"{Encoding.UTF8.GetString(value)}\"");
                }

                Console.WriteLine("link closed");
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                //closed from this side
            }
        }
    }
}
