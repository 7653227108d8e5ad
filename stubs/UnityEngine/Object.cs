// Part of a plain stand-in for the Unity engine: objects, game objects, components and behaviours,
// Instantiate's copying and the attributes the scripts put on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityStandIn;

namespace UnityEngine;

/// <summary>
/// Base of everything the engine owns. As in Unity, a destroyed object compares equal to null
/// and converts to false.
/// </summary>
public class Object
{
    private string _name;
    internal bool _destroyed;

    public virtual string name
    {
        get => _name;
        set => _name = value;
    }

    public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    /// <summary>
    /// Copies a game object (or a component's object) with its children; see <see cref="Cloner"/>.
    /// The copy is live: Awake at once if active, Start before its first Update.
    /// </summary>
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, position, rotation);

    /// <summary>Destroys the object at the end of the frame once <paramref name="t"/> game seconds have passed.</summary>
    public static void Destroy(Object obj, float t = 0f)
    {
        if (!IsNull(obj))
        {
            Engine.State.Destroys.Add((obj, Engine.State.Now + t));
        }
    }

    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Loop.DestroyNow(obj);

    /// <summary>Keeps the root of the object (or of the component's object) through scene loads.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go is not null)
        {
            go.transform.root.gameObject._keep = true;
        }
    }

    public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

    public static Object FindObjectOfType(Type type) => Found(type).FirstOrDefault();

    public static T[] FindObjectsOfType<T>() where T : Object => Found(typeof(T)).Cast<T>().ToArray();

    private static IEnumerable<Object> Found(Type type)
        => Loop.Active().SelectMany(go => go._components.Prepend<Object>(go)).Where(type.IsInstanceOfType).ToArray();

    private static bool IsNull(Object o) => o is null || o._destroyed;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new List<Component>();
    internal bool _active = true;
    /// <summary>True for an object of no scene (a prefab): never found, no callbacks.</summary>
    internal bool _prefab;
    /// <summary>Set on a root kept by DontDestroyOnLoad.</summary>
    internal bool _keep;

    public GameObject(string name) : this(name, false)
    {
    }

    internal GameObject(string name, bool prefab)
    {
        this.name = name;
        _prefab = prefab;
        _components.Add(new Transform { _gameObject = this });
        if (!prefab)
        {
            Engine.State.Objects.Add(this);
        }
    }

    public string tag { get; set; } = "Untagged";
    public int layer { get; set; }
    public Transform transform => (Transform)_components[0];
    public bool activeInHierarchy => _active && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);

    /// <summary>A first activation wakes the scripts.</summary>
    public void SetActive(bool value)
    {
        _active = value;
        if (value)
        {
            Loop.WakeTree(this);
        }
    }

    public bool CompareTag(string tag) => this.tag == tag;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// Adds the component, first adding what its [RequireComponent] attributes name and the
    /// object lacks. A script added to a live, active object gets Awake at once (after the
    /// builder when a scene is being built). A RectTransform replaces the Transform.
    /// </summary>
    public Component AddComponent(Type componentType)
    {
        foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
        {
            foreach (Type needed in require.Types)
            {
                if (GetComponent(needed) == null)
                {
                    AddComponent(needed);
                }
            }
        }
        if (componentType == typeof(RectTransform))
        {
            return transform.ToRect();
        }
        var component = (Component)Activator.CreateInstance(componentType, true);
        component._gameObject = this;
        _components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            Loop.Wake(behaviour);
        }
        return component;
    }

    public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

    /// <summary>The first T on this object or its children, depth first, on active objects only.</summary>
    public T GetComponentInChildren<T>() => (T)(object)InChildren(this, typeof(T));

    public void SendMessage(string methodName, SendMessageOptions options) => Loop.Send(this, methodName, null, options);

    /// <summary>
    /// Calls the method of that name, of any access, on every script of this object; a method
    /// with one parameter gets <paramref name="value"/>, one with none is called without it.
    /// </summary>
    public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        => Loop.Send(this, methodName, value, options);

    public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
    public static GameObject[] FindGameObjectsWithTag(string tag) => Loop.Active().Where(go => go.tag == tag).ToArray();

    private static Component InChildren(GameObject go, Type type)
    {
        if (!go.activeInHierarchy)
        {
            return null;
        }
        Component found = go.GetComponent(type);
        foreach (Transform child in go.transform._children)
        {
            found ??= InChildren(child.gameObject, type);
        }
        return found;
    }
}

public class Component : Object
{
    internal GameObject _gameObject;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject.transform;

    public override string name
    {
        get => _gameObject.name;
        set => _gameObject.name = value;
    }

    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
    public void SendMessage(string methodName, SendMessageOptions options) => _gameObject.SendMessage(methodName, options);

    public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        => _gameObject.SendMessage(methodName, value, options);

    /// <summary>One physics step, for the components that move.</summary>
    internal virtual void Simulate(float dt)
    {
    }
}

public class Behaviour : Component
{
    /// <summary>A disabled behaviour gets no Start, Update, FixedUpdate, LateUpdate or OnGUI.</summary>
    public bool enabled = true;

    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

/// <summary>
/// Base of the scripts. The engine finds their Awake, Start, Update, FixedUpdate, LateUpdate,
/// OnGUI, OnDestroy, OnApplicationQuit, OnLevelWasLoaded and physics messages by name.
/// </summary>
public class MonoBehaviour : Behaviour
{
    internal bool _awoken;
    internal bool _started;

    /// <summary>Runs the routine up to its first yield now, then on from each frame's coroutine step.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        var coroutine = new Coroutine(this, routine);
        Loop.Advance(coroutine);
        if (!coroutine.Done)
        {
            Engine.State.Coroutines.Add(coroutine);
        }
        return coroutine;
    }

    /// <summary>Calls the parameterless method of that name, of any access, after <paramref name="time"/> game seconds, then every <paramref name="repeatRate"/> (if over 0).</summary>
    public void InvokeRepeating(string methodName, float time, float repeatRate)
        => Engine.State.Invokes.Add(new Invocation { Owner = this, Method = methodName, Due = Engine.State.Now + time, Rate = repeatRate });
}

public enum SendMessageOptions
{
    RequireReceiver = 0,
    DontRequireReceiver = 1,
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute
{
    public RequireComponent(params Type[] types) => Types = types;

    internal Type[] Types { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class AddComponentMenu : Attribute
{
    public AddComponentMenu(string menuName, int order = 0)
    {
    }
}

/// <summary>Makes a non-public field serialized: Instantiate copies it.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class HideInInspector : Attribute
{
}

/// <summary>
/// Instantiate's copy. Each component becomes a new instance of its type (so its field
/// initializers run), then only what Unity serializes is copied: public and [SerializeField]
/// instance fields, not static, readonly or [NonSerialized] ones, of primitive, enum, string,
/// struct, UnityEngine.Object, array, List or [Serializable] class type (no Dictionary,
/// delegate or other collection). Lists, arrays and plain classes are copied deeply; a
/// reference into the copied hierarchy points at the copy, any other stays shared.
/// </summary>
internal static class Cloner
{
    internal static T Clone<T>(T original, Vector3? position, Quaternion rotation) where T : Object
    {
        GameObject source = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new ArgumentException("Instantiate takes a GameObject or a Component.", nameof(original));
        var map = new Dictionary<Object, Object>();
        var made = new List<GameObject>();
        GameObject copy = CopyTree(source, null, map, made);
        copy.name = source.name + "(Clone)";
        foreach (KeyValuePair<Object, Object> pair in map.ToArray())
        {
            if (pair.Key is Component c)
            {
                CopyFields(c, pair.Value, c.GetType(), map);
            }
        }
        if (position.HasValue)
        {
            copy.transform.position = position.Value;
            copy.transform.rotation = rotation;
        }
        foreach (GameObject go in made)
        {
            go._prefab = false;
            Engine.State.Objects.Add(go);
        }
        Loop.WakeTree(copy);
        return (T)map[original];
    }

    private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<GameObject> made)
    {
        var go = new GameObject(source.name, true) { tag = source.tag, layer = source.layer, _active = source._active };
        made.Add(go);
        map[source] = go;
        go._components.Clear();
        foreach (Component c in source._components)
        {
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n._gameObject = go;
            go._components.Add(n);
            map[c] = n;
        }
        Transform from = source.transform, to = go.transform;
        to._localPosition = from._localPosition;
        to._localRotation = from._localRotation;
        to._localScale = from._localScale;
        to._parent = parent;
        parent?._children.Add(to);
        foreach (Transform child in from._children)
        {
            CopyTree(child.gameObject, to, map, made);
        }
        return go;
    }

    private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(flags))
            {
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                {
                    f.SetValue(to, Copy(f.GetValue(from), f.FieldType, map));
                }
            }
        }
    }

    private static bool Serializable(Type t)
    {
        bool list = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray ? t.GetArrayRank() == 1 && Serializable(t.GetElementType()) : list ? Serializable(t.GetGenericArguments()[0])
                : !t.IsGenericType && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly
                    && t.IsDefined(typeof(SerializableAttribute), false));
    }

    private static object Copy(object value, Type type, Dictionary<Object, Object> map)
    {
        if (value is Object o)
        {
            return map.TryGetValue(o, out Object copy) ? copy : o;
        }
        if (type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
        {
            return value;
        }
        if (typeof(IList).IsAssignableFrom(type))
        {
            Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (object item in (IList)value ?? Array.Empty<object>())
            {
                list.Add(Copy(item, element, map));
            }
            if (!type.IsArray)
            {
                return list;
            }
            Array array = Array.CreateInstance(element, list.Count);
            list.CopyTo(array, 0);
            return array;
        }
        object plain = Activator.CreateInstance(type, true);
        if (value != null)
        {
            CopyFields(value, plain, type, map);
        }
        return plain;
    }
}
