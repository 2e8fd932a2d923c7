using RTCommunicatorBase;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The host's side: records each call it gets, in order.
    /// </summary>
    internal class RecordingProvider : IRTMini8Provider
    {
        private readonly ConcurrentQueue<(string Call, object Value)> _calls = new ConcurrentQueue<(string, object)>();

        public object[] Of(string call)
        {
            return _calls.Where(c => c.Call == call).Select(c => c.Value).ToArray();
        }

        /// <summary>
        /// Waits a few seconds at most for the count-th call of that name, and returns its value.
        /// </summary>
        public object WaitFor(string call, int count = 1)
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            while (Of(call).Length < count && DateTime.UtcNow < until) Thread.Sleep(20);
            Assert.True(Of(call).Length >= count, $"{call} came {Of(call).Length} times, not {count}");
            return Of(call)[count - 1];
        }

        public void Connected(string ip, int port) => _calls.Enqueue((nameof(Connected), $"{ip}:{port}"));

        public void DisConnected(string ip, int port) => _calls.Enqueue((nameof(DisConnected), $"{ip}:{port}"));

        public void CurrentTempConfigFile(string name) => _calls.Enqueue((nameof(CurrentTempConfigFile), name));

        public void ChannelAlarmNotify(ST_ALARM_Notify alarm) => _calls.Enqueue((nameof(ChannelAlarmNotify), alarm));

        /// <summary>
        /// A module whose connect notice the host takes its time over, as a busy host may.
        /// </summary>
        public byte? SlowConnect;

        public void Mini8ConnectNotify(byte index)
        {
            if (index == SlowConnect) Task.Delay(300).Wait();
            _calls.Enqueue((nameof(Mini8ConnectNotify), index));
        }

        public void Mini8DisconnectNotify(byte index) => _calls.Enqueue((nameof(Mini8DisconnectNotify), index));

        public void ChannelRealtimeNotify(ST_CHANNEL_Notify data) => _calls.Enqueue((nameof(ChannelRealtimeNotify), data));
    }
}
