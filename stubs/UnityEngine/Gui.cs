// Stand-in for the engine's immediate-mode GUI: GUI, GUIStyle, GUIContent, GUISkin, GUIUtility and
// Event. Nothing is drawn. Controls really answer the frame's input events (clicks, keys, typed
// text), and during Repaint every label, button, box and text field is recorded with its text and
// screen rect (see GuiDriver). Text size is estimated from the character count and the font size.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    // The order matters: the scripts read (int)anchor % 3 as the column and / 3 as the row.
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold }

    public enum ScaleMode { StretchToFill, ScaleToFit }

    public enum TextClipping { Overflow, Clip }

    public enum FocusType { Keyboard, Passive }

    /// <summary>One input event, or the Layout / Repaint pass. The position is kept in screen
    /// space; mousePosition answers it in the current GUI.matrix's space.</summary>
    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public int button;
        public KeyCode keyCode;
        public char character;
        internal Vector2 screenPosition;

        public Vector2 mousePosition => GUI.ToGui(screenPosition);

        public EventType GetTypeForControl(int controlId) => type;

        /// <summary>Marks the event as handled, so later controls see EventType.Used.</summary>
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public TextClipping clipping = TextClipping.Clip;
        public float fixedWidth;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; fixedWidth = other.fixedWidth;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        // Font size 0 means the skin font's own size, 13 px.
        float Px => fontSize > 0 ? fontSize : 13f;
        float CharWidth => 0.55f * Px * (fontStyle == FontStyle.Bold ? 1.08f : 1f);
        float LineHeight => 1.3f * Px;

        /// <summary>The text as shown: rich-text tags removed when the style reads them.</summary>
        internal string Shown(string text)
        {
            text ??= "";
            return richText ? Regex.Replace(text, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : text;
        }

        /// <summary>Width of the longest line and height of all lines, plus padding. No wrapping.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Shown(content?.text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidth + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        /// <summary>Height at the given width: wrapped at word boundaries when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int count = 0;
            foreach (var line in Shown(content?.text).Split('\n'))
            {
                int used = 0;
                count++;
                foreach (var word in line.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine) { used = need; continue; }
                    // The word starts a new line; a word longer than a line is broken across lines.
                    if (used > 0) count++;
                    count += Math.Max(0, (word.Length - 1) / perLine);
                    used = word.Length % perLine == 0 ? perLine : word.Length % perLine;
                }
            }
            return count * LineHeight + padding.vertical;
        }

        /// <summary>Draws the style's background: an image, so nothing is recorded.</summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public class GUISettings
    {
        public Color cursorColor = Color.white;
        public Color selectionColor = new Color(0.24f, 0.49f, 0.91f, 0.5f);
    }

    public class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle
        {
            wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft,
            normal = { textColor = Color.white },
            padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2),
        };
        public GUIStyle button = new GUIStyle
        {
            richText = true, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = Color.white },
            padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 3, 3),
        };
        public GUIStyle box = new GUIStyle
        {
            wordWrap = true, richText = true, alignment = TextAnchor.UpperCenter,
            normal = { textColor = Color.white },
            padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4),
        };
        public GUIStyle textField = new GUIStyle
        {
            alignment = TextAnchor.UpperLeft,
            normal = { textColor = Color.white },
            padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2),
        };
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle(),
            horizontalScrollbar = new GUIStyle(), horizontalScrollbarThumb = new GUIStyle();
        public GUISettings settings { get; } = new GUISettings();
    }

    public static class GUIUtility
    {
        static int s_NextId;

        /// <summary>The control that owns the mouse (0 for none); taken on MouseDown, freed on MouseUp.</summary>
        public static int hotControl { get; set; }
        /// <summary>The control that gets typed keys (0 for none): the text field last clicked.</summary>
        public static int keyboardControl { get; set; }

        /// <summary>Ids count up from 1 in call order, restarting with each event pass, so a
        /// control called in the same order gets the same id in Layout, input and Repaint.</summary>
        public static int GetControlID(FocusType focus) => ++s_NextId;

        internal static void ResetIds() => s_NextId = 0;

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var m = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0, 0, angle), Vector3.one)
                  * Matrix4x4.TRS(-(Vector3)pivotPoint, Quaternion.identity, Vector3.one);
            GUI.matrix = m * GUI.matrix;
        }
    }

    public static class GUI
    {
        static GUISkin s_Skin;
        static string s_NextName;

        public static GUISkin skin => s_Skin ??= new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        /// <summary>Stored only; the frame loop may order OnGUI scripts by it.</summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Names the next control. Nothing looks the name up (no FocusControl is called).</summary>
        public static void SetNextControlName(string name) => s_NextName = name;

        // Puts back what each OnGUI pass starts from.
        internal static void ResetPass()
        {
            color = Color.white;
            enabled = true;
            changed = false;
            matrix = Matrix4x4.identity;
            s_NextName = null;
            GUIUtility.ResetIds();
        }

        internal static Vector2 ToGui(Vector2 screen) =>
            IsIdentity(matrix) ? screen : (Vector2)matrix.inverse.MultiplyPoint3x4(screen);

        // The rect's bounding box on screen through GUI.matrix.
        internal static Rect ToScreen(Rect r)
        {
            var m = matrix;
            if (IsIdentity(m)) return r;
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0)), b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0)),
                    c = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0)), d = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            float x0 = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), x1 = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float y0 = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)), y1 = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        static bool IsIdentity(Matrix4x4 m) =>
            m.m00 == 1 && m.m11 == 1 && m.m22 == 1 && m.m33 == 1 && m.m01 == 0 && m.m02 == 0 && m.m03 == 0
            && m.m10 == 0 && m.m12 == 0 && m.m13 == 0 && m.m20 == 0 && m.m21 == 0 && m.m23 == 0
            && m.m30 == 0 && m.m31 == 0 && m.m32 == 0;

        // Recorded in Repaint only; empty labels show nothing, so they are left out.
        internal static void Record(string kind, string text, Rect r, GUIStyle style)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            text = style.Shown(text);
            if (kind == "label" && text.Length == 0) return;
            GuiDriver.Add(new GuiItem(kind, text, ToScreen(r), enabled));
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position, style);

        public static void Box(Rect position, GUIContent content) => Record("box", content.text, position, skin.box);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);

        /// <summary>A MouseDown inside the rect (left button, GUI.enabled) makes the button the hot
        /// control; the MouseUp that follows answers true if it is still inside.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            s_NextName = null;
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && position.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return position.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    Record("button", content.text, position, style);
                    break;
            }
            return false;
        }

        /// <summary>A click inside gives the field keyboard focus; while it has focus, KeyDown
        /// events with a printable character append it, and backspace ('\b') removes one.
        /// Return is left alone, so other code can still read it from the event.</summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            s_NextName = null;
            text ??= "";
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && position.Contains(e.mousePosition))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    if (e.character == '\b')
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    }
                    else if (e.character >= ' ') text += e.character;
                    else break;
                    changed = true;
                    e.Use();
                    break;
                case EventType.Repaint:
                    Record("field", text, position, style);
                    break;
            }
            return text;
        }

        // Images: nothing to draw and nothing recorded (the listing holds text items only).
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend,
            float imageAspect, Color color, float borderWidth, float borderRadius) { }
    }
}
