using UnityEngine;
using FENRIVIA.RealTime;
using Haste.Data;

/// <summary>
/// 핑퐁 게임 내 Player 오브젝트를 통제하는 스크립트
/// Object Pool적인 구조로 되어있다. Master는 방 입장 순서에 따라 
/// Opening First, Second, Unknown Player를 들고있게 된다 (Prefab화 된 Player는 Unknown상태로 인스턴스화 된다)
/// </summary>
public class PingpongPlayer : NetworkBehaviour
{
	bool _isInitialize;

	private PlayerNum _num;

	/// <summary>
	/// 내 플레이어의 번호
	/// </summary>
	public PlayerNum PlayerNum
	{
		get
		{
			return _num;
		}
	}

	/// <summary>
	/// 상하 움직임 가능 여부 체크
	/// </summary>
	public bool CanMove
	{
		get
		{
			PingPongGameState status = StateManager.Instance.CurrentState;
			return status == PingPongGameState.PreStart || status == PingPongGameState.Gaming;
		}
	}

	private void Update()
	{
		InitializePlayerColor();

		// Input is read only on the paddle whose number matches this client's own.
		if (PingpongController.LocalPlayerNum != _num)
		{
			return;
		}

		if (CanMove)
		{
			float vertical = Input.GetAxis("Vertical");
			// 플레이어 위치 변경 
			transform.Translate(7 * vertical * Vector3.up * Time.deltaTime);
		}

		// 상하 끝에 도달했을 때의 위치 처리
		if (Mathf.Abs(transform.position.y) >= 3.5)
		{
			Vector3 position = transform.position;
			position.y = position.y > 0 ? 3.5f : -3.5f;
			transform.position = position;
		}
	}

	private void OnDestroy()
	{
		// 재연결 가능 여부를 계속 파악하고 있어야 함
		// 게임이 진행되는 사이에 중도 이탈자가 나올 시 Leave 창으로 연결됨.
		if (_num != PingpongController.LocalPlayerNum &&
				PingpongController.Instance.IsConnect)
		{
			PingpongController.Instance.LeaveGame();
		}
	}

	/// <summary>
	/// 프리팹은 하나이고 인스턴스화에 따라 동적으로 플레이어 색깔이 변한다. 그 부분을 담당
	/// </summary>
	private void InitializePlayerColor()
	{
		// Runs once, after the number arrives; until then the prefab's own color stays.
		if (_isInitialize == false && _num != PlayerNum.Unknown)
		{
			Renderer renderer = GetComponent<Renderer>();
			if (_num == PlayerNum.First)
			{
				renderer.material.color = Color.red;
			}
			else if (_num == PlayerNum.Second)
			{
				renderer.material.color = Color.blue;
			}
			_isInitialize = true;
		}
	}

	/// <summary>
	/// 할당된 플레이어의 번호를 객체의 변수에 설정함
	/// </summary>
	public void SetPlayerNum(DataObject num)
	{
		// Called through the RPC sent in PingpongController.InstantiatePlayer, with the number
		// stored at index 0.
		this._num = (PlayerNum)num.GetValue<int>(0);
	}
}
