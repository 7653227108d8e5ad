using UnityEngine;
using FENRIVIA.RealTime;

/// <summary>
/// 게임 내 공을 관리하는 스크립트
/// </summary>
public class BallController : NetworkBehaviour
{
	private Transform _transform;
	private Rigidbody _rigidbody;

	private readonly Vector3 SPAWN_OFFSET = new Vector3(0.5f, 0, 0);

	public PingpongPlayer MovablePlayer
	{
		get;
		set;
	}

	private void Awake()
	{
		_transform = GetComponent<Transform>();
		_rigidbody = GetComponent<Rigidbody>();
	}


	private void FixedUpdate()
	{
		// The ball only follows a player before serving; null means it moves freely or waits for
		// the loser's reassignment.
		if (MovablePlayer == null)
		{
			return;
		}

		if (MovablePlayer.PlayerNum != PingpongController.LocalPlayerNum)
		{
			return;
		}

		// Only the owning client pins the ball during PreStart, which keeps clients from
		// overwriting each other's position.
		if (HasAuthority && StateManager.Instance.CurrentState == PingPongGameState.PreStart)
		{
			PingpongPlayer localPlayer = PingpongController.LocalPlayer;

			if (localPlayer == null)
			{
				return;
			}

			Vector3 position = localPlayer.transform.position;
			// Moves the ball 0.5 toward the center: +x for First and -x for Second.
			position.x += SPAWN_OFFSET.x * (localPlayer.PlayerNum == PlayerNum.First ? 1 : -1);

			_rigidbody.position = position;
			// The velocity is zeroed just above, so the check below always passes while pinned.
			_rigidbody.velocity = Vector3.zero;

			float jump = Input.GetAxis("Jump");
			if (jump >= 1)
			{
				// 공이 멈춰 있을 때만 공 발사
				if (System.Math.Abs(_rigidbody.velocity.x) < float.Epsilon)
				{
					Fire(localPlayer.PlayerNum);
				}
			}
		}
	}

	/// <summary>
	/// 벽, 패들 등과 충돌이 일어났다면 적정수준의 Reflection을 일으킨다.
	/// </summary>
	/// <param name="collision"></param>
	private void OnCollisionEnter(Collision collision)
	{
		if (!HasAuthority)
		{
			return;
		}

		// Adds 5% of the current velocity on every hit, so the rally speeds up.
		Vector3 reflectionVector = _rigidbody.velocity * 0.05f;
		if (collision.gameObject.CompareTag("Wall"))
		{
			// On a wall the x part is added once more, giving an extra horizontal push.
			reflectionVector += _rigidbody.velocity.x * Vector3.right;
		}

		_rigidbody.AddForce(reflectionVector, ForceMode.VelocityChange);
	}

	/// <summary>
	///  벽에 충돌했을 때 처리기, 점수 처리를 한다. 공 상태 초기화
	/// </summary>
	/// <param name="other">걸맞은 콜라이더</param>
	private void OnTriggerEnter(Collider other)
	{
		// A paused game (after the winning point) scores no more.
		if (!HasAuthority || !PingpongController.Instance.CanPlay)
		{
			return;
		}

		JudgeCollider judge = other.GetComponent<JudgeCollider>();
		if (judge != null)
		{
			// Cleared first so the pinning in FixedUpdate stops until the score handler picks a
			// new holder.
			MovablePlayer = null;

			// 속도와 각도는 default로 되돌린다.
			_rigidbody.velocity = Vector3.zero;
			_rigidbody.angularVelocity = Vector3.zero;
			_transform.rotation = Quaternion.identity;

			// Only the authority sends the score, so each point is counted once on every client.
			ScoreController.Instance.PublishScore(judge.winPlayer);
		}
	}

	private void OnTriggerStay(Collider other)
	{
		// Keeps the ball stopped while it stays inside a judge zone so it can't bounce back into
		// play.
		if (HasAuthority)
		{
			_rigidbody.velocity = Vector3.zero;
			_rigidbody.angularVelocity = Vector3.zero;
			_transform.rotation = Quaternion.identity;
		}
	}

	/// <summary>
	/// 오른쪽 왼쪽 구분하여 공의 기본 발사 방향을 설정한다.
	/// </summary>
	/// <param name="startPlayer">공을 발사할 플레이어</param>
	public void Fire(PlayerNum startPlayer)
	{
		if (PingpongController.Instance.CanPlay)
		{
			StateManager.Instance.PublishState(PingPongGameState.Gaming);

			// First serves to the right and up, Second to the left and down.
			Vector3 sidewayVector = startPlayer == PlayerNum.First ? Vector3.right : Vector3.left;
			Vector3 upDownVector = startPlayer == PlayerNum.First ? Vector3.up : Vector3.down;

			// The direction is normalized and then scaled, so the serve speed is always 7.
			_rigidbody.AddForce((sidewayVector + upDownVector).normalized * 7, ForceMode.VelocityChange);
		}
	}
}
