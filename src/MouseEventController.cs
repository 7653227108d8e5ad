using UnityEngine;

/// <summary>
/// 마우스 이벤트 상황일때 하는 역할. 마우스 이벤트 상황인지 판단해주고,
/// 이벤트 발생 오브젝트에게 어떤 이벤트인지도 SendMessage로 보낸다.
/// </summary>
public class MouseEventController : MonoBehaviour
{
	GameObject _pickingObj;
	private Camera _camera;

	private void Awake()
	{
		_camera = Camera.main;
	}

	private void Update ()
	{
		// Left press wins over right press when both happen in one frame; a release of either
		// button ends a drag.
		MouseEvent evt = (Input.GetMouseButtonDown(0)) ? MouseEvent.OnMouseClick :
			(Input.GetMouseButtonDown(1)) ? MouseEvent.OnRightClick :
			(Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1)) ? MouseEvent.OnMouseRelease :
			MouseEvent.None;

		if (evt != MouseEvent.None)
		{
			GameObject hitObj = Raycast(Input.mousePosition);
			if (hitObj != null)
			{
				if (evt == MouseEvent.OnRightClick)
				{
					// A right click goes to any hit object, owned or not, so ownership can be
					// requested.
					SendMessage(hitObj, evt);
				}
					var networkIdentity = hitObj.GetComponent<FENRIVIA.RealTime.NetworkIdentity>();
				if (evt != MouseEvent.OnRightClick && networkIdentity != null && networkIdentity.HasAuthority)
				{
					// Only objects this client has authority over can be picked or released, and
					// not by a right click; a release over an unowned object leaves the drag running.
					_pickingObj = (evt == MouseEvent.OnMouseRelease) ? null : hitObj;
					if (_pickingObj != null)
					{
						SendMessage(_pickingObj, evt);
					}
				}
			}
		}

		if (_pickingObj != null)
		{
			Vector3 position = Raycast(Input.mousePosition, "Floor");
			// Vector3.zero doubles as the miss value, so a floor hit at exactly the origin is
			// ignored.
			if (position != Vector3.zero)
			{
				// Keeps the object's own height so the drag moves it only across the floor plane.
				position.Set(position.x, _pickingObj.transform.position.y, position.z);
				SendMessage(_pickingObj, MouseEvent.OnDrag, position);
			}
		}
	}

	GameObject Raycast(Vector3 inputPosition)
	{
		RaycastHit hit;
		if (Physics.Raycast(_camera.ScreenPointToRay(inputPosition), out hit))
		{
			return hit.collider.gameObject;
		}

		return null;
	}

	Vector3 Raycast(Vector3 inputPosition, string layerName)
	{
		RaycastHit hit;
		// Restricted to the named layer so the object being dragged does not block the floor ray.
		if (Physics.Raycast(_camera.ScreenPointToRay(inputPosition), out hit, float.MaxValue, LayerMask.GetMask(layerName)))
		{
			return hit.point;
		}

		return Vector3.zero;
	}

	void SendMessage(GameObject obj, MouseEvent mouseEvent, object value = null)
	{
		// value를 요구하지 않는 메소드는 무시하기 위해 sendMessageOptions를 dontRequireReceiver로 설정
		obj.SendMessage(mouseEvent.ToString(), value, SendMessageOptions.DontRequireReceiver);
	}
}
