// Part of a plain stand-in for the Unity engine: cameras and what would be drawn or heard. Nothing
// is drawn or played; the state is kept so the host can print it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityStandIn;

namespace UnityEngine;

public class Camera : Behaviour
{
    /// <summary>The first enabled camera on a live, active object tagged "MainCamera".</summary>
    public static Camera main => Loop.Active().Where(go => go.CompareTag("MainCamera"))
        .Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

    /// <summary>
    /// Orthographic, one world unit a pixel: from the camera's position moved by x along its
    /// right and y along its up, pointing where the camera looks.
    /// </summary>
    public Ray ScreenPointToRay(Vector3 pos)
    {
        Transform t = transform;
        return new Ray(t.position + t.right * pos.x + t.up * pos.y, t.forward);
    }
}

public class Material : Object
{
    public Color color = Color.white;

    public Material()
    {
        name = "Default-Material";
    }

    /// <summary>A copy of <paramref name="source"/>, named as Unity names instances.</summary>
    public Material(Material source)
    {
        name = source.name + " (Instance)";
        color = source.color;
    }
}

public class Renderer : Component
{
    [SerializeField]
    private Material _material;
    private bool _own;

    /// <summary>This renderer's own material: the shared one (that copies share) is copied on first use.</summary>
    public Material material
    {
        get
        {
            if (!_own)
            {
                _material = _material is null ? new Material() : new Material(_material);
                _own = true;
            }
            return _material;
        }
    }
}

public class MeshRenderer : Renderer
{
}

public class TextMesh : Component
{
    public string text = "";
}

public class Animator : Behaviour
{
    /// <summary>Each parameter set so far: bools by SetBool, true for a trigger.</summary>
    public readonly Dictionary<string, object> Parameters = new Dictionary<string, object>();

    /// <summary>A clip's animation event, set by the host: the trigger that plays the clip, and the message sent to this object when it ends, ClipLength seconds later.</summary>
    public string ClipTrigger, ClipEvent;
    public float ClipLength;

    public void SetBool(string name, bool value) => Parameters[name] = value;

    public void SetTrigger(string name)
    {
        Parameters[name] = true;
        if (name == ClipTrigger)
        {
            GetComponent<MonoBehaviour>().StartCoroutine(PlayClip());
        }
    }

    private IEnumerator PlayClip()
    {
        yield return new WaitForSeconds(ClipLength);
        SendMessage(ClipEvent);
    }
}

public class AudioClip : Object
{
}

public class AudioSource : Behaviour
{
    public AudioClip clip;

    /// <summary>How many times Play was called.</summary>
    public int PlayCount { get; private set; }

    public void Play() => PlayCount++;
}

public class ParticleSystem : Component
{
    /// <summary>How many times Play was called.</summary>
    public int PlayCount { get; private set; }

    public void Play() => PlayCount++;
}
