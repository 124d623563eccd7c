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
        // The editor fills targetGraphic with the object's own Graphic when the control is added.
        public Image image { get => (targetGraphic != null ? targetGraphic : GetComponent<Graphic>()) as Image; set => targetGraphic = value; }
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
        public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick;
        public ButtonClickedEvent onClick { get => UnityEventBase.For(ref m_OnClick, this); set => m_OnClick = value; }
        internal override bool Press()
        {
            if (!base.Press()) return false;
            onClick.Invoke();
            return true;
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        ToggleEvent m_OnValueChanged;
        bool m_IsOn;
        public ToggleEvent onValueChanged { get => UnityEventBase.For(ref m_OnValueChanged, this); set => m_OnValueChanged = value; }
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(value);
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
        public class SliderEvent : UnityEvent<float> { }
        SliderEvent m_OnValueChanged;
        float m_Min, m_Max = 1f, m_Value;
        bool m_Whole;
        public SliderEvent onValueChanged { get => UnityEventBase.For(ref m_OnValueChanged, this); set => m_OnValueChanged = value; }
        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_Whole; set { m_Whole = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            var v = Math.Clamp(input, Math.Min(m_Min, m_Max), Math.Max(m_Min, m_Max));
            if (m_Whole) v = MathF.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public float horizontalNormalizedPosition { get; set; }
        public float verticalNormalizedPosition { get; set; }
    }
}
