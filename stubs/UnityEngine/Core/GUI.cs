// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent): controls are recorded for the host, clicks and typing come from it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public static implicit operator GUIStyle(string str) => new GUIStyle(GUI.skin.Named(str));
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            float size = fontSize > 0 ? fontSize : 13;
            float w = lines.Max(l => l.Sum(ch => ch < 0x2E80 ? 0.55f : 1f)) * size;
            return new Vector2(Mathf.Ceil(w) + padding.horizontal, Mathf.Ceil(lines.Length * lineHeight) + padding.vertical);
        }
    }

    public class GUIContent
    {
        public string text = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { name = "label" }, button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter }, textField = new GUIStyle { name = "textfield" };
        internal GUIStyle Named(string n) => new[] { label, button, textField }.FirstOrDefault(s => string.Equals(s.name, n, System.StringComparison.OrdinalIgnoreCase)) ?? new GUIStyle { name = n };
    }

    public static class GUI
    {
        internal static string hostClickLabel;
        internal static Dictionary<int, string> hostTyped = new Dictionary<int, string>();
        internal static List<string> lastFrameControls = new List<string>();
        static int textFieldIndex;
        static GUISkin _skin;
        public static GUISkin skin { get => _skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => _skin = value; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        internal static void BeginFrame() { lastFrameControls.Clear(); textFieldIndex = 0; enabled = true; color = Color.white; }
        internal static void EndFrame() { hostClickLabel = null; lock (hostTyped) hostTyped.Clear(); }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => lastFrameControls.Add("Label: " + text);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Press(text);
        internal static bool Press(string text)
        {
            lastFrameControls.Add("Button: " + text + (enabled ? "" : " (disabled)"));
            if (!enabled || hostClickLabel == null || hostClickLabel != text) return false;
            hostClickLabel = null;
            return true;
        }
        public static string TextField(Rect position, string text, int maxLength) => Field(text, maxLength);
        internal static string Field(string text, int maxLength)
        {
            int i = textFieldIndex++;
            string typed = null;
            if (enabled) lock (hostTyped) if (hostTyped.TryGetValue(i, out typed)) hostTyped.Remove(i);
            if (typed != null) text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            lastFrameControls.Add($"TextField[{i}]: {text}");
            return text ?? "";
        }
    }

    public static class GUILayout
    {
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text, maxLength);
    }

    public sealed class GUILayoutOption { }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style) { var s = (style ?? GUI.skin.label).CalcSize(content); return new Rect(0, 0, s.x, s.y); }
    }
}
