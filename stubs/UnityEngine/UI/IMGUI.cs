// Stand-in of the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event). Nothing is drawn:
// each call records its text with ScreenText.Record; buttons/toggles report a click and sliders a value the host queued.
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Layout, Used, MouseLeaveWindow }
    public enum FocusType { Passive = 2 }

    public sealed class Event
    {
        private EventType m_Type = EventType.Repaint;
        /// <summary>The event of the current OnGUI pass; a Repaint event unless the host sets one.</summary>
        public static Event current { get { return s_Current ?? (s_Current = new Event()); } set { s_Current = value; } }
        /// <summary>
        /// Created on the first read, so current is never null here; in Unity, Event.current is
        /// null outside an OnGUI call.
        /// </summary>
        private static Event s_Current;
        public EventType rawType { get; set; } = EventType.Repaint;
        public EventType type { get { return m_Type; } set { m_Type = rawType = value; } }
        public Vector2 mousePosition;
        public int button;
        public void Use() { m_Type = EventType.Used; }
    }

    [Serializable]
    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() { return (GUIStyleState)MemberwiseClone(); }
    }

    [Serializable]
    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        private float LineHeight { get { return (fontSize > 0 ? fontSize : 13) * 1.2f; } }
        /// <summary>Text height: one line per newline, plus wrapping at half a font size per character.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = ScreenText.Strip(content?.text);
            float charW = (fontSize > 0 ? fontSize : 13) * 0.5f, inner = Mathf.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (string line in text.Split('\n')) lines += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(line.Length * charW / inner)) : 1;
            return lines * LineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), toggle = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly float minWidth;
        internal GUILayoutOption(float minWidth) { this.minWidth = minWidth; }
    }

    public static class GUIUtility
    {
        private static int s_NextId = 1;
        public static int hotControl, keyboardControl;
        /// <summary>The clipboard, held as a plain string.</summary>
        public static string systemCopyBuffer = "";
        /// <summary>
        /// The hint and focus type are ignored, and the counter never resets, so each call gives a
        /// new id; Unity gives out ids per GUI event, so a control keeps the same id from pass to
        /// pass.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus) { return s_NextId++; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        private static GUISkin s_Skin;
        public static GUISkin skin { get { return s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>()); } set { s_Skin = value; } }
        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;

        internal static void Text(string kind, string text) { if (!string.IsNullOrEmpty(text)) ScreenText.Record(kind, ScreenText.Strip(text)); }
        internal static bool Click(string caption, string kind)
        {
            bool clicked = enabled && ScreenText.TakeClick(caption);
            ScreenText.Record(kind, ScreenText.Strip(caption) + (enabled ? "" : " (disabled)"));
            return clicked;
        }
        internal static bool Toggle(bool value, string caption)
        {
            if (enabled && ScreenText.TakeClick(caption)) value = !value;
            ScreenText.Record(value ? "x" : " ", ScreenText.Strip(caption));
            return value;
        }
        internal static string Field(string text)
        {
            text = ScreenText.TakeTyped(text);
            ScreenText.Record("field", text ?? "");
            return text;
        }

        public static void Label(Rect position, string text) { Text("", text); }
        public static void Label(Rect position, string text, GUIStyle style) { Text("", text); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Text("", content?.text); }
        public static void Box(Rect position, string text) { Text("box", text); }
        public static void Box(Rect position, string text, GUIStyle style) { Text("box", text); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Text("box", content?.text); }
        public static bool Button(Rect position, string text) { return Click(text, "button"); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Click(text, "button"); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Click(content?.text, "button"); }
        public static bool Toggle(Rect position, bool value, string text) { return Toggle(value, text); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return Toggle(value, text); }
        public static string TextField(Rect position, string text) { return Field(text); }
        public static string TextField(Rect position, string text, GUIStyle style) { return Field(text); }
        public static string TextArea(Rect position, string text, GUIStyle style) { return Field(text); }
        /// <summary>
        /// maxLength is ignored here, while Unity cuts the typed text to that length.
        /// </summary>
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) { return Field(text); }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            value = ScreenText.TakeSlide(value, leftValue, rightValue);
            ScreenText.Record("slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Always returns the position it was given, so nothing scrolls; Unity returns the position
        /// moved by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }

        /// <summary>Records the title and draws the window's contents at once.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, text, null); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            ScreenText.Record("window", ScreenText.Strip(text));
            // The window function runs at once, inside this call; Unity queues it and calls it
            // later in its own window pass.
            func(id);
            return clientRect;
        }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(minWidth); }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Text("", text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Text("", text); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Text("", content?.text); }
        public static void Box(string text, params GUILayoutOption[] options) { GUI.Text("box", text); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Text("box", text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Click(text, "button"); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Click(text, "button"); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Click(content?.text, "button"); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Toggle(value, text); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Toggle(value, text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.Field(text); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
    }
}
