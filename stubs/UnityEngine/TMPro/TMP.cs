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
        string m_Text = "";
        bool focused;

        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public UnityEvent<string> onSelect { get; } = new UnityEvent<string>();
        /// <summary>
        /// Setting text only stores it, while TMP's setter also fires onValueChanged and applies
        /// the character limit.
        /// </summary>
        public string text { get => m_Text; set => m_Text = value ?? ""; }

        void Focus() { if (IsActive() && IsInteractable()) focused = true; }
        void EndEdit()
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(m_Text);
        }

        public void OnPointerClick(PointerEventData eventData) => Focus();
        public void OnSelect(BaseEventData eventData) { Focus(); onSelect.Invoke(m_Text); }
        public void OnDeselect(BaseEventData eventData) => EndEdit();

        // The host's `type`: the field gets selected (onSelect), receives the text, and editing ends (onEndEdit).
        internal bool HostType(string value)
        {
            if (!IsActive() || !IsInteractable()) return false;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            else OnSelect(null);
            text = value;
            focused = true;
            EndEdit();
            return true;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        List<OptionData> m_Options;
        int m_Value;

        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();
        public List<OptionData> options { get => m_Options ??= new List<OptionData>(); set { m_Options = value; RefreshShownValue(); } }
        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        // The host picks options directly (`select`), so the list is never left open.
        public bool IsExpanded => false;

        public int value
        {
            get => m_Value;
            set
            {
                if (options.Count == 0) return;
                var v = Math.Clamp(value, 0, options.Count - 1);
                if (v == m_Value) return;
                m_Value = v;
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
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
