namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Persistent RPCs are cached for players who join later; Ephemeral ones are not.
    /// </summary>
    public enum RpcType
    {
        Ephemeral,
        Persistent
    }
}
