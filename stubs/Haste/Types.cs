// Working replacement for the Haste transport's settings, states, codes and messages, built on
// LiteNetLib.
using Haste.Data;

namespace Haste
{
    public enum NetStates
    {
        Disconnected,
        Connecting,
        Connected,
        /// <summary>The server has ended the room; the connection is still open.</summary>
        FinishedRoom
    }

    /// <summary>
    /// What StatusChanged reports: Success (connected), Failed (no answer, refused or rejected
    /// while connecting), Disconnected (dropped, timed out or closed locally), Exception /
    /// ExceptionOnConnect (a socket error), ServerTime (the server's time has come back).
    /// </summary>
    public enum StatusCode
    {
        Success,
        Failed,
        Disconnected,
        Exception,
        ExceptionOnConnect,
        ServerTime
    }

    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Severe
    }

    /// <summary>
    /// The level from which the transport reports log lines.
    /// </summary>
    public static class Logger
    {
        public static LogLevel Current { get; set; } = LogLevel.Info;
    }

    /// <summary>
    /// Reliable is LiteNetLib's ReliableOrdered (ordered within a channel).
    /// </summary>
    public enum QosType
    {
        Reliable
    }

    /// <summary>
    /// How a message is sent. IsEncrypted is accepted and ignored: nothing is encrypted.
    /// </summary>
    public class SendOptions
    {
        public byte Channel { get; set; }

        public bool IsEncrypted { get; set; }

        public QosType QoS { get; set; }
    }

    /// <summary>
    /// Settings for the next Connect. LiteNetLib gets ChannelCount (ChannelsCount, 1-64),
    /// MtuSize (MtuOverride; 0 keeps its default), PingInterval and DisconnectionTimeout (ms;
    /// connecting also gives up after it), IsCrcEnabled (a CRC32C packet layer).
    /// SentCountAllowance and MaxUnreliableCommands are kept unused: LiteNetLib resends until
    /// the timeout, with no count, and does not limit queued unreliable messages.
    /// </summary>
    public class ConnectionConfig
    {
        public short ChannelCount { get; set; } = 1;

        public int DisconnectionTimeout { get; set; } = 5000;

        public bool IsCrcEnabled { get; set; }

        public int MaxUnreliableCommands { get; set; }

        public short MtuSize { get; set; }

        public int PingInterval { get; set; } = 1000;

        public int SentCountAllowance { get; set; }
    }

    /// <summary>
    /// Measurements of the current connection. Timestamps are local Environment.TickCount ms:
    /// of the last packet received (pings too), of the last server time answer, of the last
    /// acknowledged reliable message. RoundTripTime is LiteNetLib's; CrcErrorCount counts
    /// packets the CRC layer dropped; ReliableCommandsRepeated is LiteNetLib's PacketLoss
    /// (reliable packets an acknowledgement showed lost, which it resends).
    /// </summary>
    public class ConnectionStatistics
    {
        public int TimestampOfLastReceive { get; internal set; }

        public int TimestampOfLastServerSentTime { get; internal set; }

        public int TimestampOfLastAckReceived { get; internal set; }

        public int RoundTripTime { get; internal set; }

        public int CrcErrorCount { get; internal set; }

        public int ReliableCommandsRepeated { get; internal set; }
    }
}

namespace Haste.Messages
{
    /// <summary>
    /// An event the server sent on its own.
    /// </summary>
    public class EventMessage
    {
        public byte Code { get; set; }

        public DataObject Data { get; set; }
    }

    /// <summary>
    /// The server's answer to a request, with the request's code.
    /// </summary>
    public class ResponseMessage
    {
        public byte Code { get; set; }

        public DataObject Data { get; set; }
    }
}
