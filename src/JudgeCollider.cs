/*
 * Holds the player who scores when the ball enters this trigger.
 */
using UnityEngine;

public class JudgeCollider : MonoBehaviour
{
	public PlayerNum winPlayer;
}
