// Stand-in for the engine's UI widgets and events. Nothing is drawn: widgets hold their state, buttons and
// toggles can be pressed by the host, and events call their listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_listeners.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text = string.Empty;
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : Graphic
    {
        public Texture2D texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor = Color.black;
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;

        protected bool Clickable => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable
    {
        /// <summary>
        /// Unlike Unity's Button, where onClick has a setter, this stub gives no setter, so the
        /// event cannot be swapped for another one and listeners are only added to it.
        /// </summary>
        public UnityEvent onClick { get; } = new UnityEvent();

        // Stand-in only: a click, which does nothing on a hidden or greyed button.
        public void Press()
        {
            if (Clickable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        [SerializeField] private bool m_isOn;

        /// <summary>
        /// Unity declares onValueChanged as a public field that can be reassigned, but this stub
        /// makes it a get-only property.
        /// </summary>
        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();

        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        // Stand-in only: a click flips the toggle, unless it is hidden or greyed.
        public void Press()
        {
            if (Clickable) isOn = !isOn;
        }
    }
}
