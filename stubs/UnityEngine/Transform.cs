// Part of a plain stand-in for the Unity engine: the transform hierarchy. Local values are kept;
// world values go through the parents (scale applied per axis, before rotation).
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine;

public class Transform : Component
{
    internal Vector3 _localPosition;
    internal Quaternion _localRotation = Quaternion.identity;
    internal Vector3 _localScale = Vector3.one;
    internal Transform _parent;
    internal readonly List<Transform> _children = new List<Transform>();

    /// <summary>The parent; setting it keeps the world position and rotation.</summary>
    public Transform parent
    {
        get => _parent;
        set => SetParent(value);
    }

    public Transform root => _parent is null ? this : _parent.root;

    public void SetParent(Transform parent) => SetParent(parent, true);

    /// <summary>
    /// Moves this object under <paramref name="parent"/> (null: to the root). An object put
    /// under a prefab becomes part of that prefab.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
        if (parent is not null && parent.gameObject._prefab)
        {
            Loop.MakePrefab(gameObject);
        }
        else
        {
            Loop.WakeTree(gameObject);
        }
    }

    /// <summary>The world scale: the local scales multiplied per axis up the parents.</summary>
    public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 position
    {
        get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    /// <summary>A direction from local to world space: rotated, not scaled.</summary>
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
        return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
    }

    /// <summary>Along this object's own axes.</summary>
    public void Translate(Vector3 translation) => position += TransformDirection(translation);

    /// <summary>About this object's own axes.</summary>
    public void Rotate(Vector3 eulers) => _localRotation = _localRotation * Quaternion.Euler(eulers);

    /// <summary>Puts a RectTransform in this transform's place.</summary>
    internal RectTransform ToRect()
    {
        if (this is RectTransform done)
        {
            return done;
        }
        var rect = new RectTransform { _gameObject = _gameObject, _localPosition = _localPosition, _localRotation = _localRotation, _localScale = _localScale, _parent = _parent };
        rect._children.AddRange(_children);
        _children.ForEach(child => child._parent = rect);
        if (_parent is not null)
        {
            _parent._children[_parent._children.IndexOf(this)] = rect;
        }
        _gameObject._components[0] = rect;
        return rect;
    }

    private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;
}

/// <summary>The transform of a UI object.</summary>
public sealed class RectTransform : Transform
{
}
