// Stand-in for UnityEngine.UI controls (Unity UI): Selectable, Button, Toggle, Slider, ScrollRect keep state and fire events as Unity's do.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image => targetGraphic as Image;
        /// <summary>
        /// Only the interactable flag counts here, while Unity's also turns false under a
        /// CanvasGroup that isn't interactable.
        /// </summary>
        public virtual bool IsInteractable() => interactable;

        // A click by the host: only an active, enabled, interactable control reacts; it becomes the selection.
        internal virtual bool Press()
        {
            if (!IsActive() || !IsInteractable()) return false;
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
            return true;
        }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
        internal override bool Press()
        {
            if (!base.Press()) return false;
            onClick.Invoke();
            return true;
        }
    }

    public class Toggle : Selectable
    {
        bool m_IsOn;
        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }
        internal override bool Press()
        {
            if (!base.Press()) return false;
            isOn = !isOn;
            return true;
        }
    }

    public class Slider : Selectable
    {
        float m_Min, m_Max = 1f, m_Value;
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();
        public float minValue { get => m_Min; set { m_Min = value; this.value = m_Value; } }
        public float maxValue { get => m_Max; set { m_Max = value; this.value = m_Value; } }
        public float value
        {
            get => m_Value;
            set
            {
                var v = Math.Clamp(value, Math.Min(m_Min, m_Max), Math.Max(m_Min, m_Max));
                if (v == m_Value) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        /// <summary>
        /// These are plain stored values here, and setting them moves no content, while Unity's
        /// derive from content and viewport and scroll when set.
        /// </summary>
        public float horizontalNormalizedPosition { get; set; }
        public float verticalNormalizedPosition { get; set; }
    }
}
