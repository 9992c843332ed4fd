// Stand-in for the engine (UnityEngine): the immediate-mode GUI (GUI, GUILayout, GUIUtility, GUIStyle,
// GUIContent, GUISkin, Event). Nothing is drawn: each call records what it would draw (the rect on
// screen, the text and the colour) in GUI.Drawn; GUI.BeginFrame clears it and GUI.EndFrame keeps it
// as GUI.LastFrame, so a run can print the screen. Controls answer from Input (a click of the left
// mouse button inside them this frame); otherwise they hand back the value they were given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16
    }

    public sealed class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }

        // The event being handled by OnGUI; null outside it.
        public static Event current { get; set; }

        public void Use() { type = EventType.Used; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        // Text is measured with a fixed advance of about half the font size per character (rich-text tags left out).
        int Size { get { return fontSize > 0 ? fontSize : 13; } }
        internal float lineHeight { get { return Mathf.Round(Size * 1.15f); } }

        internal Vector2 CalcSize(GUIContent content)
        {
            string text = content != null ? GUI.PlainText(content.text, richText) : "";
            float widest = 0f;
            string[] lines = text.Split('\n');
            foreach (var line in lines) widest = Mathf.Max(widest, line.Length * Size * 0.55f);
            return new Vector2(Mathf.Ceil(widest) + 8f, lines.Length * lineHeight + 6f);
        }
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";

        public static readonly GUIContent none = new GUIContent("");

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box = Make("box", TextAnchor.UpperCenter, Color.white);
        public GUIStyle label = Make("label", TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle button = Make("button", TextAnchor.MiddleCenter, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle toggle = Make("toggle", TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle textField = Make("textfield", TextAnchor.UpperLeft, new Color(0.8f, 0.8f, 0.8f, 1f));
        public GUIStyle window = Make("window", TextAnchor.UpperCenter, Color.white);
        public GUIStyle horizontalSlider = Make("horizontalslider", TextAnchor.MiddleLeft, Color.white);
        public GUIStyle horizontalSliderThumb = Make("horizontalsliderthumb", TextAnchor.MiddleLeft, Color.white);

        static GUIStyle Make(string name, TextAnchor anchor, Color text)
        {
            var s = new GUIStyle { name = name, alignment = anchor, fontSize = 0 };
            s.normal.textColor = text;
            return s;
        }
    }

    public static class GUI
    {
        // One thing drawn: where on the screen (after GUI.matrix and groups), what kind, its text, its colour.
        public struct Item
        {
            public Rect rect;
            public string kind;
            public string text;
            public Color color;

            public override string ToString() { return kind + " " + rect + (string.IsNullOrEmpty(text) ? "" : " \"" + text + "\""); }
        }

        static readonly List<Item> s_Drawn = new List<Item>();
        static List<Item> s_LastFrame = new List<Item>();
        static readonly Stack<Rect> s_Groups = new Stack<Rect>();
        static GUISkin s_Skin;

        public static IReadOnlyList<Item> Drawn { get { return s_Drawn; } }
        public static IReadOnlyList<Item> LastFrame { get { return s_LastFrame; } }

        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get { return s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>()); }
            set { s_Skin = value; }
        }

        // ---- frame ----
        public static void BeginFrame()
        {
            s_Drawn.Clear();
            s_Groups.Clear();
            matrix = Matrix4x4.identity;
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            changed = false;
            depth = 0;
            GUILayout.Reset();
            Event.current = new Event { type = EventType.Repaint, mousePosition = Input.GuiMouse };
        }

        public static void EndFrame()
        {
            s_LastFrame = new List<Item>(s_Drawn);
            Event.current = null;
        }

        // ---- recording ----
        internal static Vector2 GroupOffset()
        {
            var offset = Vector2.zero;
            foreach (var g in s_Groups) { offset.x += g.x; offset.y += g.y; }
            return offset;
        }

        internal static Rect ToScreen(Rect position)
        {
            position.position += GroupOffset();
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(position.xMin, position.yMin, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMin, 0f));
            Vector3 c = matrix.MultiplyPoint3x4(new Vector3(position.xMin, position.yMax, 0f));
            Vector3 d = matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0f));
            float x0 = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), x1 = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float y0 = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)), y1 = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        internal static void Record(string kind, Rect position, string text)
        {
            s_Drawn.Add(new Item { rect = ToScreen(position), kind = kind, text = text ?? "", color = color });
        }

        internal static string PlainText(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text) || !rich) return text ?? "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i);
                    string tag = close > i ? text.Substring(i + 1, close - i - 1).TrimStart('/') : "";
                    if (close > i && (tag.StartsWith("b") || tag.StartsWith("i") || tag.StartsWith("color") || tag.StartsWith("size")))
                    {
                        i = close;
                        continue;
                    }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        // A left click inside the control this frame, read from Input.
        static bool Clicked(Rect position)
        {
            if (!enabled || !Input.GetMouseButtonDown(0)) return false;
            return ToScreen(position).Contains(Input.GuiMouse);
        }

        static string Text(GUIContent content) { return content != null ? content.text : ""; }

        // ---- labels and boxes ----
        public static void Label(Rect position, string text) { Record("Label", position, text); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", position, text); }
        public static void Label(Rect position, GUIContent content) { Record("Label", position, Text(content)); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record("Label", position, Text(content)); }
        public static void Label(Rect position, Texture image) { Record("Label", position, ""); }

        public static void Box(Rect position, string text) { Record("Box", position, text); }
        public static void Box(Rect position, string text, GUIStyle style) { Record("Box", position, text); }
        public static void Box(Rect position, GUIContent content) { Record("Box", position, Text(content)); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("Box", position, Text(content)); }

        public static void DrawTexture(Rect position, Texture image) { Record("Texture", position, image != null ? image.name : ""); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(position, image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { DrawTexture(position, image); }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            s_Drawn.Add(new Item { rect = ToScreen(position), kind = "Texture", text = image != null ? image.name : "", color = color });
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTexture(position, image); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { DrawTexture(position, image); }

        // ---- controls ----
        public static bool Button(Rect position, string text) { return Button(position, new GUIContent(text), skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
        public static bool Button(Rect position, GUIContent content) { return Button(position, content, skin.button); }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, Text(content));
            return Clicked(position);
        }

        public static bool Button(Rect position, Texture image) { return Button(position, new GUIContent(image), skin.button); }
        public static bool Button(Rect position, Texture image, GUIStyle style) { return Button(position, new GUIContent(image), style); }

        public static bool Toggle(Rect position, bool value, string text) { return Toggle(position, value, new GUIContent(text), skin.toggle); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return Toggle(position, value, new GUIContent(text), style); }
        public static bool Toggle(Rect position, bool value, GUIContent content) { return Toggle(position, value, content, skin.toggle); }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            Record("Toggle", position, (value ? "[x] " : "[ ] ") + Text(content));
            if (!Clicked(position)) return value;
            changed = true;
            return !value;
        }

        public static string TextField(Rect position, string text) { return TextField(position, text, -1, skin.textField); }
        public static string TextField(Rect position, string text, int maxLength) { return TextField(position, text, maxLength, skin.textField); }
        public static string TextField(Rect position, string text, GUIStyle style) { return TextField(position, text, -1, style); }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            Record("TextField", position, text);
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        }

        // A click on the slider moves the thumb there.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            Record("Slider", position, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (Clicked(position))
            {
                Rect screen = ToScreen(position);
                float t = screen.width > 0f ? (Input.GuiMouse.x - screen.x) / screen.width : 0f;
                changed = true;
                return Mathf.Lerp(leftValue, rightValue, t);
            }
            return leftValue < rightValue ? Mathf.Clamp(value, leftValue, rightValue) : Mathf.Clamp(value, rightValue, leftValue);
        }

        // ---- groups and windows ----
        public static void BeginGroup(Rect position) { s_Groups.Push(position); }
        public static void BeginGroup(Rect position, string text) { Record("Group", position, text); s_Groups.Push(position); }
        public static void BeginGroup(Rect position, GUIStyle style) { s_Groups.Push(position); }
        public static void EndGroup() { if (s_Groups.Count > 0) s_Groups.Pop(); }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, new GUIContent(text), skin.window); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return Window(id, clientRect, func, new GUIContent(text), style); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { return Window(id, clientRect, func, content, skin.window); }

        // The window's contents are drawn at once, inside it.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Record("Window", clientRect, Text(content));
            s_Groups.Push(clientRect);
            try { if (func != null) func(id); }
            finally { EndGroup(); }
            return clientRect;
        }
    }

    public static class GUIUtility
    {
        // Screen points here are in GUI screen space (origin top left, y down); GUI points are inside the
        // current GUI.matrix and groups.
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint)
        {
            Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, 0f));
            Vector2 offset = GUI.GroupOffset();
            return new Vector2(p.x - offset.x, p.y - offset.y);
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 m = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    // Automatic layout: controls are placed one under the other (or side by side inside a horizontal
    // group) from the top left of the current area, each as tall as its style's line.
    public static class GUILayout
    {
        sealed class Area
        {
            public Rect rect;
            public bool horizontal;
            public float x, y, rowHeight;
        }

        static readonly Stack<Area> s_Areas = new Stack<Area>();

        internal static void Reset() { s_Areas.Clear(); }

        static Area Current
        {
            get
            {
                if (s_Areas.Count == 0) s_Areas.Push(new Area { rect = new Rect(0f, 0f, Screen.width, Screen.height) });
                return s_Areas.Peek();
            }
        }

        static Rect Next(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var area = Current;
            Vector2 size = style.CalcSize(content);
            float w = area.horizontal ? size.x : area.rect.width - area.x, h = size.y;
            if (options != null)
                foreach (var o in options)
                {
                    if (o.kind == "width") w = o.value;
                    else if (o.kind == "height") h = o.value;
                }
            var r = new Rect(area.rect.x + area.x, area.rect.y + area.y, w, h);
            if (area.horizontal) { area.x += w + 4f; area.rowHeight = Mathf.Max(area.rowHeight, h); }
            else area.y += h + 2f;
            return r;
        }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption("width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("height", height); }

        public static void BeginArea(Rect screenRect) { s_Areas.Push(new Area { rect = screenRect }); }
        public static void EndArea() { if (s_Areas.Count > 0) s_Areas.Pop(); }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            var outer = Current;
            s_Areas.Push(new Area { rect = new Rect(outer.rect.x + outer.x, outer.rect.y + outer.y, outer.rect.width - outer.x, 0f), horizontal = true });
        }

        public static void EndHorizontal()
        {
            var row = s_Areas.Pop();
            Current.y += row.rowHeight + 2f;
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            var outer = Current;
            s_Areas.Push(new Area { rect = new Rect(outer.rect.x + outer.x, outer.rect.y + outer.y, outer.rect.width - outer.x, 0f) });
        }

        public static void EndVertical()
        {
            var column = s_Areas.Pop();
            var outer = Current;
            if (outer.horizontal) { outer.x += column.rect.width; outer.rowHeight = Mathf.Max(outer.rowHeight, column.y); }
            else outer.y += column.y;
        }

        public static void Space(float pixels)
        {
            var area = Current;
            if (area.horizontal) area.x += pixels; else area.y += pixels;
        }

        public static void Label(string text, params GUILayoutOption[] options) { Label(text, GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(Next(new GUIContent(text), style, options), text, style); }

        public static void Box(string text, params GUILayoutOption[] options) { GUI.Box(Next(new GUIContent(text), GUI.skin.box, options), text); }

        public static bool Button(string text, params GUILayoutOption[] options) { return Button(text, GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(Next(new GUIContent(text), style, options), text, style); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Toggle(Next(new GUIContent("[x] " + text), GUI.skin.toggle, options), value, text); }

        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextField(Next(new GUIContent(text), GUI.skin.textField, options), text); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.HorizontalSlider(Next(new GUIContent(""), GUI.skin.horizontalSlider, options), value, leftValue, rightValue);
        }
    }
}
