/*
 * Moves the local ball with physics forces and reports collected pickups to GameRoom, which
 * updates and broadcasts the score.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayerController : MonoBehaviour
{
	public float speed;
	
	private Rigidbody rb;
	private GameRoom gameRoom;
	public InputField _inputString;

	void Start ()
	{
		rb = GetComponent<Rigidbody> ();
		gameRoom = FindObjectOfType<GameRoom> ();
	}
	
	void FixedUpdate ()
	{
		// Movement is skipped while the chat field has focus, so typing does not move the ball.
		if (!_inputString.isFocused) { 
			float moveHorizontal = Input.GetAxis ("Horizontal");
			float moveVertical = Input.GetAxis ("Vertical");
			
			Vector3 movement = new Vector3 (moveHorizontal, 0.0f, moveVertical);
			rb.AddForce (movement * speed);
		}
	}
	
	void OnTriggerEnter(Collider other) 
	{
		if (other.gameObject.CompareTag("PickUp")) 
		{
			other.gameObject.SetActive(false);
			gameRoom.Pickup();
		}
	}
}
