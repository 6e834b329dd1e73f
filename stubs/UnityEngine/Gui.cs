/*
 * Stand-in for the game engine's immediate-mode GUI (labels, boxes, buttons, styles, skin) and
 * screen size, written for this project. Nothing is drawn: each frame's calls are recorded in
 * GUI.Drawn for the host to read, and a click the host queues with GUI.Click makes the next
 * frame's button with that text return true.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }
        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.black };
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = Light(TextAnchor.UpperLeft, true);
        public GUIStyle box { get; set; } = Light(TextAnchor.UpperCenter, false);
        public GUIStyle button { get; set; } = Light(TextAnchor.MiddleCenter, false);
        static GUIStyle Light(TextAnchor a, bool wrap) => new GUIStyle { alignment = a, wordWrap = wrap, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    public static class GUI
    {
        /// <summary>Stand-in only: one drawn element, with its style's text colour at the time.</summary>
        public struct Item
        {
            public string kind, text;
            public Rect rect;
            public Color textColor;
            public override string ToString() => $"{kind} \"{text}\"";
        }

        /// <summary>Stand-in only: what the current (or last finished) frame drew, in order.</summary>
        public static readonly List<Item> Drawn = new List<Item>();
        static HashSet<string> _queued = new HashSet<string>(), _clicks = new HashSet<string>();

        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();

        /// <summary>Stand-in only: the frame loop calls this before any OnGUI.</summary>
        public static void BeginFrame()
        {
            Drawn.Clear();
            _clicks = _queued;
            _queued = new HashSet<string>();
        }
        /// <summary>Stand-in only: the next frame's Button with this text returns true once.</summary>
        public static void Click(string text) => _queued.Add(text);

        static void Record(string kind, Rect r, string text, GUIStyle style)
            => Drawn.Add(new Item { kind = kind, rect = r, text = text, textColor = (style ?? skin.label).normal.textColor });

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, style);
        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, style);
        public static bool Button(Rect position, string text)
        {
            Record("Button", position, text, skin.button);
            return _clicks.Remove(text);
        }
    }
}
