using UnityEngine;
using UnityEngine.UI;
using FENRIVIA.RealTime;

/// <summary>
/// 오너쉽 데모에서 자신의 플레이어 번호를 화면에 표시하고, 오브젝트를 생성하는 스크립트
/// </summary>
public class OwnershipUI : MonoBehaviour
{
	public Text text;
	byte _prevNum;

	public GameObject prefab;

	private void Start()
	{
		// Each client spawns one object when the scene starts, so there is one per player.
		RealtimeNetwork.Instantiate(prefab, new Vector3(0, 0.5f, 0), Quaternion.identity);
	}

	private void Update()
	{
		// _prevNum starts at 0, so a player number of 0 is never shown.
		if (_prevNum != RealtimeNetwork.LocalPlayer.PlayerNr)
		{
			_prevNum = RealtimeNetwork.LocalPlayer.PlayerNr;
			text.text = _prevNum.ToString();  
		}
	}
}
