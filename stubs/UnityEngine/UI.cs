// Part of a plain stand-in for the Unity engine: the UI components (UnityEngine.UI), their events
// and the immediate-mode GUI. Nothing is drawn: texts, colours and focus are kept for the host,
// and IMGUI calls are recorded and answered through UnityStandIn.HostUi.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityStandIn;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners called in order; one that throws is logged and the others still run.</summary>
    public abstract class UnityEventBase<TAction> where TAction : Delegate
    {
        private readonly List<TAction> _listeners = new List<TAction>();

        public void AddListener(TAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        protected void Raise(Action<TAction> call)
        {
            foreach (TAction listener in _listeners.ToArray())
            {
                try
                {
                    call(listener);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke() => Raise(listener => listener());
    }

    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) => Raise(listener => listener(arg0));
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        /// <summary>Enabled and on an active object.</summary>
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }

    /// <summary>Setting isOn does not call onValueChanged: whoever flips the toggle invokes it.</summary>
    public class Toggle : Selectable
    {
        public bool isOn;

        public UnityEvent<bool> onValueChanged { get; set; } = new UnityEvent<bool>();
    }

    /// <summary>A text field; at most one is focused at a time (<see cref="HostUi.Focused"/>).</summary>
    public class InputField : Selectable
    {
        [SerializeField]
        private string _text = "";

        /// <summary>Never null.</summary>
        public string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public bool isFocused => HostUi.Focused == this;

        /// <summary>Takes the focus, if active and interactable.</summary>
        public void Select()
        {
            if (IsActive() && interactable)
            {
                HostUi.Focused = this;
            }
        }

        public void ActivateInputField() => Select();
    }
}

namespace UnityEngine
{
    /// <summary>Immediate-mode GUI for OnGUI: labels and buttons are recorded for the host each frame.</summary>
    public static class GUI
    {
        public static void Label(Rect position, string text)
        {
            Engine.State.Labels.Add(text);
            Engine.State.LastLabel = text;
        }

        /// <summary>True when the host pressed this caption (HostUi.PressButton) since the last frame.</summary>
        public static bool Button(Rect position, string text)
        {
            Engine.State.Buttons.Add(text);
            Engine.State.LastLabel = null;
            return Engine.State.Presses.Remove(text);
        }

        /// <summary>The host's text for the label drawn just before (HostUi.SetTextField), else <paramref name="text"/>.</summary>
        public static string TextField(Rect position, string text)
        {
            string label = Engine.State.LastLabel;
            Engine.State.LastLabel = null;
            return label != null && Engine.State.Fields.Remove(label, out string entered) ? entered : text;
        }
    }
}
