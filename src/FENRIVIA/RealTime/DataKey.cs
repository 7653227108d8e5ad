namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Keys of a game event's content. They start at 100 so they never meet the protocol's
    /// AppParams and OpGameParams keys that share a content; the server stand-in reads
    /// IdentityID and MethodName for its cache.
    /// </summary>
    public enum DataKey : byte
    {
        AssetID = 100,
        IdentityID = 101,
        Position = 102,
        Rotation = 103,
        Owner = 104,
        IsMaster = 105,
        ComponentID = 106,
        ComponentPayload = 107,
        RemainingTime = 108,
        MethodName = 109,
        RpcArgs = 110
    }
}
