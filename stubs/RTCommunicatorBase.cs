// Stand-in for RTCommunicatorBase, the host program's contract with its Mini8 communicator plug-ins.
// The host is not here: only the members that the communicator uses are written.
namespace RTCommunicatorBase
{
    /// <summary>
    /// What the host calls on a communicator plug-in.
    /// </summary>
    public interface IRTMini8Sender
    {
        bool Initialize(IRTMini8Provider provider);

        bool StartService(string ip, int port);

        bool CloseService();

        bool SelectConfigFile(string name);
    }

    /// <summary>
    /// What the host hands in to hear from the plug-in.
    /// </summary>
    public interface IRTMini8Provider
    {
        void Connected(string ip, int port);

        void DisConnected(string ip, int port);

        void CurrentTempConfigFile(string name);

        void ChannelAlarmNotify(ST_ALARM_Notify alarm);

        void Mini8ConnectNotify(byte index);

        void Mini8DisconnectNotify(byte index);

        void ChannelRealtimeNotify(ST_CHANNEL_Notify data);
    }

    public enum HeaterType
    {
        Unknown,
        GaseLine,
        ForeLine,
    }

    public class ST_CHANNEL_Notify
    {
        public byte Mini8Index { get; set; }

        public byte ChannelIndex { get; set; }

        public float PV { get; set; }

        public float Caps { get; set; }

        public float Floor { get; set; }

        public float WorkingOutput { get; set; }
    }

    public class ST_ALARM_Notify : ST_CHANNEL_Notify
    {
        public byte AlarmType { get; set; }

        public HeaterType HeaterType { get; set; }
    }
}
