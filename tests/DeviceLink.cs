using RTCommunicatorTLV;
using System;
using System.Net;
using System.Net.Sockets;
using TLVProtocal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A communicator started as the host starts it, linked to a listener that stands in for the device.
    /// </summary>
    internal class DeviceLink : IDisposable
    {
        public readonly RecordingProvider Provider = new RecordingProvider();

        public readonly RTCommunicator_TLV Communicator = new RTCommunicator_TLV();

        public readonly int Port;

        public readonly TcpClient Device;

        public DeviceLink()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;

            Assert.True(Communicator.Initialize(Provider));
            Assert.True(Communicator.StartService("127.0.0.1", Port));

            Device = listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5)).Result;
            Device.ReceiveTimeout = 5000;
            listener.Stop();

            // Once from the link itself, then from StartService once the client is kept.
            Provider.WaitFor("Connected", 2);
        }

        public void Send(byte tag, params byte[] value)
        {
            TlvFrame.Write(Device.GetStream(), TlvKind.Notify, new TlvData(tag, value));
        }

        public (TlvKind Kind, TlvData Data)? Read()
        {
            return TlvFrame.Read(Device.GetStream());
        }

        public void Dispose()
        {
            Communicator.CloseService();
            Device.Dispose();
        }
    }
}
