/// <summary>
/// The mouse events MouseEventController finds; each name is the message it sends to the object.
/// </summary>
public enum MouseEvent
{
	None,
	OnMouseClick,
	OnRightClick,
	OnMouseRelease,
	OnDrag
}
