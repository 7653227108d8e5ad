/*
 * Runs the in-game chat and scoreboard over the realtime network. Awake takes over the player list
 * built by the lobby and finds the local player's entry. Each frame, Update redraws the scores and
 * the chat log and handles Enter in the input field. Outgoing chat goes through Send as an
 * OnMessage RPC to other clients and is echoed locally. Pickups raise the local score and
 * broadcast it through OnPickup. Received messages, local echoes and notices all share the
 * Messages queue.
 */
using UnityEngine;
using System.Collections;
using FENRIVIA.RealTime;
using Haste;
using Haste.Data;
using UnityEngine.UI;
using System.Collections.Generic;

public class GameRoom : NetworkBehaviour {

	//채팅입력칸
	public InputField _inputString;
	//채팅창
	public Text _textBox;

	// 플레이어 아이디
	private string _userID;
	/// <summary>
	/// PlayerNr of the whisper target; 0 means chat is public. The "/w" and "/s" commands set it.
	/// </summary>
	private byte _receiver;

	//입장한 플레이어 리스트
	private List<PlayerInfo> _players;
	/// <summary>
	/// Local player's entry in _players, so Pickup can raise its score in place.
	/// </summary>
	private PlayerInfo _mine;
	public Text[] Scores;

	//열거형=>상수를 관리하기 쉽게 묶어준다.
	private enum Whois :byte {	Public  = 0x00, Private = 0x01};
	/// <summary>
	/// Filled by OnMessage and by notices; Update drops the oldest entries beyond Max before
	/// drawing.
	/// </summary>
	public Queue<ChatMessage> Messages = new Queue<ChatMessage>();
	private readonly int Max = 10;


	void Awake()
	{
		NetworkManager manager = FindObjectOfType<NetworkManager> ();
		_userID = manager.UserID;

		Lobby lobby = FindObjectOfType<Lobby> ();

		_players = lobby.Players;
		//참조하List가 삭제 될 때 Lobby에서 players에 초기화를 하는데 이때 ref로 참조중인 List가 삭제되기때문에
		//변수에 참조하고 있는 List를 바꾸는 방식으로 수정
		lobby.Players = null;
		Destroy (lobby.gameObject);

		// All score labels start hidden, then one is shown again for each player, in list order.
		foreach (var score in Scores)
		{
			score.gameObject.SetActive (false);
		}
		for (int i = 0; i < _players.Count; i++)
		{
			if (_players[i].UserID == _userID)
			{
				_mine = _players[i];
			}
			Scores[i].gameObject.SetActive (true);
		}
	}
	void Update()
	{
		for (int i = 0; i < Scores.Length; i++)
		{
			if (i < _players.Count)
			{
				Scores[i].text = _players[i].UserID + ": " + _players[i].Score;
			}
			else
			{
				Scores[i].text = string.Empty;
			}
		}
		for (int i = 0; i < _players.Count; i++)
		{
			Scores[i].text = _players[i].UserID + ": " + _players[i].Score;
		}

		// Trims from the front, so with 12 queued messages the two oldest go and ten remain.
		while( Messages.Count > Max )
		{
			Messages.Dequeue();
		}
		
		string textBox = string.Empty;
		
		foreach( var chat in Messages )
		{
			// Rich text tags colour private messages magenta and everything else, notices
			// included, white.
			string message = string.Format( "<color={2}>[{0}] {1}</color>",chat.Sender,chat.Message,chat.Whois == (byte)Whois.Private ? "magenta" : "white" );
			
			message += "\n";
			
			textBox += message;
			
		}
		_textBox.text = textBox;

		if( Input.GetKeyDown( KeyCode.Return ))
		{
			// A "/w name" line only chooses the whisper target and sends nothing. Later plain
			// lines go privately to that player until "/s".
			if (_inputString.text.StartsWith ("/w ")) {
				_receiver = GetPlayer (_inputString.text);
			}
			else if (_inputString.text.StartsWith ("/s")) {
				_receiver = 0;
			}
			else if (_inputString.text.StartsWith ("/who")) {
				string userList = string.Empty;
				foreach (var player in _players)
				{
					userList = userList + " " + player.UserID;
				}
				// Notices leave Whois at its default of 0, so they draw as white lines and are
				// never sent.
				ChatMessage notice = new ChatMessage () { Sender = "알림", Message = userList };
				Messages.Enqueue (notice);
			}
			else 
			{
				Send(_inputString.text);
			}
			// Clearing and reactivating the field keeps the focus in chat after each Enter.
			_inputString.text = string.Empty;
			_inputString.Select();
			_inputString.ActivateInputField();
		}
	}
	private void Send(string message)
	{
			SendOptions sendOptions = new SendOptions(){Channel = 1, IsEncrypted = true, QoS = QosType.Reliable};
			DataObject messageData = new DataObject ();
			messageData.SetString ((byte)Parameter.UserID, _userID);
			messageData.SetString ((byte)Parameter.ChatMessage, message);
			if (_receiver == 0) {
				messageData.SetByte ((byte)Parameter.Whois, (byte)Whois.Public);
				RealtimeNetwork.RPC (NetworkIdentity, "OnMessage", RpcType.Ephemeral, 
			                     ReceiverGroup.Others, messageData, sendOptions);
			} else {
				messageData.SetByte ((byte)Parameter.Whois, (byte)Whois.Private);
				RealtimeNetwork.RPC (NetworkIdentity, "OnMessage", RpcType.Ephemeral, 
			                     _receiver, messageData, sendOptions);
			}
			// Others get the RPC and the sender passes the same data to OnMessage here, so it sees
			// its own line without a round trip.
			OnMessage (messageData);
	}
	/// <summary>
	/// Takes the second space-separated word as a user ID and returns its PlayerNr. For "/w bob"
	/// words[1] is "bob". An unknown name returns 0, which leaves chat public.
	/// </summary>
	private byte GetPlayer(string message)
	{
		string[] words = message.Split (' ');
		foreach (var player in _players)
		{
			if (player.UserID == words[1])
			{
				return player.PlayerNr;
			}
		}
		return 0;
	}
	/// <summary>
	/// Runs on receivers through the RPC and on the sender through Send. It only queues the line;
	/// Update does the drawing.
	/// </summary>
	private void OnMessage(DataObject data)
	{
		ChatMessage message = new ChatMessage () { 
			Whois = data.GetValue<byte>((byte)Parameter.Whois),
			Sender = data.GetValue<string>((byte)Parameter.UserID),
			Message = data.GetValue<string>((byte)Parameter.ChatMessage)};
		Messages.Enqueue (message);
	}

	public override void OnLeavedRoom (byte playerNum, byte newMasterNum)
	{
		//퇴장한 플레이어의 UserID/PlayerNr 와 일치하는 플레이어 정보를 삭제함
		PlayerInfo p = null;
		foreach(var player in _players)
		{
			if (player.PlayerNr == playerNum)
			{
				p = player;
			}
		}
		if( p != null )
		{
			_players.Remove (p);
			// A whisper to the leaver goes public again.
			if (_receiver == playerNum) {
				_receiver = 0;
			}
			ChatMessage notice = new ChatMessage () { Sender = "알림", Message = string.Format ("{0}님께서 떠났습니다.", p.UserID) };
			Messages.Enqueue (notice);
		}

	}

	/// <summary>
	/// Called by PlayerController on touching a pickup. It sends the new total rather than an
	/// increment, so OnPickup on other clients overwrites that player's score.
	/// </summary>
	public void Pickup()
	{
		_mine.Score++;
		SendOptions sendOptions = new SendOptions(){Channel = 1, IsEncrypted = true, QoS = QosType.Reliable};
		DataObject scoreData = new DataObject ();
		scoreData.SetByte ((byte)Parameter.PlayerNr, RealtimeNetwork.LocalPlayer.PlayerNr);
		scoreData.SetInt32 ((byte)Parameter.Score, _mine.Score);
		RealtimeNetwork.RPC (NetworkIdentity, "OnPickup", RpcType.Ephemeral, 
		                     ReceiverGroup.Others, scoreData, sendOptions);
	}

	public void OnPickup(DataObject data)
	{
		byte playerNr = data.GetValue<byte> ((byte)Parameter.PlayerNr);
		int score = data.GetValue<int> ((byte)Parameter.Score);
		// Players are matched by PlayerNr because the list order can differ between clients.
		foreach (var player in _players)
		{
			if (player.PlayerNr == playerNr)
			{
				player.Score = score;
			}
		}
	}
}
