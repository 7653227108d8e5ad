// Part of a plain stand-in for the Unity engine: plain physics. There is no collision response,
// only overlap events: each fixed step velocities move their objects, and colliders (axis-aligned
// boxes scaled by the lossy scale, never rotated) that overlap report trigger and collision
// messages. No gravity is applied, since nothing would hold an object up.
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine;

public enum ForceMode
{
    Force = 0,
    VelocityChange = 2,
}

public class Rigidbody : Component
{
    public Vector3 velocity;
    /// <summary>Radians per second about each world axis.</summary>
    public Vector3 angularVelocity;
    public float mass = 1f;

    /// <summary>The transform's world position.</summary>
    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }

    /// <summary>The transform's world rotation.</summary>
    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    /// <summary>Changes the velocity at once: a Force acts for one fixed step.</summary>
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        velocity += force * (mode == ForceMode.Force ? Loop.FixedStep / mass : 1f);
    }

    public void MoveRotation(Quaternion rot) => rotation = rot;

    internal override void Simulate(float dt)
    {
        transform.position += velocity * dt;
        if (angularVelocity != Vector3.zero)
        {
            rotation = Quaternion.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg * dt, angularVelocity) * rotation;
        }
    }
}

public class Rigidbody2D : Component
{
    public Vector2 velocity;
    /// <summary>Degrees per second about z.</summary>
    public float angularVelocity;

    /// <summary>The transform's world x and y (z is kept).</summary>
    public Vector2 position
    {
        get => transform.position;
        set => transform.position = new Vector3(value.x, value.y, transform.position.z);
    }

    /// <summary>Degrees about z.</summary>
    public float rotation
    {
        get => transform.eulerAngles.z;
        set => transform.rotation = Quaternion.Euler(0f, 0f, value);
    }

    public void MoveRotation(float angle) => rotation = angle;

    internal override void Simulate(float dt)
    {
        position += velocity * dt;
        if (angularVelocity != 0f)
        {
            rotation += angularVelocity * dt;
        }
    }
}

/// <summary>Base of the colliders: a box in world space, for overlaps and raycasts.</summary>
public class Collider : Component
{
    public bool isTrigger;
    public bool enabled = true;

    internal virtual Vector3 LocalCenter => Vector3.zero;
    internal virtual Vector3 LocalSize => Vector3.one;

    /// <summary>World center and half extents, scaled by the lossy scale, never rotated.</summary>
    internal void Box(out Vector3 center, out Vector3 half)
    {
        Transform t = transform;
        Vector3 scale = t.lossyScale, size = Vector3.Scale(LocalSize, scale);
        center = t.position + Vector3.Scale(LocalCenter, scale);
        half = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f;
    }

    internal static Vector3 Capsule(float radius, float height) => new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius);
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    internal override Vector3 LocalCenter => center;
    internal override Vector3 LocalSize => size;
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;

    internal override Vector3 LocalCenter => center;
    internal override Vector3 LocalSize => Vector3.one * (2f * radius);
}

/// <summary>Upright along y.</summary>
public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public float height = 2f;

    internal override Vector3 LocalCenter => center;
    internal override Vector3 LocalSize => Capsule(radius, height);
}

/// <summary>An upright capsule collider that Move moves; nothing stops it.</summary>
public class CharacterController : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public float height = 2f;

    internal override Vector3 LocalCenter => center;
    internal override Vector3 LocalSize => Capsule(radius, height);

    public void Move(Vector3 motion) => transform.position += motion;
}

/// <summary>What OnCollisionEnter gets: the other collider.</summary>
public class Collision
{
    internal Collision(Collider other) => collider = other;

    public Collider collider { get; }
    public GameObject gameObject => collider.gameObject;
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public Vector3 point { get; internal set; }
    public float distance { get; internal set; }
}

/// <summary>Walks straight to its destination at its speed, each fixed step while enabled, facing where it goes.</summary>
public class NavMeshAgent : Behaviour
{
    public float speed = 3.5f;
    private Vector3? _destination;

    public bool SetDestination(Vector3 target)
    {
        _destination = target;
        return true;
    }

    internal override void Simulate(float dt)
    {
        if (!enabled || _destination is not Vector3 target)
        {
            return;
        }
        Vector3 way = target - transform.position;
        float step = speed * dt;
        if (way.magnitude <= step)
        {
            transform.position = target;
            _destination = null;
            return;
        }
        transform.position += way.normalized * step;
        if (way.x * way.x + way.z * way.z > 1e-6f)
        {
            transform.rotation = Quaternion.LookRotation(new Vector3(way.x, 0f, way.z));
        }
    }
}

public static class Physics
{
    /// <summary>Every layer but Ignore Raycast.</summary>
    public const int DefaultRaycastLayers = ~(1 << 2);

    /// <summary>Read by scripts that apply gravity themselves; the stand-in applies none.</summary>
    public static Vector3 gravity => new Vector3(0f, -9.81f, 0f);

    /// <summary>
    /// The nearest collider box (triggers included) the ray enters within
    /// <paramref name="maxDistance"/>, on an object whose layer is in <paramref name="layerMask"/>.
    /// A box the ray starts inside is not hit.
    /// </summary>
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
    {
        hitInfo = default;
        foreach (Collider c in Colliders().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0))
        {
            c.Box(out Vector3 center, out Vector3 half);
            if (Enter(ray, center - half, center + half, out float distance) && distance <= maxDistance && (hitInfo.collider is null || distance < hitInfo.distance))
            {
                hitInfo = new RaycastHit { collider = c, point = ray.GetPoint(distance), distance = distance };
            }
        }
        return hitInfo.collider is not null;
    }

    /// <summary>The Rigidbody, Rigidbody2D or CharacterController on the collider's object or its parents.</summary>
    internal static Component Body(Collider c)
    {
        for (Transform t = c.transform; t is not null; t = t._parent)
        {
            Component body = t.gameObject._components.FirstOrDefault(b => b is Rigidbody || b is Rigidbody2D || b is CharacterController);
            if (body is not null)
            {
                return body;
            }
        }
        return null;
    }

    /// <summary>
    /// One fixed step after the scripts' FixedUpdate: moves the bodies and agents, then sends
    /// the overlap messages of every pair of colliders where at least one has a body.
    /// </summary>
    internal static void Step(float dt)
    {
        foreach (Component c in Loop.Active().SelectMany(go => go._components).ToArray())
        {
            c.Simulate(dt);
        }

        World w = Engine.State;
        List<Collider> colliders = Colliders();
        var now = new Dictionary<(Collider, Collider), bool>();
        var messages = new List<(Collider A, Collider B, string Name)>();
        for (int i = 0; i < colliders.Count; i++)
        {
            for (int j = i + 1; j < colliders.Count; j++)
            {
                Collider a = colliders[i], b = colliders[j];
                Component bodyA = Body(a), bodyB = Body(b);
                if (a.gameObject == b.gameObject || (bodyA is null && bodyB is null) || ReferenceEquals(bodyA, bodyB) || !Overlap(a, b))
                {
                    continue;
                }
                bool known = w.Contacts.TryGetValue((a, b), out bool trigger);
                trigger = known ? trigger : a.isTrigger || b.isTrigger;
                now[(a, b)] = trigger;
                if (!known || trigger)
                {
                    messages.Add((a, b, trigger ? (known ? "OnTriggerStay" : "OnTriggerEnter") : "OnCollisionEnter"));
                }
            }
        }
        foreach (var ended in w.Contacts)
        {
            if (ended.Value && !now.ContainsKey(ended.Key) && colliders.Contains(ended.Key.Item1) && colliders.Contains(ended.Key.Item2))
            {
                messages.Add((ended.Key.Item1, ended.Key.Item2, "OnTriggerExit"));
            }
        }
        w.Contacts = now;
        foreach (var m in messages)
        {
            bool collision = m.Name == "OnCollisionEnter";
            Loop.Send(m.A.gameObject, m.Name, collision ? new Collision(m.B) : m.B, SendMessageOptions.DontRequireReceiver);
            Loop.Send(m.B.gameObject, m.Name, collision ? new Collision(m.A) : m.A, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>Enabled colliders of live, active objects, in creation order.</summary>
    private static List<Collider> Colliders() => Loop.Active().SelectMany(go => go._components).OfType<Collider>().Where(c => c.enabled).ToList();

    private static bool Overlap(Collider a, Collider b)
    {
        a.Box(out Vector3 ca, out Vector3 ha);
        b.Box(out Vector3 cb, out Vector3 hb);
        return Mathf.Abs(ca.x - cb.x) < ha.x + hb.x && Mathf.Abs(ca.y - cb.y) < ha.y + hb.y && Mathf.Abs(ca.z - cb.z) < ha.z + hb.z;
    }

    /// <summary>Slab test: where the ray enters the box, if at or after its origin.</summary>
    private static bool Enter(Ray ray, Vector3 min, Vector3 max, out float distance)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float o = ray.origin[i], d = ray.direction[i];
            if (Mathf.Abs(d) < 1e-8f)
            {
                far = o < min[i] || o > max[i] ? float.NegativeInfinity : far;
            }
            else
            {
                float t1 = (min[i] - o) / d, t2 = (max[i] - o) / d;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
        }
        distance = near;
        return near >= 0f && near <= far;
    }
}
