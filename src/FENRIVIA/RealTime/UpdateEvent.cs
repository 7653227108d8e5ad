using Haste;
using Haste.Data;

namespace FENRIVIA.RealTime
{
    /// <summary>
    /// One serialized behaviour state waiting to be sent, with the channel and QoS to send it on.
    /// </summary>
    class UpdateEvent
    {
        public DataObject Payload;
        public byte Channel;
        public QosType Qos;
    }
}
