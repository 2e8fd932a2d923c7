/*
 * Connects an IRTMini8Provider to a TLV client: Initialize loads the heater type table and keeps
 * the provider, StartService opens the client link in the background, and each message from the
 * lower machine is decoded by its tag and forwarded to the provider. Initialize must succeed
 * before StartService; CloseService clears both client and provider, so they can be set again.
 * Alarm messages gain the heater type looked up in the table, realtime channel values are cached
 * in ChannelData, and disconnect notices are repeated by a per-index timer until a connect notice
 * arrives.
 */
using RTCommunicatorBase;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TLVProtocal;
using UniversalNetFrame451;
using UniversalNetFrame451.IO;

namespace RTCommunicatorTLV
{
    public class RTCommunicator_TLV : IRTMini8Sender, ITlvProvider
    {
        /// <summary>
        /// A non-null value marks a successful Initialize; CloseService clears it, and every use is
        /// null-conditional because queued messages and timers can still run after that.
        /// </summary>
        private IRTMini8Provider _provider;

        /// <summary>
        /// Compared by reference in the connect loop to tell whether this client has been released
        /// or replaced.
        /// </summary>
        private ITlvCommunicatorClient _client;

        /// <summary>
        /// Outer key is the Mini8 index, inner key the channel index, loaded from HeaterType.csv in
        /// the application base directory.
        /// </summary>
        private Dictionary<byte, Dictionary<byte, HeaterType>> _HeaterTypes;

        /// <summary>
        /// Tail of the chain of message tasks; it starts completed so the first message runs at
        /// once.
        /// </summary>
        private Task _received = Task.CompletedTask;

        public bool Initialize(IRTMini8Provider provider)//实现IRTMini8Sender 验证时调用
        {
            if (provider == null) return false;
            if (_provider != null) return false;//已经注册了provider   强调只允许provider设为同一个对象

            //加载加热丝配置文件
            string heaterTypeConfigFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "HeaterType.csv");

            // On failure _provider stays null, so StartService refuses to run.
            if (!HeaterTypeAnalizer.Analize(heaterTypeConfigFile, out _HeaterTypes)) return false;

            if (_HeaterTypes == null) return false;

            _provider = provider;

            return true;
        }

        public bool StartService(string ip, int port)//实现IRTMini8Sender 验证时调用
        {
            if (_provider == null) return false;

            if (_client != null) return false;

            // Ports are accepted only in 5000–65535; for example 502 fails, and the range check
            // also keeps the ushort cast below from wrapping.
            if (string.IsNullOrEmpty(ip) || port < 5000 || port > 65535) return false;

            var client = TlvFactory.GetTlvClient();//create a tlv client obj

            // Registers this object as the ITlvProvider whose Received, Connected and Disconnected
            // the client calls.
            if (!client.Initialize(this, false, 500)) return false;

            // Connecting runs in the background and retries every second until the link opens or
            // CloseService releases the client, so true here means only that the attempt started.
            // _client is kept at once, so a second StartService fails, and SelectConfigFile fails
            // until the link opens.
            _client = client;

            Task.Factory.StartNew(() =>
            {
                // Stops either when Open succeeds or when _client no longer refers to this client.
                while (_client == client && !client.Open(ip, (ushort)port))
                {
                    Thread.Sleep(1000);
                }

                // Released while connecting: a link that opened all the same is closed again.
                if (_client != client)
                {
                    client.Dispose();
                    return;
                }

                _provider?.Connected(ip, port);
            });

            return true;
        }

        public bool CloseService()
        {
            // Disposing releases the client the background loop is watching, which ends its
            // retries.
            _client?.Dispose();

            _client = null;

            _provider = null;

            return true;
        }

        public bool SelectConfigFile(string name)//向下位机发送配置文件
        {
            // Also fails once CloseService has run, and before StartService.
            if (_client == null) return false;

            if (string.IsNullOrEmpty(name)) return false;

            var nameData = Encoding.UTF8.GetBytes(name);

            // The name goes out as UTF-8 bytes under tag 1; the result is whatever SendNotify
            // reports.
            var tlvData = new TlvData(1, nameData);

            return _client?.SendNotify(tlvData) ?? false;
        }

        void ITlvProvider.Received(TlvData data)//管理通过Monitor 收到的事件
        {
            // Empty payloads are dropped before queuing, which also keeps the RawData[0] reads
            // below in range.
            if (data.RawData == null || data.RawData.Length == 0) return;

            // Each message is handled on its own task, which runs after the one before it, so
            // messages reach the provider in the order they came, a connect after its disconnect.
            _received = _received.ContinueWith(_ =>
            {
                // A continuation with default options runs however the one before it ended, so one
                // message that throws does not stop later ones.
                switch (data.Tag)
                {
                    #region 下位机向上位机推送  当前配置文件名称

                    case Tags.CurrentTempConfigFile:
                        {
                            string temperatureSetName = Encoding.UTF8.GetString(data.RawData);

                            // A return here ends only this message's task, not the chain.
                            if (string.IsNullOrEmpty(temperatureSetName)) return;

                            try
                            {
                                _provider?.CurrentTempConfigFile(temperatureSetName);
                            }
                            catch
                            {
                                //ignore
                            }
                        }
                        break;

                    #endregion

                    #region 下位机向上位机推送 温度报警事件

                    case Tags.ChannelAlarmNotify:
                        {
                            ST_ALARM? alarmInfo;

                            // Alarms whose payload doesn't convert, or whose Mini8 and channel
                            // pair has no line in the table, are dropped without reaching the
                            // provider.
                            if (!StructConverter.TryGetStruct(data.RawData, out alarmInfo)) return;

                            if (!alarmInfo.HasValue) return;

                            if (_HeaterTypes == null) return;

                            Dictionary<byte, HeaterType> channelTypes;

                            if (!_HeaterTypes.TryGetValue(alarmInfo.Value.Mini8Index, out channelTypes) || channelTypes == null)
                                return;

                            HeaterType type;

                            // For example, an alarm for Mini8 1, channel 2 is forwarded only if
                            // the table file had a line "1,2,…".
                            if (!channelTypes.TryGetValue(alarmInfo.Value.ChannelIndex, out type)) return;

                            var notify = new ST_ALARM_Notify()
                            {
                                Mini8Index = alarmInfo.Value.Mini8Index,
                                ChannelIndex = alarmInfo.Value.ChannelIndex,
                                PV = alarmInfo.Value.PV,
                                Caps = alarmInfo.Value.Caps,
                                Floor = alarmInfo.Value.Floor,
                                WorkingOutput = alarmInfo.Value.WorkingOutput,
                                AlarmType = alarmInfo.Value.AlarmType,
                                HeaterType = type,
                            };

                            try
                            {
                                _provider?.ChannelAlarmNotify(notify);
                            }
                            catch
                            {
                                //ignore
                            }
                        }
                        break;

                    #endregion

                    #region 迷你8 通道连接 通知

                    case Tags.Mini8ConnectNotify:
                        {
                            // The first payload byte is the Mini8 index.
                            var index = data.RawData[0];

                            Timer disTimer;
                            // Cancels a pending repeated disconnect notice for this index; when
                            // there is none, disTimer stays null.
                            _DisconnectNotifyTimer.TryRemove(index, out disTimer);

                            disTimer?.Dispose();

                            try
                            {
                                _provider?.Mini8ConnectNotify(index);
                            }
                            catch
                            {
                                //ignore
                            }
                        }
                        break;

                    #endregion

                    #region 迷你8 通道断开 通知

                    case Tags.Mini8DisconnectNotify:
                        {
                            var index = data.RawData[0];

                            // At most one timer per index, so repeated disconnect messages add
                            // nothing; the check and insert rely on the messages running one after
                            // another. The timer fires at once and then every 1000 ms, raising
                            // Mini8DisconnectNotify each time until a connect message for that
                            // index removes it.
                            if (!_DisconnectNotifyTimer.ContainsKey(index))
                                _DisconnectNotifyTimer[index] = new Timer(DisconnectNotifyTimerCallBack, index, 0, 1000);
                        }
                        break;

                    #endregion

                    #region 通道实时数据更新

                    case Tags.ChannelRealtimeDataNotify:
                        {
                            ST_CHANNEL? heaterData;

                            if (!StructConverter.TryGetStruct(data.RawData, out heaterData)) return;

                            if (!heaterData.HasValue) return;

                            // For example, Mini8 1, channel 5 gives the key "1-5".
                            string key = string.Format("{0}-{1}", heaterData.Value.Mini8Index, heaterData.Value.ChannelIndex);

                            ST_CHANNEL_Notify channelData;

                            // An existing entry is updated in place, so the provider gets the same
                            // object for a channel on every update and any reference it keeps sees
                            // the latest values.
                            if (!ChannelData.TryGetValue(key, out channelData) || channelData == null)
                            {
                                channelData = new ST_CHANNEL_Notify()
                                {
                                    Mini8Index = heaterData.Value.Mini8Index,
                                    ChannelIndex = heaterData.Value.ChannelIndex,
                                    PV = heaterData.Value.PV,
                                    Caps = heaterData.Value.Caps,
                                    Floor = heaterData.Value.Floor,
                                    WorkingOutput = heaterData.Value.WorkingOutput,
                                };

                                ChannelData[key] = channelData;
                            }
                            else
                            {
                                channelData.Mini8Index = heaterData.Value.Mini8Index;
                                channelData.ChannelIndex = heaterData.Value.ChannelIndex;
                                channelData.PV = heaterData.Value.PV;
                                channelData.Caps = heaterData.Value.Caps;
                                channelData.Floor = heaterData.Value.Floor;
                                channelData.WorkingOutput = heaterData.Value.WorkingOutput;
                            }

                            try
                            {
                                _provider?.ChannelRealtimeNotify(channelData);
                            }
                            catch
                            {
                                //ignore
                            }
                        }
                        break;

                        #endregion
                }
            });
        }

        TlvData ITlvProvider.RequestReply(TlvData tlvData)//管理通过Monitor 收到的 请求
        {
            // The request is sent back unchanged as the reply.
            return tlvData;
        }

        void ITlvProvider.Connected(TcpConnection connection)
        {
            // Reports a link opening with the remote address and port.
            _provider?.Connected(connection.RemoteEndPoint.Address.ToString(), connection.RemoteEndPoint.Port);
        }

        void ITlvProvider.Disconnected(TcpConnection connection)
        {
            // Reports a link closing with the remote address and port.
            _provider?.DisConnected(connection.RemoteEndPoint.Address.ToString(), connection.RemoteEndPoint.Port);
        }

        /// <summary>
        /// An entry means a disconnect notice for that Mini8 index is still repeating.
        /// </summary>
        private readonly ConcurrentDictionary<byte, Timer> _DisconnectNotifyTimer = new ConcurrentDictionary<byte, Timer>();

        private void DisconnectNotifyTimerCallBack(object state)
        {
            // State is the boxed Mini8 index given when the timer was created.
            if (!(state is byte)) return;

            var index = (byte)state;

            // Runs on a timer thread outside the message chain, so it can overlap with message
            // handling.
            _provider?.Mini8DisconnectNotify(index);
        }

        /// <summary>
        /// Holds the latest realtime values for each channel, keyed as "mini8-channel"; entries are
        /// never removed.
        /// </summary>
        public ConcurrentDictionary<string, ST_CHANNEL_Notify> ChannelData { get; } =
            new ConcurrentDictionary<string, ST_CHANNEL_Notify>();
    }

    /// <summary>
    /// Tag byte values of incoming messages, matched by the switch in Received.
    /// </summary>
    public static class Tags
    {
        /// <summary>
        /// 当前温度配置文件名
        /// </summary>
        public const byte CurrentTempConfigFile = 0x00;

        /// <summary>
        /// 发生温度报警时推送该事件
        /// </summary>
        public const byte ChannelAlarmNotify = 0x01;

        /// <summary>
        /// 迷你8连接状态
        /// </summary>
        public const byte Mini8ConnectNotify = 0x02;

        /// <summary>
        /// 迷你8断开连接
        /// </summary>
        public const byte Mini8DisconnectNotify = 0x03;

        /// <summary>
        /// 通道<-->温度实时数据
        /// </summary>
        public const byte ChannelRealtimeDataNotify = 0x04;
    }
}
