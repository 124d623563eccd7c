// Stand-in for TextMesh Pro (TMPro, Unity package): text, input field and dropdown components holding their state and firing their events as TMP's do.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISelectHandler, IDeselectHandler
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        OnChangeEvent m_OnValueChanged;
        SubmitEvent m_OnEndEdit;
        SelectionEvent m_OnSelect, m_OnDeselect;
        string m_Text = "";

        public OnChangeEvent onValueChanged { get => UnityEventBase.For(ref m_OnValueChanged, this); set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => UnityEventBase.For(ref m_OnEndEdit, this); set => m_OnEndEdit = value; }
        public SelectionEvent onSelect { get => UnityEventBase.For(ref m_OnSelect, this); set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => UnityEventBase.For(ref m_OnDeselect, this); set => m_OnDeselect = value; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == m_Text) return;
                m_Text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        public void OnSelect(BaseEventData eventData) { ActivateInputField(); onSelect.Invoke(m_Text); }
        public void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(m_Text); }

        // The host's `type`: the field gets selected (onSelect), receives the text, and editing ends (onEndEdit).
        internal bool HostType(string value)
        {
            if (!IsActive() || !IsInteractable()) return false;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            else OnSelect(null);
            text = value;
            if (!isFocused) isFocused = true;
            DeactivateInputField();
            return true;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class DropdownEvent : UnityEvent<int> { }
        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        DropdownEvent m_OnValueChanged;
        List<OptionData> m_Options;
        int m_Value;

        public DropdownEvent onValueChanged { get => UnityEventBase.For(ref m_OnValueChanged, this); set => m_OnValueChanged = value; }
        public List<OptionData> options { get => m_Options ??= new List<OptionData>(); set { m_Options = value; RefreshShownValue(); } }
        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        // The host picks options directly (`select`), so the list is never left open.
        public bool IsExpanded { get; private set; }

        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool notify)
        {
            if (options.Count == 0) return;
            var v = Math.Clamp(input, 0, options.Count - 1);
            if (v == m_Value) return;
            m_Value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }

        public void AddOptions(List<string> texts)
        {
            foreach (var t in texts) options.Add(new OptionData(t));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value >= 0 && m_Value < options.Count ? options[m_Value].text : "";
        }
    }
}
