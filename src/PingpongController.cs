using System.Collections;
using FENRIVIA.RealTime;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 매치된 유저 2명을 배정하고 인 게임 내 스테이지를 관장하는 스크립트
/// </summary>
public class PingpongController : NetworkBehaviour
{
	/// <summary>
	/// Default seconds the leave panel stays up before disconnecting.
	/// </summary>
	private const float WAIT_DISCONNECT_TIME = 1.5f;

	#region Serialized Field

	public Transform firstPlayerSpawnPoint;
	public Transform secondPlayerSpawnPoint;

	public GameObject playerPrefab;

	public GameObject disconnectPanel;
	public Text stateText;

	#endregion

	NetworkManager _manager;
	BallController _ball;
	PingpongPlayer _enemy;

	bool _canPlay;

	/// <summary>
	/// 게임이 정상적으로 실행되는지 체크
	/// </summary>
	public bool CanPlay
	{
		get
		{
			return _canPlay;
		}
	}

	/// <summary>
	/// 인 게임내 Host와 연결되었는지 체크
	/// </summary>
	public bool IsConnect
	{
		get
		{
			// True only while the manager reports a Connected network state.
			return _manager.NetStatus == Haste.NetStates.Connected;
		}
	}

	/// <summary>
	/// 이 게임의 플레이어
	/// </summary>
	public static PingpongPlayer LocalPlayer
	{
		get; private set;
	}

	/// <summary>
	/// 이 게임의 플레이어의 NUM
	/// </summary>
	public static PlayerNum LocalPlayerNum
	{
		get; private set;
	}

	/// <summary>
	/// 게임의 적
	/// </summary>
	public PingpongPlayer EnemyPlayer
	{
		get
		{
			if (_enemy == null)
			{
				// Looked up lazily and cached because the opponent may spawn after this object; a
				// player still Unknown is not taken as the enemy.
				PingpongPlayer[] players = FindObjectsOfType<PingpongPlayer>();
				_enemy = System.Array.Find(players, p => p.PlayerNum != PlayerNum.Unknown && p.PlayerNum != LocalPlayerNum);
			}
			return _enemy;
		}
	}

	public BallController Ball
	{
		get
		{
			return _ball;
		}
	}

	/// <summary>
	/// Set in Awake, so other objects may use Instance only from Start onward.
	/// </summary>
	private static PingpongController _instance;
	public static PingpongController Instance
	{
		get
		{
			return _instance;
		}
	}

	private void Awake()
	{
		_instance = this;
		_manager = FindObjectOfType<NetworkManager>();
		_ball = FindObjectOfType<BallController>();
	}

	private void Start()
	{
		StartCoroutine(WaitForJoinGame());

		StateManager.Instance.StateChangedEvent += (state) =>
		{
			stateText.text = state.ToString();
		};
	}

	/// <summary>
	/// 들어온 플레이어의 인원(n)에 따라
	/// 1인 : PlayerNum.First를 배정함
	/// 2인 : PlayerNum.Second를 배정함
	/// 그 외 : PlayerNum.Unknown을 배정함.
	/// </summary>
	/// <returns>배정된 Player number</returns>
	private PlayerNum AllocatePlayerNum()
	{
		// Based on the player count at join time: the first joiner gets First and the second gets
		// Second.
		if (RealtimeNetwork.Players.Count == 1)
		{
			return PlayerNum.First;
		}
		if (RealtimeNetwork.Players.Count == 2)
		{
			return PlayerNum.Second;
		}
		else
		{
			return PlayerNum.Unknown;
		}
	}

	/// <summary>
	/// 플레이어 NUM에 따른 프리팹의 인스턴스화 및 소유권을 획득함.
	/// </summary>
	/// <param name="num">인바운드 플레이어 NUM</param>
	private void InstantiatePlayer(PlayerNum num)
	{
		if (num == PlayerNum.Unknown)
		{
			Debug.LogError("The count of players is wrong!!");
			// A third player or a miscount disconnects instead of spawning a paddle.
			if (_manager.NetStatus == Haste.NetStates.Connected)
			{
				_manager.Disconnect();
			}
			return;
		}

		Vector3 spawnPosition = num == PlayerNum.First ? firstPlayerSpawnPoint.position :
			num == PlayerNum.Second ? secondPlayerSpawnPoint.position : Vector3.zero;

		// Set before Instantiate so the new player's Update already compares against the right
		// number.
		LocalPlayerNum = num;
		GameObject playerObject = RealtimeNetwork.Instantiate(playerPrefab, spawnPosition, Quaternion.identity);
		// SetPlayNum RPC로 로컬 플레이어 number 설정
		NetworkIdentity myNetworkIdentity = playerObject.GetComponent<NetworkIdentity>();
		LocalPlayer = playerObject.GetComponent<PingpongPlayer>();
		Haste.Data.DataObject param = new Haste.Data.DataObject();
		param.SetInt32(0, (int)num);
		RealtimeNetwork.RPC(myNetworkIdentity,
				"SetPlayerNum",
				RpcType.Persistent, ReceiverGroup.All, param);

		// 이미 첫번째 플레이어가 들어와 있고 자신이 두번째 플레이어 번호를 받았을 경우, 두번째 플레이어가 들어왔다는 RPC 메시지를 보냄.
		if (num == PlayerNum.Second)
		{
			RealtimeNetwork.RPC(NetworkIdentity,
				"StartGame",
				RpcType.Ephemeral, ReceiverGroup.All);
		}
	}

	/// <summary>
	/// 공을 플레이어에게 붙인다 (주객 전도를 참아라...)
	/// 말인 즉슨 공에게 Player 세팅을 해주는 듯한 것
	/// </summary>
	/// <param name="playerNum">말뚝(?)될 플레이어 num</param>
	private void AttachBallToPlayer(PlayerNum playerNum)
	{
		// The serving paddle is the local one or the opponent, chosen by number.
		if (playerNum == LocalPlayerNum)
		{
			_ball.MovablePlayer = LocalPlayer;
		}
		else
		{
			_ball.MovablePlayer = EnemyPlayer;
		}
	}

	/// <summary>
	/// 게임을 시작하는 것.
	/// 게임 시작 prestart 상태로 바뀌고 준비 되었다는 화면을 출력시킴
	/// </summary>
	public void StartGame()
	{
		_canPlay = true;
		// Keeps the holder chosen by the score handler and attaches to First only when the ball
		// has none.
		if (_ball.MovablePlayer == null)
		{
			AttachBallToPlayer(PlayerNum.First);
		}
		StateManager.Instance.PublishState(PingPongGameState.PreStart);
	}

	/// <summary>
	/// 게임을 멈춤.
	/// 인 게임의 끝.
	/// </summary>
	public void PauseGame()
	{
		_canPlay = false;
	}

	/// <summary>
	/// 게임 나가기
	/// 연결 끊고 Leave Dialog 띄움
	/// </summary>
	/// <param name="waitTime">Leave Dialog 사라지고 다시 로그인 창으로 이동할 때의 시간</param>
	public void LeaveGame(float waitTime = WAIT_DISCONNECT_TIME)
	{
		StartCoroutine(WaitForLeave(waitTime));
	}

	/// <summary>
	/// RealTimeServer에 플레이에서 Join하기까지의 과정을 마친 경우
	/// PlayerNum을 할당 받고 인스턴스화 하는 코루틴.
	/// </summary>
	/// <returns></returns>
	private IEnumerator WaitForJoinGame()
	{
		// Polled every frame until the room join finishes, because the player count is not final
		// before then.
		while (_manager.GameState != GameStates.JoinGame)
		{
			yield return null;
		}

		PlayerNum num = AllocatePlayerNum();
		if (num == PlayerNum.First)
		{
			// First takes the ball's ownership, so it holds authority until a point moves it.
			RealtimeNetwork.RequestOwnership(_ball.gameObject);
		}

		InstantiatePlayer(num);
		StateManager.Instance.PublishState(PingPongGameState.Online);
	}

	/// <summary>
	/// leave dialog 전환을 로직상으로 처리하는 코루틴
	/// </summary>
	/// <param name="waitTime"></param>
	/// <returns></returns>
	private IEnumerator WaitForLeave(float waitTime)
	{
		_canPlay = false;
		disconnectPanel.SetActive(true);
		// The panel stays visible for waitTime before the disconnect returns to the offline scene.
		yield return new WaitForSeconds(waitTime);
		_manager.Disconnect();
	}
}
