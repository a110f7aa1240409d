// Stand-in for the engine's GUI event pump and for the monitor: GuiDriver runs the OnGUI passes of a
// frame (Layout, then each queued input event, then Repaint), takes scripted clicks, keys and typing,
// and keeps what the last Repaint drew as a text listing. ScreenCapture writes that listing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>One thing OnGUI drew: kind is "label", "button", "box" or "field"; the rect is in screen pixels, top-left origin.</summary>
    public sealed class GuiItem
    {
        public string Kind { get; }
        public string Text { get; }
        public Rect Rect { get; }
        /// <summary>GUI.enabled when it was drawn.</summary>
        public bool Enabled { get; }

        public GuiItem(string kind, string text, Rect rect, bool enabled) { Kind = kind; Text = text; Rect = rect; Enabled = enabled; }

        public override string ToString()
        {
            var inv = CultureInfo.InvariantCulture;
            string text = Text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
            return string.Format(inv, "{0} \"{1}\" {2:0.#} {3:0.#} {4:0.#} {5:0.#}", Kind, text, Rect.x, Rect.y, Rect.width, Rect.height);
        }
    }

    /// <summary>The contract between the IMGUI stand-in, the frame loop and the stand-in player.</summary>
    public static class GuiDriver
    {
        static readonly List<Event> s_Queue = new List<Event>();
        static List<GuiItem> s_Recording;
        static IReadOnlyList<GuiItem> s_Last = Array.Empty<GuiItem>();
        // Where the pointer is, in screen space; off screen until the first click.
        static Vector2 s_Mouse = new Vector2(-1, -1);

        /// <summary>What the last frame's Repaint drew, in draw order.</summary>
        public static IReadOnlyList<GuiItem> LastFrame => s_Last;

        /// <summary>Called by the frame loop once per frame. Runs drawAll (every OnGUI) for Layout,
        /// once per queued input event, then for Repaint, which replaces LastFrame.</summary>
        public static void Frame(Action drawAll)
        {
            var queued = s_Queue.ToArray();
            s_Queue.Clear();
            Pass(new Event { type = EventType.Layout, screenPosition = s_Mouse }, drawAll);
            foreach (var e in queued)
            {
                bool up = e.type == EventType.MouseUp;
                if (e.type == EventType.MouseDown || up) s_Mouse = e.screenPosition;
                else e.screenPosition = s_Mouse;
                Pass(e, drawAll);
                // A released mouse frees whatever took it, even a control that wasn't drawn again.
                if (up) GUIUtility.hotControl = 0;
            }
            s_Recording = new List<GuiItem>();
            try { Pass(new Event { type = EventType.Repaint, screenPosition = s_Mouse }, drawAll); }
            finally { s_Last = s_Recording; s_Recording = null; }
        }

        static void Pass(Event e, Action drawAll)
        {
            Event.current = e;
            GUI.ResetPass();
            GUILayout.ResetPass();
            try { drawAll?.Invoke(); }
            finally { Event.current = null; }
        }

        /// <summary>A click at a screen point (top-left origin): MouseDown then MouseUp on the next frame.</summary>
        public static void QueueClick(Vector2 guiPoint, int button = 0)
        {
            s_Queue.Add(new Event { type = EventType.MouseDown, button = button, screenPosition = guiPoint });
            s_Queue.Add(new Event { type = EventType.MouseUp, button = button, screenPosition = guiPoint });
        }

        /// <summary>A KeyDown event on the next frame.</summary>
        public static void QueueKey(KeyCode key, char character = '\0')
            => s_Queue.Add(new Event { type = EventType.KeyDown, keyCode = key, character = character });

        /// <summary>Types the text into the focused text field on the next frame: one KeyDown with its character per char.</summary>
        public static void Type(string text)
        {
            foreach (char c in text ?? "") QueueKey(default, c);
        }

        /// <summary>Queues a click at the centre of the last-drawn item whose text contains text
        /// (ordinal). False when no item in LastFrame has it.</summary>
        public static bool ClickText(string text)
        {
            for (int i = s_Last.Count - 1; i >= 0; i--)
            {
                if (s_Last[i].Text.IndexOf(text ?? "", StringComparison.Ordinal) < 0) continue;
                QueueClick(s_Last[i].Rect.center);
                return true;
            }
            return false;
        }

        /// <summary>One line per item of LastFrame: kind "text" x y w h.</summary>
        public static string Listing()
        {
            var sb = new StringBuilder();
            foreach (var item in s_Last) sb.Append(item).Append('\n');
            return sb.ToString();
        }

        public static void WriteListing(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, Listing());
        }

        internal static int RecordCount => s_Recording?.Count ?? 0;

        internal static void Add(GuiItem item) => s_Recording?.Add(item);

        // A styled layout group's box is known only at its end, but goes under its contents.
        internal static void Insert(int at, string kind, Rect guiRect)
        {
            if (s_Recording == null || Event.current?.type != EventType.Repaint) return;
            s_Recording.Insert(Math.Min(at, s_Recording.Count), new GuiItem(kind, "", GUI.ToScreen(guiRect), GUI.enabled));
        }
    }

    public static class ScreenCapture
    {
        /// <summary>No pixels here: writes the last frame's GUI listing (GuiDriver.Listing) to the path.</summary>
        public static void CaptureScreenshot(string filename) => GuiDriver.WriteListing(filename);
    }
}
