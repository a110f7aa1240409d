// Stand-in for the engine's devices and platform: Input (fed by the stand-in player each frame),
// Cursor, Screen, PlayerPrefs (kept in a file), AudioListener, Application and Debug (the console).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        static readonly bool[] s_Mouse = new bool[3], s_MouseDown = new bool[3];

        // ---- fed by the stand-in player ----
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && s_Held.Add(key)) s_Down.Add(key);
            else if (!down) s_Held.Remove(key);
        }
        public static void SetAxis(string name, float value) => s_Axes[name] = value;
        public static void SetMouseButton(int button, bool down)
        {
            if (s_Mouse[button] == down) return;
            s_Mouse[button] = down;
            if (down) s_MouseDown[button] = true;
        }

        // The loop clears the one-frame flags after each frame.
        internal static void EndFrame()
        {
            s_Down.Clear();
            Array.Clear(s_MouseDown);
        }

        // ---- read by the scripts ----
        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButton(int button) => s_Mouse[button];
        public static bool GetMouseButtonDown(int button) => s_MouseDown[button];

        // A set axis, plus the default keys the engine maps to the movement axes.
        public static float GetAxisRaw(string name)
        {
            // An axis name that was never set gives 0 here, while Unity throws an
            // ArgumentException for an axis missing from its input settings.
            s_Axes.TryGetValue(name, out float v);
            switch (name)
            {
                case "Horizontal": v += Keys(KeyCode.D, KeyCode.RightArrow) - Keys(KeyCode.A, KeyCode.LeftArrow); break;
                case "Vertical": v += Keys(KeyCode.W, KeyCode.UpArrow) - Keys(KeyCode.S, KeyCode.DownArrow); break;
            }
            return name == "Horizontal" || name == "Vertical" ? Mathf.Clamp(v, -1f, 1f) : v;
        }
        /// <summary>
        /// Unlike Unity's GetAxis, which eases toward the target using the axis's sensitivity and
        /// gravity, this stub returns the raw value at once.
        /// </summary>
        public static float GetAxis(string name) => GetAxisRaw(name);
        static float Keys(KeyCode a, KeyCode b) => s_Held.Contains(a) || s_Held.Contains(b) ? 1f : 0f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Only stored here; nothing locks or hides a real pointer, as Unity would.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() => $"{width} x {height}";
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1600;
        public static int height { get; private set; } = 900;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// Both are fixed values in this stub, whereas Unity reports the monitor's real current
        /// mode and the modes it supports.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = Math.Max(1, w); height = Math.Max(1, h); fullScreenMode = mode;
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static bool s_Dirty;
        /// <summary>
        /// Kept in a text file under persistentDataPath, not in the platform store Unity uses, such
        /// as the registry on Windows.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.txt");

        // One "key<TAB>value" a line, both escaped.
        static Dictionary<string, string> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var line in File.ReadAllLines(FilePath))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0) s_Values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs couldn't be read: " + e.Message); }
                return s_Values;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static void SetFloat(string key, float value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var s) ? s : defaultValue;
        public static void SetString(string key, string value) => Set(key, value ?? "");
        static void Set(string key, string value) { Values[key] = value; s_Dirty = true; }

        public static void Save()
        {
            if (!s_Dirty) return;
            try
            {
                var lines = new List<string>();
                foreach (var kv in Values) lines.Add(Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value));
                File.WriteAllLines(FilePath, lines);
                s_Dirty = false;
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs couldn't be saved: " + e.Message); }
        }
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? Path.GetTempPath(), ".config");
                string dir = Path.Combine(root, "Cyteren");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static bool isBatchMode =>
            Array.Exists(Environment.GetCommandLineArgs(), a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Only logs the address; Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL (not opened in the stand-in): " + url);
        // OnApplicationQuit runs and the loop ends once the current frame is done.
        public static void Quit() => PlayerLoop.RequestQuit();
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();
        public static void Log(object message) => Write(Console.Out, null, message);
        public static void LogWarning(object message) => Write(Console.Out, "Warning: ", message);
        public static void LogError(object message) => Write(Console.Error, "Error: ", message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Write(Console.Error, "Exception" + (ReferenceEquals(context, null) ? "" : " in " + context.GetType().Name) + ": ", exception);

        static void Write(TextWriter w, string prefix, object message)
        {
            lock (s_Lock) { w.WriteLine(prefix + (message?.ToString() ?? "Null")); w.Flush(); }
        }
    }
}
