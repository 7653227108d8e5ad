/// <summary>
/// A ping-pong player's side: First joined the room first, Second after.
/// </summary>
public enum PlayerNum
{
	Unknown,
	First,
	Second
}
