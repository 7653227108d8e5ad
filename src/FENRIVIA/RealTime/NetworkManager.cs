/*
 * Runs one client's real-time session as a Unity component. Connect asks an HTTP lobby for a game
 * server address, then connects over UDP, authenticates, and creates or joins a room according to
 * the configured room operation. Connection callbacks are never handled in place: each one becomes
 * a SendMessage action, queued under a lock and run in Update. Update then pumps the connection,
 * steps the current game state and sends dirty component state. Incoming raised game events
 * (spawn, sync, destroy, RPC, ownership) run at once in OnlineState and otherwise wait for the
 * next online scene load. Outgoing helpers wrap a content DataObject in an event envelope (event
 * code, receiver, cache operation) and send it as a RaiseEvent request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using LadyBug.Operations;
using LitJson;
using UnityEngine;

namespace FENRIVIA.RealTime
{
    using Haste;
    using Haste.Data;
    using Haste.Messages;

    /// <summary>
    /// Module for Connection and Room Management.
    /// NetworkManager is composited by two sub-modules
    ///    - Connection Management
    ///         - Connect client and server
    ///    - Room Management
    ///         - Enter to Lobby and Create Room
    ///         
    /// Also handle game logic as following
    ///    - After receive 'JoinRoom' operation response, instantiate GameObjects specified in servers.
    ///    - Handle events came from server.
    ///    - Send server message about the event happen in client side.
    /// </summary>
    [AddComponentMenu("FENRIVIA/Network Manager")]
    public class NetworkManager : MonoBehaviour
    {
        ///
        /// Pubic Properties
        ///
        #region config variables

        private const string IL2CPP_ERROR_MSG = "iOS build requries the IL2CPP";

        /// <summary>
        /// Base lobby URL. WaitForRequest strips a single trailing slash before appending the lobby
        /// path, so "base/" and "base" produce the same request.
        /// </summary>
        [SerializeField]
        private string _url = string.Empty;
        /// <summary>
        /// Used three ways: as a path segment of the lobby request, as the AppKey field of the
        /// Authenticate request, and as UTF-8 bytes passed to the connection's Connect call.
        /// </summary>
        [SerializeField]
        private string _appkey = string.Empty;

        /// <summary>
        /// When true, Awake enforces one surviving instance and Initialize marks the GameObject
        /// DontDestroyOnLoad. When false, Awake simply takes over the singleton slot.
        /// </summary>
        [SerializeField]
        private bool _dontDestroyOnLoad = true;

        /// <summary>
        /// Sent as the OpenGameRoom flag by createRoom and joinRandomRoom. joinRoom does not send
        /// it.
        /// </summary>
        [SerializeField]
        private bool _reopen = false;

        /// for auto-connect and room.
        private GameStates _gameState = GameStates.LeaveGame;

        // aync operation parameters
        #region async operation parameters
        [SerializeField]
        private RoomOperation _roomOperation = RoomOperation.JoinRandom;
        /// <summary>
        /// Target room for RoomOperation.Join. It is overwritten by the lobby reply in
        /// WaitForRequest and again by the room ID in the OnJoinGame reply.
        /// </summary>
        [SerializeField]
        private string _roomID = "Reqiured only if Room Operation is Join";
        /// <summary>
        /// URI-escaped into the lobby request path and sent unescaped as the UserId of the
        /// Authenticate request.
        /// </summary>
        [SerializeField]
        private string _userID = "DefaultID";
        /// <summary>
        /// Sent as AppUserProperty inside the UserInfo object of every create, join and join-random
        /// request.
        /// </summary>
        [SerializeField]
        private string _nickName = "user Property";
        /// <summary>
        /// Sent escaped as the roomType query value of the lobby request and as RoomType in create
        /// and join-random requests.
        /// </summary>
        [SerializeField]
        private string _roomType = "default";
        /// <summary>
        /// Sent as MaxPlayers in create and join-random requests. Neither this class nor the
        /// MaxPlayer setter checks its range.
        /// </summary>
        [SerializeField]
        private int _maxPlayer = 2;
        /// <summary>
        /// Sent as IsDeleteCacheOnLeave in create and join-random requests.
        /// </summary>
        [SerializeField]
        private bool _deleteCacheOnLeave = true;
        // base
        #region base
        private string _gameServerVersion = "2.0";
        /// <summary>
        /// Passed to the connection's Connect call together with the app key bytes.
        /// </summary>
        private Version _version = SDKVersion.Version;
        #endregion
        #region allow for network update
        /// <summary>
        /// Awake copies this into the global Logger.Current. Log and debugMessageReceived both
        /// filter against that global, not against this field directly.
        /// </summary>
        [SerializeField]
        private LogLevel _logLevel = LogLevel.Error;
        /// <summary>
        /// This and the following transport fields are copied into a fresh ConnectionConfig each
        /// time connectToGameServer runs while the connection is Disconnected. Changing them while
        /// connected has no effect until the next connect.
        /// </summary>
        [SerializeField]
        private short _mtu = 1300;
        /// <summary>
        /// Copied into ConnectionConfig.PingInterval on connect.
        /// </summary>
        [SerializeField]
        private int _pingInterval = 1000;
        /// <summary>
        /// Copied into ConnectionConfig.DisconnectionTimeout on connect.
        /// </summary>
        [SerializeField]
        private int _disconnectTimeout = 3000;
        [SerializeField]
        private bool _advancedConfig = false;
        /// <summary>
        /// Copied into ConnectionConfig.ChannelCount. The ChannelCount setter rejects values below
        /// 1 or above 31, but the serialized field itself is not checked.
        /// </summary>
        [SerializeField]
        private short _channelCount = 5;
        /// <summary>
        /// Copied into ConnectionConfig.SentCountAllowance on connect.
        /// </summary>
        [SerializeField]
        private int _sentCountAllowance = 5;
        /// <summary>
        /// Copied into ConnectionConfig.IsCrcEnabled on connect.
        /// </summary>
        [SerializeField]
        private bool _enableCrc = false;
        [SerializeField]
        private int _warningQueueSize = 100;
        /// <summary>
        /// Copied into ConnectionConfig.MaxUnreliableCommands on connect.
        /// </summary>
        [SerializeField]
        private int _maxUnreliableCommands = 10;
        #endregion
        #endregion

        #region scene switch
        /// <summary>
        /// Scene names, exposed through OnlineScene and OfflineScene.
        /// </summary>
        [SerializeField]
        private string _onlineScene = string.Empty;
        [SerializeField]
        private string _offlineScene = string.Empty;
        #endregion

        #region Prefabs
        /// <summary>
        /// Prefabs the server may ask this client to spawn. Each must carry a NetworkIdentity.
        /// OnLevelWasLoaded indexes them by AssetID into _spawnPrefabCache.
        /// </summary>
        [SerializeField]
        private List<GameObject> _spawnPrefabs = new List<GameObject>();
        [SerializeField]
        private Dictionary<string, UnityEngine.Object> spawning = new Dictionary<string, UnityEngine.Object >();
        #endregion

        /// <summary>
        /// When true and the connection is Connected, Update copies the connection's statistics
        /// into NetworkStatistic every frame.
        /// </summary>
        [SerializeField]
        private bool _showNetworkStats = false;
        /// <summary>
        /// Channel used by every request this class builds, except component sync, which uses each
        /// component's own channel.
        /// </summary>
        [SerializeField]
        private int _defaultChannel = 0;
        #endregion

        #region public WrapperAPI
        /// <summary>
        /// Receives connection log lines from OnDebugMessage while Update drains the message queue.
        /// With no subscriber, those lines are dropped.
        /// </summary>
        public event Action<LogLevel, string> NetworkLogCallback;

        public string Url
        {
            get{ return _url; }
            set { _url = value; }
        }

        public string Appkey
        {
            get { return _appkey; }
            set { _appkey = value; }
        }

        public GameStates GameState
        {
            get { return _gameState; }
            private set { _gameState = value; }
        }

        /// <summary>
        /// Reads straight from _connection, which is created in Initialize (called from Start).
        /// Reading it before Start runs dereferences null.
        /// </summary>
        public NetStates NetStatus
        {
            get { return _connection.NetStatus; }
        }

        public string UserID
        {
            get { return _userID; }
            set { _userID = value; }
        }

        /// <summary>
        /// Set by OnJoinGame, so it stays null until the first room join succeeds. Ownership checks
        /// and UpdateNetworkBehaviour dereference it.
        /// </summary>
        public Player LocalPlayer
        {
            get; private set;
        }

        /// <summary>
        /// False before any room is joined, because LocalPlayer is still null. RemoveOtherPlayer
        /// can later promote the local player to master.
        /// </summary>
        public bool IsMaster
        {
            get
            {
                if (LocalPlayer == null)
                    return false;
                return LocalPlayer.IsMaster;
            }
        }

        public bool dontDestroyOnLoad
        {
            get{ return _dontDestroyOnLoad;}
            set { _dontDestroyOnLoad = value; }
        }

        public string ServerAddress
        {
            get
            {
                return _serverAddress;
            }
        }

        /// <summary>
        /// Holds 10000 until the lobby reply's port string is converted and stored.
        /// </summary>
        public int ServerPort
        {
            get { return _serverPort; }
        }

        public int MaxPlayer
        {
            get { return _maxPlayer; }
            set { _maxPlayer = value; }
        }

        public string RoomType
        {
            set { _roomType = value; }
        }
        public bool Reopen
        {
            get { return _reopen; }
            set { _reopen = value; }
        }

        public bool DeleteCacheOnLeave
        {
            get { return _deleteCacheOnLeave; }
            set { _deleteCacheOnLeave = value; }
        }

        // secne switch
        #region public SceneAPI
        public string OfflineScene
        {
            get { return _offlineScene; }
            set { _offlineScene = value; }
        }

        public string OnlineScene
        {
            get { return _onlineScene; }
            set { _onlineScene = value; }
        }
        #endregion
        // Prefab API
        #region public PrefabAPI
        public List<GameObject> SpawnPrefabs
        {
            get { return _spawnPrefabs; }
            set { _spawnPrefabs = value; }
        }
        #endregion

        // Advanced config API
        #region SettingAPI
        public LogLevel LogLevel
        {
            // Setting this also sets the global Logger.Current, so the new threshold applies at
            // once to both this class's Log and the connection's debug messages.
            get { return _logLevel; }
            set
            {
                _logLevel = value;
                Logger.Current = _logLevel;
            }
        }

        public short MTU
        {
            get { return _mtu; }
            set { _mtu = value; }
        }

        public int PingInterval
        {
            get { return _pingInterval; }
            set { _pingInterval = value; }
        }

        public int DisconenctTimeout
        {
            get {return _disconnectTimeout; }
            set { _disconnectTimeout = value; }
        }

        public short ChannelCount
        {
            get { return _channelCount; }
            set
            {
                // Accepted range is 1 to 31 inclusive. For example, 0 and 32 throw, while 31 is
                // stored.
                if (value < 1 || value >31)
                {
                    throw new ArgumentException("Channel is Out of range [1~30]");
                }
                _channelCount = value;
            }
        }

        public bool AdvancedConfig
        {
            get { return _advancedConfig; }
            set { _advancedConfig = value; }
        }
        #endregion

        public bool ShowNetworkStats
        {
            get { return _showNetworkStats; }
            set { _showNetworkStats = value; }
        }

        /// <summary>
        /// Created lazily on first access, so reading it never returns null. Update fills it only
        /// while stats are enabled and the connection is up.
        /// </summary>
        public NetworkStats NetworkStatistic
        {
            get
            {
                if (_networkStatistic == null)
                {
                    _networkStatistic = new NetworkStats();
                }
                return _networkStatistic;
            }
        }

        private NetworkStats _networkStatistic;
        #region Container
        [SerializeField]
        private GameObject _listener;
        #endregion
        #endregion
        #region internal Properties
        /// <summary>
        /// Set in Awake. Update returns immediately on any instance that is not the singleton, so a
        /// duplicate that survives never pumps the network.
        /// </summary>
        private static NetworkManager singleton = null;

        /// <summary>
        /// Filled by sendGameObjectMessage under _syncRoot and drained in Update, which dequeues
        /// under the same lock.
        /// </summary>
        private Queue<Action> _gameObjectMessageQueue = new Queue<Action>();

        /// <summary>
        /// AssetID to prefab map, rebuilt in OnLevelWasLoaded. The Instantiation event treats an
        /// AssetID missing from this map as an object that already exists in the scene.
        /// </summary>
        private Dictionary<string, GameObject> _spawnPrefabCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// Created once in Initialize and reused across disconnects. A later Initialize keeps the
        /// existing instance.
        /// </summary>
        private NetworkConnection _connection;

        /// <summary>
        /// Current game state. Update calls its StateUpdate each frame. RaisedGameEventHandler
        /// checks whether it is an OnlineState to decide between running and deferring events.
        /// </summary>
        private IGameStateBase _gameStateMachine = null;

        private object _syncRoot = new object();
        /// <summary>
        /// Raised game events received before the state machine reached OnlineState.
        /// OnLevelWasLoaded runs them in arrival order after the scene's identities are registered,
        /// or clears them once disconnected. It is not guarded by _syncRoot.
        /// </summary>
        private Queue<Action> eventWaitingQueue = new Queue<Action>();

        public GameObject Listener
        {
            set { _listener = value; }
        }

        /// <summary>
        /// Returns false, and asks nothing, when the connection has not been created yet (before
        /// Start).
        /// </summary>
        internal bool FetchServerTimestamp()
        {
            if (_connection != null)
            {
                _connection.FetchServerTimestamp();
                return true;
            }
            return false;
        }
        #endregion

        #region public API
        private static NetworkManagerHUD _hud;

        /// <summary>
        /// Created fresh in OnConnected and set to null in OnDisconnected. AddOtherPlayer and
        /// RemoveOtherPlayer use it without a null check, so they rely on a live connection.
        /// </summary>
        internal RoomInfo _roomInfo;

        public uint ServerTime
        {
            get
            {
                return _connection.ServerTime;
            }
        }

        public uint RoundTripTime
        {
            get
            {
                return _connection.RoundTripTime;
            }
        }

        /// <summary>
        /// Set by OnServerTimeAvailable, which statusChanged reaches through a queued SendMessage
        /// on StatusCode.ServerTime. No member of this class sets it back to false.
        /// </summary>
        private bool _isServerTimeAvailable = false;
        public bool IsServerTimeAvailable
        {
            get { return _isServerTimeAvailable; }
        }

        public void OnServerTimeAvailable()
        {
            _isServerTimeAvailable = true;
        }

        /// <summary>
        /// A non-string argument becomes null, and Log then returns without output because it
        /// ignores null or empty messages.
        /// </summary>
        internal virtual void OperationResponseReceivedOnDebugMessage(object obj)
        {
            string msg = obj as string;
            Log(LogLevel.Info, msg);
        }

        /// <summary>
        /// Invoked by name from the message queue after statusChanged reports Success. It starts a
        /// fresh RoomInfo so players from an earlier session do not carry over. It then sends an
        /// encrypted, reliable Authenticate request. The server's reply returns through OnResponse
        /// to OnAuth, which sends the room request.
        /// </summary>
        protected virtual void OnConnected()
        {
            Log(LogLevel.Debug, "OnConnected. IP: {0} Port: {1}", _serverAddress, _serverPort);
            _gameState = GameStates.ConnectEstablished;

            _roomInfo = new RoomInfo();

            DataObject authParameter = new DataObject();
            authParameter.SetString((byte)AppParams.AppKey, _appkey);
            authParameter.SetString((byte)AppParams.UserId, _userID);

            var sendOption = new SendOptions()
            {
                Channel = (byte)_defaultChannel,
                IsEncrypted = true,
                QoS = QosType.Reliable
            };

            this._connection.SendRequestMessage((byte)OperationRequestCode.Authenticate, authParameter, sendOption);

            // The listener is told about the connection before authentication completes.
            // OnJoinedGame is sent separately once the room reply arrives.
            SendListener(GOCallbacks.OnConnected);
        }

        /// <summary>
        /// Reached from statusChanged on StatusCode.Failed. The lobby path in WaitForRequest
        /// notifies the listener directly instead of going through this method.
        /// </summary>
        protected virtual void OnFailedToConnect(object message)
        {
            Log(LogLevel.Error, message as string);
            SendListener(GOCallbacks.OnFailedToConnect);
        }

        /// <summary>
        /// Sends exactly one room request chosen by _roomOperation. Any other value sends nothing
        /// but still moves the state to Auth. The state changes after the request is queued, so the
        /// room reply can only be handled once this returns and a later Update processes the
        /// response.
        /// </summary>
        protected virtual void OnAuth()
        {
            Log(LogLevel.Debug, "Auth success");

            switch(_roomOperation)
            {
                case RoomOperation.Create:
                    {
                        createRoom();
                        break;
                    }
                case RoomOperation.Join:
                    {
                        joinRoom();
                        break;
                    }
                case RoomOperation.JoinRandom:
                    {
                        joinRandomRoom();
                        break;
                    }
                default:
                    break;
            }

            _gameState = GameStates.Auth;
        }

        /// <summary>
        /// Sends CreateGame with room type, max players, the reopen flag, NotifyToServer true, the
        /// delete-cache flag and the nickname. The reply is handled by OnJoinGame, the same handler
        /// as both join operations. This request is sent with IsEncrypted false.
        /// </summary>
        internal virtual void createRoom()
        {
            DataObject roomParameter = new DataObject();
            roomParameter.SetString((byte)OpGameParams.RoomType, _roomType);
            roomParameter.SetInt32((byte)OpGameParams.MaxPlayers, _maxPlayer);
            roomParameter.SetBoolean((byte)OpGameParams.OpenGameRoom, this._reopen);
            roomParameter.SetBoolean((byte)OpGameParams.NotifyToServer, true);
            roomParameter.SetBoolean((byte)OpGameParams.IsDeleteCacheOnLeave, _deleteCacheOnLeave);

            DataObject userInfo = new DataObject();
            userInfo.SetString((byte)AppParams.AppUserProperty, _nickName);
            roomParameter.SetDataObject((byte)AppParams.UserInfo, userInfo);

            var sendOption = new SendOptions()
            {
                Channel = (byte)_defaultChannel,
                IsEncrypted = false,
                QoS = QosType.Reliable
            };

            this._connection.SendRequestMessage((byte)OperationRequestCode.CreateGame, roomParameter, sendOption);
        }

        /// <summary>
        /// Sends only the target room ID and the nickname. Room type, max players and the flags are
        /// not part of a direct join. _roomID must already hold the room, either from the inspector
        /// or from the lobby reply.
        /// </summary>
        internal virtual void joinRoom()
        {
            DataObject roomParameter = new DataObject();
            roomParameter.SetString((byte)OpGameParams.TargetGame, _roomID);
            DataObject userInfo = new DataObject();
            userInfo.SetString((byte)AppParams.AppUserProperty, _nickName);
            roomParameter.SetDataObject((byte)AppParams.UserInfo, userInfo);

            var sendOption = new SendOptions()
            {
                Channel = (byte)_defaultChannel,
                IsEncrypted = true,
                QoS = QosType.Reliable
            };

            this._connection.SendRequestMessage((byte)OperationRequestCode.JoinGame, roomParameter, sendOption);
        }

        /// <summary>
        /// Builds the same parameter set as createRoom and differs in the operation code
        /// (JoinRandomGame) and in sending it encrypted.
        /// </summary>
        internal virtual void joinRandomRoom()
        {
            DataObject roomParameter = new DataObject();
            roomParameter.SetString((byte)OpGameParams.RoomType, _roomType);
            roomParameter.SetInt32((byte)OpGameParams.MaxPlayers, _maxPlayer);
            roomParameter.SetBoolean((byte)OpGameParams.OpenGameRoom, this._reopen);
            roomParameter.SetBoolean((byte)OpGameParams.NotifyToServer, true);
            roomParameter.SetBoolean((byte)OpGameParams.IsDeleteCacheOnLeave, _deleteCacheOnLeave);

            DataObject userInfo = new DataObject();
            userInfo.SetString((byte)AppParams.AppUserProperty, _nickName);
            roomParameter.SetDataObject((byte)AppParams.UserInfo, userInfo);

            var sendOption = new SendOptions()
            {
                Channel = (byte)_defaultChannel,
                IsEncrypted = true,
                QoS = QosType.Reliable
            };

            this._connection.SendRequestMessage((byte)OperationRequestCode.JoinRandomGame, roomParameter, sendOption);
        }

        /// <summary>
        /// Handles the success reply to CreateGame, JoinGame and JoinRandomGame. For example, a
        /// reply with AppPeerNumber 2 and IsMasterPeer true makes LocalPlayer number 2 the master.
        /// Each entry in the optional Players map then becomes a remote, non-master Player keyed by
        /// its number. Optional GameProperty data becomes the room properties. A missing UserInfo
        /// yields an empty property object rather than a failure.
        /// </summary>
        protected virtual void OnJoinGame(DataObject data)
        {
            // A null reply is treated as a protocol error and thrown. OnResponse passes
            // response.Data here without checking it first.
            if (data == null)
                throw new Exception("Invalid Operation Error");

            _roomID = data.GetValue<string>((byte)OpGameParams.TargetGame);
            byte PlayerNr = data.GetValue<byte >((byte)OpGameParams.AppPeerNumber);
            bool isMasterPeer = data.GetValue<bool>((byte)OpGameParams.IsMasterPeer);

            DataObject userProperty;
            if (data.ContainsKey((byte)AppParams.UserInfo))
            {
                userProperty = data.GetValue<DataObject>((byte)AppParams.UserInfo);
            }
            else
            {
                userProperty = new DataObject();
            }
            // Add local player first
            LocalPlayer = new Player(PlayerNr, userProperty, true, isMasterPeer);
            // The local player is added before the others, so RoomInfo holds it even if the
            // Players map is absent.
            _roomInfo.AddNewPlayer(LocalPlayer);

            if (data.ContainsKey((byte)OpGameParams.Players))
            {
                DataObject users = data.GetValue<DataObject>((byte)OpGameParams.Players);
                foreach (var user in users)
                {
                    // The map key is the player number, and the value's inner Value is cast to
                    // DataObject as that player's properties. Every remote player is created with
                    // isLocal false and isMaster false.
                    Player otherPlayer = new Player(user.Key, (DataObject)user.Value.Value, false, false);
                    _roomInfo.AddNewPlayer(otherPlayer);
                }
            }

            if (data.ContainsKey((byte)OpGameParams.GameProperty))
            {
                DataObject gameProperty = data.GetValue<DataObject>((byte)OpGameParams.GameProperty);
                _roomInfo.SetRoomProperties(gameProperty);
            }

            // The public setter is private, so this is the one place outside OnConnected, OnAuth
            // and OnDisconnected where the game state moves forward, here to JoinGame.
            GameState = GameStates.JoinGame;

            SendListener(GOCallbacks.OnJoinedGame);
        }

        /// <summary>
        /// Reached from the queue on Disconnected, Exception or ExceptionOnConnect. It calls
        /// OnLeave on each NetworkBehaviour of each registered identity. It does not empty the
        /// identity registry; OnLevelWasLoaded clears that once the connection reads Disconnected.
        /// </summary>
        protected virtual void OnDisconnected(object message)
        {
            Log(LogLevel.Debug, "OnDisconnected: {0}", message);

            // Release all resource handler expect for MasterObejct
            foreach (var identity in NetworkIdentityManager.Networkidentities)
            {
                NetworkBehaviour[] networkBehaviour = identity.Value.GetComponents<NetworkBehaviour>();
                foreach (var behaviour in networkBehaviour)
                {
                    behaviour.OnLeave();
                }
            }

            // Dropping the room info means AddOtherPlayer or RemoveOtherPlayer would fail if an
            // event were processed after this point.
            _roomInfo = null;
            // The online state leaves for the offline scene on LeaveGame.
            GameState = GameStates.LeaveGame;
            SendListener(GOCallbacks.OnDisconnected);
        }
        #endregion
        #region Operation Handler
        /// <summary>
        /// Every response that carries AppReturnCode is treated as an error. It is logged with the
        /// operation, error code and message, and then discarded. A rejected Authenticate or join
        /// therefore leaves the game state where it was and does not notify the listener.
        /// </summary>
        protected virtual void OnResponse(object parameter)
        {
            ResponseMessage response = parameter as ResponseMessage;
            if(response.Data.ContainsKey((byte)AppParams.AppReturnCode))
            {
                OperationRequestCode op = (OperationRequestCode)response.Code;
                RealtimeMultiplayer.Operations.Response.ErrorCode error
                    = (RealtimeMultiplayer.Operations.Response.ErrorCode)response.Data.GetValue<short>((byte)AppParams.AppReturnCode);
                string debugMessage = response.Data.GetValue<string>((byte)AppParams.AppReturnMessage);
                Log(LogLevel.Error, "Received Error Response. Request[{0}] ErrorCode[{1}] :{2}", op, error, debugMessage);
                return;
            }
            // Only Authenticate and the three room operations are acted on. Responses to other
            // operation codes, such as RaiseEvent, are ignored.
            switch ((OperationRequestCode)response.Code)
            {
                case OperationRequestCode.Authenticate:
                    OnAuth();
                    break;

                case OperationRequestCode.CreateGame:
                case OperationRequestCode.JoinGame:
                case OperationRequestCode.JoinRandomGame:
                    OnJoinGame(response.Data);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Reached from the queue through operationEventReceived. Player join and leave events
        /// update the room immediately. Raised game events may be deferred by
        /// RaisedGameEventHandler. Codes not listed here are logged as errors.
        /// </summary>
        protected virtual void OnEvent(object parameter)
        {
            EventMessage eventData = parameter as EventMessage;
            switch ((OperationEventCode)eventData.Code)
            {
                case OperationEventCode.PlayerJoinGame:
                    {
                        AddOtherPlayer(eventData.Data);
                        break;
                    }
                case OperationEventCode.PlayerLeaveGame:
                    {
                        RemoveOtherPlayer(eventData.Data);
                        break;
                    }
                case OperationEventCode.RaisedGameEvent:
                    {
                        RaisedGameEventHandler(eventData.Data);
                        break;
                    }
                case OperationEventCode.ShutdownWarning:
                    {
                        // The remaining time is read as an int from the event data and passed on
                        // unchanged.
                        int timeLeft = eventData.Data.GetValue<int>((byte)AppParams.RemainingTime);
                        ShuttingDown(timeLeft);
                        break;
                    }
                default:
                    Log(LogLevel.Error, "Unhandled OperationCode: {0}", eventData.Code);
                    break;
            }
        }

        /// <summary>
        /// Only a remaining time of exactly 0 disconnects. Positive values are only logged, and the
        /// log text labels them as minutes.
        /// </summary>
        internal virtual void ShuttingDown(int timeLeft)
        {
            Log(LogLevel.Debug, "Shutting down. Time Left {0} minutes", timeLeft);
            if (timeLeft == 0)
            {
                Disconnect();
            }
        }
        #endregion

        #region Game control API
        /// <summary>
        /// Adds a remote, non-master player from a PlayerJoinGame event, with empty properties when
        /// UserInfo is absent. It then calls OnJoinedRoom with the new number on every registered
        /// NetworkBehaviour.
        /// </summary>
        internal virtual void AddOtherPlayer(DataObject data)
        {
            byte PlayerNr = data.GetValue<byte>((byte)OpGameParams.AppPeerNumber);
            Log(LogLevel.Debug, "A player[{0}] join a room", PlayerNr);
            DataObject userProperty;
            if (data.ContainsKey((byte)AppParams.UserInfo))
            {
                userProperty = data.GetValue<DataObject>((byte)AppParams.UserInfo);
            }
            else
            {
                userProperty = new DataObject();
            }

            Player newPlayer = new Player(PlayerNr, userProperty, false, false);
            _roomInfo.AddNewPlayer(newPlayer);

            sendJoinMessage(PlayerNr);
        }

        /// <summary>
        /// Handles PlayerLeaveGame. If the server names the local player as the new master, that
        /// player is promoted first. The leaver is then removed, and each identity registered to
        /// the leaver is unregistered. Master objects are re-registered under Player.MasterNr; all
        /// others are destroyed immediately. Behaviours are notified last, with both the leaver's
        /// number and the new master's number.
        /// </summary>
        internal virtual void RemoveOtherPlayer(DataObject data)
        {
            byte PlayerNr = data.GetValue<byte>((byte)OpGameParams.AppPeerNumber);
            byte newMasterNum = data.GetValue<byte>((byte)OpGameParams.NewMasterClientPeerNumber);

            // Promotion happens before the loop below, so IsMaster is already true on the new
            // master when it decides whether to broadcast ownership.
            if(newMasterNum == LocalPlayer.PlayerNr)
            {
                LocalPlayer.IsMaster = true;
            }

            _roomInfo.RemovePlayer(PlayerNr); // update master
            List<NetworkIdentity> NetIDs = NetworkIdentityManager.UnregisterByPlayerNr(PlayerNr);
            Log(LogLevel.Debug, "A player[{0}] leave a room. Delete GO[{1}]", PlayerNr, NetIDs.Count);

            foreach (var ID in NetIDs)
            {
                    // Master objects outlive the player who held them: they revert to master
                    // ownership without local authority instead of being destroyed.
                    if (ID.IsMasterObjectId)
                    {
                        ID.OwnerPlayerNr = Player.MasterNr;
                        ID.LocalPlayerAuthority = false;
                        NetworkIdentityManager.Register(ID.gameObject, Player.MasterNr);
                        if (LocalPlayer.IsMaster)
                        {
                            // Only the client that now holds IsMaster broadcasts the transfer, so
                            // each master object produces a single TransferOwnership event.
                            TransferOwnership(ID, Player.MasterNr);
                        }
                    }
                    else
                        GameObject.DestroyImmediate(ID.gameObject);
            }

            sendLeaveMessage(PlayerNr, newMasterNum);
        }

        #region OnEvent Handler
        /// <summary>
        /// Reads Content and GameEventCode from the payload. If either is missing or mistyped, it
        /// logs and rethrows. Each event code becomes a closure over the content that reads its
        /// fields only when run. It runs immediately in OnlineState; otherwise it waits in
        /// eventWaitingQueue until OnLevelWasLoaded runs it.
        /// </summary>
        internal virtual void RaisedGameEventHandler(DataObject  payload)
        {
            DataObject content = null;
            EventCode evCode = EventCode.None;
            try
            {
                content = payload.GetValue<DataObject>((byte)AppParams.Content);
                evCode = (EventCode)payload.GetValue<int>((byte)AppParams.GameEventCode);
            }catch (Exception)
            {
                Log(LogLevel.Error, "Invalid Data format");
                throw;
            }

            Action action;
            switch (evCode)
            {
                // An AssetID missing from _spawnPrefabCache means the object is already in the
                // scene. Only its owner is updated, and only when that owner is not the master. A
                // known AssetID is instantiated at the sent pose, given the sent identity ID and
                // owner, and registered. A failed registration is only logged.
                case EventCode.Instantiation:
                    {
                        action = () =>
                        {
                            string assetID = content.GetValue<string>((byte)DataKey.AssetID);
                            int identityID = content.GetValue<int>((byte)DataKey.IdentityID);
                            // Position and rotation travel as float arrays and are converted back
                            // with ToVector3 and ToQuaternion, mirroring the ToArray calls in
                            // Instantiate.
                            Vector3 position = content.GetValue<float[]>((byte)DataKey.Position).ToVector3();
                            Quaternion rotation = content.GetValue<float[]>((byte)DataKey.Rotation).ToQuaternion();
                            byte owner = content.GetValue<byte>((byte)DataKey.Owner);

                            if (!_spawnPrefabCache.ContainsKey(assetID))
                            {
                                if (owner != Player.MasterNr)
                                {
                                    NetworkIdentity netIdentity = NetworkIdentityManager.Networkidentities[identityID];
                                    netIdentity.OwnerPlayerNr = owner;
                                }
                                return;
                            }

                            GameObject mapObject = _spawnPrefabCache[assetID];
                            GameObject instance = GameObject.Instantiate(mapObject, position, rotation);
                            NetworkIdentity identity = instance.GetComponent<NetworkIdentity>();
                            identity.Id = identityID;
                            identity.OwnerPlayerNr = owner;
                            Log(LogLevel.Info, "Instantiate");
                            if (!NetworkIdentityManager.Register(instance, owner))
                            {
                                Log(LogLevel.Error, "Failed to instantiate gameObject. AssetID [{0}] Owner[{1}]", assetID, owner);
                            }
                        };

                        break;
                    }
                // Applies a component update from the identity's owner. Updates for unknown
                // identity IDs are silently skipped. The first update after spawn is passed with
                // InitialState true, and the flag is cleared afterwards, so every later update is
                // deserialized as incremental.
                case EventCode.Serialize:
                    {
                        action = () =>
                        {
                            int targetID = content.GetValue<int>((byte)DataKey.IdentityID);
                            int componentID = content.GetValue<int>((byte)DataKey.ComponentID);
                            DataObject componentPayload = content.GetValue<DataObject>((byte)DataKey.ComponentPayload);
                            if (!NetworkIdentityManager.Networkidentities.ContainsKey(targetID))
                            {
                                return;
                            }

                            var identity = NetworkIdentityManager.Networkidentities[targetID];
                            var behaviour = identity.Behaviors[componentID];
                            behaviour.OnDeserialize(componentPayload, behaviour.InitialState);
                            if (behaviour.InitialState)
                            {
                                behaviour.InitialState = false;
                            }
                        };
                        break;
                    }
                // Destroys a registered object after the sender's delay, but only when the owner
                // in the message matches the locally recorded owner. A mismatch is logged and
                // ignored. An unknown ID does nothing.
                case EventCode.Destroy:
                    {
                        action = () =>
                        {
                            int identityID = content.GetValue<int>((byte)DataKey.IdentityID);
                            byte ownerPlayerNr = content.GetValue<byte>((byte)DataKey.Owner);
                            // The delay travels in milliseconds and becomes seconds for Destroy.
                            // For example, 1500 becomes 1.5f, and the default 0 destroys at the
                            // end of the frame.
                            float time = content.GetValue<int>((byte)DataKey.RemainingTime) / 1000f;
                            if (NetworkIdentityManager.Contains(identityID))
                            {
                                NetworkIdentity netIdentity = NetworkIdentityManager.Networkidentities[identityID];
                                if (netIdentity.OwnerPlayerNr != ownerPlayerNr)
                                {
                                    Log(LogLevel.Error, "Invalid network destroy");
                                    return;
                                }

                                var gameObject = NetworkIdentityManager.UnregisterByIdentityId(identityID);
                                Log(LogLevel.Info, "Destroy GO [{0}]", identityID);
                                UnityEngine.GameObject.Destroy(gameObject, time);
                            }
                        };
                        break;
                    }
                // Invokes the method by name through SendMessage on the identity's GameObject. A
                // non-empty argument object is passed as the single parameter. An empty one calls
                // the method with no parameter. RPCs for unknown identities are dropped after
                // logging the method name.
                case EventCode.Rpc:
                    {
                        action = () =>
                        {
                            int targetID = content.GetValue<int>((byte)DataKey.IdentityID);
                            string methodName = content.GetValue<string>((byte)DataKey.MethodName);
                            DataObject parameters = content.GetValue<DataObject>((byte)DataKey.RpcArgs);
                            Log(LogLevel.Info, "RPC: {0}", methodName);

                            if(NetworkIdentityManager.Networkidentities.ContainsKey(targetID))
                            {
                                var identity = NetworkIdentityManager.Networkidentities[targetID];

                                // Reads parameters.Count, so an RPC sent with a null argument
                                // object is not expected on this path.
                                if (parameters.Count > 0)
                                {
                                    identity.gameObject.SendMessage(methodName, parameters);
                                }
                                else
                                {
                                    identity.gameObject.SendMessage(methodName);
                                }
                            }
                        };
                        break;
                    }
                // Grants the request only when this client owns the object, or when the object is
                // master-owned and this client is master. The grant is a TransferOwnership
                // broadcast to everyone. Any other case is logged as an invalid request.
                case EventCode.RequestOwnership:
                    {
                        action = () =>
                        {
                            Log(LogLevel.Info, "Receive RequestOwnership");
                            int identityID = content.GetValue<int>((byte)DataKey.IdentityID);
                            byte playerNr = content.GetValue<byte>((byte)OpGameParams.AppPeerNumber);

                            if (NetworkIdentityManager.Networkidentities.ContainsKey(identityID))
                            {
                                var identity = NetworkIdentityManager.Networkidentities[identityID];

                                if(identity.OwnerPlayerNr == LocalPlayer.PlayerNr || (identity.OwnerPlayerNr == Player.MasterNr && IsMaster))
                                {
                                    TransferOwnership(identity, playerNr);
                                }else
                                {
                                    Log(LogLevel.Error, "Invalide ownership request");
                                }
                            }
                        };

                        break;
                    }
                // Applies the new owner. LocalPlayerAuthority is true for any owner other than
                // Player.MasterNr. The sender receives its own broadcast too, since
                // TransferOwnership targets ReceiverGroup.All.
                case EventCode.TransferOwnership:
                    {
                        action = () =>
                        {
                            Log(LogLevel.Info, "Receive TransferOwnership");
                            int identityID = content.GetValue<int>((byte)DataKey.IdentityID);
                            byte playerNumber = content.GetValue<byte>((byte)DataKey.Owner);
                            if (NetworkIdentityManager.Networkidentities.ContainsKey(identityID))
                            {
                                var identity = NetworkIdentityManager.Networkidentities[identityID];

                                identity.OwnerPlayerNr = playerNumber;
                                identity.LocalPlayerAuthority = (playerNumber != Player.MasterNr);
                            }
                        };

                        break;
                    }
                // Custom events are accepted but do nothing here.
                case EventCode.Custom:
                    {
                        action = () =>
                        {
                            return;
                        };
                        break;
                    }
                default:
                    // The error is logged when the closure runs, which may be later than arrival
                    // if the event was deferred.
                    action = () =>
                    {
                        Log(LogLevel.Error, "Unhandled EventCode: {0}", evCode);
                    };
                    break;
            }

            // The type test decides ordering: events received before OnlineState run after the
            // next online scene load's registration, never before.
            if(_gameStateMachine is OnlineState)
            {
                action();
            }else
            {
                eventWaitingQueue.Enqueue(action);
            }
        }
        #endregion
        #endregion
        #region Connection API
        /// <summary>
        /// Starts the lobby lookup. The game server connection is only attempted from inside the
        /// coroutine after a successful reply.
        /// </summary>
        public void Connect()
        {
            StartCoroutine(WaitForRequest());
        }

        /// <summary>
        /// Fixed path segment between the base URL and the app key in the lobby request.
        /// </summary>
        private readonly string _lobbyVersion = "lobby/v1/game/room";
        // Request to master server to get game server address for connection
        private IEnumerator WaitForRequest()
        {
            // Removes one trailing slash only. For example, "base/" becomes "base", while "base//"
            // becomes "base/".
            if(_url.LastIndexOf('/') + 1 == _url.Length)
            {
                _url = _url.Substring(0, _url.LastIndexOf('/'));
            }

            // Builds base/lobby/v1/game/room/{appkey}/{userID}?roomType={type}&version=2.0. The
            // user ID and room type are URI-escaped; the app key and version are inserted as they
            // are.
            string request = string.Format("{0}/{1}/{2}/{3}?roomType={4}&version={5}", _url, _lobbyVersion, _appkey, Uri.EscapeDataString(_userID), Uri.EscapeDataString(_roomType), _gameServerVersion);
            WWW www = new WWW(request);
            // Wait until receive the response from server.
            yield return www;

            // Only a transport-level error is reported here. A reply whose JSON says it failed is
            // handled inside the success branch.
            if (www.error == null) // Success
            {
                try
                {
                    // Expects header.resultCode, header.resultMessage and header.successful, plus
                    // gameServerInfo.ip, gameServerInfo.port as a string, and
                    // gameServerInfo.roomID. A missing key or wrong type throws into the catch
                    // below.
                    var data = JsonMapper.ToObject(www.text);
                    int resultCode = (int)data["header"]["resultCode"];
                    string message = (string)data["header"]["resultMessage"];
                    bool successful = (bool)data["header"]["successful"];

                    if (successful)
                    {
                        // Update server information for connection
                        _serverAddress = (string)data["gameServerInfo"]["ip"];
                        // The port arrives as a JSON string and is converted here. A non-numeric
                        // string throws and is reported as a connection failure.
                        _serverPort = Convert.ToInt32((string)data["gameServerInfo"]["port"]);
                        _roomID = (string)data["gameServerInfo"]["roomID"];
                        // Connect to returned game server
                        connectToGameServer();  
                        Log(LogLevel.Debug, "IP: {0}, Port: {1}", _serverAddress, _serverPort);
                    }
                    else // Lobby return error
                    {
                        // The server's result code and message are logged, and the listener
                        // receives OnFailedToConnect. No connection is attempted.
                        Log(LogLevel.Error, "Failed to get server address : {0}:{1}", resultCode, message);
                        SendListener(GOCallbacks.OnFailedToConnect);
                    }
                }
                catch(Exception ex)
                {
                    Log(LogLevel.Error,"Exception [{0}] : {1}\n{2}", ex, ex.Message,www.text);
                    SendListener(GOCallbacks.OnFailedToConnect);
                }
            }
            else // Http error 
            {
                Log(LogLevel.Error, "Http Error : {0}",www.error);
                SendListener(GOCallbacks.OnFailedToConnect);
            }
        }

        // Connect to the returned game server and register delegates for network processing
        internal void connectToGameServer()
        {
            // Makes sure the state machine is in BeginState before connecting, and replaces it
            // only when it is missing or of another type.
            if(_gameStateMachine == null || _gameStateMachine.GetType() != typeof(BeginState))
            {
                SwitchState(new BeginState(this));
            }

            // Resets the network identity ID allocator for the new session before anything
            // registers identities.
            NetworkIdentityIDs.Init();

            if (LogLevel != _logLevel)
            {
                _logLevel = LogLevel;
            }

            // Connect to server
            if (_connection.NetStatus == NetStates.Disconnected)
            {
                // Resolves the lobby-supplied host and port into an endpoint. The port is narrowed
                // to short for this call.
                IPEndPoint IPaddress = NetworkConnection.QueryDns(_serverAddress, (short)_serverPort);

                // The config is built and applied before connecting, so inspector changes to
                // transport settings take effect on each new connection.
                var config = new ConnectionConfig()
                {
                    ChannelCount = _channelCount,
                    DisconnectionTimeout = _disconnectTimeout,
                    IsCrcEnabled = _enableCrc,
                    MaxUnreliableCommands = _maxUnreliableCommands,
                    MtuSize = _mtu,
                    PingInterval = _pingInterval,
                    SentCountAllowance = _sentCountAllowance
                };

                _connection.Configure(config);

                try
                {
                    // register callback, once: the connection is kept for the next Connect
                    _connection.LogMessageReceived -= debugMessageReceived;
                    // Removing a handler that is not subscribed is a no-op for C# events, so each
                    // remove-then-add pair leaves exactly one subscription on the reused
                    // connection however many times this runs.
                    _connection.LogMessageReceived += debugMessageReceived;
                    _connection.StatusChanged -= statusChanged;
                    _connection.StatusChanged += statusChanged;
                    _connection.ResponseReceived -= operationResponseReceived;
                    _connection.ResponseReceived += operationResponseReceived;
                    _connection.EventReceived -= operationEventReceived;
                    _connection.EventReceived += operationEventReceived;
                }
                catch (ExecutionEngineException ex)
                {
                    Log(LogLevel.Error, "{0} [{1}] : {2}", IL2CPP_ERROR_MSG, ex, ex.Message);
                }

                // connect
                _connection.Connect(IPaddress, _version, System.Text.Encoding.UTF8.GetBytes(_appkey), protocol: System.Net.Sockets.ProtocolType.Udp);
            }else
            {
                Log(LogLevel.Warning, "NetState: {0}",_connection.NetStatus.ToString());
            }
        }

        /// <summary>
        /// Events are not handled on the connection's callback path. OnEvent is queued by name and
        /// runs during the next Update drain.
        /// </summary>
        private void operationEventReceived(EventMessage eventData)
        {
            sendGameObjectMessage(GOCallbacks.OnEvent.ToString(), eventData);
        }

        /// <summary>
        /// Responses follow the same route as events and reach OnResponse by name during Update.
        /// </summary>
        private void operationResponseReceived(ResponseMessage response)
        {
            sendGameObjectMessage(GOCallbacks.OnResponse.ToString(), response);
        }

        /// <summary>
        /// Messages below the current Logger.Current level are dropped before queuing. Those that
        /// pass reach OnDebugMessage as a two-element object array.
        /// </summary>
        private void debugMessageReceived(LogLevel level, string message)
        {
            if(Logger.Current <= level)
            {
                sendGameObjectMessage(GOCallbacks.OnDebugMessage.ToString(), level, message);
            }
        }

        /// <summary>
        /// Expects the two-element array that sendGameObjectMessage builds for level and message.
        /// Other shapes are ignored, and nothing is done without a NetworkLogCallback subscriber.
        /// </summary>
        private void OnDebugMessage(object[] parameters)
        {
            if (NetworkLogCallback == null)
            {
                return;
            }
            if ((parameters.Length == 2) && (parameters[0] is LogLevel || parameters[1] is string))
            {
                LogLevel level = (LogLevel)parameters[0];
                string message = (string)parameters[1];
                NetworkLogCallback(level, message);
            }
        }

        /// <summary>
        /// Maps connection status codes to queued callbacks by name. Disconnected, Exception and
        /// ExceptionOnConnect all end in OnDisconnected. Unlisted codes are ignored.
        /// </summary>
        private void statusChanged(StatusCode statusCode, string message)
        {
            switch (statusCode)
            {
                case StatusCode.Success:
                    sendGameObjectMessage(GOCallbacks.OnConnected.ToString());
                    break;
                case StatusCode.Failed:
                    sendGameObjectMessage(GOCallbacks.OnFailedToConnect.ToString(), message);
                    break;
                case StatusCode.ServerTime:
                    sendGameObjectMessage(GOCallbacks.OnServerTimeAvailable.ToString());
                    break;
                case StatusCode.Disconnected:
                case StatusCode.Exception:
                case StatusCode.ExceptionOnConnect:
                    sendGameObjectMessage(GOCallbacks.OnDisconnected.ToString(), message);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Disconnect client and server connection.
        /// When disconnect request is successful, OnDisconnected event is fired.
        /// </summary>
        public void Disconnect()
        {     
            // Requires Initialize to have run, since _connection is used without a null check.
            _connection.Disconnect();
        }
        #endregion

        #region RealTime API
        /// <summary>
        /// Announces a spawn to the other clients and adds it to the room's event cache. This
        /// method does not create the local copy. It returns false without sending unless the
        /// connection is Connected; otherwise it returns the send result. The IsMaster flag in the
        /// content is derived from owner == Player.MasterNr.
        /// </summary>
        internal bool Instantiate(byte  owner, string assetID, int identityID, Vector3 position, Quaternion rotation, SendOptions sendParameters = null)
        {
            if (_connection.NetStatus != NetStates.Connected)
            {
                return false;
            }

            DataObject instantiateEvent = new DataObject();
            instantiateEvent.SetInt32((byte)AppParams.GameEventCode, (int)EventCode.Instantiation);
            instantiateEvent.SetByte((byte)OpGameParams.EventReceiver, (byte)ReceiverGroup.Others);
            instantiateEvent.SetByte((byte)AppParams.EventCacheOp, (byte)CacheOperation.AddCache);

            DataObject content = new DataObject();
            content.SetString((byte)DataKey.AssetID, assetID);
            content.SetInt32((byte)DataKey.IdentityID, identityID);
            content.SetFloats((byte)DataKey.Position, position.ToArray());
            content.SetFloats((byte)DataKey.Rotation, rotation.ToArray());
            content.SetByte((byte)DataKey.Owner, owner);
            content.SetBoolean((byte)DataKey.IsMaster, owner == Player.MasterNr);

            instantiateEvent.SetDataObject((byte)AppParams.Content, content);

            // Callers may pass their own send options. The default is reliable and unencrypted on
            // the default channel.
            if(sendParameters == null)
            {
                sendParameters = new SendOptions()
                {
                    Channel = (byte)_defaultChannel,
                    IsEncrypted = false,
                    QoS = QosType.Reliable
                };
            }

            return _connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, instantiateEvent, sendParameters);
        }

        /// <summary>
        /// Allowed when the object is master-owned and this client is master, or when this client
        /// owns it. For example, a player-2 object can only be destroyed by player 2. The request
        /// also removes the cached event. The delay is in milliseconds. Unlike Instantiate, the
        /// connection state is not checked first.
        /// </summary>
        internal bool Destroy(NetworkIdentity identity, int time = 0,SendOptions sendParameters = null)
        {
            if((identity.BelongToMaster && IsMaster) || identity.OwnerPlayerNr == LocalPlayer.PlayerNr)
            {
                DataObject evData = new DataObject();
                evData.SetInt32((byte)AppParams.GameEventCode, (int)EventCode.Destroy);
                evData.SetByte((byte)OpGameParams.EventReceiver, (byte)ReceiverGroup.Others);
                evData.SetByte((byte)AppParams.EventCacheOp, (byte)CacheOperation.RemoveCache);

                DataObject content = new DataObject();
                content.SetInt32((byte)DataKey.IdentityID, identity.Id);
                content.SetInt32((byte)DataKey.RemainingTime, time);
                content.SetByte((byte)DataKey.Owner, identity.OwnerPlayerNr);

                evData.SetDataObject((byte)AppParams.Content, content);

                if (sendParameters == null)
                {
                    sendParameters = new SendOptions()
                    {
                        Channel = (byte)_defaultChannel,
                        IsEncrypted = true,
                        QoS = QosType.Reliable
                    };
                }

                return _connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, evData, sendParameters);
            }
            return false;
        }

        /// <summary>
        /// An explicit player list takes precedence: when playerNrs is non-null, only TargetPlayers
        /// is set and receiverGroup is ignored. The caller chooses the cache operation, and a false
        /// return means the connection was not Connected or the send failed.
        /// </summary>
        internal bool RPC(NetworkIdentity identity, string methodName, DataObject parameters, CacheOperation cache, byte[] playerNrs = null, ReceiverGroup receiverGroup = ReceiverGroup.Others, SendOptions sendParameters = null)
        {
            if (_connection.NetStatus != NetStates.Connected)
            {
                return false;
            }

            DataObject evData = new DataObject();
            evData.SetInt32((byte)AppParams.GameEventCode, (int)EventCode.Rpc);
            if(playerNrs != null)
            {
                evData.SetBytes((byte)OpGameParams.TargetPlayers, playerNrs);
            }
            else
            {
                evData.SetByte((byte)OpGameParams.EventReceiver, (byte)receiverGroup);
            }
            evData.SetByte((byte)AppParams.EventCacheOp, (byte)cache);

            DataObject content = new DataObject();
            content.SetInt32((byte)DataKey.IdentityID, identity.Id);
            content.SetString((byte)DataKey.MethodName, methodName);
            content.SetDataObject((byte)DataKey.RpcArgs, parameters);
            evData.SetDataObject((byte)AppParams.Content, content);

            if (sendParameters == null)
            {
                sendParameters = new SendOptions()
                {
                    Channel = (byte)_defaultChannel,
                    IsEncrypted = false,
                    QoS = QosType.Reliable
                };
            }

            return _connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, evData, sendParameters);
        }

        /// <summary>
        /// Uses ReceiverGroup.None with RemoveCache, so no client receives the event. It only asks
        /// the server to drop a cached RPC for this identity and method name.
        /// </summary>
        internal bool RemoveRPC(NetworkIdentity identity, string methodName, SendOptions sendParameters = null)
        {
            if (_connection.NetStatus != NetStates.Connected)
            {
                return false;
            }

            DataObject evData = new DataObject();
            evData.SetInt32((byte)AppParams.GameEventCode, (int)EventCode.RemoveRpc);
            evData.SetByte((byte)OpGameParams.EventReceiver, (byte)ReceiverGroup.None);
            evData.SetByte((byte)AppParams.EventCacheOp, (byte)CacheOperation.RemoveCache);

            DataObject content = new DataObject();
            content.SetInt32((byte)DataKey.IdentityID, identity.Id);
            content.SetString((byte)DataKey.MethodName, methodName);
            evData.SetDataObject((byte)AppParams.Content, content);

            if (sendParameters == null)
            {
                sendParameters = new SendOptions()
                {
                    Channel = (byte)_defaultChannel,
                    IsEncrypted = false,
                    QoS = QosType.Reliable
                };
            }

            return _connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, evData, sendParameters);
        }


        /// <summary>
        /// Routes the request to whoever can grant it: the master group for master-owned objects,
        /// otherwise the single current owner by number. The local player number is included so the
        /// handler knows whom to transfer to. The request is not cached, and the connection state
        /// is not checked.
        /// </summary>
        internal bool RequestOwnership(NetworkIdentity identity)
        {
            DataObject evData = new DataObject();
            evData.SetInt32((byte)AppParams.GameEventCode, (int)EventCode.RequestOwnership);
            if (identity.BelongToMaster)
            {
                evData.SetByte((byte)OpGameParams.EventReceiver, (byte)ReceiverGroup.Master);
            }
            else
            {
                byte[] owner = new byte[] { identity.OwnerPlayerNr };
                evData.SetBytes((byte)OpGameParams.TargetPlayers, owner);
            }

            evData.SetByte((byte)AppParams.EventCacheOp, (byte)CacheOperation.NoCache);

            DataObject content = new DataObject();
            content.SetInt32((byte)DataKey.IdentityID, identity.Id);
            content.SetByte((byte)OpGameParams.AppPeerNumber, LocalPlayer.PlayerNr); // Send owner ship requset from
            evData.SetDataObject((byte)AppParams.Content, content);

            SendOptions sendParameters = new SendOptions()
            {
                Channel = (byte)_defaultChannel,
                IsEncrypted = false,
                QoS = QosType.Reliable
            };

            return _connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, evData, sendParameters);
        }

        /// <summary>
        /// Broadcasts to all clients, the sender included, and replaces any cached ownership event.
        /// This lets the latest owner persist in the room's cache.
        /// </summary>
        internal bool TransferOwnership(NetworkIdentity identity, byte newOwner)
        {
            DataObject evData = new DataObject();
            evData.SetInt32((byte)AppParams.GameEventCode, (int)EventCode.TransferOwnership);
            evData.SetByte((byte)OpGameParams.EventReceiver, (byte)ReceiverGroup.All);
            evData.SetByte((byte)AppParams.EventCacheOp, (byte)CacheOperation.ReplaceCache);

            DataObject content = new DataObject();
            content.SetByte((byte)DataKey.Owner, newOwner);
            content.SetInt32((byte)DataKey.IdentityID, identity.Id);
            evData.SetDataObject((byte)AppParams.Content, content);

            SendOptions sendParameters = new SendOptions()
            {
                Channel = (byte)_defaultChannel,
                IsEncrypted = false,
                QoS = QosType.Reliable
            };
            Log(LogLevel.Info, "Send TransferOwnership");
            return _connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, evData, sendParameters);
        }

        /// <summary>
        /// While connected, this rebuilds the spawn prefab cache, clears the identity registry, and
        /// registers each scene NetworkIdentity under the master, giving it an ID if it has none.
        /// It then calls OnStart on every behaviour and finally runs deferred events. A prefab
        /// without NetworkIdentity, or a scene object not owned by master, logs and returns, which
        /// skips all later steps, including the deferred events.
        /// </summary>
        internal void OnLevelWasLoaded()
        {
            // Before entering any online scene
            if (_connection != null && _connection.NetStatus == NetStates.Connected)
            {
                _spawnPrefabCache.Clear();
                foreach (var go in _spawnPrefabs)
                {
                    var identity = go.GetComponent<NetworkIdentity>();
                    if (identity == null)
                    {
                        Log(LogLevel.Error, "Invalid spawn prefab due to no NetworkIdentity.");
                        return;
                    }
                    // Dictionary.Add throws on a repeated key, so two spawn prefabs with the same
                    // AssetID abort this method.
                    _spawnPrefabCache.Add(identity.AssetID, go);
                }
                NetworkIdentityManager.Clear();

                // Put scene serialized objects to networkIdentityManager for synchoronizer
                var sceneGOnIdentity = GameObject.FindObjectsOfType <NetworkIdentity>();
                foreach (var identity in sceneGOnIdentity)
                {
                    if (!identity.BelongToMaster)
                    {
                        Log(LogLevel.Error, "Invalid GameObject. Only GameObjects which belong to master can exit before secne load");
                        return;
                    }

                    identity.OwnerPlayerNr = Player.MasterNr;
                    // A negative ID marks a scene object without an assigned network ID. The
                    // allocator is asked for one under the master's number.
                    if(identity.Id < 0)
                    {
                        identity.Id = NetworkIdentityIDs.GetNetworkIdentityID(identity.OwnerPlayerNr);
                    }
                    NetworkIdentityManager.Register(identity.gameObject, identity.OwnerPlayerNr);
                }

                foreach (var go in NetworkIdentityManager.Networkidentities)
                {
                    NetworkBehaviour[] networkBehaviour = go.Value.GetComponents<NetworkBehaviour>();
                    foreach (var behaviour in networkBehaviour)
                    {
                        behaviour.OnStart();
                    }
                }

                // Deferred events run only after registration, so spawn, sync and RPC closures can
                // find the scene objects they target.
                while (eventWaitingQueue.Count > 0)
                {
                    var action = eventWaitingQueue.Dequeue();
                    action();
                }
            }
            // Before fetching server information
            if (_connection.NetStatus == NetStates.Disconnected)
            {
                eventWaitingQueue.Clear();
                NetworkIdentityManager.Clear();
                Initialize();
            }
        }

        #region GameState API
        #endregion
        #endregion

        #region Constant variables
        private string _serverAddress = "127.0.0.1";
        private int _serverPort = 10000;
        #endregion

        #region Unity Lifecycle Overrides
        /// <summary>
        /// With dontDestroyOnLoad, a second instance removes its HUD and its own GameObject and
        /// keeps the first. Without it, the newest instance simply takes the singleton slot.
        /// Logger.Current is set first so the duplicate's log line is filtered correctly.
        /// </summary>
        void Awake()
        {
            Logger.Current = LogLevel;
            if (_dontDestroyOnLoad)
            {
                if (singleton != null)
                {
                    Log(LogLevel.Info, "NetworkManager created but singleton already exists");

                    // destroy Object
                    DestroyImmediate(gameObject.GetComponent<NetworkManagerHUD>());
                    // The second argument allows destroying the object even if it is an asset.
                    DestroyImmediate(gameObject, true);
                    return;
                }
                singleton = this;

                _hud = gameObject.GetComponent<NetworkManagerHUD>();
            }
            else
            {
                singleton = this;
            }
        }

        /// <summary>
        /// This function is only called once for wake up procedure completed
        /// </summary>
        void Start()
        {
            // Set global variables
            Initialize();
        }

        /// <summary>
        /// Update game logic
        /// - Process message container
        /// - Update network event
        /// - Send state call for every update
        /// </summary>
        void Update()
        {
            // Only the singleton processes callbacks, the network and game state.
            if (singleton != this)
                return;
            // check callback delegate queue
            while (_gameObjectMessageQueue.Count > 0)
            {
                Action action;
                // Only the dequeue is locked, and the action runs outside the lock. An action can
                // therefore enqueue further messages, which are picked up by this same loop.
                lock (_syncRoot)
                {
                    action = _gameObjectMessageQueue.Dequeue();
                }
                action();
            }

            // The status is sampled before pumping so that a drop during this frame's update can
            // be detected below.
            NetStates preNetstate = _connection.NetStatus;

            // Process network events
            UpdateNetwork();

            // If the connection was Connected before this frame's update and is not afterwards,
            // the state step and statistics are skipped for this frame. For example, Connected
            // changing to Disconnected returns here.
            if(preNetstate == NetStates.Connected && preNetstate != _connection.NetStatus)
            {
                return;
            }

            // Event from state machine
            if (_gameStateMachine != null)
            {
                _gameStateMachine.StateUpdate();
            }

            // Show network statistics
            if (_showNetworkStats && (_connection.NetStatus == NetStates.Connected))
            {
                // These are snapshots of the connection's counters, refreshed each frame only
                // while stats are shown.
                NetworkStatistic.TimeOfLastReceive = _connection.Statistics.TimestampOfLastReceive;
                NetworkStatistic.LastServerSentTime = _connection.Statistics.TimestampOfLastServerSentTime;
                NetworkStatistic.TimeOfLastAck = _connection.Statistics.TimestampOfLastAckReceived;
                NetworkStatistic.RoundTripTime = _connection.Statistics.RoundTripTime;
                NetworkStatistic.CrcErrorCount = _connection.Statistics.CrcErrorCount;
                NetworkStatistic.ReliableCommandsRepeated = _connection.Statistics.ReliableCommandsRepeated;
                NetworkStatistic.AckWaitQueueCount = _connection.AckWaitQueueCount;
            }
        }

        /// <summary>
        /// Disconnects if still connected, so a destroyed manager does not leave its connection
        /// open.
        /// </summary>
        void OnDestroy()
        {

            DestroyNetwork();
            Log(LogLevel.Verbose, "NetworkManager destroyed");
        }

        /// <summary>
        /// Called when unity is going to be terminated.
        /// </summary>
        void OnApplicationQuit()
        {
            // Stop sending and receive socket
            DestroyNetwork();
        }
        #endregion

        /// <summary>
        /// Pumps the connection first so incoming data and status are current, then sends component
        /// updates only if still Connected.
        /// </summary>
        private void UpdateNetwork()
        {
            _connection.NetworkUpdate();

            // Update game object 
            if (_connection.NetStatus == NetStates.Connected)
                UpdateNetworkBehaviour();
        }

        /// Send network call with parameters if game is on progress
        private void UpdateNetworkBehaviour()
        {
            // If network data was not sent, set packet buffer to event.
            List<UpdateEvent> dataList = new List<UpdateEvent>();
            // Collects one Serialize event per ready component and sends them after the scan, each
            // on that component's own channel and QoS, unencrypted and uncached.
            foreach (var go in NetworkIdentityManager.Networkidentities)
            {
                var identity = go.Value;

                // Only objects this client owns are sent, plus master-owned objects when this
                // client is master. All others are skipped.
                if (identity.OwnerPlayerNr != LocalPlayer.PlayerNr && !(IsMaster && identity.BelongToMaster))
                    continue;
                foreach (var comp in identity.Behaviors)
                {
                    var component = comp.Value;
                    // A component is sent only when its send rate allows and it is dirty. If
                    // OnSerialize returns false, the dirty bit stays set so the component is
                    // retried on a later frame.
                    bool readyToSend = component.CheckSendRate();
                    if (!readyToSend)
                    {
                        continue;
                    }

                    if (!component.DirtyBit)
                    {
                        continue;
                    }

                    DataObject componentPayload = new DataObject();
                    if (!component.OnSerialize(componentPayload, component.InitialState))
                    {
                        continue;
                    }

                    // The dirty bit and InitialState are cleared after a successful serialize even
                    // if the payload is empty. An empty payload therefore consumes the update
                    // without sending anything.
                    component.DirtyBit = false;
                    if (component.InitialState)
                    {
                        component.InitialState = false;
                    }

                    if (componentPayload.Count == 0)
                    {
                        continue;
                    }

                    DataObject evData = new DataObject();
                    evData.SetInt32((byte)AppParams.GameEventCode, (int)EventCode.Serialize);
                    evData.SetByte((byte)OpGameParams.EventReceiver, (byte)ReceiverGroup.Others);
                    evData.SetByte((byte)AppParams.EventCacheOp, (byte)CacheOperation.NoCache);  // No cache

                    DataObject content = new DataObject();
                    content.SetInt32((byte)DataKey.IdentityID, identity.Id);
                    content.SetInt32((byte)DataKey.ComponentID, component.Id);
                    content.SetDataObject((byte)DataKey.ComponentPayload, componentPayload);
                    evData.SetDataObject((byte)AppParams.Content, content);

                    dataList.Add(new UpdateEvent() { Payload = evData, Channel = component.GetNetworkChannel(), Qos = component.GetQoS() });
                }
            }

            foreach (var data in dataList)
            {
                SendOptions sendParameters = new SendOptions()
                {
                    Channel = data.Channel,        // Send network data to reserved channel
                    IsEncrypted = false,
                    QoS = data.Qos
                };
                _connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, data.Payload, sendParameters);
            }
        }

        /// <summary>
        /// Replaces the state with no exit or enter calls. Whether events are deferred depends on
        /// the new state's type.
        /// </summary>
        internal void SwitchState(IGameStateBase state)
        {
            _gameStateMachine = state;
        }

        #region private network function
        /// <summary>
        /// Skips the call when the connection was never created or is already Disconnected, so it
        /// can be called from both OnDestroy and OnApplicationQuit.
        /// </summary>
        private void DestroyNetwork()
        {
            // Might be disconnected automatically
            if (_connection == null || _connection.NetStatus == NetStates.Disconnected)
            {
                return;
            }
            _connection.Disconnect();
        }
        #endregion
        #region message control
        /// <summary>
        /// Queues a SendMessage with no argument to this component's GameObject. Missing receivers
        /// are tolerated.
        /// </summary>
        public void sendGameObjectMessage(string method)
        {
            lock (_syncRoot)
            {
                _gameObjectMessageQueue.Enqueue(() =>
                {
                    SendMessage(method, SendMessageOptions.DontRequireReceiver);
                });
            }
        }

        /// <summary>
        /// A single argument is passed unwrapped. Two or more are passed as one object array, which
        /// is why OnDebugMessage takes object[].
        /// </summary>
        public void sendGameObjectMessage(string method, params object[] objs)
        {
            lock (_syncRoot)
            {
                _gameObjectMessageQueue.Enqueue(() =>
                {
                    if (objs != null && objs.Length == 1)
                    {
                        SendMessage(method, objs[0], SendMessageOptions.DontRequireReceiver);
                    }
                    else
                    {
                        SendMessage(method, objs, SendMessageOptions.DontRequireReceiver);
                    }
                });
            }
        }

        /// <summary>
        /// Notifies every registered behaviour that a player joined, including behaviours on master
        /// objects.
        /// </summary>
        private void sendJoinMessage(byte playerNum)
        {
            iterateAllBehaviour((b) =>
            {
                b.OnJoinedRoom(playerNum);
           }); 
        }

        /// <summary>
        /// Called after ownership cleanup, so destroyed identities are already unregistered and
        /// only surviving behaviours are notified.
        /// </summary>
        private void sendLeaveMessage(byte playerNum, byte newMasterNum)
        {
            iterateAllBehaviour((b) =>
            {
                b.OnLeavedRoom(playerNum, newMasterNum);
            });
        }

        /// <summary>
        /// Visits each behaviour of each registered identity. The action must not register or
        /// unregister identities while this runs.
        /// </summary>
        private void iterateAllBehaviour(Action<NetworkBehaviour> action)
        {
            foreach(var ID in NetworkIdentityManager.Networkidentities.Values)
            {
                foreach(var comp in ID.Behaviors.Values)
                {
                    action(comp);
                }
            }
        }

        /// <summary>
        /// Notifies the optional listener GameObject by callback name. Nothing happens if no
        /// listener is set, and missing methods are tolerated.
        /// </summary>
        private void SendListener(GOCallbacks callback)
        {
            if (_listener != null)
                _listener.SendMessage(callback.ToString(), SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>
        /// Runs from Start and again after a disconnect is seen in OnLevelWasLoaded. It resets the
        /// state machine and game state but keeps any existing connection, so its handlers and
        /// settings carry over to the next connect.
        /// </summary>
        private void Initialize()
        {
            // DDOL for serverless application
            if (_dontDestroyOnLoad)
            {
                DontDestroyOnLoad(transform.gameObject);
            }

            _gameStateMachine = new BeginState(this);

            GameState = GameStates.LeaveGame;

            if (_connection == null)
            {
                _connection = new NetworkConnection();
            }
        }
        #endregion

        #region LOG
        /// <summary>
        /// Skips null or empty messages, then writes only when the level is at or above
        /// Logger.Current. Verbose, Info and Debug go to Debug.LogFormat, Warning to
        /// LogWarningFormat, and Error and Severe to LogErrorFormat. Other levels write nothing.
        /// </summary>
        private void Log(LogLevel level, string msg, params object[] args)
        {
            if (string.IsNullOrEmpty(msg))
                return;

            // Logger is set by configure and Log level is larger or equal then logger
            if (Logger.Current <= level)
            {
                // about LogError
                // https://docs.unity3d.com/ScriptReference/Debug.LogError.html
                switch (level)
                {
                    case LogLevel.Verbose:
                    case LogLevel.Info:
                    case LogLevel.Debug:
                        Debug.LogFormat(msg, args);
                        break;
                    case LogLevel.Warning:
                        Debug.LogWarningFormat(msg, args);
                        break;
                    case LogLevel.Error:
                    case LogLevel.Severe:
                        Debug.LogErrorFormat(msg, args);

                        break;
                    default:
                        break;
                }
            }
        }
        #endregion
    }
}
