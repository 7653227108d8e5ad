// Plain stand-in for the realtime game server: rooms, players and the event cache, over the Haste
// wire format on LiteNetLib.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Haste;
using Haste.Data;
using LadyBug.Operations;
using LiteNetLib;
using RealtimeMultiplayer.Operations.Response;

namespace Server
{
    /// <summary>
    /// The UDP game server. LiteNetLib events run in Poll; the lobby and standard input reach the
    /// rooms under the same lock.
    /// </summary>
    public sealed class GameServer
    {
        private const byte IdentityIdKey = 101;
        private const byte MethodNameKey = 109;
        private const byte IsMasterKey = 105;
        private static readonly string[] ReceiverNames = { "Others", "All", "Master", "None" };

        private readonly object _sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly CrcLayer _crc = new CrcLayer(true);
        private readonly Dictionary<int, Client> _clients = new Dictionary<int, Client>();
        private readonly List<Room> _rooms = new List<Room>();
        private readonly NetManager _manager;
        private readonly string _appKey;
        private int _roomCount;

        private sealed class Client
        {
            public NetPeer Peer;
            public bool Authenticated;
            public Room Room;
            public byte Number;
            public DataObject UserInfo;
        }

        /// <summary>
        /// A room; one the lobby made takes its settings from its first join.
        /// </summary>
        private sealed class Room
        {
            public string Id;
            public string Type;
            public bool Configured;
            public int MaxPlayers;
            public bool Reopen = true;
            public bool DeleteCacheOnLeave = true;
            public bool Closed;
            public byte Master;
            /// <summary>The highest player number given; numbers are never given twice.</summary>
            public byte LastNumber;
            public readonly List<Client> Players = new List<Client>();
            public readonly List<Cached> Cache = new List<Cached>();

            public bool Full
            {
                get { return Players.Count >= (MaxPlayers > 0 ? Math.Min(MaxPlayers, 255) : 255); }
            }
        }

        /// <summary>
        /// A cached RaisedGameEvent: who sent it, the delivery asked, and what RemoveCache and
        /// ReplaceCache match on (the event code, the content's identity id and method name).
        /// </summary>
        private sealed class Cached
        {
            public byte Sender;
            public byte Receiver;
            public byte[] Targets;
            public int Code;
            public int? Identity;
            public string Method;
            /// <summary>The content says DataKey.IsMaster: a master-owned object's, kept when its sender leaves.</summary>
            public bool IsMaster;
            public DataObject Event;
        }

        public GameServer(string appKey)
        {
            _appKey = appKey;
            var listener = new EventBasedNetListener();
            listener.ConnectionRequestEvent += OnConnectionRequest;
            listener.PeerDisconnectedEvent += OnPeerDisconnected;
            listener.NetworkReceiveEvent += OnReceive;
            _manager = new NetManager(listener, _crc) { ChannelsCount = 64, IPv6Enabled = false };
        }

        /// <summary>
        /// Listens on the address and port (0: a free one); returns the port.
        /// </summary>
        public int Start(IPAddress address, int port)
        {
            if (!_manager.Start(address, IPAddress.IPv6Any, port))
            {
                throw new InvalidOperationException("Cannot listen on udp port " + port);
            }
            return _manager.LocalPort;
        }

        public void Poll()
        {
            lock (_sync)
            {
                _manager.PollEvents();
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _manager.Stop(true);
            }
        }

        /// <summary>
        /// The lobby's room: an open one of the type with room left, else a new empty one, which
        /// stays until it has had a player.
        /// </summary>
        public string RoomForLobby(string roomType)
        {
            lock (_sync)
            {
                return (FindOpenRoom(roomType) ?? NewRoom(roomType)).Id;
            }
        }

        /// <summary>
        /// Sends ShutdownWarning to every connection; at 0 minutes the rooms end.
        /// </summary>
        public void Shutdown(int minutes)
        {
            lock (_sync)
            {
                var warning = new DataObject();
                warning.SetInt32((byte)AppParams.RemainingTime, minutes);
                foreach (Client client in _clients.Values)
                {
                    Send(client, MessageKind.Event, (byte)OperationEventCode.ShutdownWarning, warning);
                    if (minutes == 0)
                    {
                        Send(client, MessageKind.RoomFinished, 0, null);
                        client.Room = null;
                    }
                }
                Console.WriteLine("[game] shutdown warning: {0} minutes, {1} connections{2}", minutes, _clients.Count, minutes == 0 ? ", rooms ended" : "");
                if (minutes == 0)
                {
                    _rooms.Clear();
                }
            }
        }

        private void OnConnectionRequest(ConnectionRequest request)
        {
            string key = System.Text.Encoding.UTF8.GetString(request.Data.GetRemainingBytes());
            NetPeer peer = request.Accept();
            _clients[peer.Id] = new Client { Peer = peer };
            Console.WriteLine("[game] #{0} connected from {1} (key '{2}')", peer.Id, request.RemoteEndPoint, key);
        }

        private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
        {
            _crc.Forget(peer);
            Client client;
            if (_clients.Remove(peer.Id, out client))
            {
                Console.WriteLine("[game] #{0} disconnected ({1}){2}", peer.Id, info.Reason, Leave(client));
            }
        }

        private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
        {
            Client client;
            if (!_clients.TryGetValue(peer.Id, out client))
            {
                return;
            }
            Frame frame = null;
            string line;
            try
            {
                frame = Wire.Decode(reader.GetRemainingBytes());
                if (frame.Kind == MessageKind.TimeRequest)
                {
                    uint now = (uint)_clock.ElapsedMilliseconds;
                    peer.Send(Wire.EncodeTime(now), channel, method);
                    _manager.TriggerUpdate();
                    line = "time request: " + now + " ms";
                }
                else
                {
                    line = (OperationRequestCode)frame.Code + ": " + Handle(client, (OperationRequestCode)frame.Code, frame.Data, channel, method);
                }
            }
            catch (Exception ex)
            {
                line = frame == null ? "malformed packet: " + ex.Message
                    : (OperationRequestCode)frame.Code + ": " + Error(client, (OperationRequestCode)frame.Code, ErrorCode.InvalidOperation, ex.Message, channel);
            }
            Console.WriteLine("[game] #{0} {1}", peer.Id, line);
        }

        /// <summary>
        /// Handles a request; returns the text of its log line.
        /// </summary>
        private string Handle(Client client, OperationRequestCode op, DataObject data, byte channel, DeliveryMethod method)
        {
            if (data == null)
            {
                throw new InvalidOperationException("Not a request");
            }
            if (op == OperationRequestCode.Authenticate)
            {
                if (Get<string>(data, (byte)AppParams.AppKey, null) != _appKey)
                {
                    return Error(client, op, ErrorCode.InvalidAppKey, "Invalid app key", channel);
                }
                client.Authenticated = true;
                Send(client, MessageKind.Response, (byte)op, new DataObject(), channel);
                return "user " + Get<string>(data, (byte)AppParams.UserId, null);
            }
            if (!client.Authenticated)
            {
                return Error(client, op, ErrorCode.NotAuthenticated, "Authenticate first", channel);
            }
            if (op == OperationRequestCode.RaiseEvent)
            {
                return client.Room == null ? Error(client, op, ErrorCode.InvalidOperation, "Not in a room", channel) : Raise(client, data, channel, method);
            }
            if (op < OperationRequestCode.CreateGame || op > OperationRequestCode.JoinRandomGame)
            {
                return Error(client, op, ErrorCode.InvalidOperation, "Unknown request", channel);
            }
            if (client.Room != null)
            {
                return Error(client, op, ErrorCode.InvalidOperation, "Already in room " + client.Room.Id, channel);
            }
            Room room;
            if (op == OperationRequestCode.JoinGame)
            {
                string id = Get<string>(data, (byte)OpGameParams.TargetGame, null);
                room = _rooms.FirstOrDefault(r => r.Id == id);
                if (room == null || room.Full)
                {
                    return room == null ? Error(client, op, ErrorCode.GameNotFound, "No room " + id, channel) : Error(client, op, ErrorCode.GameFull, "Room " + id + " is full", channel);
                }
                room.Configured = true;
            }
            else
            {
                string roomType = Get(data, (byte)OpGameParams.RoomType, "default");
                room = (op == OperationRequestCode.JoinRandomGame ? FindOpenRoom(roomType) : null) ?? NewRoom(roomType);
                if (!room.Configured)
                {
                    room.Configured = true;
                    room.MaxPlayers = Get(data, (byte)OpGameParams.MaxPlayers, 0);
                    room.Reopen = Get(data, (byte)OpGameParams.OpenGameRoom, true);
                    room.DeleteCacheOnLeave = Get(data, (byte)OpGameParams.IsDeleteCacheOnLeave, true);
                }
            }
            return Join(client, op, room, Get(data, (byte)AppParams.UserInfo, new DataObject()), channel);
        }

        /// <summary>
        /// Puts the client in the room: answers it, tells the others, replays the cache.
        /// </summary>
        private string Join(Client client, OperationRequestCode op, Room room, DataObject userInfo, byte channel)
        {
            byte number = ++room.LastNumber;
            bool master = room.Players.Count == 0;
            room.Master = master ? number : room.Master;
            client.Room = room;
            client.Number = number;
            client.UserInfo = userInfo;

            var answer = new DataObject();
            var others = new DataObject();
            var joined = new DataObject();
            answer.SetString((byte)OpGameParams.TargetGame, room.Id);
            answer.SetByte((byte)OpGameParams.AppPeerNumber, number);
            answer.SetBoolean((byte)OpGameParams.IsMasterPeer, master);
            answer.SetDataObject((byte)AppParams.UserInfo, userInfo);
            answer.SetDataObject((byte)OpGameParams.Players, others);
            joined.SetByte((byte)OpGameParams.AppPeerNumber, number);
            joined.SetDataObject((byte)AppParams.UserInfo, userInfo);
            foreach (Client other in room.Players)
            {
                others.SetDataObject(other.Number, other.UserInfo);
                Send(other, MessageKind.Event, (byte)OperationEventCode.PlayerJoinGame, joined);
            }
            room.Players.Add(client);
            room.Closed |= room.Full && !room.Reopen;
            Send(client, MessageKind.Response, (byte)op, answer, channel);

            // Replayed on the answer's channel, reliable-ordered, so they follow it in order.
            var replay = room.Cache.Where(c => c.Targets != null ? c.Targets.Contains(number) : c.Receiver <= 1 || (c.Receiver == 2 && master)).ToList();
            foreach (Cached cached in replay)
            {
                Send(client, MessageKind.Event, (byte)OperationEventCode.RaisedGameEvent, cached.Event, channel);
            }
            return string.Format("room {0} ({1}) as player {2}{3}, {4}/{5} players, {6} cached events replayed",
                room.Id, room.Type, number, master ? " (master)" : "", room.Players.Count, room.MaxPlayers, replay.Count);
        }

        /// <summary>
        /// Applies the cache operation and delivers RaisedGameEvent on the channel and delivery
        /// it came with.
        /// </summary>
        private string Raise(Client client, DataObject data, byte channel, DeliveryMethod method)
        {
            Room room = client.Room;
            int code = data.GetValue<int>((byte)AppParams.GameEventCode);
            DataObject content = Get<DataObject>(data, (byte)AppParams.Content, null);
            byte cacheOp = Get<byte>(data, (byte)AppParams.EventCacheOp, 0);
            byte receiver = Get<byte>(data, (byte)OpGameParams.EventReceiver, 0);
            byte[] targets = Get<byte[]>(data, (byte)OpGameParams.TargetPlayers, null);
            int? identity = content != null && content.ContainsKey(IdentityIdKey) ? Get(content, IdentityIdKey, 0) : null;
            string methodName = content == null ? null : Get<string>(content, MethodNameKey, null);

            var ev = new DataObject();
            ev.SetInt32((byte)AppParams.GameEventCode, code);
            ev.SetDataObject((byte)AppParams.Content, content);
            if (cacheOp == 2 && identity != null)
            {
                room.Cache.RemoveAll(c => c.Identity == identity && (methodName == null || c.Method == methodName));
            }
            else if (cacheOp == 3)
            {
                room.Cache.RemoveAll(c => c.Identity == identity && c.Code == code);
            }
            if (cacheOp == 1 || cacheOp == 3)
            {
                room.Cache.Add(new Cached { Sender = client.Number, Code = code, Identity = identity, Method = methodName, IsMaster = content != null && Get(content, IsMasterKey, false), Event = ev, Receiver = receiver, Targets = targets });
            }

            int sent = 0;
            foreach (Client player in room.Players)
            {
                if (targets != null ? targets.Contains(player.Number)
                    : receiver == 0 ? player != client
                    : receiver == 1 || (receiver == 2 && player.Number == room.Master))
                {
                    Send(player, MessageKind.Event, (byte)OperationEventCode.RaisedGameEvent, ev, channel, method);
                    sent++;
                }
            }
            return string.Format("event {0} to {1} ({2} sent), cache op {3}, {4} cached", code,
                targets != null ? "players " + string.Join(",", targets) : ReceiverNames[Math.Min((int)receiver, 3)], sent, cacheOp, room.Cache.Count);
        }

        /// <summary>
        /// Takes the client out of its room and tells the others; returns log text.
        /// </summary>
        private string Leave(Client client)
        {
            Room room = client.Room;
            if (room == null)
            {
                return "";
            }
            client.Room = null;
            room.Players.Remove(client);
            if (room.DeleteCacheOnLeave)
            {
                room.Cache.RemoveAll(c => c.Sender == client.Number && !c.IsMaster);
            }
            if (room.Players.Count == 0)
            {
                _rooms.Remove(room);
                return ", room " + room.Id + " is gone";
            }
            room.Master = room.Master == client.Number ? room.Players[0].Number : room.Master;
            var left = new DataObject();
            left.SetByte((byte)OpGameParams.AppPeerNumber, client.Number);
            left.SetByte((byte)OpGameParams.NewMasterClientPeerNumber, room.Master);
            foreach (Client other in room.Players)
            {
                Send(other, MessageKind.Event, (byte)OperationEventCode.PlayerLeaveGame, left);
            }
            return string.Format(", player {0} left room {1}, master is {2}", client.Number, room.Id, room.Master);
        }

        /// <summary>
        /// The oldest room of the type with room left that has not closed (a room closes when
        /// it fills up and its OpenGameRoom was false).
        /// </summary>
        private Room FindOpenRoom(string roomType)
        {
            return _rooms.FirstOrDefault(r => r.Type == roomType && !r.Closed && !r.Full);
        }

        private Room NewRoom(string roomType)
        {
            var room = new Room { Id = "room-" + ++_roomCount, Type = roomType };
            _rooms.Add(room);
            return room;
        }

        private static string Error(Client client, OperationRequestCode op, ErrorCode error, string message, byte channel)
        {
            var data = new DataObject();
            data.SetInt16((byte)AppParams.AppReturnCode, (short)error);
            data.SetString((byte)AppParams.AppReturnMessage, message);
            Send(client, MessageKind.Response, (byte)op, data, channel);
            return "error " + error + ": " + message;
        }

        /// <summary>
        /// Sends a message; an unreliable one too big for one packet goes reliable.
        /// </summary>
        private static void Send(Client client, MessageKind kind, byte code, DataObject data, byte channel = 0, DeliveryMethod method = DeliveryMethod.ReliableOrdered)
        {
            byte[] packet = Wire.Encode(kind, code, data);
            try
            {
                client.Peer.Send(packet, channel, method);
            }
            catch (TooBigPacketException)
            {
                client.Peer.Send(packet, channel, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>
        /// The value under the key when it has that type, else the fallback.
        /// </summary>
        private static T Get<T>(DataObject data, byte key, T fallback)
        {
            return data.ContainsKey(key) && data.GetValue<object>(key) is T value ? value : fallback;
        }
    }
}
