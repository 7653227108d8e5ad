/*
 * Follows the player at a fixed offset captured at start, applied after each frame's movement.
 */
using UnityEngine;

public class CameraController : MonoBehaviour {

	public GameObject player;

	Vector3 offset;

	void Start ()
	{
		offset = transform.position - player.transform.position;
	}

	void LateUpdate ()
	{
		transform.position = player.transform.position + offset;
	}
}
