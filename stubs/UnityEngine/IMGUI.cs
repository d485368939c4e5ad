// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, Event...).
// Nothing is drawn: each label, box, button, slider and window title drawn in a frame is kept as one line of
// text (GUI.ScreenLines = the last finished frame), and GUI.Click(label) makes the next frame's button with
// that label return true (a button drawn without a label is named by the labels drawn over it, as a card).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        /// <summary>
        /// Never null here: between frames it holds a fresh Repaint event, whereas Unity's
        /// Event.current is null outside OnGUI.
        /// </summary>
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public void Use() { type = EventType.Used; }
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    [Serializable]
    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = Copy(other.normal); hover = Copy(other.hover);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        /// <summary>
        /// A new style is built on each read, whereas Unity returns one shared instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        float LineHeight => (fontSize > 0 ? fontSize : 13) * 1.3f;
        /// <summary>Height of the content at the given width: lines (wrapped at ~0.55 em per character) times the line height, plus padding.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            // Unity measures text with the style's font; here font is never read, so the height is
            // only this estimate.
            string text = GUI.StripTags(content?.text ?? "");
            float charW = (fontSize > 0 ? fontSize : 13) * 0.55f;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / charW));
            int lines = 0;
            foreach (var l in text.Split('\n')) lines += wordWrap ? Math.Max(1, (l.Length + perLine - 1) / perLine) : 1;
            return Math.Max(1, lines) * LineHeight + padding.vertical;
        }
    }

    [Serializable]
    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
        /// <summary>
        /// New content is built on each read, whereas Unity's GUIContent.none is one shared
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle window = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = ScriptableObject.CreateInstance<GUISkin>()); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        // ---- the recorded screen (stand-in only) ----
        static List<string> s_lines = new List<string>();
        static List<string> s_current = new List<string>();
        static readonly List<string> s_buttonsLast = new List<string>();
        static readonly List<string> s_buttonsCurrent = new List<string>();
        static string s_clickLabel;
        static int s_clickIndex = -1;
        static readonly List<KeyValuePair<int, Rect>> s_blankButtons = new List<KeyValuePair<int, Rect>>();
        static bool s_recording;
        static int s_indent;
        static string s_nextControlName;

        /// <summary>Stand-in only: the lines drawn by the last finished frame.</summary>
        public static IReadOnlyList<string> ScreenLines => s_lines;
        /// <summary>Stand-in only: the name of the control focused with FocusControl.</summary>
        public static string FocusedControl { get; private set; }

        /// <summary>Stand-in only: the next frame's button with this label returns true. Exact (trimmed, ignoring
        /// case and rich-text tags) match with a button of the last frame first, else the first one containing it.
        /// Returns false when the last frame drew no such button.</summary>
        public static bool Click(string label)
        {
            string want = Norm(label);
            int at = s_buttonsLast.FindIndex(b => Norm(b) == want);
            if (at < 0) at = s_buttonsLast.FindIndex(b => Norm(b).Contains(want));
            string hit = at >= 0 ? s_buttonsLast[at] : null;
            s_clickLabel = hit ?? label;
            s_clickIndex = at;
            return hit != null;
        }

        static string Norm(string s) => StripTags(s ?? "").Trim().ToLowerInvariant();
        static readonly Regex s_tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        internal static string StripTags(string s) => s == null ? "" : s_tags.Replace(s, "");

        internal static void Record(string line)
        {
            if (!s_recording) return;
            line = StripTags(line);
            if (string.IsNullOrWhiteSpace(line)) return;
            string pad = new string(' ', s_indent * 2);
            foreach (var l in line.Replace("\r", "").Split('\n'))
                if (!string.IsNullOrWhiteSpace(l)) s_current.Add(pad + l.TrimEnd());
        }

        /// <summary>A label drawn over a button that has none names that button.</summary>
        static void RecordIn(Rect position, string text)
        {
            Record(text);
            if (!s_recording || string.IsNullOrWhiteSpace(StripTags(text))) return;
            for (int i = s_blankButtons.Count - 1; i >= 0; i--)
                if (s_blankButtons[i].Value.Contains(position.center))
                {
                    int at = s_blankButtons[i].Key;
                    s_buttonsCurrent[at] = (s_buttonsCurrent[at] + " " + StripTags(text).Replace("\n", " ")).Trim();
                    return;
                }
        }

        internal static bool DoButton(string label, Rect? position = null)
        {
            string text = label ?? "";
            Record("[" + text.Trim() + "]");
            if (!s_recording) return false;
            int index = s_buttonsCurrent.Count;
            s_buttonsCurrent.Add(text);
            bool blank = text.Trim().Length == 0;
            if (blank && position.HasValue) s_blankButtons.Add(new KeyValuePair<int, Rect>(index, position.Value));
            if (s_clickLabel != null && enabled && (blank ? index == s_clickIndex : Norm(text) == Norm(s_clickLabel)))
            {
                s_clickLabel = null;
                return true;
            }
            return false;
        }

        internal static void RunFrame(List<MonoBehaviour> behaviours)
        {
            var guiUsers = behaviours.Where(mb => PlayerLoop.FindMethod(mb.GetType(), "OnGUI", 0) != null).ToArray();
            // input events first (not recorded), then the Repaint pass that is recorded and takes clicks
            var events = new List<Event>();
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            Vector2 mouse = Input.mousePosition;
            foreach (var key in Input.KeysDownThisFrame.ToArray())
                events.Add(key >= KeyCode.Mouse0
                    ? new Event { type = EventType.MouseDown, button = key - KeyCode.Mouse0, shift = shift, control = ctrl, mousePosition = mouse }
                    : new Event { type = EventType.KeyDown, keyCode = key, shift = shift, control = ctrl, mousePosition = mouse });
            // Only mouse releases become events: a released keyboard key gives no KeyUp here,
            // unlike Unity, and no MouseMove or MouseDrag events are made either.
            foreach (var key in Input.KeysUpThisFrame.ToArray())
                if (key >= KeyCode.Mouse0) events.Add(new Event { type = EventType.MouseUp, button = key - KeyCode.Mouse0, shift = shift, control = ctrl, mousePosition = mouse });
            if (Input.mouseScrollDelta != Vector2.zero)
            {
                events.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(Input.mouseScrollDelta.x, -Input.mouseScrollDelta.y), mousePosition = mouse });
                Input.mouseScrollDelta = Vector2.zero;
            }
            foreach (var ev in events)
                foreach (var mb in guiUsers)
                {
                    if (ev.type == EventType.Used) break;
                    Event.current = ev;
                    CallOnGUI(mb);
                }
            // No Layout event is sent before these events or before this Repaint, unlike Unity,
            // which runs a Layout pass ahead of each one.
            s_recording = true;
            s_current = new List<string>();
            s_buttonsCurrent.Clear();
            try
            {
                foreach (var mb in guiUsers)
                {
                    Event.current = new Event { type = EventType.Repaint, mousePosition = Input.mousePosition };
                    CallOnGUI(mb);
                }
            }
            finally
            {
                s_recording = false;
                s_lines = s_current;
                s_buttonsLast.Clear(); s_buttonsLast.AddRange(s_buttonsCurrent);
                s_clickLabel = null;
                s_clickIndex = -1;
                Event.current = new Event { type = EventType.Repaint };
            }
        }

        static void CallOnGUI(MonoBehaviour mb)
        {
            if (!mb.isActiveAndEnabled) return;
            s_indent = 0; GUILayout.ResetState(); s_blankButtons.Clear();
            color = Color.white; backgroundColor = Color.white; enabled = true;
            PlayerLoop.SendMessage(mb, "OnGUI");
        }

        // ---- controls ----
        public static void Label(Rect position, string text) => RecordIn(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => RecordIn(position, text);
        public static void Label(Rect position, GUIContent content) => RecordIn(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => RecordIn(position, content?.text);
        public static void Box(Rect position, string text) => RecordIn(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => RecordIn(position, text);
        public static void Box(Rect position, GUIContent content) => RecordIn(position, content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => RecordIn(position, content?.text);
        public static bool Button(Rect position, string text) => DoButton(text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(text, position);
        public static bool Button(Rect position, GUIContent content) => DoButton(content?.text, position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(content?.text, position);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        /// <summary>
        /// The window function runs at once, inside this call, and the rectangle comes back as
        /// given; Unity returns it moved by any drag, and DragWindow below does nothing, so windows
        /// never move here.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record("== " + (text ?? "") + " ==");
            s_indent++;
            try { func?.Invoke(id); }
            finally { s_indent--; }
            return clientRect;
        }
        public static void DragWindow(Rect position) { }
        /// <summary>The name is kept for FocusControl; nothing else reads it.</summary>
        public static void SetNextControlName(string name) { s_nextControlName = name; }
        /// <summary>
        /// Only records the name: unlike Unity, no control takes keyboard focus.
        /// </summary>
        public static void FocusControl(string name) { FocusedControl = name; }
    }

    public static class GUILayout
    {
        static int s_areaDepth;
        internal static void ResetState() { s_areaDepth = 0; }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandwidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandheight", expand ? 1 : 0);

        public static void BeginArea(Rect screenRect) { s_areaDepth++; }
        public static void EndArea() { s_areaDepth--; }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Each overload returns scrollPosition unchanged, whereas Unity returns it moved by
        /// scrolling, so a ScrollWheel event never scrolls a view here.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Record(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(content?.text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Box(GUIContent content, params GUILayoutOption[] options) => GUI.Record(content?.text);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(content?.text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.DoButton(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.DoButton(content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(content?.text);
        /// <summary>
        /// Records the value as &lt;value&gt; and returns it unchanged, so unlike Unity's slider it
        /// never moves; leftValue and rightValue are not read.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUI.Record("<" + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ">");
            return value;
        }
    }

    /// <summary>Thrown by GUIUtility.ExitGUI: the frame loop drops the rest of that OnGUI call without logging it.</summary>
    public sealed class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public static class GUILayoutUtility
    {
        /// <summary>A rectangle as tall as the content at the given (or a 300 px) width.</summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            // Unity places the rectangle in the current layout group; here it always sits at (0,
            // 0), 300 px wide unless a Width option says otherwise, and a Height option replaces
            // the computed height. Example: no options, the skin's label style with fontSize 0 (13
            // px assumed), no padding and 100 characters: 300 / 7.15 gives 41 per line, so 3 lines
            // of 16.9 px, 50.7 px tall.
            float w = 300f;
            foreach (var o in options ?? Array.Empty<GUILayoutOption>()) if (o.kind == "width" || o.kind == "maxwidth") w = o.value;
            float h = (style ?? GUI.skin.label).CalcHeight(content, w);
            foreach (var o in options ?? Array.Empty<GUILayoutOption>()) if (o.kind == "height") h = o.value;
            return new Rect(0, 0, w, h);
        }
    }
}
