namespace FENRIVIA.RealTime
{
    /// <summary>
    /// What the server's event cache does with a raised event, for players who join later.
    /// </summary>
    public enum CacheOperation : byte
    {
        NoCache = 0,
        AddCache = 1,
        RemoveCache = 2,
        ReplaceCache = 3
    }
}
