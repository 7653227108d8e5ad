/*
 * A serializable record of integer connection statistics; it holds values and computes nothing.
 */
using System;

namespace FENRIVIA.RealTime
{
    [Serializable]
    public class NetworkStats
    {
        public int TimeOfLastReceive;
        public int LastServerSentTime;
        public int TimeOfLastAck;
        public int RoundTripTime;
        public int CrcErrorCount;
        public int ReliableCommandsRepeated;
        public int AckWaitQueueCount;
    }
}
