namespace FENRIVIA.RealTime
{
    /// <summary>
    /// A state of the NetworkManager's state machine, updated once a frame.
    /// </summary>
    public interface IGameStateBase
    {
        void StateUpdate();
    }
}
