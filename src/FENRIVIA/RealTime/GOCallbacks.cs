namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Message names the NetworkManager sends to itself (its own methods) and to its Listener.
    /// </summary>
    public enum GOCallbacks
    {
        OnConnected,
        OnFailedToConnect,
        OnJoinedGame,
        OnDisconnected,
        OnServerTimeAvailable,
        OnResponse,
        OnEvent,
        OnDebugMessage
    }
}
