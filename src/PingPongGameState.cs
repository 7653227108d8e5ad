/// <summary>
/// The ping-pong game's states: Online once joined, PreStart while the ball waits to be served,
/// Gaming in play, Judge once a player has won.
/// </summary>
public enum PingPongGameState
{
	None,
	Online,
	PreStart,
	Gaming,
	Judge
}

public delegate void OnStateChanged(PingPongGameState state);
