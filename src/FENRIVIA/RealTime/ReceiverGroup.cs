namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Who receives a raised event: Others, All (the sender too), the Master, or nobody (cache
    /// operations only).
    /// </summary>
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        Master = 2,
        None = 3
    }
}
