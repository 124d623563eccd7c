// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent): controls are recorded for the host, clicks and typing come from it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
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
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        // The skin's style of that name; the skin has only "label".
        public static implicit operator GUIStyle(string str) =>
            string.Equals(str, "label", System.StringComparison.OrdinalIgnoreCase) ? new GUIStyle(GUI.skin.label) : new GUIStyle();
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            float size = fontSize > 0 ? fontSize : 13;
            float w = lines.Max(l => l.Sum(ch => ch < 0x2E80 ? 0.55f : 1f)) * size;
            return new Vector2(Mathf.Ceil(w) + padding.horizontal, Mathf.Ceil(lines.Length * size * 1.2f) + padding.vertical);
        }
    }

    public class GUIContent
    {
        public string text = "";
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        internal static string hostClickLabel;
        internal static Dictionary<int, string> hostTyped = new Dictionary<int, string>();
        internal static List<string> lastFrameControls = new List<string>();
        static int textFieldIndex;
        public static GUISkin skin { get; } = ScriptableObject.CreateInstance<GUISkin>();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        internal static void BeginFrame() { lastFrameControls.Clear(); textFieldIndex = 0; }
        internal static void EndFrame() { hostClickLabel = null; lock (hostTyped) hostTyped.Clear(); }

        public static void Label(Rect position, string text) => lastFrameControls.Add("Label: " + text);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, text);
        public static bool Button(Rect position, string text)
        {
            lastFrameControls.Add("Button: " + text + (enabled ? "" : " (disabled)"));
            if (!enabled || hostClickLabel == null || hostClickLabel != text) return false;
            hostClickLabel = null;
            return true;
        }
        public static string TextField(Rect position, string text, int maxLength)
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
        public static string TextField(string text, int maxLength) => GUI.TextField(default, text, maxLength);
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect always starts at 0,0 here, unlike Unity, which places it in the current layout
        /// group.
        /// </summary>
        public static Rect GetRect(GUIContent content, GUIStyle style) { var s = (style ?? GUI.skin.label).CalcSize(content); return new Rect(0, 0, s.x, s.y); }
    }
}
