/*
 * Each physics step, moves a CharacterController object by the scene's gravity.
 */
using UnityEngine;

/// <summary>
/// 물리엔진 아닌 게임오브젝트에 중력을 적용시킨다.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class Gravity : MonoBehaviour
{
	private CharacterController _controller;

	private void Start ()
	{
		_controller = GetComponent<CharacterController>();
	}
	
	private void FixedUpdate ()
	{
		// The displacement per step is constant, so the fall speed never builds up over time.
		_controller.Move(Physics.gravity * Time.fixedDeltaTime);
	}
}
