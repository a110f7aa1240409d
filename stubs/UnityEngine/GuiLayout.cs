// Stand-in for the engine's automatic GUI layout: a simple stacking layout with no drawing. An area
// or vertical group stacks items top to bottom at its full width; a horizontal group puts them left
// to right, each as wide as its text (GUIStyle.CalcSize) unless given a Width. A FlexibleSpace in a
// row takes the room the row left over in the previous pass (the Layout pass of the same frame).
// Scroll views don't clip or scroll by themselves: content below the view is laid out further down.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly bool IsWidth;
        internal readonly float Value;
        internal GUILayoutOption(bool isWidth, float value) { IsWidth = isWidth; Value = value; }
    }

    public static class GUILayout
    {
        sealed class Group
        {
            public bool Horizontal;
            public Rect Outer;          // x, y, width; height fixed by option or found at the end
            public float? FixedHeight;
            public RectOffset Margin, Padding;
            public float Left, Top, Width, Bottom; // the content area (Bottom is +inf when unbounded)
            public float Cursor;        // next x in a row, next y in a column
            public float Extent;        // a row's tallest item
            public int Key = -1, Flex;  // a row's ordinal in the pass and its flexible spaces
            public float Used;          // a row's width taken by everything but flexible space
            public int BoxAt = -1;      // where a styled group's box goes in the recorded list
            public bool Area, Scroll;
        }

        static readonly Stack<Group> s_Stack = new Stack<Group>();
        // Each row's (width used, flexible spaces) from the last pass, by its ordinal in the pass.
        static readonly Dictionary<int, (float Used, int Flex)> s_Rows = new Dictionary<int, (float, int)>();
        static int s_RowCount;

        // Each event pass starts with the whole screen as an unnamed area.
        internal static void ResetPass()
        {
            s_Stack.Clear();
            s_RowCount = 0;
            s_Stack.Push(new Group { Left = 0, Top = 0, Width = Screen.width, Bottom = Screen.height, Cursor = 0, Area = true });
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        static float? Opt(GUILayoutOption[] options, bool width)
        {
            float? v = null;
            if (options != null) foreach (var o in options) if (o != null && o.IsWidth == width) v = o.Value;
            return v;
        }

        static Group Top => s_Stack.Peek();

        // Room left in the current row, or the column's width.
        static float Room(Group g) => g.Horizontal ? Mathf.Max(0, g.Left + g.Width - g.Cursor) : g.Width;

        // Takes a w x h slot (plus margin) at the cursor and returns the inner rect.
        static Rect Take(float w, float h, RectOffset m)
        {
            var g = Top;
            Rect r;
            if (g.Horizontal)
            {
                r = new Rect(g.Cursor + m.left, g.Top + m.top, w, h);
                g.Cursor += m.horizontal + w;
                g.Used += m.horizontal + w;
                g.Extent = Mathf.Max(g.Extent, m.vertical + h);
            }
            else
            {
                r = new Rect(g.Left + m.left, g.Cursor + m.top, w, h);
                g.Cursor += m.vertical + h;
            }
            return r;
        }

        // An item sized from its text: full width in a column, its own width in a row.
        static Rect Place(string text, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Top;
            var m = style.margin;
            var content = new GUIContent(text);
            float w = Opt(options, true) ?? (g.Horizontal
                ? Mathf.Min(style.CalcSize(content).x, Mathf.Max(0, Room(g) - m.horizontal))
                : Mathf.Max(0, g.Width - m.horizontal));
            float h = Opt(options, false) ?? style.CalcHeight(content, w);
            return Take(w, h, m);
        }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Label(Place(text, style, options), text, style);

        public static bool Button(string text, params GUILayoutOption[] options)
            => GUI.Button(Place(text, GUI.skin.button, options), new GUIContent(text), GUI.skin.button);

        /// <summary>A grid of buttons, xCount to a row, sharing the width; the one clicked
        /// (MouseDown then MouseUp on it) becomes the selection.</summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            var style = GUI.skin.button;
            var g = Top;
            int n = texts?.Length ?? 0, cols = Math.Max(1, xCount), rows = (n + cols - 1) / cols;
            float cellH = style.CalcSize(new GUIContent("Xg")).y;
            float w = Opt(options, true) ?? Mathf.Max(0, Room(g) - style.margin.horizontal);
            float h = Opt(options, false) ?? rows * cellH;
            var area = Take(w, h, style.margin);
            if (n == 0) return selected;

            float cw = area.width / cols, ch = area.height / rows;
            Rect Cell(int i) => new Rect(area.x + (i % cols) * cw, area.y + (i / cols) * ch, cw, ch);
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUI.enabled && e.button == 0 && area.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    for (int i = 0; i < n; i++)
                        if (Cell(i).Contains(e.mousePosition) && i != selected) { selected = i; GUI.changed = true; }
                    break;
                case EventType.Repaint:
                    for (int i = 0; i < n; i++) GUI.Record("button", texts[i], Cell(i), style);
                    break;
            }
            return selected;
        }

        public static void Space(float pixels)
        {
            var g = Top;
            g.Cursor += pixels;
            if (g.Horizontal) g.Used += pixels;
        }

        /// <summary>In a row: an equal share of the width the row left free last pass. In a column: nothing.</summary>
        public static void FlexibleSpace()
        {
            var g = Top;
            if (!g.Horizontal) return;
            g.Flex++;
            if (s_Rows.TryGetValue(g.Key, out var last))
                g.Cursor += Mathf.Max(0, g.Width - last.Used) / Math.Max(1, last.Flex);
        }

        static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var p = Top;
            var m = style?.margin ?? new RectOffset();
            var pad = style?.padding ?? new RectOffset();
            float w = Opt(options, true) ?? Mathf.Max(0, Room(p) - m.horizontal);
            float x = p.Horizontal ? p.Cursor + m.left : p.Left + m.left;
            float y = p.Horizontal ? p.Top + m.top : p.Cursor + m.top;
            var g = new Group
            {
                Horizontal = horizontal, Outer = new Rect(x, y, w, 0), FixedHeight = Opt(options, false),
                Margin = m, Padding = pad,
                Left = x + pad.left, Top = y + pad.top, Width = Mathf.Max(0, w - pad.horizontal), Bottom = p.Bottom,
            };
            g.Cursor = horizontal ? g.Left : g.Top;
            if (horizontal) g.Key = s_RowCount++;
            if (style != null && style != GUIStyle.none) g.BoxAt = GuiDriver.RecordCount;
            s_Stack.Push(g);
        }

        static void End(bool horizontal)
        {
            if (s_Stack.Count < 2 || Top.Horizontal != horizontal || Top.Area || Top.Scroll)
                throw new InvalidOperationException("GUILayout: End" + (horizontal ? "Horizontal" : "Vertical") + " without a matching Begin.");
            var g = s_Stack.Pop();
            float contentH = horizontal ? g.Extent : g.Cursor - g.Top;
            float h = g.FixedHeight ?? contentH + g.Padding.vertical;
            if (horizontal) s_Rows[g.Key] = (g.Used, g.Flex);
            var outer = new Rect(g.Outer.x, g.Outer.y, g.Outer.width, h);
            if (g.BoxAt >= 0) GuiDriver.Insert(g.BoxAt, "box", outer);
            Take(outer.width, outer.height, g.Margin);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, null, options);
        public static void EndHorizontal() => End(true);
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        public static void EndVertical() => End(false);

        /// <summary>A fixed screen rect holding a column; the style's box is recorded and its padding insets the column.</summary>
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            if (style != null && style != GUIStyle.none) GUI.Record("box", "", screenRect, style);
            var pad = style?.padding ?? new RectOffset();
            var g = new Group
            {
                Outer = screenRect, Margin = new RectOffset(), Padding = pad, Area = true,
                Left = screenRect.x + pad.left, Top = screenRect.y + pad.top,
                Width = Mathf.Max(0, screenRect.width - pad.horizontal), Bottom = screenRect.yMax - pad.bottom,
            };
            g.Cursor = g.Top;
            s_Stack.Push(g);
        }

        public static void EndArea()
        {
            if (s_Stack.Count < 2 || !Top.Area) throw new InvalidOperationException("GUILayout: EndArea without a matching BeginArea.");
            s_Stack.Pop();
        }

        /// <summary>A view over the rest of the enclosing column; its content starts scrollPosition.y
        /// higher and runs on below the view (nothing is clipped).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var p = Top;
            float w = Opt(options, true) ?? Room(p);
            float x = p.Horizontal ? p.Cursor : p.Left;
            float y = p.Horizontal ? p.Top : p.Cursor;
            float h = Opt(options, false) ?? (float.IsInfinity(p.Bottom) ? 0 : Mathf.Max(0, p.Bottom - y));
            var g = new Group
            {
                Outer = new Rect(x, y, w, h), Margin = new RectOffset(), Padding = new RectOffset(), Scroll = true,
                Left = x - scrollPosition.x, Top = y - scrollPosition.y, Width = w, Bottom = float.PositiveInfinity,
            };
            g.Cursor = g.Top;
            s_Stack.Push(g);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (s_Stack.Count < 2 || !Top.Scroll) throw new InvalidOperationException("GUILayout: EndScrollView without a matching BeginScrollView.");
            var g = s_Stack.Pop();
            Take(g.Outer.width, g.Outer.height, g.Margin);
        }
    }
}
