// Stand-in for the keyboard, mouse and monitor: a script of input, one command a line, run in
// order from the first frame: `wait S`, `key K`, `hold K S`, `axis NAME V S`, `click TEXT`
// (or `click X Y`, a screen point), `type TEXT`, `screen FILE` and `quit`. Key names are the
// engine's KeyCode names (E, Escape, Tab, Alpha1, F1, Return ...). An axis name may hold spaces
// ("Mouse X", quoted or not): the value and the seconds are the last two words.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Player
{
    public sealed class InputScript
    {
        const float FrameSeconds = 1f / 60f;
        readonly Queue<string> m_Lines;
        readonly List<(KeyCode key, int until)> m_Held = new List<(KeyCode, int)>();
        readonly List<(string axis, int until)> m_Axes = new List<(string, int)>();
        int m_WaitUntil;
        int m_MouseUntil = -1;

        public InputScript(string path)
        {
            m_Lines = new Queue<string>(File.ReadAllLines(path));
        }

        static int Frames(string seconds) =>
            Math.Max(1, (int)Math.Round(float.Parse(seconds, CultureInfo.InvariantCulture) / FrameSeconds));

        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        public void BeforeFrame(int frame)
        {
            // What was held runs out first, so a release lands on its own frame.
            m_Held.RemoveAll(h => { if (h.until > frame) return false; Input.SetKey(h.key, false); return true; });
            m_Axes.RemoveAll(a => { if (a.until > frame) return false; Input.SetAxis(a.axis, 0f); return true; });
            if (m_MouseUntil >= 0 && m_MouseUntil <= frame) { Input.SetMouseButton(0, false); m_MouseUntil = -1; }
            while (frame >= m_WaitUntil && m_Lines.Count > 0)
            {
                var line = m_Lines.Dequeue().Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int space = line.IndexOf(' ');
                string verb = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (verb)
                {
                    case "wait":
                        m_WaitUntil = frame + Frames(rest);
                        break;
                    case "key":
                    case "hold":
                        var key = Key(words[0]);
                        int until = frame + (verb == "hold" ? Frames(words[1]) : 1);
                        Input.SetKey(key, true);
                        GuiDriver.QueueKey(key);
                        m_Held.Add((key, until));
                        m_WaitUntil = until;
                        break;
                    case "axis":
                        string axis = string.Join(" ", words, 0, words.Length - 2).Trim('"');
                        Input.SetAxis(axis, float.Parse(words[words.Length - 2], CultureInfo.InvariantCulture));
                        m_Axes.Add((axis, frame + Frames(words[words.Length - 1])));
                        m_WaitUntil = frame + Frames(words[words.Length - 1]);
                        break;
                    case "click":
                        var inv = CultureInfo.InvariantCulture;
                        if (words.Length == 2 && float.TryParse(words[0], NumberStyles.Float, inv, out float x)
                            && float.TryParse(words[1], NumberStyles.Float, inv, out float y))
                            GuiDriver.QueueClick(new Vector2(x, y));
                        else if (!GuiDriver.ClickText(rest)) Debug.LogWarning($"[input] nothing on screen says '{rest}'");
                        // The mouse button is down for this frame too, for scripts that poll Input.
                        Input.SetMouseButton(0, true);
                        m_MouseUntil = frame + 1;
                        m_WaitUntil = frame + 1;
                        break;
                    case "type":
                        GuiDriver.Type(rest);
                        m_WaitUntil = frame + 1;
                        break;
                    case "screen":
                        GuiDriver.WriteListing(rest);
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    default:
                        Debug.LogWarning($"[input] unknown command '{line}'");
                        break;
                }
            }
        }
    }
}
