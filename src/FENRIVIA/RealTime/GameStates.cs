namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Where the NetworkManager stands between connecting and leaving a room.
    /// </summary>
    public enum GameStates
    {
        LeaveGame,
        ConnectEstablished,
        Auth,
        JoinGame
    }
}
