using UnityEngine.UI;

/// <summary>
/// The demos the menu offers; None until one is picked.
/// </summary>
public enum DemoType
{
	None,
	Boxes,
	Movement,
	RpgMovement,
	Ownership,
	Pingpong,
	ChatRoom,
	TcProduct
}

/// <summary>
/// A menu button and the demo it picks.
/// </summary>
[System.Serializable]
public class DemoButtonPair
{
	public Button Button;
	public DemoType Type;
}
