// Working replacement for the Haste transport's NetworkConnection, built on LiteNetLib.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Haste.Data;
using Haste.Messages;
using LiteNetLib;

namespace Haste
{
    /// <summary>
    /// A client connection to the game server over UDP. NetworkUpdate delivers everything
    /// received on the caller's thread. A closed connection reports it once, then drops its
    /// event handlers; the same object can connect again.
    /// </summary>
    public class NetworkConnection
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly object AckToken = new object();

        private readonly ConnectionStatistics _statistics = new ConnectionStatistics();
        private ConnectionConfig _config = new ConnectionConfig();
        private NetManager _manager;
        private NetPeer _peer;
        private CrcLayer _crc;
        private IPEndPoint _endPoint;
        private bool _polling;
        private bool _stopAfterPoll;
        private long _timeRequestedAt;
        private long _timeAnsweredAt;
        private uint _serverTimeAtAnswer;
        private uint _timeRoundTrip;
        private bool _hasServerTime;

        public event Action<StatusCode, string> StatusChanged;

        public event Action<ResponseMessage> ResponseReceived;

        public event Action<EventMessage> EventReceived;

        /// <summary>
        /// Log lines at or above Logger.Current.
        /// </summary>
        public event Action<LogLevel, string> LogMessageReceived;

        public NetStates NetStatus { get; private set; }

        /// <summary>
        /// The server's clock in ms: its last time answer, plus the local time since, plus half
        /// that request's round trip. 0 before the first answer.
        /// </summary>
        public uint ServerTime
        {
            get { return _hasServerTime ? unchecked(_serverTimeAtAnswer + (uint)(Clock.ElapsedMilliseconds - _timeAnsweredAt) + _timeRoundTrip / 2) : 0; }
        }

        /// <summary>
        /// LiteNetLib's round trip time in ms; 0 without a connection.
        /// </summary>
        public uint RoundTripTime
        {
            get { return _peer == null ? 0u : (uint)_peer.RoundTripTime; }
        }

        /// <summary>
        /// Reliable messages sent and not yet acknowledged (LiteNetLib delivery events).
        /// </summary>
        public int AckWaitQueueCount { get; private set; }

        /// <summary>
        /// The current connection's measurements, read when asked.
        /// </summary>
        public ConnectionStatistics Statistics
        {
            get
            {
                if (_peer != null)
                {
                    _statistics.TimestampOfLastReceive = Environment.TickCount - (int)_peer.TimeSinceLastPacket;
                    _statistics.RoundTripTime = _peer.RoundTripTime;
                    _statistics.ReliableCommandsRepeated = (int)_peer.Statistics.PacketLoss;
                    _statistics.CrcErrorCount = _crc == null ? 0 : _crc.Errors;
                }
                return _statistics;
            }
        }

        /// <summary>
        /// The endpoint of an IP or host name (IPv4 first); null when there is no address.
        /// </summary>
        public static IPEndPoint QueryDns(string host, short port)
        {
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                try
                {
                    IPAddress[] all = Dns.GetHostAddresses(host);
                    address = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault();
                }
                catch (SocketException)
                {
                }
            }
            return address == null ? null : new IPEndPoint(address, (ushort)port);
        }

        /// <summary>
        /// Settings for the next Connect (see ConnectionConfig for what reaches LiteNetLib).
        /// </summary>
        public void Configure(ConnectionConfig config)
        {
            if (config.ChannelCount < 1 || config.ChannelCount > 64)
            {
                throw new ArgumentException("ChannelCount must be 1-64", nameof(config));
            }
            _config = config;
            Log(LogLevel.Debug, string.Format("Configured: {0} channels, MTU {1}, ping {2} ms, timeout {3} ms, CRC {4}",
                config.ChannelCount, config.MtuSize, config.PingInterval, config.DisconnectionTimeout, config.IsCrcEnabled));
        }

        /// <summary>
        /// Connects over UDP, sending customData with the connect request; reports Success, or
        /// Failed / ExceptionOnConnect.
        /// </summary>
        public void Connect(IPEndPoint endPoint, Version version, byte[] customData, ProtocolType protocol)
        {
            if (NetStatus != NetStates.Disconnected)
            {
                Log(LogLevel.Warning, "Connect ignored: the connection is " + NetStatus);
                return;
            }
            if (protocol != ProtocolType.Udp)
            {
                Log(LogLevel.Warning, protocol + " is not supported; connecting over UDP");
            }
            StopManager();
            _endPoint = endPoint;
            _hasServerTime = false;
            _statistics.TimestampOfLastAckReceived = 0;
            _statistics.TimestampOfLastServerSentTime = 0;
            NetStatus = NetStates.Connecting;
            if (endPoint == null)
            {
                Close(StatusCode.Failed, "Could not connect: no address for the server", LogLevel.Error);
                return;
            }
            Log(LogLevel.Info, string.Format("Connecting to {0} over UDP (client {1})", endPoint, version));

            var listener = new EventBasedNetListener();
            listener.PeerConnectedEvent += OnPeerConnected;
            listener.PeerDisconnectedEvent += OnPeerDisconnected;
            listener.NetworkReceiveEvent += OnReceive;
            listener.NetworkErrorEvent += OnNetworkError;
            listener.DeliveryEvent += (peer, token) =>
            {
                AckWaitQueueCount = Math.Max(0, AckWaitQueueCount - 1);
                _statistics.TimestampOfLastAckReceived = Environment.TickCount;
            };
            _crc = _config.IsCrcEnabled ? new CrcLayer(false) : null;
            _manager = new NetManager(listener, _crc)
            {
                ChannelsCount = (byte)_config.ChannelCount,
                PingInterval = _config.PingInterval,
                DisconnectTimeout = _config.DisconnectionTimeout,
                MaxConnectAttempts = Math.Max(1, _config.DisconnectionTimeout / 500),
                ReconnectDelay = 500,
                EnableStatistics = true
            };
            if (_config.MtuSize > 0)
            {
                _manager.MtuOverride = Math.Min(_config.MtuSize, NetConstants.MaxPacketSize);
            }
            try
            {
                if (!_manager.Start())
                {
                    throw new SocketException((int)SocketError.AddressNotAvailable);
                }
                _peer = _manager.Connect(endPoint, customData ?? Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                Close(StatusCode.ExceptionOnConnect, "Could not connect to " + endPoint + ": " + ex.Message, LogLevel.Error);
            }
        }

        /// <summary>
        /// Closes the connection and reports Disconnected at once.
        /// </summary>
        public void Disconnect()
        {
            if (NetStatus != NetStates.Disconnected)
            {
                Close(StatusCode.Disconnected, "Disconnected from " + _endPoint + ": closed locally", LogLevel.Info);
            }
        }

        /// <summary>
        /// Delivers everything received since the last call (LiteNetLib PollEvents).
        /// </summary>
        public void NetworkUpdate()
        {
            if (_manager == null)
            {
                return;
            }
            _polling = true;
            try
            {
                _manager.PollEvents();
            }
            finally
            {
                _polling = false;
            }
            if (_stopAfterPoll)
            {
                StopManager();
            }
        }

        /// <summary>
        /// Sends a request on options.Channel, reliable-ordered (the only QosType); false when not
        /// connected or not sent.
        /// </summary>
        public bool SendRequestMessage(byte code, DataObject data, SendOptions options)
        {
            if (_peer == null || NetStatus == NetStates.Connecting)
            {
                return false;
            }
            try
            {
                if (options.Channel >= _config.ChannelCount)
                {
                    throw new ArgumentException("channel " + options.Channel + " of " + _config.ChannelCount);
                }
                byte[] packet = Wire.Encode(MessageKind.Request, code, data);
                _peer.SendWithDeliveryEvent(packet, options.Channel, DeliveryMethod.ReliableOrdered, AckToken);
                AckWaitQueueCount++;
                return true;
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, string.Format("Request {0} not sent: {1}", code, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Asks the server for its time; the answer reports StatusCode.ServerTime.
        /// </summary>
        public void FetchServerTimestamp()
        {
            if (_peer != null && NetStatus != NetStates.Connecting)
            {
                _timeRequestedAt = Clock.ElapsedMilliseconds;
                _peer.Send(Wire.Encode(MessageKind.TimeRequest, 0, null), 0, DeliveryMethod.ReliableUnordered);
                _manager.TriggerUpdate();
            }
        }

        private void OnPeerConnected(NetPeer peer)
        {
            NetStatus = NetStates.Connected;
            Log(LogLevel.Info, "Connected to " + _endPoint);
            StatusChanged?.Invoke(StatusCode.Success, "Connected to " + _endPoint);
            FetchServerTimestamp();
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            string reason = info.Reason == DisconnectReason.Timeout ? "the connection timed out"
                : info.Reason == DisconnectReason.ConnectionFailed ? "no answer from the server"
                : info.Reason == DisconnectReason.ConnectionRejected ? "the server rejected the connection"
                : info.Reason == DisconnectReason.RemoteConnectionClose ? "the server closed the connection"
                : info.Reason.ToString();
            if (NetStatus == NetStates.Connecting)
            {
                Close(StatusCode.Failed, "Could not connect to " + _endPoint + ": " + reason, LogLevel.Error);
            }
            else if (NetStatus != NetStates.Disconnected)
            {
                Close(StatusCode.Disconnected, "Disconnected from " + _endPoint + ": " + reason, LogLevel.Warning);
            }
        }

        private void OnNetworkError(IPEndPoint endPoint, SocketError error)
        {
            bool refused = error == SocketError.ConnectionRefused || error == SocketError.ConnectionReset;
            if (NetStatus == NetStates.Connecting)
            {
                Close(refused ? StatusCode.Failed : StatusCode.ExceptionOnConnect, "Could not connect to " + _endPoint + ": socket error " + error, LogLevel.Error);
            }
            else if (NetStatus != NetStates.Disconnected)
            {
                Close(StatusCode.Exception, "Connection to " + _endPoint + " lost: socket error " + error, LogLevel.Error);
            }
        }

        private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            Frame frame;
            try
            {
                frame = Wire.Decode(reader.GetRemainingBytes());
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "Dropped a malformed packet: " + ex.Message);
                return;
            }
            if (NetStatus == NetStates.Disconnected)
            {
                return;
            }
            if (frame.Kind == MessageKind.Response)
            {
                ResponseReceived?.Invoke(new ResponseMessage { Code = frame.Code, Data = frame.Data });
            }
            else if (frame.Kind == MessageKind.Event)
            {
                EventReceived?.Invoke(new EventMessage { Code = frame.Code, Data = frame.Data });
            }
            else if (frame.Kind == MessageKind.TimeAnswer)
            {
                long now = Clock.ElapsedMilliseconds;
                _timeRoundTrip = (uint)Math.Max(0, now - _timeRequestedAt);
                _timeAnsweredAt = now;
                _serverTimeAtAnswer = frame.Time;
                _hasServerTime = true;
                _statistics.TimestampOfLastServerSentTime = Environment.TickCount;
                Log(LogLevel.Debug, string.Format("Server time {0} ms (round trip {1} ms)", frame.Time, _timeRoundTrip));
                StatusChanged?.Invoke(StatusCode.ServerTime, "Server time " + frame.Time);
            }
            else if (frame.Kind == MessageKind.RoomFinished)
            {
                NetStatus = NetStates.FinishedRoom;
                Log(LogLevel.Info, "The server has ended the room");
            }
        }

        /// <summary>
        /// Ends the connection: logs, reports the status, drops the handlers, and stops LiteNetLib
        /// (after the running NetworkUpdate when inside one).
        /// </summary>
        private void Close(StatusCode code, string message, LogLevel level)
        {
            NetStatus = NetStates.Disconnected;
            _peer = null;
            AckWaitQueueCount = 0;
            _stopAfterPoll = _polling;
            if (!_polling)
            {
                StopManager();
            }
            Log(level, message);
            StatusChanged?.Invoke(code, message);
            StatusChanged = null;
            ResponseReceived = null;
            EventReceived = null;
            LogMessageReceived = null;
        }

        private void StopManager()
        {
            _stopAfterPoll = false;
            _manager?.Stop(true);
            _manager = null;
        }

        private void Log(LogLevel level, string message)
        {
            if (level >= Logger.Current)
            {
                LogMessageReceived?.Invoke(level, message);
            }
        }
    }
}
