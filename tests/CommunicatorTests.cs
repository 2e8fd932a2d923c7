/*
 * Drives RTCommunicator_TLV end to end over loopback TCP. Most tests open a DeviceLink, whose
 * accepted socket plays the device: they write TLV frames to it by tag, read back what the
 * communicator sends, and check the calls RecordingProvider logs. Those calls arrive
 * asynchronously, so the tests wait for them with WaitFor instead of reading them at once. Channel
 * builds a device struct as raw bytes, and AssertFields checks the decoded object against it. The
 * remaining checks run on a bare communicator and show which calls Initialize, StartService and
 * SelectConfigFile refuse.
 */
using RTCommunicatorBase;
using RTCommunicatorTLV;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TLVProtocal;
using Xunit;

namespace Tests
{
    public class CommunicatorTests
    {
        /// <summary>
        /// An ST_CHANNEL as the device sends it, PV to WorkingOutput counting up from pv, then the tail.
        /// </summary>
        private static byte[] Channel(byte module, byte channel, float pv, params byte[] tail)
        {
            var bytes = new List<byte> { module, channel };
            // Four floats in the machine's byte order. For example, Channel(1, 2, 10, 3) gives 1,
            // 2, then 10, 11, 12, 13 and 3, which is 19 bytes, an ST_ALARM; with no tail it is 18
            // bytes, an ST_CHANNEL.
            for (var i = 0; i < 4; i++) bytes.AddRange(BitConverter.GetBytes(pv + i));
            bytes.AddRange(tail);
            return bytes.ToArray();
        }

        private static void AssertFields(ST_CHANNEL_Notify data, byte module, byte channel, float pv)
        {
            Assert.Equal((module, channel, pv, pv + 1, pv + 2, pv + 3),
                (data.Mini8Index, data.ChannelIndex, data.PV, data.Caps, data.Floor, data.WorkingOutput));
        }

        [Fact]
        public void Initialize_LoadsTheShippedTable_Once()
        {
            var communicator = new RTCommunicator_TLV();

            Assert.False(communicator.Initialize(null));
            Assert.True(communicator.Initialize(new RecordingProvider()));
            // A second Initialize fails until CloseService, as the closing test shows.
            Assert.False(communicator.Initialize(new RecordingProvider()));
        }

        [Fact]
        public void StartService_ReportsConnected_AndRefusesBadArgumentsAndASecondStart()
        {
            var communicator = new RTCommunicator_TLV();
            Assert.False(communicator.StartService("127.0.0.1", 6000));
            Assert.True(communicator.Initialize(new RecordingProvider()));
            Assert.False(communicator.StartService("", 6000));
            // Out-of-range ports are refused: 4999, and 65536, which is past the ushort range of
            // the TLV client's Open.
            Assert.False(communicator.StartService("127.0.0.1", 4999));
            Assert.False(communicator.StartService("127.0.0.1", 65536));

            using (var link = new DeviceLink())
            {
                var endPoint = $"127.0.0.1:{link.Port}";
                // Connected comes twice with the same endpoint, which is what DeviceLink waits
                // for.
                Assert.Equal(new object[] { endPoint, endPoint }, link.Provider.Of("Connected"));
                Assert.False(link.Communicator.StartService("127.0.0.1", link.Port));
            }
        }

        [Fact]
        public void SelectConfigFile_SendsTheNameAsTag1_OnceTheLinkIsOpen()
        {
            var communicator = new RTCommunicator_TLV();
            Assert.True(communicator.Initialize(new RecordingProvider()));
            Assert.False(communicator.SelectConfigFile("Recipe"));

            using (var link = new DeviceLink())
            {
                // An empty name is refused even on an open link; the non-ASCII name that follows
                // checks the UTF-8 round trip.
                Assert.False(link.Communicator.SelectConfigFile(""));
                Assert.True(link.Communicator.SelectConfigFile("配方-1"));

                var frame = link.Read().Value;
                Assert.Equal((TlvKind.Notify, (byte)1, "配方-1"), (frame.Kind, frame.Data.Tag, Encoding.UTF8.GetString(frame.Data.RawData)));
            }
        }

        [Fact]
        public void Tag0_PassesTheCurrentConfigFileName()
        {
            using (var link = new DeviceLink())
            {
                link.Send(0, Encoding.UTF8.GetBytes("Recipe-A"));

                Assert.Equal("Recipe-A", link.Provider.WaitFor("CurrentTempConfigFile"));
            }
        }

        [Fact]
        public void Tag1_PassesAlarmsWithTheirHeaterType_AndDropsThoseNotInTheTable()
        {
            using (var link = new DeviceLink())
            {
                // Module 9 here and channel 9 next are not in the shipped table, and the frame
                // after them, with no tail, is one byte short of an ST_ALARM. All three are
                // dropped, so the first alarm reported must be the fourth.
                link.Send(1, Channel(9, 0, 10, 3));
                link.Send(1, Channel(1, 9, 10, 3));
                link.Send(1, Channel(1, 2, 10));
                link.Send(1, Channel(1, 2, 250.5f, 7));

                var alarm = (ST_ALARM_Notify)link.Provider.WaitFor("ChannelAlarmNotify");
                AssertFields(alarm, 1, 2, 250.5f);
                Assert.Equal((7, HeaterType.ForeLine), (alarm.AlarmType, alarm.HeaterType));
                Assert.Single(link.Provider.Of("ChannelAlarmNotify"));
            }
        }

        [Fact]
        public void Tag3_RepeatsTheDisconnectEachSecond_UntilTag2Connects()
        {
            using (var link = new DeviceLink())
            {
                link.Send(3, 4);
                // Waiting for the second call shows that the notice repeats while the module stays
                // down.
                Assert.Equal((byte)4, link.Provider.WaitFor("Mini8DisconnectNotify", 2));

                link.Send(2, 4);
                Assert.Equal((byte)4, link.Provider.WaitFor("Mini8ConnectNotify"));

                // The count must hold for 1.5 s, so the repeats have stopped.
                var count = link.Provider.Of("Mini8DisconnectNotify").Length;
                Thread.Sleep(1500);
                Assert.Equal(count, link.Provider.Of("Mini8DisconnectNotify").Length);

                // A host slow over one message still gets the next ones after it, in the device's order.
                link.Provider.SlowConnect = 5;
                // Module 5 makes the provider block for 300 ms; module 6 is sent straight after it
                // and must still be reported after 5.
                link.Send(2, 5);
                link.Send(2, 6);
                link.Provider.WaitFor("Mini8ConnectNotify", 3);
                Assert.Equal(new object[] { (byte)4, (byte)5, (byte)6 }, link.Provider.Of("Mini8ConnectNotify"));
            }
        }

        [Fact]
        public void Tag4_PassesRealtimeData_AndKeepsTheLatestPerChannel()
        {
            using (var link = new DeviceLink())
            {
                link.Send(4, Channel(1, 2, 180.25f));
                var data = (ST_CHANNEL_Notify)link.Provider.WaitFor("ChannelRealtimeNotify");
                AssertFields(data, 1, 2, 180.25f);

                link.Send(4, Channel(1, 2, 190));
                // A second message for the same channel updates the first object in place, and
                // that object is the one ChannelData keeps under "1-2". A host holding the earlier
                // notice therefore sees it change to 190.
                Assert.Same(data, link.Provider.WaitFor("ChannelRealtimeNotify", 2));
                Assert.Same(data, link.Communicator.ChannelData["1-2"]);
                AssertFields(data, 1, 2, 190);
            }
        }

        [Fact]
        public void ARequest_IsAnsweredWithTheSameTagAndData()
        {
            using (var link = new DeviceLink())
            {
                // Written by hand because DeviceLink.Send only makes notify frames.
                TlvFrame.Write(link.Device.GetStream(), TlvKind.Request, new TlvData(7, new byte[] { 1, 2, 3 }));

                var reply = link.Read().Value;
                Assert.Equal((TlvKind.Reply, (byte)7), (reply.Kind, reply.Data.Tag));
                Assert.Equal(new byte[] { 1, 2, 3 }, reply.Data.RawData);
            }
        }

        [Fact]
        public void ClosingTheLink_FromTheDeviceReportsDisConnected_AndCloseServiceLetsInitializeAgain()
        {
            using (var link = new DeviceLink())
            {
                link.Device.Close();

                Assert.Equal($"127.0.0.1:{link.Port}", link.Provider.WaitFor("DisConnected"));
            }

            using (var link = new DeviceLink())
            {
                Assert.True(link.Communicator.CloseService());

                // Null means the device saw the stream end, so CloseService closed the socket;
                // Initialize then works again.
                Assert.Null(link.Read());
                Assert.True(link.Communicator.Initialize(new RecordingProvider()));
            }

            // Closed while the connect still retries: a second start is refused, and no link opens later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var communicator = new RTCommunicator_TLV();
            Assert.True(communicator.Initialize(new RecordingProvider()));
            // Returns true although no link can open, because the retrying connect counts as
            // started.
            Assert.True(communicator.StartService("127.0.0.1", port));
            Assert.False(communicator.StartService("127.0.0.1", port));
            Assert.True(communicator.CloseService());

            // This listens on the port after CloseService; a pending connection within 1.5 s would
            // mean the retries outlived the close.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread.Sleep(1500);
            Assert.False(listener.Pending());
            listener.Stop();
        }
    }
}
