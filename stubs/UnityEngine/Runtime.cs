// Part of a plain stand-in for the Unity engine: time, input, logging, scenes, coroutines and WWW.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityStandIn;

namespace UnityEngine;

public static class Time
{
    /// <summary>Game seconds at the start of this frame; inside FixedUpdate, of this fixed step.</summary>
    public static float time => (float)(Engine.State.InFixed ? Engine.State.FixedNow : Engine.State.Now);

    /// <summary>Seconds since the last frame; inside FixedUpdate, fixedDeltaTime.</summary>
    public static float deltaTime => Engine.State.InFixed ? fixedDeltaTime : Engine.State.DeltaTime;

    public static float fixedDeltaTime => Loop.FixedStep;
}

/// <summary>The player's input, fed only through <see cref="HostInput"/>.</summary>
public static class Input
{
    public static Vector3 mousePosition => Engine.State.MousePosition;

    public static float GetAxis(string axisName) => Engine.State.Axes.TryGetValue(axisName, out float value) ? value : 0f;
    public static float GetAxisRaw(string axisName) => GetAxis(axisName);
    public static bool GetKeyDown(KeyCode key) => Engine.State.Pressed.Contains((0, (int)key));
    public static bool GetMouseButtonDown(int button) => Engine.State.Pressed.Contains((1, button));
    public static bool GetMouseButtonUp(int button) => Engine.State.Pressed.Contains((2, button));
}

public enum KeyCode
{
    Return = 13,
}

public enum LogType
{
    Error = 0,
    Warning = 2,
    Log = 3,
    Exception = 4,
}

/// <summary>Writes each message to standard output as one line, prefixed by its level.</summary>
public static class Debug
{
    public static void Log(object message) => Write(LogType.Log, message);
    public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
    public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));

    /// <summary>Logs "Type: message (at Class.Method)", naming the innermost frame outside the runtime.</summary>
    public static void LogException(Exception exception)
    {
        var frames = new System.Diagnostics.StackTrace(exception).GetFrames();
        var method = frames.Select(f => f.GetMethod()).FirstOrDefault(m => m?.DeclaringType != null
            && m.DeclaringType.Assembly != typeof(object).Assembly && m.DeclaringType.Assembly != typeof(Debug).Assembly) ?? exception.TargetSite;
        string at = method == null ? "" : " (at " + method.DeclaringType?.FullName + "." + method.Name + ")";
        Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message + at);
    }

    private static void Write(LogType type, object message)
    {
        string text = (message?.ToString() ?? "Null").Replace("\r\n", "\n").Replace("\n", " | ");
        string prefix = type == LogType.Log ? "[Log] " : type == LogType.Warning ? "[Warning] " : type == LogType.Exception ? "[Exception] " : "[Error] ";
        Console.WriteLine(prefix + text);
    }
}

public static class Application
{
    /// <summary>Loads the scene at the end of the frame, as SceneManager.LoadScene.</summary>
    public static void LoadLevel(string name) => SceneManagement.SceneManager.LoadScene(name);

    public static string loadedLevelName => Engine.State.SceneName;
}

public class YieldInstruction
{
}

/// <summary>A running coroutine; another coroutine may yield it to wait for its end.</summary>
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour Owner;
    internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
    internal object Wait;
    internal int ResumeFrame;
    internal double ResumeTime;
    internal bool Done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Owner = owner;
        if (routine != null)
        {
            Stack.Push(routine);
        }
    }
}

/// <summary>Yielded from a coroutine: resumes it after that many game seconds.</summary>
public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float Seconds;

    public WaitForSeconds(float seconds) => Seconds = seconds;
}

/// <summary>
/// An HTTP GET started at once in the background. Yielded from a coroutine, it resumes it
/// once done.
/// </summary>
public sealed class WWW
{
    private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private volatile bool _done;
    private string _text = "";
    private string _error;

    public WWW(string url) => _ = Fetch(url);

    public bool isDone => _done;

    /// <summary>The body as text (empty until done).</summary>
    public string text => _text;

    /// <summary>Null on success (and until done); else "CODE Reason" for a non-2xx status, or the transport failure.</summary>
    public string error => _error;

    private async Task Fetch(string url)
    {
        try
        {
            using HttpResponseMessage response = await _client.GetAsync(url).ConfigureAwait(false);
            _text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _error = (int)response.StatusCode + " " + response.ReasonPhrase;
            }
        }
        catch (Exception e)
        {
            _error = e.Message;
        }
        finally
        {
            _done = true;
        }
    }
}
