/*
 * Tints the object by its current network owner number, picking from a five-color palette and
 * repainting only when the owner changes.
 */
using UnityEngine;
using FENRIVIA.RealTime;

/// <summary>
/// 오너쉽 데모에서 각자의 색으로 자신을 나타내기 위해 색을 설정해주는 스크립트
/// </summary>
[RequireComponent(typeof(NetworkIdentity))]
public class ObjectColor : NetworkBehaviour
{
	private static readonly Color[] COLORS = {
			Color.white,
			Color.red,
			Color.green,
			Color.blue,
			Color.yellow
		};

	byte _owner;
	Color _color;
	Renderer _renderer;

	private void Awake()
	{
		_color = COLORS[0];
		_renderer = GetComponent<Renderer>();
	}

	private void Update()
	{
		if (_owner != NetworkIdentity.OwnerPlayerNr)
		{
			_owner = NetworkIdentity.OwnerPlayerNr;
			// Owner numbers wrap around, so owner 6 maps to COLORS[1], which is red.
			_color = COLORS[_owner % COLORS.Length];
			_renderer.material.color = _color;
		}
	}
}
