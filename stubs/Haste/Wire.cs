// Working replacement for the Haste transport's wire format and packet layers, built on
// LiteNetLib; internal, shared with the server stand-in.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using Haste.Data;
using LiteNetLib.Layers;
using LiteNetLib.Utils;

namespace Haste
{
    /// <summary>
    /// The first byte of every packet.
    /// </summary>
    internal enum MessageKind : byte
    {
        Request = 1,
        Response = 2,
        Event = 3,
        TimeRequest = 4,
        TimeAnswer = 5,
        RoomFinished = 6
    }

    /// <summary>
    /// A decoded packet: Data of a request, response or event; Time of a time answer.
    /// </summary>
    internal sealed class Frame
    {
        public MessageKind Kind;
        public byte Code;
        public DataObject Data;
        public uint Time;
    }

    /// <summary>
    /// A packet is a kind byte, a code byte and a body. The body of a request, response or
    /// event is a DataObject: a ushort count, then per entry its key, a type tag and the value
    /// (strings and arrays with a ushort length, DataObjects the same way, nested); a time
    /// answer's is the server's clock (uint ms); the others have none.
    /// </summary>
    internal static class Wire
    {
        public static byte[] Encode(MessageKind kind, byte code, DataObject data)
        {
            var writer = new NetDataWriter();
            writer.Put((byte)kind);
            writer.Put(code);
            if (data != null)
            {
                WriteObject(writer, data);
            }
            return writer.CopyData();
        }

        public static byte[] EncodeTime(uint serverMs)
        {
            var writer = new NetDataWriter();
            writer.Put((byte)MessageKind.TimeAnswer);
            writer.Put((byte)0);
            writer.Put(serverMs);
            return writer.CopyData();
        }

        public static Frame Decode(byte[] packet)
        {
            var reader = new NetDataReader(packet);
            var frame = new Frame { Kind = (MessageKind)reader.GetByte(), Code = reader.GetByte() };
            switch (frame.Kind)
            {
                case MessageKind.Request:
                case MessageKind.Response:
                case MessageKind.Event:
                    frame.Data = ReadObject(reader);
                    break;
                case MessageKind.TimeAnswer:
                    frame.Time = reader.GetUInt();
                    break;
                case MessageKind.TimeRequest:
                case MessageKind.RoomFinished:
                    break;
                default:
                    throw new FormatException("Unknown message kind " + frame.Kind);
            }
            return frame;
        }

        private static void WriteObject(NetDataWriter writer, DataObject data)
        {
            writer.Put((ushort)data.Count);
            foreach (var pair in data)
            {
                writer.Put(pair.Key);
                writer.Put((byte)pair.Value.Type);
                object value = pair.Value.Value;
                switch (pair.Value.Type)
                {
                    case DataType.String: writer.Put((string)value); break;
                    case DataType.Int32: writer.Put((int)value); break;
                    case DataType.Int16: writer.Put((short)value); break;
                    case DataType.Byte: writer.Put((byte)value); break;
                    case DataType.Boolean: writer.Put((bool)value); break;
                    case DataType.Float: writer.Put((float)value); break;
                    case DataType.Bytes: writer.PutBytesWithLength((byte[])value); break;
                    case DataType.Int16s: writer.PutArray((short[])value); break;
                    case DataType.Floats: writer.PutArray((float[])value); break;
                    case DataType.Strings: writer.PutArray((string[])value); break;
                    case DataType.Booleans: writer.PutArray((bool[])value); break;
                    case DataType.DataObject: WriteObject(writer, (DataObject)value); break;
                }
            }
        }

        private static DataObject ReadObject(NetDataReader reader)
        {
            var data = new DataObject();
            int count = reader.GetUShort();
            for (int i = 0; i < count; i++)
            {
                byte key = reader.GetByte();
                var type = (DataType)reader.GetByte();
                object value;
                switch (type)
                {
                    case DataType.Null: value = null; break;
                    case DataType.String: value = reader.GetString(); break;
                    case DataType.Int32: value = reader.GetInt(); break;
                    case DataType.Int16: value = reader.GetShort(); break;
                    case DataType.Byte: value = reader.GetByte(); break;
                    case DataType.Boolean: value = reader.GetBool(); break;
                    case DataType.Float: value = reader.GetFloat(); break;
                    case DataType.Bytes: value = reader.GetBytesWithLength(); break;
                    case DataType.Int16s: value = reader.GetShortArray(); break;
                    case DataType.Floats: value = reader.GetFloatArray(); break;
                    case DataType.Strings: value = reader.GetStringArray(); break;
                    case DataType.Booleans: value = reader.GetBoolArray(); break;
                    case DataType.DataObject: value = ReadObject(reader); break;
                    default: throw new FormatException("Unknown type tag " + type + " under key " + key);
                }
                data.Set(key, type, value);
            }
            return data;
        }
    }

    /// <summary>
    /// A CRC32C checksum after every UDP packet; one that does not match drops the packet and
    /// is counted. In detect mode (the server) only endpoints whose packets carry a valid one
    /// get checksums, so clients with and without CRC share a server.
    /// </summary>
    internal sealed class CrcLayer : PacketLayerBase
    {
        private readonly ConcurrentDictionary<(IPAddress, int), bool> _crcEndPoints;
        private int _errors;

        public CrcLayer(bool detect) : base(CRC32C.ChecksumSize)
        {
            _crcEndPoints = detect ? new ConcurrentDictionary<(IPAddress, int), bool>() : null;
        }

        public int Errors
        {
            get { return Volatile.Read(ref _errors); }
        }

        public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
        {
            int body = length - CRC32C.ChecksumSize;
            bool valid = body > 0 && CRC32C.Compute(data, 0, body) == BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(body));
            if (_crcEndPoints != null && !valid && !_crcEndPoints.ContainsKey((endPoint.Address, endPoint.Port)))
            {
                return;
            }
            if (valid)
            {
                _crcEndPoints?.TryAdd((endPoint.Address, endPoint.Port), true);
                length = body;
            }
            else
            {
                Interlocked.Increment(ref _errors);
                length = 0;
            }
        }

        public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length)
        {
            if (_crcEndPoints != null && !_crcEndPoints.ContainsKey((endPoint.Address, endPoint.Port)))
            {
                return;
            }
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset + length), CRC32C.Compute(data, offset, length));
            length += CRC32C.ChecksumSize;
        }

        /// <summary>
        /// Detect mode: forgets a closed connection's endpoint.
        /// </summary>
        public void Forget(IPEndPoint endPoint)
        {
            _crcEndPoints?.TryRemove((endPoint.Address, endPoint.Port), out _);
        }
    }
}
