using UnityEngine;
using FENRIVIA.RealTime;
using Haste;
using Haste.Data;
using UnityEngine.UI;

public class CameraFollow : MonoBehaviour
{
	public Transform target;
	public Vector3 offset;
	public float smoothing = 5f;
	
	void Start () 
	{
	}
	
	void FixedUpdate ()
	{	
		if (target == null) {
			return;
				}
		Vector3 targetCamPos = target.position + offset ;
		// Closes smoothing * deltaTime of the remaining gap each step. For example, 5 * 0.02 = 10%
		// per fixed step.
		transform.position = Vector3.Lerp(transform.position, targetCamPos, smoothing * Time.deltaTime);
	}
}

public class EnemyAttack : MonoBehaviour
{
	public float timeBetweenAttacks = 0.5f;  
	
	
	private Animator anim;
	private EnemyMovement move;
	private EnemyHealth enemyHealth;
	
	private bool playerInRange;
	private float timer;  
	
	
	void Awake ()
	{
		move = GetComponent<EnemyMovement>();
		anim = GetComponent<Animator> ();
		enemyHealth = GetComponent <EnemyHealth> ();
	}
	
	
	void OnTriggerEnter (Collider other)
	{	
		// Only the current target counts as being in range.
		if (other.gameObject == move._target)
		{
			playerInRange = true;
		}
	}
	
	
	void OnTriggerExit (Collider other)
	{	
		if (other.gameObject == move._target)
		{
			playerInRange = false;
		}	
	}
	
	
	void Update ()
	{
		timer += Time.deltaTime;
		
		// Attacks fire at most once every timeBetweenAttacks seconds. The timer keeps growing
		// while no player is in range, so the first attack after one enters happens at once.
		if(timer >= timeBetweenAttacks && playerInRange && enemyHealth.currentHealth > 0)
		{
			Attack ();
		}
	}
	
	
	void Attack ()
	{
		timer = 0f;
		move._target.GetComponent <PlayerHealth> ().TakeDamage ();
	}
}

public class EnemyHealth : NetworkBehaviour
{
	public int startingHealth = 100;           
	public int currentHealth;
	public float sinkSpeed = 2.5f;              
	public AudioClip deathClip;                 

	private int amount = 20;
	private Animator anim;                      
	private AudioSource enemyAudio;             
	private ParticleSystem hitParticles;        
	private CapsuleCollider capsuleCollider;    
	private bool isDead;                        
	private bool isSinking; 

	void Awake ()
	{
		anim = GetComponent<Animator> ();
		enemyAudio = GetComponent<AudioSource> ();
		hitParticles = GetComponentInChildren<ParticleSystem> ();
		capsuleCollider = GetComponent<CapsuleCollider> ();
		currentHealth = startingHealth;
	}
	void Update ()
	{
		if (isSinking)
		{	
			transform.Translate (-Vector3.up * sinkSpeed * Time.deltaTime);
		}
		// Only the master announces death, once. Other clients run Death when that RPC arrives.
		if (RealtimeNetwork.IsMaster && currentHealth <= 0 && !isDead) {

			SendOptions sendOptions = new SendOptions(){Channel = GetNetworkChannel(), IsEncrypted = false, QoS = QosType.Reliable};
			RealtimeNetwork.RPC(NetworkIdentity, "Death", RpcType.Ephemeral, 
			                    ReceiverGroup.Others, null, sendOptions);
			Death ();
		}
	}
	public void TakeDamage (Vector3 hitPoint)
	{
		if (isDead)
			return;
		
		// Each hit is sent to the others and also applied locally, 20 health per hit. From 100,
		// five hits reach 0.
		SendOptions sendOptions = new SendOptions(){Channel = GetNetworkChannel(), IsEncrypted = false, QoS = QosType.Reliable};
		RealtimeNetwork.RPC(NetworkIdentity, "DecreaseHealth", RpcType.Ephemeral, 
		                    ReceiverGroup.Others, null, sendOptions);
		DecreaseHealth ();
		hitParticles.transform.position = hitPoint;
		hitParticles.Play();
	}
	void DecreaseHealth()
	{
		currentHealth -= amount;
	}
	void Death()
	{	
		isDead = true;
		capsuleCollider.isTrigger = true;
		anim.SetTrigger ("Dead");
		enemyAudio.clip = deathClip;
		enemyAudio.Play ();
	}
	public void StartSinking ()
	{
		GetComponent <NavMeshAgent> ().enabled = false;
		isSinking = true;	
		// A networked destroy after 2 seconds, which leaves time for the sink to play.
		RealtimeNetwork.Destroy (gameObject, 2f);
	}
}
public class EnemyMovement : NetworkBehaviour
{
	private EnemyHealth _enemyHealth;
	private NavMeshAgent _nav;              // Reference to the nav mesh agent.
	public GameObject _target;               // Reference to the player's position.

	void Awake ()
	{
		// Set up the references.
		_enemyHealth = GetComponent <EnemyHealth> ();
		_nav = GetComponent <NavMeshAgent> ();
	}
	void Update ()
	{
		// If the enemy and the player have health left...
		if (RealtimeNetwork.IsMaster) {
			SetTarget ();
			if (_target != null && _enemyHealth.currentHealth > 0)
			{
				// A target back after none was found wakes the agent again.
				_nav.enabled = true;
				_nav.SetDestination (_target.transform.position);
			}
			// Otherwise...
			else
			{
				// ... disable the nav mesh agent.
				_nav.enabled = false;
			}
		}
	}

	/// <summary>
	/// Picks the nearest object tagged "Player" and tells the others only when the target changes.
	/// With no players, _target stays as it was.
	/// </summary>
	public GameObject SetTarget ()
	{
		float nearestDistance = float.MaxValue;
		GameObject[] Players = GameObject.FindGameObjectsWithTag ("Player");
		GameObject oldTarget = _target;
		foreach (GameObject go in Players) {
			float dist = Vector3.Distance (go.transform.position, transform.position);
			if (nearestDistance > dist) {
				nearestDistance = dist;
				_target= go;
			}
		}
		if (oldTarget == _target)
			return _target;
		NetworkIdentity networkIdentity = _target.GetComponent<NetworkIdentity>();
		if ( null == networkIdentity ) return null;	
		
		DataObject data = new DataObject();
		// Key 1 carries the target's network id, which RPCSetTarget reads back.
		data.SetInt32(1, networkIdentity.Id);
		
		SendOptions sendOptions = new SendOptions(){Channel = GetNetworkChannel(), IsEncrypted = false, QoS = QosType.Reliable};
		RealtimeNetwork.RPC(NetworkIdentity, "RPCSetTarget", RpcType.Ephemeral, 
		                    ReceiverGroup.Others, data, sendOptions);
		
		return _target;
	}	
	
	public void RPCSetTarget(DataObject data)
	{
		int id = data.GetValue<int> (1);
		
		GameObject[] Players = GameObject.FindGameObjectsWithTag ("Player");
		foreach (GameObject go in Players) {
			NetworkIdentity networkIdentity = go.GetComponent<NetworkIdentity>();
			
			// If no player matches the id, the previous target is kept.
			if ( networkIdentity.Id == id) {
				_target = go;
				return;
			}
		}
		return;
	}
}

public class EnemyManager : NetworkBehaviour
{
	public static int _channel = 0;
	
	public GameObject enemy; 
	public float spawnTime = 10f;            // The amount of time between each spawn.
	public Transform[] spawnPoints;         // An array of the spawn points this enemy can spawn from.
	public int EnemyCount = 1;
	
	
	private void Spawn ()
	{
		if (RealtimeNetwork.IsMaster) {
			
			// If there is no player to spawn, return and don't do anything.
			GameObject[] player;
			player = GameObject.FindGameObjectsWithTag ("Player");
			if (player.Length == 0)
			{			
				return;
			}
			// No more enemies spawn while EnemyCount of them exist.
			if (GameObject.FindGameObjectsWithTag ("Enemy").Length == EnemyCount) {
				
				return;
			}
			// Find a random index between zero and one less than the number of spawn points.
			int spawnPointIndex = Random.Range (0, spawnPoints.Length);
			RealtimeNetwork.Instantiate (enemy, spawnPoints [spawnPointIndex].position, spawnPoints [spawnPointIndex].rotation);
		}
	}
	
	
	public override void OnStart ()
	{
		// Call the Spawn function after a delay of the spawnTime and then continue to call after the same amount of time.
		Debug.Log ("Spawn Start");
		
		// The first spawn comes after spawnTime and then repeats every spawnTime seconds. Spawn
		// does nothing on a client that is not the master.
		InvokeRepeating ("Spawn", spawnTime, spawnTime);
	}
	
	public override void OnLeave ()
	{
		Debug.Log ("OnNetworkDestroy");
	}
}

public class GameControl : MonoBehaviour
{
	public GameObject playerPrefab;
	void Start () 
	{
		// Each client creates its own networked player, and the camera follows only that one.
		GameObject player = RealtimeNetwork.Instantiate(playerPrefab, new Vector3 (0, 0, 0), Quaternion.identity);
		CameraFollow cf = Camera.main.GetComponent<CameraFollow> ();
		cf.target = player.transform;
	}
	// Update is called once per frame
	void Update () {
		
	
	}
}


public class PlayerHealth : NetworkBehaviour
{
	public float flashSpeed = 5f;
	public Color flashColour = new Color(1f, 0f, 0f, 0.1f);
	
	private Animator anim;
	private AudioSource playerAudio;
	private Image damageImage;
	private bool damaged;


	void Start()
	{
		if (IsLocalPlayerGameObject) {
						anim = GetComponent<Animator> ();
						playerAudio = GetComponent<AudioSource> ();
						GameObject go = GameObject.FindGameObjectWithTag ("DamageImage"); 
			                       
						damageImage = go.GetComponent<Image> ();
				}
	}


	void Update ()
	{
		// Only the local player's screen flashes. The damaged flag lasts for one frame.
		if (IsLocalPlayerGameObject) {
						// Flash the image if the player has just been damaged, otherwise fade it out.
						damageImage.color = damaged ? flashColour : Color.Lerp (damageImage.color, Color.clear, flashSpeed * Time.deltaTime);

						// Reset the damaged flag.
						damaged = false;
				}
	}
	
	public void TakeDamage ()
	{
		
		if (IsLocalPlayerGameObject) {
						// Set the damaged flag so the screen will flash.
						damaged = true;
				}
	}
}

public class PlayerMovement : NetworkBehaviour
{
	public float speed = 3f;
	
	private Animator anim;  
	private CharacterController playerController; 
	private int floorMask;
	private Vector3 movement = new Vector3( );
	private int camRayLength = 100;
	public float offset = 0.1f;
	private Vector3 previousPosition; 
	
	void Awake ()
	{
		// Set up references.
		anim = GetComponent <Animator> ();
		playerController = GetComponent <CharacterController > ();
		floorMask = LayerMask.GetMask ("Floor");
	}
	
	void FixedUpdate ()
	{
		if( IsLocalPlayerGameObject )
		{
			// Get the input from user
			float h = Input.GetAxisRaw( "Horizontal" );
			float v = Input.GetAxisRaw( "Vertical" );
			
			Move( h, v );
			Turning ();
			bool walking = h != 0f || v != 0f ? true : false;
			
			Animating (walking);
		}
		else
		{
			bool walking = false;

			// A remote player counts as walking once it has moved more than offset on x or z.
			// previousPosition is updated only while walking, so slow drift builds up until it
			// passes offset.
			if( System.Math.Abs( previousPosition.x - transform.position.x ) > offset ||
			   System.Math.Abs( previousPosition.z - transform.position.z ) > offset)
			{
				walking = true;
			}
			else
			{
				walking = false;
			}
			if( walking ) {
				previousPosition = transform.position;
			}
			
			Animating ( walking );
		}
	}
	
	void Move (float h, float v)
	{
		// Store the direction of input from user
		movement.Set (h, 0f, v);
		
		// Convert and rotate into user-perspective 
		movement = transform.TransformDirection (movement);
		
		// Move the gameobject's transform with CharacterController
		playerController.Move(movement * speed * Time.deltaTime );
	}
	
	void Turning ()
	{
		// Set the player rotation to look at mouse pointer
		// Create a ray from the mouse cursor on screen in the direction of the camera.
		Ray camRay = Camera.main.ScreenPointToRay (Input.mousePosition);

		// Create a RaycastHit variable to store information about what was hit by the ray.
		RaycastHit floorHit;

		// Perform the raycast and if it hits something on the floor layer...
		if (Physics.Raycast (camRay, out floorHit, camRayLength, floorMask)) {
						// Create a vector from the player to the point on the floor the raycast from the mouse hit.
						// 플레이어에서 레이캐스트가 마우스에 맞은 바닥 지점까지의 벡터를 만든다.
						Vector3 playerToMouse = floorHit.point - transform.position;

						// Ensure the vector is entirely along the floor plane.
						// 벡터를 바닥면을 따라 전체적으로 정렬한다.
						playerToMouse.y = 0f;

						// Create a Quaternion (rotation) based on looking down the vector from the player to the mouse.
						// 플레이어에서 마우스 포인터로 이어지는 벡터를 바탕으로 Quaternion (회전) 값을 만든다.
						Quaternion newRotation = Quaternion.LookRotation (playerToMouse);

						// Set the player's rotation to this new rotation.
						// 플레이어의 회전 값을 새 회전 값으로 설정한다.
						transform.rotation = newRotation;
				}
	}
	
	
	void Animating (bool walking )
	{
		if (walking) {
						anim.SetBool ("IsWalking", true);
				} else {
						anim.SetBool ("IsWalking", false);
				}
	}
}
