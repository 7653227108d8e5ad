using System.Collections.Generic;
using FENRIVIA.RealTime;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Menu screen: picks a demo, checks the URL, app key and ID fields, and starts the connection
/// through the scene's NetworkManager.
/// </summary>
public class MenuControl : MonoBehaviour
{
	DemoType _selectedType;
	NetworkManager _networkManager;

	public Text message;
	public InputField url;
	public InputField appkey;
	public InputField id;

	[HideInInspector]
	public List<DemoButtonPair> buttonPairs = new List<DemoButtonPair>();

	#region prefab lists

	public List<GameObject> box_prefabs;
	public List<GameObject> rpg_movement_prefabs;
	public List<GameObject> ownership_prefabs;
	public List<GameObject> pingpong_prefabs;

	#endregion

	private void Awake()
	{
		// Expects exactly one NetworkManager in the scene; every later call in this class goes
		// through it.
		_networkManager = FindObjectOfType<NetworkManager>();

		// 이전 값 불러오기
		appkey.text = HubInfo.Rtm.Appkey;
		url.text = HubInfo.Rtm.Url;

		// 로그 메시지 출력
		// The kept NetworkManager outlives this menu, so the handler is added once, not again on
		// every visit.
		_networkManager.NetworkLogCallback -= LogNetworkMessage;
		_networkManager.NetworkLogCallback += LogNetworkMessage;
	}

	static void LogNetworkMessage(Haste.LogLevel level, string msg)
	{
		Debug.LogFormat("[{0}] {1}", level, msg);
	}

	/// <summary>
	/// Demo UI에서 선택된 Demo 버튼을 업데이트한다.
	/// </summary>
	/// <param name="type">버튼을 선택한 Demo Type</param>
	void SelectButton(DemoType type)
	{
		_selectedType = type;
		foreach (DemoButtonPair pair in buttonPairs)
		{
			// Only the selected demo's button is disabled, which marks it as the current choice.
			pair.Button.interactable = pair.Type != type;
		}

		// The TcProduct path loads a local scene without connecting, so app key and ID are locked
		// for it.
		bool interactable = type != DemoType.TcProduct;
		appkey.interactable = interactable;
		id.interactable = interactable;
	}

	/// <summary>
	/// Realtime 서버의 Room 정보를 설정한다.
	/// </summary>
	/// <param name="roomType">접속할 Room의 type</param>
	/// <param name="maxPlayer">Room의 최대 인원</param>
	/// <param name="onlineScene">Demo가 동작하는 Scene</param>
	/// <param name="offlineScene">Demo를 종료했을 때 돌아갈 Scene</param>
	void SetDemoInfo(string roomType, int maxPlayer, string onlineScene, string offlineScene = "menu")
	{
		_networkManager.RoomType = roomType;
		_networkManager.MaxPlayer = maxPlayer;
		// Every demo sets Reopen to true; the room name, player cap and scenes are the only
		// per-demo values.
		_networkManager.Reopen = true;
		_networkManager.OfflineScene = offlineScene;
		_networkManager.OnlineScene = onlineScene;
	}

	#region button click events

	public void DemoBoxes()
	{
		SelectButton(DemoType.Boxes);

		SetDemoInfo("DemoBoxes", 2, "boxes", "menu");
		_networkManager.SpawnPrefabs = box_prefabs;
	}

	public void Movement()
	{
		SelectButton(DemoType.Movement);

		// Movement assigns no SpawnPrefabs, so whatever list the previous selection left stays on
		// the manager.
		SetDemoInfo("Movement", 2, "movement", "menu");
	}

	public void RPGMovement()
	{
		SelectButton(DemoType.RpgMovement);

		SetDemoInfo("RPGMovement", 3, "rpg_movement", "menu");
		_networkManager.SpawnPrefabs = rpg_movement_prefabs;
	}

	public void Ownership()
	{
		SelectButton(DemoType.Ownership);

		SetDemoInfo("Ownership", 3, "ownership", "menu");
		_networkManager.SpawnPrefabs = ownership_prefabs;
	}

	public void Pingpong()
	{
		SelectButton(DemoType.Pingpong);

		SetDemoInfo("Pingpong", 2, "pingpong", "menu");
		_networkManager.SpawnPrefabs = pingpong_prefabs;
	}

	public void GameRoom()
	{
		SelectButton(DemoType.ChatRoom);

		SetDemoInfo("GameRoom", 4, "game_lobby", "menu");
	}

	public void TCProduct()
	{
		SelectButton(DemoType.TcProduct);
	}
	#endregion

	/// <summary>
	/// Realtime 서버에 접속하는 버튼.
	/// </summary>
	public void Connect()
	{
		// TcProduct skips every field check below and needs no server connection.
		if (_selectedType == DemoType.TcProduct)
		{
			Application.LoadLevel("flappy_setting");
			return;
		}

		// 유효성 체크
		if (string.IsNullOrEmpty(url.text))
		{
			message.text = "URL를 입력하지 않으셨습니다.";
			return;
		}
		if (string.IsNullOrEmpty(appkey.text))
		{
			message.text = "APPKEY를 입력하지 않으셨습니다.";
			return;
		}
		if (string.IsNullOrEmpty(id.text))
		{
			message.text = "ID를 입력하지 않으셨습니다.";
			return;
		}
		// Checked after the field checks, so with empty fields and no demo the user sees the field
		// message first.
		if (_selectedType == DemoType.None)
		{
			message.text = "버튼을 선택하지 않으셨습니다.";
			return;
		}

		message.text = "서버에 접속을 시도하고 있습니다.\n잠시만 기다려주세요.";
		// The manager values must be set before Connect, which reads them to open the session.
		_networkManager.UserID = id.text;
		_networkManager.Url = url.text;
		_networkManager.Appkey = appkey.text;

		// 현재 입력한 값 저장
		HubInfo.Rtm.Url = _networkManager.Url;
		HubInfo.Rtm.Appkey = _networkManager.Appkey;

		// Realtime 서버에 접속 시도, 성공하면 선택한 demo의 scene으로 전환
		_networkManager.Connect();
	}
}
