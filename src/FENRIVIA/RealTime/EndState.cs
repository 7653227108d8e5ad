/*
 * Terminal state: all of its work happens in the constructor, and StateUpdate does nothing.
 */
using UnityEngine.SceneManagement;

namespace FENRIVIA.RealTime
{
    class EndState : IGameStateBase
    {
        private readonly NetworkManager _manager;

        public EndState(NetworkManager manager)
        {
            _manager = manager;
            // An empty OfflineScene, or one that is already active, skips both the disconnect and
            // the scene load and only calls OnLevelWasLoaded.
            if (manager.OfflineScene.Length > 0 && manager.OfflineScene != SceneManager.GetActiveScene().name)
            {
                _manager.Disconnect();
                SceneManager.LoadScene(manager.OfflineScene);
            }
            else
            {
                manager.OnLevelWasLoaded();
            }
        }

        public void StateUpdate()
        {
        }
    }
}
