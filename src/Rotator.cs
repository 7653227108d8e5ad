/*
 * Spins the object on all three axes at a frame-rate-independent speed.
 */
using UnityEngine;

public class Rotator : MonoBehaviour {

	void Update () {
		transform.Rotate(new Vector3 (15, 30, 45) * Time.deltaTime);
	}
}
