// Plain stand-in for the Unity engine: events, the event system, UI controls and TextMesh Pro.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    // Listener list shared by both event kinds; a copy gets its own list.
    public abstract class UnityEventBase
    {
        List<Delegate> calls = new List<Delegate>();

        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            lock (calls)
            {
                copy.calls = new List<Delegate>(calls);
            }
            return copy;
        }

        internal void Add(Delegate d)
        {
            lock (calls)
            {
                calls.Add(d);
            }
        }

        // Each listener runs on its own: an exception is printed and the next one still runs.
        internal void Fire(Action<Delegate> call)
        {
            Delegate[] snapshot;
            lock (calls)
            {
                snapshot = calls.ToArray();
            }
            foreach (Delegate d in snapshot)
            {
                try
                {
                    call(d);
                }
                catch (Exception e)
                {
                    World.Report(e);
                }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void Invoke() => Fire(d => ((UnityAction)d)());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void Invoke(T0 arg0) => Fire(d => ((UnityAction<T0>)d)(arg0));
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public class PointerEventData
    {
        /// <summary>
        /// The event system argument is dropped; in Unity it is stored on the event data.
        /// </summary>
        public PointerEventData(EventSystem eventSystem)
        {
        }
    }

    public class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        GameObject selected;

        // The newest EventSystem put on an object.
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        // Set by the host: true after a UI click, false after a board pick.
        public bool pointerOverUI { get; set; }

        /// <summary>
        /// Unity answers this with a raycast from the current pointer; here it only returns the
        /// host-set flag.
        /// </summary>
        public bool IsPointerOverGameObject() => pointerOverUI;

        internal override void OnAttached() => current = this;
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;

        internal static ColorBlock Default => new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f) };
    }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>
        /// Unity lets colors be assigned as a whole block; here there is no setter, so the default
        /// block always stays.
        /// </summary>
        public ColorBlock colors { get; } = ColorBlock.Default;

        // The Image on the same object.
        public Image image => GetComponent<Image>();
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        bool on;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        // A change fires onValueChanged.
        public bool isOn
        {
            get { return on; }
            set
            {
                if (on == value)
                {
                    return;
                }
                on = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";

        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Password
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        string value = "";

        public ContentType contentType { get; set; }

        public OnValidateInput onValidateInput { get; set; }

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; } = new SubmitEvent();

        // Setting a different value fires onValueChanged.
        public string text
        {
            get { return value; }
            set
            {
                string v = value ?? "";
                if (v == this.value)
                {
                    return;
                }
                this.value = v;
                onValueChanged.Invoke(v);
            }
        }

        // Nothing is drawn here, so there is no label to refresh.
        public void ForceLabelUpdate()
        {
        }

        // One typed character: through onValidateInput, where '\0' drops it.
        public void Append(char c)
        {
            string current = value;
            if (onValidateInput != null)
            {
                c = onValidateInput(current, current.Length, c);
                if (c == '\0')
                {
                    return;
                }
            }
            text = current + c;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        // -1 while the placeholder shows.
        public int value { get; set; }
    }
}
