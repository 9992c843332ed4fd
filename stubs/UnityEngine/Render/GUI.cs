// Stand-in for the engine (UnityEngine): the immediate-mode GUI (GUI, GUIUtility, GUIStyle,
// GUIContent, GUISkin, Event). Nothing is drawn: each call records what it would draw (the rect on
// screen, the text and the colour); GUI.BeginFrame clears that list and GUI.EndFrame keeps it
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

        // The event being handled by OnGUI; null outside it.
        public static Event current { get; set; }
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
    }

    public class GUIContent
    {
        public string text = "";

        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = Make("label", TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle button = Make("button", TextAnchor.MiddleCenter, new Color(0.9f, 0.9f, 0.9f, 1f));
        public GUIStyle toggle = Make("toggle", TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f, 1f));

        static GUIStyle Make(string name, TextAnchor anchor, Color text)
        {
            var s = new GUIStyle { name = name, alignment = anchor, fontSize = 0 };
            s.normal.textColor = text;
            return s;
        }
    }

    public static class GUI
    {
        // One thing drawn: where on the screen (after GUI.matrix), what kind, its text, its colour.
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
        static GUISkin s_Skin;

        public static IReadOnlyList<Item> LastFrame { get { return s_LastFrame; } }

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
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
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            depth = 0;
            // Each frame gets a single Repaint event here, whereas Unity calls OnGUI several times
            // a frame, for Layout, Repaint and each input event.
            Event.current = new Event { type = EventType.Repaint, mousePosition = Input.GuiMouse };
        }

        public static void EndFrame()
        {
            s_LastFrame = new List<Item>(s_Drawn);
            Event.current = null;
        }

        // ---- recording ----
        internal static Rect ToScreen(Rect position)
        {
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

        // A left click inside the control this frame, read from Input.
        static bool Clicked(Rect position)
        {
            if (!enabled || !Input.GetMouseButtonDown(0)) return false;
            return ToScreen(position).Contains(Input.GuiMouse);
        }

        static string Text(GUIContent content) { return content != null ? content.text : ""; }

        // ---- labels and boxes ----
        public static void Label(Rect position, string text) { Record("Label", position, text); }
        /// <summary>
        /// The style is ignored, and only the rect and text are recorded, whereas Unity lays out
        /// and draws the text with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", position, text); }

        public static void Box(Rect position, string text) { Record("Box", position, text); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("Box", position, Text(content)); }

        public static void DrawTexture(Rect position, Texture image) { Record("Texture", position, image != null ? image.name : ""); }
        /// <summary>
        /// The scale mode is ignored, whereas Unity stretches, crops or fits the image by it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image); }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            s_Drawn.Add(new Item { rect = ToScreen(position), kind = "Texture", text = image != null ? image.name : "", color = color });
        }

        /// <summary>
        /// The texture coordinates are ignored, so the whole image is recorded for the rect.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTexture(position, image); }

        // ---- controls ----
        public static bool Button(Rect position, string text) { return Button(position, new GUIContent(text), skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, Text(content));
            // This is true on the frame the left button goes down inside the rect, whereas a Unity
            // button answers when the button is released over it after being pressed there.
            return Clicked(position);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            Record("Toggle", position, (value ? "[x] " : "[ ] ") + text);
            if (!Clicked(position)) return value;
            return !value;
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 m = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }
}
