namespace FENRIVIA.RealTime
{
    /// <summary>
    /// How the NetworkManager enters a room once authenticated.
    /// </summary>
    public enum RoomOperation
    {
        JoinRandom,
        Create,
        Join
    }
}
