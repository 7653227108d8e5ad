/*
 * In-game state. Construction loads OnlineScene when one is named and not already active;
 * otherwise it calls OnLevelWasLoaded directly. Each StateUpdate switches to EndState once
 * GameState is LeaveGame or NetStatus is FinishedRoom.
 */
using UnityEngine.SceneManagement;

namespace FENRIVIA.RealTime
{
    class OnlineState : IGameStateBase
    {
        private readonly NetworkManager _manager;
        public OnlineState(NetworkManager manager)
        {
            _manager = manager;

            if (manager.OnlineScene.Length > 0 && manager.OnlineScene != SceneManager.GetActiveScene().name)
            {
                SceneManager.LoadScene(manager.OnlineScene);
            }
            else
            {
                manager.OnLevelWasLoaded();
            }
        }

        public void StateUpdate()
        {
            if (_manager.GameState == GameStates.LeaveGame || _manager.NetStatus == Haste.NetStates.FinishedRoom)
            {
                _manager.SwitchState(new EndState(_manager));
            }
        }
    }
}
