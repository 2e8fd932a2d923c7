// The host's part: loads the communicator through IRTMini8Sender, prints each call its provider gets,
// and sends each line of standard input down as the selected config file.
using RTCommunicatorBase;
using RTCommunicatorTLV;
using System;

namespace Example
{
    /// <summary>
    /// PrintingProvider just writes each callback to the console, so the console shows the order in
    /// which the communicator calls the host.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Kept as the concrete type too, because ChannelData is not a member of
            // IRTMini8Sender.
            var communicator = new RTCommunicator_TLV();
            IRTMini8Sender sender = communicator;

            // Must come before StartService, which returns false on a communicator that has no
            // provider.
            Console.WriteLine($"Initialize: {sender.Initialize(new PrintingProvider())}");
            // args[0] is the device address and args[1] its port. True need not mean a link: with
            // no listener, StartService still returns true and keeps retrying, so Connected may
            // print later.
            Console.WriteLine($"StartService: {sender.StartService(args[0], int.Parse(args[1]))}");

            string line;
            // Reads until input ends; an empty line, or one sent before the link opens, prints
            // False.
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine($"SelectConfigFile({line}): {sender.SelectConfigFile(line)}");

            // Keys look like "1-2" (module 1, channel 2); each value is the one object that later
            // realtime data overwrites.
            foreach (var entry in communicator.ChannelData)
                Console.WriteLine($"ChannelData[{entry.Key}]: {PrintingProvider.Fields(entry.Value)}");

            Console.WriteLine($"CloseService: {sender.CloseService()}");
        }
    }

    internal class PrintingProvider : IRTMini8Provider
    {
        public static string Fields(ST_CHANNEL_Notify data)
        {
            return $"Mini8Index {data.Mini8Index}, ChannelIndex {data.ChannelIndex}, PV {data.PV}, Caps {data.Caps}, Floor {data.Floor}, WorkingOutput {data.WorkingOutput}";
        }

        public void Connected(string ip, int port) => Console.WriteLine($"Connected {ip}:{port}");

        public void DisConnected(string ip, int port) => Console.WriteLine($"DisConnected {ip}:{port}");

        public void CurrentTempConfigFile(string name) => Console.WriteLine($"CurrentTempConfigFile {name}");

        /// <summary>
        /// An alarm is a channel notice with two extra fields, so Fields accepts it.
        /// </summary>
        public void ChannelAlarmNotify(ST_ALARM_Notify alarm) =>
            Console.WriteLine($"ChannelAlarmNotify {Fields(alarm)}, AlarmType {alarm.AlarmType}, HeaterType {alarm.HeaterType}");

        public void Mini8ConnectNotify(byte index) => Console.WriteLine($"Mini8ConnectNotify {index}");

        public void Mini8DisconnectNotify(byte index) => Console.WriteLine($"Mini8DisconnectNotify {index}");

        public void ChannelRealtimeNotify(ST_CHANNEL_Notify data) => Console.WriteLine($"ChannelRealtimeNotify {Fields(data)}");
    }
}
