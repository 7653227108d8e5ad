/*
 * Keeps the two players' scores and rematch votes and runs the end-of-game panel. PublishScore and
 * OnRegame send an RPC to all players, and ProcessScore and ProcessRegame apply it to the local
 * tallies. After each point, the side that lost the point takes the ball to serve. Reaching
 * WIN_SCORE pauses play and shows a win or lose result. Once both players vote for a rematch, the
 * scores reset and play restarts.
 */
using System.Collections.Generic;
using FENRIVIA.RealTime;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 인게임 내에 여러가지 기능을 하긴 하는데 여하튼 점수 부여를 하는 객체.
/// </summary>
public class ScoreController : NetworkBehaviour
{
	public const string REGAME = "Regame";
	public const string WAITING = "Waiting";
	public const string WIN = "You win!";
	public const string LOSE = "You lose...";

	/// <summary>
	/// WhoFinalWinner compares with &gt;=, so any count of five or more wins.
	/// </summary>
	public const int WIN_SCORE = 5;

	public Text firstPlayerScore;
	public Text secondPlayerScore;

	public GameObject endGamePanel;
	public Text resultLabel;
	public Button regameBtn;
	public Button exitBtn;

	private Dictionary<PlayerNum, int> _scores;
	private Dictionary<PlayerNum, bool> _regames;

	private static ScoreController _instance;
	public static ScoreController Instance
	{
		get
		{
			return _instance;
		}
	}

	private void Awake()
	{
		_instance = this;
		_scores = new Dictionary<PlayerNum, int>();
		_scores.Add(PlayerNum.First, 0);
		_scores.Add(PlayerNum.Second, 0);

		_regames = new Dictionary<PlayerNum, bool>();
		_regames.Add(PlayerNum.First, false);
		_regames.Add(PlayerNum.Second, false);

		// Clearing first leaves exactly one runtime handler on each button.
		regameBtn.onClick.RemoveAllListeners();
		regameBtn.onClick.AddListener(OnRegame);

		exitBtn.onClick.RemoveAllListeners();
		exitBtn.onClick.AddListener(OnExit);
	}

	private void ProcessScore(Haste.Data.DataObject data)
	{
		// A winner outside First and Second makes the increment below throw, since only those two
		// keys exist.
		PlayerNum winner = (PlayerNum)data.GetValue<int>(0);

		// 점수 판 갱신
		_scores[winner]++;

		// 진 사람이 공의 소유권을 가져간다
		BallController ball = PingpongController.Instance.Ball;
		// The client that lost the point requests the ball, sets PreStart and pins the ball to its
		// own paddle, while the scoring client unbinds it.
		if (winner != PingpongController.LocalPlayerNum)
		{
			// 졌을 시 말뚝을 가져온다.
			RealtimeNetwork.RequestOwnership(ball.gameObject);
			StateManager.Instance.PublishState(PingPongGameState.PreStart);
			ball.MovablePlayer = PingpongController.LocalPlayer;
		}
		else
		{
			// 이겼을 시 로컬 유저는 본주가 아님
			ball.MovablePlayer = null;
		}

		InvalidateScoreText();
		JudgeGame();
	}

	private void InvalidateScoreText()
	{
		firstPlayerScore.text = _scores[PlayerNum.First].ToString();
		secondPlayerScore.text = _scores[PlayerNum.Second].ToString();
	}

	/// <summary>
	/// 승패 판단
	/// </summary>
	private void JudgeGame()
	{
		PlayerNum result = WhoFinalWinner();
		// Unknown means nobody has reached WIN_SCORE yet, so play continues.
		if (result == PlayerNum.Unknown)
		{
			return;
		}

		StateManager.Instance.PublishState(PingPongGameState.Judge);

		// Clearing CanPlay stops BallController from scoring or firing until a rematch starts.
		PingpongController.Instance.PauseGame();

		if (result == PingpongController.LocalPlayerNum)
		{
			resultLabel.text = WIN;
		}
		else
		{
			resultLabel.text = LOSE;
		}

		endGamePanel.SetActive(true);
	}

	/// <summary>
	/// 승리자를 산출 (동시에 5점을 먹는 경우도 잇지 않을 까 싶음)
	/// </summary>
	/// <returns>승리자</returns>
	private PlayerNum WhoFinalWinner()
	{
		// First is tested before Second, so a 5-5 tally reports First.
		return (_scores[PlayerNum.First] >= WIN_SCORE) ? PlayerNum.First :
			(_scores[PlayerNum.Second] >= WIN_SCORE) ? PlayerNum.Second :
			PlayerNum.Unknown;
	}

	/// <summary>
	/// regame
	/// </summary>
	/// <param name="data"></param>
	private void ProcessRegame(Haste.Data.DataObject data)
	{
		PlayerNum playerNum = (PlayerNum)data.GetValue<int>(0);
		_regames[playerNum] = true;

		// Each vote sets one flag, and the reset runs only once both flags are set, in either
		// order.
		if (_regames[PlayerNum.First] && _regames[PlayerNum.Second])
		{
			_scores[PlayerNum.First] = 0;
			_scores[PlayerNum.Second] = 0;
			InvalidateScoreText();

			// The flags are cleared so the next match needs two fresh votes.
			_regames[PlayerNum.First] = false;
			_regames[PlayerNum.Second] = false;

			// StartGame sets CanPlay again and publishes PreStart before the panel closes.
			PingpongController.Instance.StartGame();

			SetRegameButtonText(REGAME);
			regameBtn.interactable = true;
			endGamePanel.SetActive(false);

			StateManager.Instance.PublishState(PingPongGameState.PreStart);
		}
	}

	/// <summary>
	/// regame 버튼의 텍스트 바꾸기
	/// </summary>
	/// <param name="text">설정할 문자열</param>
	private void SetRegameButtonText(string text)
	{
		Text buttonText = regameBtn.GetComponentInChildren<Text>();
		if (buttonText != null)
		{
			buttonText.text = text;
		}
	}

	/// <summary>
	/// 득점한 플레이어를 알린다
	/// </summary>
	/// <param name="winner">승리자</param>
	public void PublishScore(PlayerNum winner)
	{
		Haste.Data.DataObject param = new Haste.Data.DataObject();
		param.SetInt32(0, (int)winner);
		RealtimeNetwork.RPC(NetworkIdentity,
				"ProcessScore",
				RpcType.Ephemeral, ReceiverGroup.All, param);
	}

	/// <summary>
	/// 재개하기 버튼 이벤트
	/// </summary>
	public void OnRegame()
	{
		Haste.Data.DataObject param = new Haste.Data.DataObject();
		param.SetInt32(0, (int)PingpongController.LocalPlayerNum);
		RealtimeNetwork.RPC(NetworkIdentity, "ProcessRegame",
				RpcType.Ephemeral, ReceiverGroup.All, param);

		// The button stays disabled and shows Waiting until ProcessRegame sees both votes and
		// re-enables it.
		SetRegameButtonText(WAITING);
		regameBtn.interactable = false;
	}

	/// <summary>
	/// 그만하기 버튼 이벤트
	/// </summary>
	public void OnExit()
	{
		// Waits 0.5 seconds before disconnecting, instead of LeaveGame's default of 1.5.
		PingpongController.Instance.LeaveGame(0.5f);
	}
}
