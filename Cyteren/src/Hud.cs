/*
 * Draws the player's on-screen overlay each OnGUI pass, and only once networking is listening and
 * a local player exists. A static message slot filled by Announce and a static help toggle flipped
 * by F1 in Update carry state between frames and callers. The identity, day and dock panels are
 * drawn only once the economy is spawned and has a settler for this client. Below them come a
 * centre dot, a fading announcement card and either the controls page or a one-line prompt to open
 * it.
 */
using Cyteren.Core;
using Unity.Netcode;
using UnityEngine;

namespace Cyteren
{
    // A small built-in overlay: who you are, the day and the dock. Plain OnGUI.
    public class Hud : MonoBehaviour
    {
        private static string s_Msg;
        private static float s_MsgUntil;
        private static bool s_Help;

        /// <summary>
        /// Any code can call this without a Hud reference. A newer message replaces the current one
        /// and restarts its four seconds.
        /// </summary>
        public static void Announce(string msg)
        {
            s_Msg = msg;
            s_MsgUntil = Time.time + 4f;
            Debug.Log("[SB] " + msg);
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1))
            {
                s_Help = !s_Help;
            }
        }

        private void OnGUI()
        {
            if (Boot.NoHud)
            {
                return;
            }
            UiKit.ApplySkin();
            NetworkManager net = NetworkManager.Singleton;
            PlayerMotor local = PlayerMotor.Local;
            // Without a listening network manager and a local player there is no one to describe,
            // so nothing is drawn, not even a pending announcement.
            if (net == null || !net.IsListening || local == null)
            {
                return;
            }

            Economy eco = Economy.Instance;
            // When the economy is missing or not yet spawned, me stays null and the three status
            // panels below are skipped.
            SettlerView me = eco != null && eco.IsSpawned ? eco.Me : null;
            bool human = local.Input is HumanInput;

            // A small dot at the centre of the screen, in first person with no panel open.
            if (!ViewCamera.ThirdPerson && human && !Interactor.PanelOpen)
            {
                float cx = Screen.width / 2f;
                float cy = Screen.height / 2f;
                // A dark 6-pixel disc sits behind a 4-pixel cream one, so the dot reads on both
                // light and dark backgrounds.
                GUI.DrawTexture(new Rect(cx - 3, cy - 3, 6, 6), UiKit.White, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.45f), 0f, 3f);
                GUI.DrawTexture(new Rect(cx - 2, cy - 2, 4, 4), UiKit.White, ScaleMode.StretchToFill, true, 0f, UiKit.Cream, 0f, 2f);
            }

            if (me != null)
            {
                WhoAmI(eco, me);
                DayWidget(eco);
                DockWidget(eco);
            }

            if (s_Msg != null && Time.time < s_MsgUntil)
            {
                GUIStyle st = UiKit.Text(16, TextAnchor.MiddleCenter, true, UiKit.HasArt ? UiKit.Ink : UiKit.Cream);
                Vector2 size = st.CalcSize(new GUIContent(s_Msg));
                // The card is the text width plus 56 pixels of padding, capped at 640.
                float w = Mathf.Min(640f, size.x + 56f);
                var r = new Rect(Mathf.Round(Screen.width / 2f - w / 2f), 100f, Mathf.Round(w), 42f);
                // Fades out over the last half second. At 0.25 s remaining, alpha is 0.25 / 0.5 =
                // 0.5.
                float a = Mathf.Clamp01((s_MsgUntil - Time.time) / 0.5f);
                // The colour is saved and restored after the card so the fade does not tint
                // anything drawn later this pass.
                Color keep = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, a);
                UiKit.Card(r, 0.5f);
                GUI.Label(new Rect(r.x, r.y - 1f, r.width, r.height), s_Msg, st);
                GUI.color = keep;
            }

            if (s_Help)
            {
                Help();
            }
            else if (human)
            {
                // The help prompt: "F1 controls".
                float x = 14f, ky = Screen.height - 34;
                // The key cap's returned width plus a 6-pixel gap gives the label its x offset.
                float w = UiKit.Key(x, ky, "F1", 22f) + 6f;
                UiKit.Shadowed(new Rect(x + w, ky, 200f, 22f),
                               "controls", UiKit.Text(12, TextAnchor.MiddleLeft, false, UiKit.Dim));
            }
        }

        private static void WhoAmI(Economy eco, SettlerView v)
        {
            GameData data = Economy.Data;
            // A trade missing from TradeOrder gives IndexOf -1, which is clamped to 0. The modulo
            // then wraps larger indices around the colour table.
            int idx = Mathf.Max(0, data.TradeOrder.IndexOf(v.Trade));
            Color c = Shell.TradeColors[idx % Shell.TradeColors.Length];

            var panel = new Rect(44f, 16f, 236f, 58f);
            UiKit.Panel(panel);
            UiKit.Badge(new Rect(10f, 8f, 74f, 74f), idx, v.Trade);
            GUIStyle nameStyle = UiKit.Text(17, TextAnchor.MiddleLeft, true);
            UiKit.Shadowed(new Rect(panel.x + 48f, panel.y + 6f, 180f, 24f),
                           string.Format("{0} <size=12><color=#ffffff80>#{1}</color></size>", v.Trade, v.ClientId), nameStyle);
            GUI.DrawTexture(new Rect(panel.x + 48f, panel.y + 30f, 64f, 2f),
                UiKit.White, ScaleMode.StretchToFill, true, 0f, Color.Lerp(c, Color.white, 0.25f), 0f, 1f);

            string line = string.Format("<color=#f5c466>★ {0}</color> favour", v.Favour);
            // Seconds left on the fed buff, clamped at zero, so an expired buff drops the extra
            // text rather than showing a negative count.
            float buff = Mathf.Max(0f, (float)(v.BuffUntil - eco.Now));
            if (buff > 0f)
            {
                line += string.Format("   <color=#ffb070>fed {0:0}s</color>", buff);
            }
            UiKit.Shadowed(new Rect(panel.x + 48f, panel.y + 33f, 184f, 20f),
                line, UiKit.Text(13, TextAnchor.MiddleLeft));
        }

        // The day: its name and part, the time left, and a bar with a knob for how far it has run,
        // its last stretch tinted for the evening.
        private static void DayWidget(Economy eco)
        {
            float f = DayNight.DayFraction();
            float w = 320f;
            var panel = new Rect(Screen.width / 2 - w / 2f, 12f, w, 78f);
            UiKit.Panel(panel);

            string title = string.Format("Day {0} · {1}", eco.Day, DayNight.Part(f));
            // The same rect is used twice, once left-aligned for the title and once right-aligned
            // for the time. With 135 seconds left, the time reads 2:15.
            float left = Mathf.Max(0f, (float)(eco.DayStartedAt + Economy.DayLength - eco.Now));
            UiKit.Shadowed(new Rect(panel.x + 16f, panel.y + 8f, w - 32f, 22f), title, UiKit.Text(16, TextAnchor.MiddleLeft, true));
            UiKit.Shadowed(new Rect(panel.x + 16f, panel.y + 8f, w - 32f, 22f),
                string.Format("{0}:{1:00} left", Mathf.FloorToInt(left / 60f), Mathf.FloorToInt(left % 60f)),
                UiKit.Text(13, TextAnchor.MiddleRight, false, UiKit.Dim));

            var bar = new Rect(panel.x + 16f, panel.y + 35f, w - 32f, 12f);
            UiKit.Bar(bar, 0f, null, null);
            // The bar is drawn empty, then full over its first 88 percent. With art present, the
            // last 12 percent is tinted blue to mark the evening stretch.
            UiKit.Bar(new Rect(bar.x, bar.y, bar.width * 0.88f, bar.height), 1f, null, null);
            Color keep = GUI.color;
            GUI.color = keep * new Color(0.45f, 0.55f, 0.95f, 1f);
            if (UiKit.HasArt)
            {
                UiKit.Sliced("fill_white", new Rect(bar.x + bar.width * 0.88f - 6f, bar.y, bar.width * 0.12f + 6f, bar.height), 1f);
            }
            GUI.color = keep;

            Texture2D knob = UiArt.Tex("knob");
            // The 18-pixel knob is shifted by half its width so its centre sits at fraction f
            // along the bar.
            var at = new Rect(bar.x + bar.width * f - 9f, bar.y - 3f, 18f, 18f);
            if (knob != null)
            {
                GUI.DrawTexture(at, knob, ScaleMode.StretchToFill, true);
            }
            else
            {
                GUI.DrawTexture(new Rect(bar.x + bar.width * f - 3f, bar.y - 3f, 6f, 18f), UiKit.White, ScaleMode.StretchToFill, true, 0f, UiKit.Cream, 0f, 3f);
            }

            string ev = string.IsNullOrEmpty(eco.EventName) ? "A quiet day" : eco.EventName;
            // A finished dock overrides the event name.
            if (eco.ProjectComplete)
            {
                ev = "The dock is finished!";
            }
            UiKit.Shadowed(new Rect(panel.x + 12f, panel.y + 50f, w - 24f, 22f), ev,
                UiKit.Text(14, TextAnchor.MiddleCenter, false, UiKit.Gold));
        }

        private static void DockWidget(Economy eco)
        {
            // An empty stage list draws no dock panel at all.
            if (eco.Stages.Count == 0)
            {
                return;
            }
            int done = 0, filled = 0, need = 0;
            string nextName = null;
            foreach (StageView sv in eco.Stages)
            {
                if (sv.Complete)
                {
                    done++;
                }
                else if (nextName == null)
                {
                    // Only the first incomplete stage, in list order, is named as next.
                    nextName = sv.Name;
                }
                foreach (PartProgress p in sv.Parts)
                {
                    // Each part's delivery is capped at its need, so extra on one part cannot fill
                    // another's share. For example, 12 delivered of 10 counts as 10.
                    filled += Mathf.Min(p.Delivered, p.Need);
                    need += p.Need;
                }
            }
            var panel = new Rect(Screen.width - 244, 16f, 228f, 70f);
            UiKit.Panel(panel);
            UiKit.Shadowed(new Rect(panel.x + 16f, panel.y + 8f, 196f, 22f), "Landing dock", UiKit.Text(15, TextAnchor.MiddleLeft, true));
            UiKit.Shadowed(new Rect(panel.x + 16f, panel.y + 8f, 196f, 22f), $"{done}/{eco.Stages.Count}", UiKit.Text(13, TextAnchor.MiddleRight, false, UiKit.Dim));
            // When no part needs anything, the fill is 0 rather than a division by zero.
            UiKit.Bar(new Rect(panel.x + 16f, panel.y + 33f, 196f, 12f), need > 0 ? (float)filled / need : 0f, null, "fill_moss");
            UiKit.Shadowed(new Rect(panel.x + 16f, panel.y + 47f, 196f, 18f),
                eco.ProjectComplete ? "Finished!" : "Next: " + nextName, UiKit.Text(12, TextAnchor.MiddleLeft, false, UiKit.Dim));
        }

        // The one-page controls list, toggled with F1.
        private static void Help()
        {
            (string, string)[] rows =
            {
                ("WASD", "move"), ("Shift", "run"), ("Space", "jump"), ("Mouse", "look"), ("E", "use / hold to work"),
                ("Wheel", "choose at a bench"), ("1-6", "hotbar: tool, Tools, Meals"), ("Tab", "pockets: everything you carry"), ("G", "give (opens a list, or your held Tool)"),
                ("F", "eat a meal"), ("T", "use or give a tool"), ("Q", "wave"),
                ("V", "camera"), ("Esc", "pause menu"), ("F1", "close this")
            };
            // The height grows by 26 pixels per row. The 15 rows here give 40 + 390 = 430 pixels,
            // and the panel is anchored 14 pixels above the bottom-left corner.
            float w = 330f, h = 40 + rows.Length * 26;
            var panel = new Rect(14f, Screen.height - h - 14f, w, h);
            UiKit.Panel(panel);
            UiKit.Shadowed(new Rect(panel.x + 14f, panel.y + 8f, w, 22f),
                "Controls", UiKit.Text(15, TextAnchor.MiddleLeft, true));
            float by = panel.y + 36f;
            foreach ((string key, string what) in rows)
            {
                UiKit.Key(panel.x + 14f, by, key, 22f);
                UiKit.Shadowed(new Rect(panel.x + 92f, by, w - 100f, 22f), what, UiKit.Text(13, TextAnchor.MiddleLeft));
                by += 26f;
            }
        }
    }
}
