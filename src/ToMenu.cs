using FENRIVIA.RealTime;
using UnityEngine;

/// <summary>
/// 각 demo의 Canvas에 있는 메뉴버튼을 관리하는 스크립트.
/// 각 demo scene에 하나만 존재하는 게 아니라 모든 demo scene이 공유한다.
/// </summary>
public class ToMenu : MonoBehaviour
{
	/// <summary>
	/// 메뉴버튼을 눌렀을 때 실행
	/// </summary>
	public void OnToMenuButton()
	{
		NetworkManager networkManager = FindObjectOfType<NetworkManager>();

		// Nothing happens when the scene has no NetworkManager.
		if (networkManager == null)
		{
			return;
		}

		// 네트워크가 연결되어있으면 연결 해제
		if (RealtimeNetwork.IsNetworkActive)
		{
			// Disconnect alone is expected to lead back to OfflineScene; LoadLevel is called only
			// when no connection is active.
			networkManager.Disconnect();
		}
		// 연결되어있지 않으면 OfflineScene으로 이동.
		else
		{
			Application.LoadLevel(networkManager.OfflineScene);
		}
	}
}
