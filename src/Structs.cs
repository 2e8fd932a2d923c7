using System.Runtime.InteropServices;

namespace RTCommunicatorTLV
{
    /// <summary>
    /// 通道实时数据, as the lower machine sends it under Tags.ChannelRealtimeDataNotify (18 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ST_CHANNEL
    {
        public byte Mini8Index;
        public byte ChannelIndex;
        public float PV;
        public float Caps;
        public float Floor;
        public float WorkingOutput;
    }

    /// <summary>
    /// 温度报警, as the lower machine sends it under Tags.ChannelAlarmNotify (19 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ST_ALARM
    {
        public byte Mini8Index;
        public byte ChannelIndex;
        public float PV;
        public float Caps;
        public float Floor;
        public float WorkingOutput;
        public byte AlarmType;
    }
}
