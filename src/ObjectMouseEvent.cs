using UnityEngine;
using FENRIVIA.RealTime;

/// <summary>
/// 실제 오브젝트가 마우스 이벤트상황에서 해야할 행동을 구현하는 스크립트
/// </summary>
public class ObjectMouseEvent : NetworkBehaviour
{
	public TextMesh textMesh;

	byte _prevNum;

	private void Update()
	{
		// The label updates only when the owner changes; owner 0 keeps whatever text the prefab
		// had.
		if (_prevNum != NetworkIdentity.OwnerPlayerNr)
		{
			_prevNum = NetworkIdentity.OwnerPlayerNr;
			textMesh.text = string.Format("Owner : {0}", _prevNum);
		}
	}

	void OnRightClick()
	{
		// Sent by MouseEventController on a right click, whether or not this client owns the
		// object.
		RealtimeNetwork.RequestOwnership(gameObject);
	}

	void OnDrag(Vector3 position)
	{
		// Moves only the local transform; other clients see it only if a synced component carries
		// the position.
		transform.position = position;
	}
}
