// Stand-in for the protocol codes of the realtime game server: the request, event and parameter
// codes that the client (NetworkManager) and the server stand-in share. The numbers are this
// project's own; keys that sit side by side in one DataObject (AppParams, OpGameParams and the
// SDK's DataKey) never share a value.
namespace LadyBug.Operations
{
    /// <summary>
    /// Requests a client sends; a response carries the same code back.
    /// </summary>
    public enum OperationRequestCode : byte
    {
        Authenticate = 1,
        CreateGame = 2,
        JoinGame = 3,
        JoinRandomGame = 4,
        RaiseEvent = 5
    }

    /// <summary>
    /// Events the server sends on its own.
    /// </summary>
    public enum OperationEventCode : byte
    {
        PlayerJoinGame = 1,
        PlayerLeaveGame = 2,
        RaisedGameEvent = 3,
        ShutdownWarning = 4
    }

    /// <summary>
    /// Application keys: authentication, user info, error answers and raised events.
    /// </summary>
    public enum AppParams : byte
    {
        AppKey = 1,
        UserId = 2,
        AppUserProperty = 3,
        UserInfo = 4,
        AppReturnCode = 5,
        AppReturnMessage = 6,
        GameEventCode = 7,
        EventCacheOp = 8,
        Content = 9,
        RemainingTime = 10
    }

    /// <summary>
    /// Room keys: room settings, the join answer, and the receivers of a raised event.
    /// </summary>
    public enum OpGameParams : byte
    {
        RoomType = 20,
        MaxPlayers = 21,
        OpenGameRoom = 22,
        NotifyToServer = 23,
        IsDeleteCacheOnLeave = 24,
        TargetGame = 25,
        AppPeerNumber = 26,
        IsMasterPeer = 27,
        Players = 28,
        GameProperty = 29,
        NewMasterClientPeerNumber = 30,
        EventReceiver = 31,
        TargetPlayers = 32
    }
}

namespace RealtimeMultiplayer.Operations.Response
{
    /// <summary>
    /// Sent as a short under AppParams.AppReturnCode in an error response.
    /// </summary>
    public enum ErrorCode : short
    {
        InvalidAppKey = 1,
        NotAuthenticated = 2,
        GameNotFound = 3,
        GameFull = 4,
        InvalidOperation = 5
    }
}
