/*
 * Holds a game state shared across clients and raises StateChangedEvent when it changes. Instance
 * points to the StateManager that last ran Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using FENRIVIA.RealTime;
using Haste;
using Haste.Data;

public class StateManager : NetworkBehaviour
{
	public event OnStateChanged StateChangedEvent;
		
	private static StateManager _instance;
	public static StateManager Instance { 
		get {
			return _instance;
		}
	}
	
	private PingPongGameState _currentState;
	public PingPongGameState CurrentState {
		get {
			return _currentState;
		}	
	}
	
	/// <summary>
	/// Sends to All, including the caller, so the caller's own state updates only when its RPCState
	/// arrives.
	/// </summary>
	public void PublishState(PingPongGameState newState)
	{
		DataObject stateObject = new DataObject();
		
		stateObject.SetInt32((byte)Parameter.State, (int)newState);
		
		RealtimeNetwork.RPC(NetworkIdentity, "RPCState", RpcType.Ephemeral, 
		                           ReceiverGroup.All, stateObject, null);
	}
	
	private void SetState(PingPongGameState newState)
	{
		_currentState = newState;
		if (StateChangedEvent != null) StateChangedEvent(_currentState);
	}
	
	/// <summary>
	/// The state travels as an int under the State key and is cast back to the enum before SetState
	/// notifies listeners.
	/// </summary>
	private void RPCState(DataObject data)
	{
		PingPongGameState newState = (PingPongGameState)data.GetValue<int>((byte)Parameter.State);

		SetState(newState);
	}
	
	void Awake()
	{
		_instance = this;	
	}
}
