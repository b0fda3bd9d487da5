// Stand-in for Unity's immediate-mode GUI (UnityEngine: GUI, GUILayout, GUILayoutUtility,
// GUIUtility, GUIStyle, GUISkin, GUIContent, Event). Nothing is drawn: the Repaint pass records
// what is shown as text lines (GUI.Shown), and input arrives as events that name a control by its
// text (click), a text field by its control name (type) or a slider by the label drawn before it
// (slide); mouse events carry a position and a delta.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, ExecuteCommand = 14 }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        EventType kind;
        public EventType type { get => kind; set { kind = value; rawType = value; } }
        public EventType rawType { get; private set; }
        public int button;
        public Vector2 mousePosition = new Vector2(-1, -1), delta;
        /// <summary>
        /// For ExecuteCommand events: "click", "type" or "slide".
        /// </summary>
        public string commandName;
        /// <summary>
        /// The control's text (click), control name (type) or preceding label (slide), and which
        /// of the controls it names (1 for the first).
        /// </summary>
        public string target;
        public int occurrence = 1;
        public string text;
        public float value;
        /// <summary>
        /// Set when the named control was found but GUI.enabled was off.
        /// </summary>
        public bool refused;
        internal int seen;
        public void Use() { kind = EventType.Used; }
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState { public Texture2D background; public Color textColor = new Color(.9f, .9f, .9f); }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(), hover = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState(), onHover = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset();
        public int fontSize;
        public TextAnchor alignment;
        public float fixedHeight;
        public bool stretchWidth, wordWrap;
        public TextClipping clipping;
        public GUIStyle() { }
        /// <summary>
        /// Only the font, layout and normal text colour are copied, unlike Unity, whose copy
        /// constructor copies every state, background, border and padding too.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; wordWrap = other.wordWrap; clipping = other.clipping;
            normal.textColor = other.normal.textColor;
        }
        /// <summary>
        /// An estimate: each character is about half the font size wide.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2((content.text ?? "").Length * size * .55f, size * 1.4f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; }
        /// <summary>
        /// What the last Repaint pass showed, a line per control in drawing order.
        /// </summary>
        public static IReadOnlyList<string> Shown => shown;
        static List<string> shown = new List<string>(), recording = new List<string>();
        static string nextControlName, lastLabel = "";
        internal static float windowWidth;
        internal static readonly Stack<float?> widths = new Stack<float?>();

        internal static void Pass(Event input, Func<MonoBehaviour[]> behaviours)
        {
            if (input.type == EventType.Repaint) recording = new List<string>();
            foreach (var behaviour in behaviours())
            {
                Event.current = input;
                enabled = true; color = backgroundColor = contentColor = Color.white; matrix = default(Matrix4x4);
                windowWidth = Screen.width; widths.Clear(); nextControlName = null; lastLabel = "";
                Engine.Send(behaviour, "OnGUI");
            }
            if (input.type == EventType.Repaint) shown = recording;
        }

        internal static void Record(string line)
        {
            if (Event.current?.type == EventType.Repaint) recording.Add(line.Replace("\n", " / "));
        }

        static string At(Rect rect) => string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0})", rect.x, rect.y);

        /// <summary>
        /// True when the pending click names this control (a name ending in * names the controls
        /// whose text starts with the rest); a disabled match only marks the event.
        /// </summary>
        internal static bool Clicked(string text)
        {
            var input = Pending("click");
            if (input == null || !(input.target.EndsWith("*") ? text.StartsWith(input.target.TrimEnd('*'), StringComparison.Ordinal) : input.target == text) || ++input.seen != input.occurrence) return false;
            if (!enabled) { input.refused = true; return false; }
            input.Use();
            return true;
        }

        internal static string Off => enabled ? "" : " (disabled)";

        /// <summary>
        /// The current event when it is a pending input of this command, else null.
        /// </summary>
        static Event Pending(string command)
        {
            var input = Event.current;
            return input != null && input.type == EventType.ExecuteCommand && input.commandName == command ? input : null;
        }

        internal static void Labelled(string text) { lastLabel = text ?? ""; }

        internal static string Typed(string value, int maxLength)
        {
            string name = nextControlName ?? "";
            nextControlName = null;
            var input = Pending("type");
            if (input != null && input.target == name)
            {
                if (!enabled) input.refused = true;
                else
                {
                    value = input.text.Length > maxLength ? input.text.Substring(0, maxLength) : input.text;
                    GUIUtility.keyboardControl = GUIUtility.ControlId(name);
                    input.Use();
                }
            }
            Record($"field {name} = \"{value}\"" + (GUIUtility.keyboardControl == GUIUtility.ControlId(name) ? " (focus)" : "") + Off);
            return value;
        }

        internal static float Slid(float value, float left, float right)
        {
            var input = Pending("slide");
            if (input != null && lastLabel.StartsWith(input.target, StringComparison.Ordinal))
            {
                if (!enabled) input.refused = true;
                else { value = Mathf.Clamp(input.value, Math.Min(left, right), Math.Max(left, right)); input.Use(); }
            }
            Record(string.Format(CultureInfo.InvariantCulture, "slider {0:0.##} [{1}..{2}]", value, left, right) + Off);
            return value;
        }

        public static void SetNextControlName(string name) { nextControlName = name; }
        public static void FocusControl(string name) { GUIUtility.keyboardControl = name == null ? 0 : GUIUtility.ControlId(name); }

        public static bool Button(Rect position, string text)
        {
            Record($"button {At(position)} {text}{Off}");
            return Clicked(text);
        }
        public static void Label(Rect position, string text) { Label(position, text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Labelled(text);
            Record($"label {At(position)} {text}");
        }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record($"box {At(position)} {content.text} {style.normal.textColor}"); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record($"window {text}");
            windowWidth = clientRect.width;
            func(id);
            return clientRect;
        }
        /// <summary>
        /// Windows cannot be dragged in this stub; Unity moves the window when the mouse drags
        /// inside this rect.
        /// </summary>
        public static void DragWindow(Rect position) { }
        /// <summary>
        /// Groups neither shift the origin nor clip here, unlike Unity, where BeginGroup makes
        /// later rects relative to the group and clips them to it.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption("min", width);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expand", expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) { Label(text, GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Labelled(text);
            GUI.Record("label " + text);
        }
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record($"button {text}{GUI.Off}");
            return GUI.Clicked(text);
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.label, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record($"toggle [{(value ? "x" : " ")}] {text}{GUI.Off}");
            return GUI.Clicked(text) ? !value : value;
        }
        public static int SelectionGrid(int selected, string[] texts, int xCount)
        {
            GUI.Record("grid " + string.Join(" | ", texts.Select((text, index) => $"[{(index == selected ? "x" : " ")}] {text}")) + GUI.Off);
            for (int index = 0; index < texts.Length; index++)
                if (GUI.Clicked(texts[index])) selected = index;
            return selected;
        }
        public static string TextField(string text, int maxLength) => GUI.Typed(text, maxLength);
        public static float HorizontalSlider(float value, float leftValue, float rightValue) => GUI.Slid(value, leftValue, rightValue);
        /// <summary>
        /// No space is reserved by either method in this stub; unlike Unity's layout, nothing here
        /// advances a position.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { BeginHorizontal(GUIStyle.none, options); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUI.widths.Push(GivenWidth(options)); }
        public static void EndHorizontal() { GUI.widths.Pop(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUI.widths.Push(GivenWidth(options)); }
        public static void EndVertical() { GUI.widths.Pop(); }
        /// <summary>
        /// The scroll position always comes back unchanged, unlike Unity, which returns the
        /// position after scrollbar or wheel input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        internal static float? GivenWidth(GUILayoutOption[] options) => options.LastOrDefault(option => option.kind == "width")?.value;
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect sits at the origin. An expanding rect takes the width of the innermost group
        /// given a Width, else the window's.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            float? given = GUILayout.GivenWidth(options);
            // Only Width and ExpandWidth options count here; a MinWidth is ignored, unlike Unity,
            // which keeps the rect at least that wide.
            if (given == null && options.Any(option => option.kind == "expand" && option.value > 0))
                given = GUI.widths.FirstOrDefault(value => value != null) ?? GUI.windowWidth;
            return new Rect(0, 0, given ?? width, height);
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static int ControlId(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
            return id;
        }
        /// <summary>
        /// Rotation is not applied in this stub, unlike Unity, which changes GUI.matrix to rotate
        /// later drawing around the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }
}
