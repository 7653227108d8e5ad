// Part of a plain stand-in for the Unity engine: the runner surface the host program and the
// tests drive (Engine, HostInput, HostUi), the state of a run kept in one place (World) and the
// frame loop with its callbacks (Loop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UnityStandIn;

public static class Engine
{
    private static readonly List<(string Name, Action Builder)> _scenes = new List<(string, Action)>();

    /// <summary>The state of the current run; Quit starts a fresh one.</summary>
    internal static World State { get; private set; } = new World();

    /// <summary>Layer names to numbers: Unity's built-in layers, then the names met so far.</summary>
    internal static Dictionary<string, int> Layers { get; } = new Dictionary<string, int>
    {
        ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
    };

    /// <summary>Live objects (scene and DontDestroyOnLoad), in creation order, inactive ones included.</summary>
    public static IReadOnlyList<GameObject> Objects => State.Objects.ToArray();

    /// <summary>Registers the builder of a scene; its index is the registration order (first is 0).</summary>
    public static void RegisterScene(string name, Action builder)
    {
        int index = SceneIndex(name);
        if (index < 0)
        {
            _scenes.Add((name, builder));
        }
        else
        {
            _scenes[index] = (name, builder);
        }
    }

    /// <summary>As SceneManager.LoadScene; outside a frame the scene loads at once.</summary>
    public static void LoadScene(string name)
    {
        if (State.InFrame)
        {
            State.PendingScene = name;
        }
        else
        {
            Loop.Load(name);
        }
    }

    /// <summary>An object of no scene: never found, no callbacks; objects put under it belong to it.</summary>
    public static GameObject CreatePrefab(string name) => new GameObject(name, true);

    /// <summary>
    /// Runs one frame: input edges, pending Starts, FixedUpdate steps with physics, Update,
    /// coroutines and invokes, LateUpdate, OnGUI, due Destroys, a pending scene load. Game time
    /// advances by the real time since the last frame (at most 0.1 s; the first frame 0.02 s).
    /// </summary>
    public static void Frame() => Loop.Frame();

    /// <summary>Runs frames in real time for that long, about 60 a second.</summary>
    public static void Run(float seconds)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            double start = clock.Elapsed.TotalMilliseconds;
            Frame();
            int rest = (int)(1000.0 / 60.0 - (clock.Elapsed.TotalMilliseconds - start));
            if (rest > 0)
            {
                Thread.Sleep(rest);
            }
        }
    }

    /// <summary>OnApplicationQuit to every live script, then destroys everything; the next run starts afresh.</summary>
    public static void Quit()
    {
        Loop.Scripts().Where(script => script._awoken).ToList().ForEach(script => Loop.Call(script, "OnApplicationQuit"));
        State.Objects.Where(go => go.transform._parent is null).ToList().ForEach(Loop.DestroyNow);
        State = new World();
    }

    internal static int SceneIndex(string name) => _scenes.FindIndex(s => s.Name == name);
    internal static Action SceneBuilder(int index) => _scenes[index].Builder;
}

/// <summary>
/// The player's input. Edges (key presses, button downs and ups) wait in order for the next
/// frame; one for a key or button that already changes in that frame waits for the frame after.
/// </summary>
public static class HostInput
{
    /// <summary>GetAxis and GetAxisRaw return the value until it is changed.</summary>
    public static void SetAxis(string name, float value) => Engine.State.Axes[name] = value;

    /// <summary>GetKeyDown is true during the next frame only.</summary>
    public static void PressKey(KeyCode key) => Engine.State.Edges.Add((Kind: 0, Code: (int)key, Position: default));

    /// <summary>
    /// Sets mousePosition to (x, y, 0) for the next frame, where GetMouseButtonDown is true.
    /// Clears the InputField focus.
    /// </summary>
    public static void MouseDown(int button, float x, float y)
    {
        Engine.State.Edges.Add((Kind: 1, Code: button, Position: new Vector3(x, y, 0f)));
        Engine.State.Focused = null;
    }

    /// <summary>GetMouseButtonUp is true during the next frame.</summary>
    public static void MouseUp(int button) => Engine.State.Edges.Add((Kind: 2, Code: button, Position: default));
}

public static class HostUi
{
    /// <summary>The focused InputField, the only one whose isFocused is true.</summary>
    public static InputField Focused
    {
        get => Engine.State.Focused != null ? Engine.State.Focused : null;
        set => Engine.State.Focused = value;
    }

    /// <summary>Texts of GUI.Label in the last frame's OnGUI, in order.</summary>
    public static IReadOnlyList<string> Labels => Engine.State.ShownLabels;

    /// <summary>Captions of GUI.Button in the last frame's OnGUI, in order.</summary>
    public static IReadOnlyList<string> Buttons => Engine.State.ShownButtons;

    /// <summary>The next GUI.Button with this caption returns true, once; unused, it lapses after the next frame.</summary>
    public static void PressButton(string caption) => Engine.State.Presses.Add(caption);

    /// <summary>
    /// The next GUI.TextField drawn right after a GUI.Label with this text returns
    /// <paramref name="text"/>, once; unused, it lapses after the next frame.
    /// </summary>
    public static void SetTextField(string label, string text) => Engine.State.Fields[label] = text;
}

/// <summary>All mutable state of a run, in one place.</summary>
internal sealed class World
{
    internal readonly List<GameObject> Objects = new List<GameObject>();
    internal string SceneName;
    internal int SceneIndex = -1;
    internal string PendingScene;
    /// <summary>True while a scene builder runs: Awake waits until it returns.</summary>
    internal bool Building;
    internal bool InFrame;
    internal bool InFixed;

    internal readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    internal double LastFrame;
    internal double Now;
    internal double FixedNow;
    internal float DeltaTime;
    internal int FrameCount;

    internal readonly List<(Object Target, double Due)> Destroys = new List<(Object, double)>();
    internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
    internal readonly List<Invocation> Invokes = new List<Invocation>();
    /// <summary>Overlapping collider pairs of the last fixed step, and whether each is a trigger pair.</summary>
    internal Dictionary<(Collider, Collider), bool> Contacts = new Dictionary<(Collider, Collider), bool>();

    internal readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
    /// <summary>Input edges waiting for a frame: kind 0 key, 1 mouse down, 2 mouse up.</summary>
    internal readonly List<(int Kind, int Code, Vector3 Position)> Edges = new List<(int, int, Vector3)>();
    /// <summary>This frame's edges, as (kind, code).</summary>
    internal readonly HashSet<(int, int)> Pressed = new HashSet<(int, int)>();
    internal Vector3 MousePosition;

    internal List<string> Labels = new List<string>();
    internal List<string> Buttons = new List<string>();
    internal List<string> ShownLabels = new List<string>();
    internal List<string> ShownButtons = new List<string>();
    internal string LastLabel;
    internal readonly HashSet<string> Presses = new HashSet<string>();
    internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
    internal InputField Focused;

    internal readonly System.Random Rng = new System.Random();
}

/// <summary>A pending Invoke or InvokeRepeating (Rate 0: once).</summary>
internal sealed class Invocation
{
    internal MonoBehaviour Owner;
    internal string Method;
    internal double Due;
    internal float Rate;
}

/// <summary>The frame loop, the lifecycle and the calls into scripts.</summary>
internal static class Loop
{
    internal const float FixedStep = 0.02f;
    private static readonly Dictionary<(Type, string), MethodInfo[]> _methods = new Dictionary<(Type, string), MethodInfo[]>();

    internal static void Frame()
    {
        World w = Engine.State;
        if (w.InFrame)
        {
            throw new InvalidOperationException("A frame is already running.");
        }
        w.InFrame = true;
        try
        {
            double now = w.Clock.Elapsed.TotalSeconds;
            w.DeltaTime = w.FrameCount == 0 ? FixedStep : (float)Math.Min(now - w.LastFrame, 0.1);
            w.LastFrame = now;
            w.FrameCount++;
            w.Now += w.DeltaTime;
            DeliverInput(w);
            foreach (MonoBehaviour script in Scripts())
            {
                if (script._awoken && !script._started && script.isActiveAndEnabled && !script._destroyed)
                {
                    script._started = true;
                    Call(script, "Start");
                }
            }
            while (w.FixedNow + FixedStep <= w.Now + 1e-6)
            {
                w.FixedNow += FixedStep;
                w.InFixed = true;
                Phase("FixedUpdate");
                Physics.Step(FixedStep);
                w.InFixed = false;
            }
            Phase("Update");
            RunCoroutines(w);
            RunInvokes(w);
            Phase("LateUpdate");
            w.Labels = new List<string>();
            w.Buttons = new List<string>();
            w.LastLabel = null;
            Phase("OnGUI");
            w.ShownLabels = w.Labels;
            w.ShownButtons = w.Buttons;
            w.Presses.Clear();
            w.Fields.Clear();
            foreach (var due in w.Destroys.Where(d => d.Due <= w.Now).ToArray())
            {
                w.Destroys.Remove(due);
                DestroyNow(due.Target);
            }
            if (w.PendingScene != null)
            {
                string scene = w.PendingScene;
                w.PendingScene = null;
                Load(scene);
            }
        }
        finally
        {
            w.InFixed = false;
            w.InFrame = false;
        }
    }

    /// <summary>
    /// Loads a scene: destroys every object not kept by DontDestroyOnLoad, runs the builder,
    /// wakes the new objects in creation order, then sends OnLevelWasLoaded(index) (not for
    /// the first scene of a run, as Unity doesn't for the scene it starts with).
    /// </summary>
    internal static void Load(string name)
    {
        World w = Engine.State;
        bool first = w.SceneName == null;
        w.Objects.Where(go => go.transform._parent is null && !go._keep).ToList().ForEach(DestroyNow);
        w.SceneName = name;
        w.SceneIndex = Engine.SceneIndex(name);
        if (w.SceneIndex < 0)
        {
            Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
        }
        else
        {
            w.Building = true;
            try
            {
                Engine.SceneBuilder(w.SceneIndex)();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                w.Building = false;
            }
        }
        Scripts().ForEach(Wake);
        if (!first)
        {
            w.Objects.ToList().ForEach(go => Send(go, "OnLevelWasLoaded", w.SceneIndex, SendMessageOptions.DontRequireReceiver));
        }
    }

    /// <summary>Live, active objects in creation order (a snapshot).</summary>
    internal static GameObject[] Active() => Engine.State.Objects.Where(go => go.activeInHierarchy).ToArray();

    /// <summary>Every script of the live objects, in creation order (a snapshot).</summary>
    internal static List<MonoBehaviour> Scripts() => Engine.State.Objects.SelectMany(go => go._components).OfType<MonoBehaviour>().ToList();

    /// <summary>Awake now, if the script is on a live, active object and no scene is being built.</summary>
    internal static void Wake(MonoBehaviour script)
    {
        GameObject go = script._gameObject;
        if (!script._awoken && !script._destroyed && !go._prefab && !go._destroyed && !Engine.State.Building && go.activeInHierarchy)
        {
            script._awoken = true;
            Call(script, "Awake");
        }
    }

    internal static void WakeTree(GameObject go)
    {
        go._components.OfType<MonoBehaviour>().ToList().ForEach(Wake);
        go.transform._children.ToList().ForEach(child => WakeTree(child.gameObject));
    }

    internal static void MakePrefab(GameObject go)
    {
        go._prefab = true;
        Engine.State.Objects.Remove(go);
        go.transform._children.ForEach(child => MakePrefab(child.gameObject));
    }

    /// <summary>
    /// Destroys now: a game object with its children (OnDestroy to each awoken script first),
    /// or one component, or any other object.
    /// </summary>
    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj._destroyed || obj is Transform)
        {
            return;
        }
        if (obj is GameObject go)
        {
            foreach (MonoBehaviour script in go._components.OfType<MonoBehaviour>().ToArray())
            {
                if (script._awoken && !script._destroyed)
                {
                    Call(script, "OnDestroy");
                }
            }
            foreach (Transform child in go.transform._children.ToArray())
            {
                DestroyNow(child.gameObject);
            }
            go._destroyed = true;
            go._components.ForEach(c => c._destroyed = true);
            go.transform._parent?._children.Remove(go.transform);
            Engine.State.Objects.Remove(go);
        }
        else if (obj is Component c)
        {
            if (c is MonoBehaviour script && script._awoken)
            {
                Call(script, "OnDestroy");
            }
            c._destroyed = true;
            c._gameObject._components.Remove(c);
        }
        else
        {
            obj._destroyed = true;
        }
    }

    /// <summary>SendMessage; with RequireReceiver, no script having the method is an error.</summary>
    internal static void Send(GameObject go, string name, object value, SendMessageOptions options)
    {
        bool received = false;
        if (!go._prefab && !go._destroyed && go.activeInHierarchy)
        {
            foreach (MonoBehaviour script in go._components.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo[] found = Methods(script.GetType(), name);
                MethodInfo one = found.FirstOrDefault(m => m.GetParameters().Length == 1);
                MethodInfo none = found.FirstOrDefault(m => m.GetParameters().Length == 0);
                MethodInfo method = value != null ? one ?? none : none ?? one;
                if (method != null && !script._destroyed)
                {
                    received = true;
                    Invoke(script, method, method == one ? new[] { value } : null);
                }
            }
        }
        if (!received && options == SendMessageOptions.RequireReceiver)
        {
            Debug.LogError("SendMessage " + name + " has no receiver!");
        }
    }

    /// <summary>Calls the script's parameterless method of that name; false if it has none.</summary>
    internal static bool Call(MonoBehaviour script, string name)
    {
        MethodInfo method = Methods(script.GetType(), name).FirstOrDefault(m => m.GetParameters().Length == 0);
        if (method != null)
        {
            Invoke(script, method, null);
        }
        return method != null;
    }

    /// <summary>
    /// Methods of that name with at most one parameter, of any access, declared on the
    /// script's class or a base class up to MonoBehaviour; the most derived first.
    /// </summary>
    internal static MethodInfo[] Methods(Type type, string name)
    {
        if (!_methods.TryGetValue((type, name), out MethodInfo[] found))
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var list = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                list.AddRange(t.GetMethods(flags).Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1));
            }
            _methods[(type, name)] = found = list.ToArray();
        }
        return found;
    }

    /// <summary>An exception is logged and the frame goes on; a returned IEnumerator runs as a coroutine.</summary>
    private static void Invoke(MonoBehaviour script, MethodInfo method, object[] args)
    {
        try
        {
            if (method.Invoke(script, BindingFlags.DoNotWrapExceptions, null, args, null) is IEnumerator routine)
            {
                script.StartCoroutine(routine);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private static void Phase(string name)
    {
        foreach (MonoBehaviour script in Scripts())
        {
            if (script._started && !script._destroyed && script.isActiveAndEnabled)
            {
                Call(script, name);
            }
        }
    }

    /// <summary>
    /// Makes the waiting input edges this frame's, in order; an edge for a key or button that
    /// already changed in this frame waits for the next one, so each edge gets its own frame.
    /// </summary>
    private static void DeliverInput(World w)
    {
        w.Pressed.Clear();
        var touched = new HashSet<(bool, int)>();
        int taken = 0;
        while (taken < w.Edges.Count && touched.Add((w.Edges[taken].Kind == 0, w.Edges[taken].Code)))
        {
            var edge = w.Edges[taken++];
            w.Pressed.Add((edge.Kind, edge.Code));
            if (edge.Kind == 1)
            {
                w.MousePosition = edge.Position;
            }
        }
        w.Edges.RemoveRange(0, taken);
    }

    /// <summary>Resumes each coroutine whose wait is over; one on an inactive or destroyed object stops.</summary>
    private static void RunCoroutines(World w)
    {
        foreach (Coroutine co in w.Coroutines.ToArray())
        {
            if (co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy)
            {
                co.Done = true;
            }
            else if (!co.Done && w.FrameCount >= co.ResumeFrame && co.Wait switch
            {
                WaitForSeconds _ => w.Now >= co.ResumeTime,
                WWW www => www.isDone,
                Coroutine other => other.Done,
                _ => true,
            })
            {
                Advance(co);
            }
        }
        w.Coroutines.RemoveAll(co => co.Done);
    }

    /// <summary>Runs a coroutine to its next yield; a yielded IEnumerator runs nested.</summary>
    internal static void Advance(Coroutine co)
    {
        while (co.Stack.Count > 0)
        {
            IEnumerator top = co.Stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                break;
            }
            if (!more)
            {
                co.Stack.Pop();
            }
            else if (top.Current is IEnumerator nested)
            {
                co.Stack.Push(nested);
            }
            else
            {
                co.Wait = top.Current;
                co.ResumeFrame = Engine.State.FrameCount + 1;
                co.ResumeTime = Engine.State.Now + (co.Wait is WaitForSeconds wait ? wait.Seconds : 0f);
                return;
            }
        }
        co.Done = true;
    }

    /// <summary>Calls each due Invoke; a repeating one is due again after its rate.</summary>
    private static void RunInvokes(World w)
    {
        foreach (Invocation call in w.Invokes.Where(call => call.Due <= w.Now || call.Owner._destroyed).ToArray())
        {
            call.Due += call.Rate;
            if (call.Rate <= 0f || call.Owner._destroyed)
            {
                w.Invokes.Remove(call);
            }
            if (!call.Owner._destroyed && !Call(call.Owner, call.Method))
            {
                Debug.LogError("Trying to Invoke method: " + call.Owner.GetType().Name + "." + call.Method + " couldn't be called.");
            }
        }
    }
}
