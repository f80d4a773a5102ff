// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout and friends): not the real thing. Nothing is drawn.
// Controls answer from input the host queued in GUIScreen, and every control drawn in a frame is recorded there
// with its text and whether it was enabled, so the host can read the screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Layout, Repaint }
    public enum TextAnchor { UpperLeft, MiddleLeft }

    public sealed class Event
    {
        public static Event current { get; } = new Event();
        public EventType type = EventType.Repaint;
    }

    // The host's side of the GUI: what it queued for a frame, and what the frame drew.
    public static class GUIScreen
    {
        public sealed class Control
        {
            public string Kind;
            public string Text;
            public bool Enabled;
            public override string ToString() => Kind + " '" + Text + "'" + (Enabled ? "" : " (disabled)");
        }

        // Button texts to click once each; text to type into the Nth text field of the frame.
        public static readonly List<string> Clicks = new List<string>();
        public static readonly Dictionary<int, string> Typed = new Dictionary<int, string>();
        public static readonly List<Control> Drawn = new List<Control>();
        private static int _fields;

        // Runs one GUI frame; what it queued and did not use is dropped after it.
        public static void Frame(Action draw)
        {
            Drawn.Clear();
            _fields = 0;
            draw();
            Clicks.Clear();
            Typed.Clear();
        }

        internal static bool Button(string text)
        {
            Record("Button", text);
            return GUI.enabled && Clicks.Remove(text);
        }

        internal static string TextField(string text)
        {
            if (Typed.TryGetValue(_fields++, out string typed)) text = typed;
            Record("TextField", text);
            return text;
        }

        internal static void Record(string kind, string text) =>
            Drawn.Add(new Control { Kind = kind, Text = text, Enabled = GUI.enabled });
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) => this.text = text;
        public string text;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public TextAnchor alignment;
        public RectOffset padding = new RectOffset();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
        internal string Kind;
        internal object Value;
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color contentColor = Color.white;
        public static GUISkin skin = ScriptableObject.CreateInstance<GUISkin>();

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIScreen.Button(content.text);
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options) => GUIScreen.Button(text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUIScreen.TextField(text);
        public static void Label(string text, params GUILayoutOption[] options) => GUIScreen.Record("Label", text);
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption("MinWidth", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => new Rect(0f, 0f, 0f, 0f);
    }
}
