/*
 * On a left click that hits this object's own collider, spawns a networked copy of the prefab
 * three units above it.
 */
using UnityEngine;
using FENRIVIA.RealTime;

/// <summary>
/// 오너쉽 데모에서 클릭시 랜덤한 위치에 오브젝트를 생성하는 스크립트
/// </summary>
public class InstatiateZone : MonoBehaviour
{
	public GameObject prefab;

	private Camera _camera;

	private void Awake()
	{
		_camera = Camera.main;
	}

	private void Update()
	{
		if (Input.GetMouseButtonDown(0))
		{
			Vector3 position = Input.mousePosition;

			RaycastHit hit;
			// A click whose ray first hits any other collider spawns nothing.
			if (Physics.Raycast(_camera.ScreenPointToRay(position), out hit) &&
			    hit.collider.gameObject == gameObject)
			{
				RealtimeNetwork.Instantiate(prefab, transform.position + Vector3.up * 3, Quaternion.identity);
			}
		}
	}
}
