using UnityEngine;
using FENRIVIA.RealTime;

[System.Serializable]
public class Boundary
{
	public float xMin = -10.0f, xMax = 10.0f;
}

/// <summary>
/// 박스 데모에서 좌우 이동키 조작을 관리하는 스크립트
/// </summary>
public class CubeController : MonoBehaviour
{
	private GameObject[] boxes;

	public Boundary boundary = new Boundary();

	public float speed = 6f;
	private Vector3 movement;

	private void Start ()
	{
		// Boxes are collected once in Start; boxes tagged later are never moved.
		boxes = GameObject.FindGameObjectsWithTag("Box");
	}

	private void FixedUpdate()
	{
		// 네트워킹이 연결되지 않거나 Master가 아니면 return
		if (!RealtimeNetwork.IsNetworkActive || !RealtimeNetwork.IsMaster)
		{
			return;
		}

		// 방향키 입력에 따른 상자 이동.
		float h = Input.GetAxis("Horizontal");
		if (h != 0)
		{
			movement.Set(h, 0, 0);

			foreach (GameObject item in boxes)
			{
				// Normalizing makes any nonzero axis value move at full speed, e.g. 6 * 0.02 =
				// 0.12 units per step with a 0.02 s step.
				Vector3 position = movement.normalized * speed * Time.deltaTime + item.transform.position;
				item.transform.position = new Vector3(
						Mathf.Clamp(position.x, boundary.xMin, boundary.xMax),
						0.5f,
						item.transform.position.z);
			}
		}
	}
}
