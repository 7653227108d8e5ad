/*
 * Draws an immediate-mode debug panel for the NetworkManager on the same object. Each OnGUI call
 * first checks ShowRuntimeGUI, then shows the connected panel or the disconnected panel depending
 * on RealtimeNetwork.IsNetworkActive. The connected panel holds the status, address, port, master
 * flag, optional statistics and a Disconnect button. The disconnected panel holds the status, a
 * user ID field and a Connect button. Both panels stack their controls downward from offsetX and
 * offsetY.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;
using System.ComponentModel;


namespace FENRIVIA.RealTime
{
    [RequireComponent(typeof(NetworkManager))]
    [AddComponentMenu("FENRIVIA/Network Manager HUD")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class NetworkManagerHUD : MonoBehaviour
    {
        public NetworkManager _manager;

        public bool ShowRuntimeGUI = true;

        string currentScene;

        //GUI UI
        [SerializeField]
        public bool showGUI = true;

        [SerializeField]
        public int offsetX = 10;

        [SerializeField]
        public int offsetY = 10;

        /// <summary>
        /// Vertical step in pixels between rows. Each `top += lineInterval` inside a call's
        /// arguments moves down before that row is drawn.
        /// </summary>
        readonly int lineInterval = 24;

        void OnGUI()
        {
            // Turning this off hides both panels, including the Connect and Disconnect buttons.
            if (!ShowRuntimeGUI)
            {
                return;
            }

            if (RealtimeNetwork.IsNetworkActive)
            {
                ShowConnectedGUI();
            }
            else
            {
                ShowDisconnectedGUI();
            }
        }
        void OnLevelWasLoaded(int level)
        {
            currentScene = Application.loadedLevelName;
        }

        /// <summary>
        /// Rows fall at offsetY, then +24, +48 and +72. With offsetY 10 the Disconnect button lands
        /// at 106, or at 274 when the seven statistic rows are shown.
        /// </summary>
        void ShowConnectedGUI()
        {
            int left = offsetX;
            int top = offsetY;

            GUI.Label(new Rect(left, top, 200, 20), "Status: " + _manager.NetStatus.ToString());
            GUI.Label(new Rect(left, top += lineInterval, 200, 20), "IP: " + _manager.ServerAddress);
            GUI.Label(new Rect(left, top += lineInterval, 200, 20), "Port: " + _manager.ServerPort);
            GUI.Label(new Rect(left, top += lineInterval, 200, 20), "IsMaster: " + _manager.IsMaster);

            if (_manager.ShowNetworkStats)
            {
                GUI.Label(new Rect(left, top += lineInterval, 200, 20), "Time Of Last Receive: " + _manager.NetworkStatistic.TimeOfLastReceive.ToString());
                GUI.Label(new Rect(left, top += lineInterval, 200, 20), "Time Of Last Server Sent: " + _manager.NetworkStatistic.LastServerSentTime.ToString());
                GUI.Label(new Rect(left, top += lineInterval, 200, 20), "Time Of Last Ack: " + _manager.NetworkStatistic.TimeOfLastAck.ToString());
                GUI.Label(new Rect(left, top += lineInterval, 200, 20), "Round Trip Time: " + _manager.NetworkStatistic.RoundTripTime.ToString());
                GUI.Label(new Rect(left, top += lineInterval, 200, 20), "CRC Error Count: " + _manager.NetworkStatistic.CrcErrorCount.ToString());
                GUI.Label(new Rect(left, top += lineInterval, 200, 20), "Reliable Commands Repeated: " + _manager.NetworkStatistic.ReliableCommandsRepeated.ToString());
                GUI.Label(new Rect(left, top += lineInterval, 200, 20), "Ack Wait Queue Count: " + _manager.NetworkStatistic.AckWaitQueueCount.ToString());
            }

            if (GUI.Button(new Rect(left, top += lineInterval, 100, 20), "Disconnect"))
            {
                _manager.Disconnect();
            }
        }

        void ShowDisconnectedGUI()
        {
            int left = offsetX;
            int top = offsetY;

            GUI.Label(new Rect(left, top, 200, 20), "Status: " + _manager.NetStatus.ToString());
            GUI.Label(new Rect(left, top += lineInterval, 100, 20), "UserID");
            // GUI.TextField returns the edited text every frame, and that text is written straight
            // back into UserID. So when Connect is pressed, UserID holds whatever was typed.
            _manager.UserID = GUI.TextField(new Rect(left, top += lineInterval, 100, 20), _manager.UserID);
            if (GUI.Button(new Rect(left, top += lineInterval, 100, 20), "Connect"))
            {
                _manager.Connect();
            }
        }

        void Start()
        {
            // Replaces any manager assigned in the inspector with the required sibling component.
            _manager = GetComponent<NetworkManager>();

            currentScene = SceneManager.GetActiveScene().name;
        }
    }
}
