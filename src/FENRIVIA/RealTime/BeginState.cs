/*
 * Starting state: each StateUpdate reads the manager's GameState and, on JoinGame, switches to a
 * new OnlineState; any other GameState leaves this state in place.
 */
using UnityEngine;

namespace FENRIVIA.RealTime
{
    public class BeginState : IGameStateBase
    {
        private readonly NetworkManager _manager;
        public BeginState(NetworkManager manager)
        {
            _manager = manager;
        }

        public void StateUpdate()
        {
            switch (_manager.GameState)
            {
                case GameStates.JoinGame:
                    if (_manager != null)
                    {
                        _manager.SwitchState(new OnlineState(_manager));
                    }
                    break;
            }
        }
    }
}
