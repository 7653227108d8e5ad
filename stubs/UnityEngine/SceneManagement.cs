// Part of a plain stand-in for the Unity engine: the active scene and scene loading.
using UnityStandIn;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal Scene(string name)
    {
        this.name = name;
    }

    public string name { get; }
}

public static class SceneManager
{
    /// <summary>Loads the scene by name at the end of the current frame.</summary>
    public static void LoadScene(string sceneName) => Engine.State.PendingScene = sceneName;

    public static Scene GetActiveScene() => new Scene(Engine.State.SceneName);
}
