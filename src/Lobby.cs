/*
 * Gathers players in a pre-game room and moves everyone into the game scene together. Each client
 * adds itself to Players in Start and announces itself with an OnJoin RPC. Every receiver adds the
 * newcomer, and the master also sends it the current list through OnSetup. Ready toggles reach the
 * same list on other clients through OnReady. The master can start once four players are ready,
 * broadcasting a start time in server seconds. Update loads the game scene after that time and
 * keeps this object alive so GameRoom can take over Players.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using FENRIVIA.RealTime;
using Haste.Data;
using Haste;

public class PlayerInfo
{
	public string UserID { get; set;}
	public byte PlayerNr { get; set;}
	public bool Ready    { get; set;}
	public int Score     { get; set;}
}

/// <summary>
/// Byte keys for DataObject fields. Some names share a value, such as PlayerNr and PlayerNrList at
/// 0, so each key only has meaning within one message type.
/// </summary>
public enum Parameter : byte
{
	PlayerNr = 0,
	UserID = 1,
	Ready = 2,
	StartTime = 3,
	ChatMessage = 4,
	Whois = 5,
	Score = 6,
	PlayerNrList = 0,
	UserIDList = 1,
	ReadyList = 2,
	State = 0
};

public class Lobby : NetworkBehaviour {
	string _userID;
	
	/// <summary>
	/// Shared with GameRoom, which takes this list and sets the field to null after the scene load.
	/// </summary>
	public List<PlayerInfo> Players = new List<PlayerInfo>();
	
	public Toggle ReadyRadioBox;
	public Button StartButton;
	public Text ServerTime;
	public Text[] PlayerText;
	public Image[] ReadyImage;
	
	/// <summary>
	/// Start time in whole server seconds; 0 means no start is scheduled.
	/// </summary>
	private int _timeToStart;
	void Start ()
	{
		ReadyRadioBox.gameObject.SetActive (false);
		StartButton.gameObject.SetActive (false);
		
		NetworkManager manager = FindObjectOfType<NetworkManager> ();
		_userID = manager.UserID;
		// The local player is added before any OnSetup reply arrives, so on each client its own
		// entry comes first.
		PlayerInfo me = new PlayerInfo () { UserID = manager.UserID, PlayerNr = RealtimeNetwork.LocalPlayer.PlayerNr, Ready = false };
		Players.Add(me);
		
		SendOptions sendOptions = new SendOptions(){Channel = 1, IsEncrypted = true, QoS = QosType.Reliable};
		DataObject joinData = new DataObject ();
		joinData.SetString ((byte)Parameter.UserID, _userID);
		joinData.SetByte ((byte)Parameter.PlayerNr, RealtimeNetwork.LocalPlayer.PlayerNr);
		RealtimeNetwork.RPC (NetworkIdentity, "OnJoin", RpcType.Ephemeral, 
		                     ReceiverGroup.Others, joinData, sendOptions);
	}
	void Update()
	{
		ShowGUI();
		// ServerTime is divided by 1000 so that it compares in seconds with _timeToStart.
		if( _timeToStart > 0 && _timeToStart < RealtimeNetwork.ServerTime / 1000)
		{
			// Keeps the lobby object through the scene load so GameRoom.Awake can find it and take
			// Players.
			DontDestroyOnLoad( this );
			Application.LoadLevel( "game_room" );
		}
	}
	void ShowGUI()
	{
		if( RealtimeNetwork.IsServerTimeAvailable )
		{
			ServerTime.text = "ServerTime : " + RealtimeNetwork.ServerTime;
		}
		// The ready toggle stays hidden until server time is available.
		if( !ReadyRadioBox.IsActive() && RealtimeNetwork.IsServerTimeAvailable )
		{
			ReadyRadioBox.gameObject.SetActive(true);
		}
		// Only the master counts ready players. Its start button shows when exactly four are ready
		// and hides otherwise.
		if (RealtimeNetwork.IsMaster) {
			int readyCheck = 0;
			
			foreach (var player in Players) {
				if (player.Ready) {
					readyCheck++;
				}
			}

			if (readyCheck == 4) {
					StartButton.gameObject.SetActive (true);
			}
			else {
				StartButton.gameObject.SetActive (false);
			}


		}
		
		// Slots past the player count are drawn as dim placeholders. Filled slots show each user
		// ID and ready state in list order.
		for (int i = 0; i < PlayerText.Length; i++) {
			if (Players.Count <= i) {
				PlayerText [i].text = "Player ";
				PlayerText [i].color = new Color (0, 0, 0, 100f / 255f);
				ReadyImage [i].color = new Color (0, 0, 0, 255);
				
			} else {
				PlayerText [i].text = Players [i].UserID;
				PlayerText [i].color = new Color (255, 255, 255, 255);
				if (Players [i].Ready) {
					ReadyImage [i].color = new Color (255, 255, 255, 255);
				} else {
					ReadyImage [i].color = new Color (0, 0, 0, 255);
				}
			}
		}		
	}

	public void StartGame()
	{
		StartButton.gameObject.SetActive (false);
		// Sets a start three seconds ahead, in server seconds. At ServerTime 120500 this gives 120
		// + 3 = 123, and Update loads the scene once ServerTime/1000 exceeds 123. The master sets
		// its own value here; other clients get it from OnStartGame.
		_timeToStart = (int)( RealtimeNetwork.ServerTime / 1000 ) + 3;
		SendOptions sendOptions = new SendOptions(){Channel = 1, IsEncrypted = true, QoS = QosType.Reliable};
		DataObject startGame = new DataObject();
		startGame.SetInt32 ((byte)Parameter.StartTime, _timeToStart );
		RealtimeNetwork.RPC (NetworkIdentity, "OnStartGame", RpcType.Ephemeral, 
		                     ReceiverGroup.Others, startGame, sendOptions);
	}
	
	void OnStartGame( DataObject startGame )
	{
		_timeToStart = startGame.GetValue<int> ( (byte)Parameter.StartTime );
	}
	/// <summary>
	/// Bound to the ready toggle. It sends the toggle state to others, then applies it locally
	/// through SetReady, since Others excludes the sender.
	/// </summary>
	public void Ready()
	{
		SendOptions sendOptions = new SendOptions(){Channel = 1, IsEncrypted = true, QoS = QosType.Reliable};
		byte playerNr = RealtimeNetwork.LocalPlayer.PlayerNr;
		bool ready = ReadyRadioBox.isOn;
		DataObject readyData = new DataObject ();
		readyData.SetBoolean ((byte)Parameter.Ready, ready);
		readyData.SetByte ((byte)Parameter.PlayerNr, playerNr);
		
		RealtimeNetwork.RPC (NetworkIdentity, "OnReady", RpcType.Ephemeral, 
		                     ReceiverGroup.Others, readyData, sendOptions);
		SetReady (playerNr, ready);
		
	}
	public void OnReady( DataObject readyData )
	{
		bool isOn = readyData.GetValue<bool > ((byte)Parameter.Ready);
		byte playerNr = readyData.GetValue<byte> ((byte)Parameter.PlayerNr);
		SetReady (playerNr, isOn);
	}
	/// <summary>
	/// Updates the first entry with that PlayerNr; an unknown number changes nothing.
	/// </summary>
	public void SetReady(byte playerNr, bool isOn)
	{
		foreach( var player in Players )
		{
			if (player.PlayerNr == playerNr) {
				player.Ready = isOn;
				break;
			}
		}
		
	}
	/// <summary>
	/// Runs on each existing client when a player joins. The master replies only to the joiner,
	/// with a list built before the joiner is added, so the joiner is not sent its own entry.
	/// </summary>
	private void OnJoin (DataObject data)
	{
		string userID = data.GetValue<string> ((byte)Parameter.UserID);
		byte playerNr = data.GetValue<byte> ((byte)Parameter.PlayerNr);

		if (RealtimeNetwork.IsMaster) {
						SendOptions sendOptions = new SendOptions () { Channel = 1, IsEncrypted = true, QoS = QosType.Reliable };
						DataObject setupData = new DataObject ();

						List<byte> playerList = new List<byte> ();
						List<string> userIDList = new List<string> ();
						List<bool> readyList = new List<bool> ();

						for (int i = 0; i < Players.Count; i++) {
								PlayerInfo player = Players [i];
								playerList.Add (player.PlayerNr);
								userIDList.Add (player.UserID);
								readyList.Add (player.Ready);
						}
						setupData.SetBytes ((byte)Parameter.PlayerNrList, playerList.ToArray ());
						setupData.SetStrings ((byte)Parameter.UserIDList, userIDList.ToArray ());
						setupData.SetBooleans ((byte)Parameter.ReadyList, readyList.ToArray ());
						RealtimeNetwork.RPC (NetworkIdentity, "OnSetup", RpcType.Ephemeral, 
			                      playerNr, setupData, sendOptions);
				}
		PlayerInfo p = new PlayerInfo () { UserID = userID, PlayerNr = playerNr };
		Players.Add (p);
		Debug.Log (Players.Count);
	}

	private void OnSetup(DataObject data)
	{
		byte[] playerList = data.GetValue<byte[]> ((byte)Parameter.PlayerNrList);
		string[] userIDList = data.GetValue<string[]> ((byte)Parameter.UserIDList);
		bool[] readyList = data.GetValue<bool[]> ((byte)Parameter.ReadyList);
		
		for( int i = 0 ; i < playerList.Length; i++ )
		{
			// The three arrays are read in parallel by index, as OnJoin filled them from one list.
			PlayerInfo player = new PlayerInfo(){UserID = userIDList[i], PlayerNr = playerList[i], Ready = readyList[i]};
			Players.Add(player);
		}
	}
	public override void OnJoinedRoom (byte playerNum)
	{
	}
	/// <summary>
	/// Players is null after GameRoom takes the list, so from then on GameRoom handles players
	/// leaving.
	/// </summary>
	public override void OnLeavedRoom (byte playerNr, byte newMasterNum)
	{
		if (Players == null) {
			return;
		}
		
		PlayerInfo player = null;
		
		foreach (var p in Players) {
			if (p.PlayerNr == playerNr) {
				player = p;
				break;
			}
		}
		
		if (player != null) {
			Players.Remove (player);
		}
		
	}
}
