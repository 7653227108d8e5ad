namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Game event codes carried under AppParams.GameEventCode of a raised event.
    /// </summary>
    public enum EventCode
    {
        None,
        Instantiation,
        Serialize,
        Destroy,
        Rpc,
        RemoveRpc,
        RequestOwnership,
        TransferOwnership,
        Custom
    }
}
