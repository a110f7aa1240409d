using System.Collections.Generic;
using UnityEngine;

namespace Cyteren
{
    /// <summary>
    /// Game skin. When the art is imported (Tools > Cyteren > Import UI Art)
    /// the skin is the plank/brass/ink UI from the design sheet — 9-sliced so
    /// every corner stays. Without it, the same calls fall back to hand-drawn
    /// panels, so the game is playable the second the script compiles.
    /// </summary>
    public static class UiKit
    {
        public static readonly Color PanelCol = new Color(0.08f, 0.07f, 0.06f, 0.72f);
        public static readonly Color SlotCol = new Color(0.12f, 0.10f, 0.08f, 0.78f);
        public static readonly Color Gold = new Color(0.96f, 0.77f, 0.40f);
        public static readonly Color Cream = new Color(0.98f, 0.94f, 0.86f);
        public static readonly Color Dim = new Color(0.98f, 0.94f, 0.86f, 0.62f);
        public static readonly Color Ink = new Color(0.29f, 0.18f, 0.10f);
        public static readonly Color InkDim = new Color(0.29f, 0.18f, 0.10f, 0.66f);
        public static readonly Color Orange = new Color(0.89f, 0.59f, 0.29f);
        public static readonly Color Moss = new Color(0.37f, 0.54f, 0.21f);

        /// <summary>Border (px) per texture name — mirrors Tools/UiArtBuilder.</summary>
        static readonly Dictionary<string, int> s_Border = new Dictionary<string, int>
        {
            { "panel", 14 }, { "card", 36 }, { "button", 30 }, { "button_hover", 30 },
            { "button_down", 30 }, { "button_quiet", 30 }, { "button_quiet_hover", 30 },
            { "slot", 18 }, { "slot_sel", 18 }, { "key", 10 },
            { "btn_sm", 12 }, { "btn_sm_hover", 12 }, { "btn_sm_down", 12 }, { "btn_sm_on", 12 }, { "btn_sm_off", 12 },
            { "field_sm", 10 }, { "field", 18 }, { "scroll_track", 6 }, { "scroll_thumb", 6 },
            { "track", 6 }, { "fill", 6 }, { "fill_moss", 6 }, { "fill_white", 6 }, { "knob", 0 }, { "badge", 0 },
        };
        static Texture2D s_Panel, s_Slot, s_SlotSel, s_Key;
        static Texture2D s_White;

        /// <summary>
        /// Art counts as present only when the instance exists and the panel texture resolves.
        /// </summary>
        public static bool HasArt => UiArt.Instance != null && UiArt.Tex("panel") != null;

        public static Texture2D White => s_White ?? (s_White = Solid(Color.white));

        /// <summary>A soft vertical wash: dark toward the bottom. For readable
        /// text over the sky, which never reads the same way twice.</summary>
        static Texture2D s_Shade;
        public static Texture2D Shade
        {
            get
            {
                if (s_Shade != null) return s_Shade;
                s_Shade = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++) // y = 0 is the bottom row
                {
                    // k goes from 1 at the bottom to 0 at the top. Alpha k² × 0.6 gives 0.6 at y 0
                    // and about 0.14 at y 32.
                    float k = 1f - y / 63f;
                    s_Shade.SetPixel(0, y, new Color(0.08f, 0.06f, 0.05f, k * k * 0.6f));
                }
                s_Shade.Apply();
                return s_Shade;
            }
        }

        /// <summary>The horizontal twin of Shade: dark at the left, where the
        /// logotype sits, clear on the right where the sky is all there is.</summary>
        static Texture2D s_Side;
        public static Texture2D Side
        {
            get
            {
                if (s_Side != null) return s_Side;
                s_Side = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int x = 0; x < 64; x++)
                {
                    float k = 1f - x / 63f;
                    // SmoothStep eases the fade, from alpha 0.6 at x 0 down to 0 at x 63.
                    s_Side.SetPixel(x, 0, new Color(0.08f, 0.07f, 0.04f, Mathf.SmoothStep(0f, 1f, k) * 0.6f));
                }
                s_Side.Apply();
                return s_Side;
            }
        }

        /// <summary>One rounded rect, one texture. The 9-slice works on whatever
        /// is there, so every panel shape costs a few pixels of VRAM, not a file.
        /// The border is anti-aliased at the corners and runs along every edge.</summary>
        static Texture2D Rounded(int size, int r, Color fill, Color border, int borderPx)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx is how far x lies past the nearest corner-circle centre, and it is zero
                    // along the straight edges. At size 32 and r 9 the centres sit at x 9 and x
                    // 22.
                    float dx = Mathf.Max(0, Mathf.Max(r - x, x - (size - 1 - r)));
                    float dy = Mathf.Max(0, Mathf.Max(r - y, y - (size - 1 - r)));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);       // distance from the corner centre
                    // Where d equals r, alpha is 0.5, so the edge fades over about one pixel.
                    // Inside the straight runs d is 0, so alpha is 1.
                    float a = Mathf.Clamp01(r - d + 0.5f);        // anti-aliased outer edge
                    // A pixel is border when it lies in the curved band at a corner or within
                    // borderPx of any edge.
                    bool onBorder = borderPx > 0
                                  && (d > r - borderPx - 0.5f || x < borderPx
                                      || y < borderPx || x >= size - borderPx || y >= size - borderPx);
                    Color c = onBorder ? border : fill;
                    px[y * size + x] = new Color(c.r, c.g, c.b, c.a * a);
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        static Texture2D Solid(Color c)
        { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t; }

        // Fallback panels, generated once and reused by every overlay. Only used
        // when the art asset is absent; the full UI is the plank/brass set.
        public static Texture2D PanelTex => UiArt.Tex("panel")
            ?? s_Panel ?? (s_Panel = Rounded(32, 9, PanelCol, new Color(1f, 0.92f, 0.75f, 0.16f), 1));
        public static Texture2D SlotTex => UiArt.Tex("slot")
            ?? s_Slot ?? (s_Slot = Rounded(32, 6, SlotCol, new Color(0.83f, 0.66f, 0.30f, 0.55f), 2));
        public static Texture2D SlotSelTex => UiArt.Tex("slot_sel")
            ?? s_SlotSel ?? (s_SlotSel = Rounded(32, 6, new Color(0.20f, 0.16f, 0.10f, 0.85f), Gold, 3));
        public static Texture2D KeyTex => UiArt.Tex("key")
            ?? s_Key ?? (s_Key = Rounded(24, 5, new Color(0.95f, 0.90f, 0.80f, 0.95f), new Color(0.40f, 0.33f, 0.24f, 1f), 1));

        /// <summary>
        /// An unknown name gives 0, which Sliced draws as a plain stretch.
        /// </summary>
        static int BorderOf(string name) => s_Border.TryGetValue(name, out int b) ? b : 0;
        static RectOffset Off(int b) => new RectOffset(b, b, b, b);

        /// <summary>
        /// This is null without UiArt, and Text then falls back to FontStyle.Bold.
        /// </summary>
        public static Font Font(bool bold) => UiArt.Instance == null ? null : (bold ? UiArt.Instance.Bold : UiArt.Instance.Regular);

        /// <summary>The GUIStyle.none substitute: text, buttons, fields, slots
        /// and scrollbars all read as this world with no per-call work. Applied
        /// once per frame by Shell.</summary>
        static GUISkin s_Skin;
        public static void ApplySkin()
        {
            // Reapply only when the engine hands back a fresh skin.
            if (s_Skin == GUI.skin && s_Skin != null) return;
            var skin = GUI.skin;
            // These are the skin's own styles, so the changes apply in place to every GUI.Box.
            var boxS = skin.box;
            boxS.normal.background = PanelTex;
            // 14 matches the imported panel's border. 11 fits the 32 px fallback texture, which
            // has radius 9.
            boxS.border = HasArt ? Off(14) : Off(11);
            boxS.normal.textColor = Cream;
            boxS.padding = HasArt ? new RectOffset(16, 16, 12, 12) : new RectOffset(10, 10, 8, 8);
            skin.label.normal.textColor = Cream;

            if (HasArt)
            {
                skin.font = Font(false);
                skin.label.font = Font(false);
                var b = skin.button;
                b.font = Font(true);
                b.fontSize = 13;
                b.border = Off(12);
                b.padding = new RectOffset(12, 12, 6, 7);
                b.margin = new RectOffset(3, 3, 3, 3);
                b.normal.background = UiArt.Tex("btn_sm");
                b.hover.background = b.focused.background = UiArt.Tex("btn_sm_hover");
                b.active.background = UiArt.Tex("btn_sm_down");
                b.onNormal.background = b.onHover.background = b.onFocused.background = b.onActive.background = UiArt.Tex("btn_sm_on");
                foreach (var s in new[] { b.normal, b.hover, b.active, b.focused }) s.textColor = Ink;
                foreach (var s in new[] { b.onNormal, b.onHover, b.onActive, b.onFocused }) s.textColor = Cream;

                var f = skin.textField;
                f.font = Font(false);
                f.fontSize = 14;
                f.border = Off(10);
                f.padding = new RectOffset(9, 9, 5, 5);
                f.normal.background = f.hover.background = f.focused.background = f.active.background = UiArt.Tex("field_sm");
                f.normal.textColor = f.hover.textColor = f.focused.textColor = f.active.textColor = Ink;
                skin.settings.cursorColor = Ink;
                // Clay orange (the marble), translucent so it stays legible over
                // a cream field.
                skin.settings.selectionColor = new Color(0.89f, 0.59f, 0.29f, 0.45f);

                var sb = skin.verticalScrollbar;
                sb.normal.background = UiArt.Tex("scroll_track");
                sb.border = Off(6);
                sb.fixedWidth = 12;
                sb.margin = new RectOffset(4, 0, 2, 2);
                var sbT = skin.verticalScrollbarThumb;
                sbT.normal.background = UiArt.Tex("scroll_thumb");
                sbT.border = Off(6);
                sbT.fixedWidth = 12;
                skin.horizontalScrollbar.normal.background = UiArt.Tex("scroll_track");
                skin.horizontalScrollbarThumb.normal.background = UiArt.Tex("scroll_thumb");
            }
            s_Skin = skin;
        }

        public static Color C(string hex) { ColorUtility.TryParseHtmlString(hex, out var c); return c; }

        static readonly Dictionary<string, Color> s_ItemCol = new Dictionary<string, Color>
        {
            { "Log", C("#8a5a33") }, { "Ore", C("#8c8f98") }, { "Fiber", C("#9bbf5a") },
            { "Fish", C("#5fa3c7") }, { "Plank", C("#d4a36a") }, { "Nails", C("#b8bcc6") },
            { "Rope", C("#d8c08a") }, { "Meal", C("#e08a4f") }, { "Beam", C("#a8743f") },
            { "Bracket", C("#6f7480") }, { "Railing", C("#c49a64") }, { "Cable", C("#b59a6a") },
            { "Banner", C("#c0566b") }, { "Lunch", C("#e7a35f") }, { "Feast", C("#f0c060") },
            { "Tool", C("#ffd36b") },
        };
        /// <summary>
        /// A null or unknown item gives a neutral grey.
        /// </summary>
        public static Color ItemColor(string item) => item != null && s_ItemCol.TryGetValue(item, out var c) ? c : new Color(0.7f, 0.7f, 0.7f);

        public static GUIStyle Text(int size, TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false, Color? color = null)
        {
            var f = Font(bold);
            // Each call returns a fresh copy, so callers can change it without touching the skin's
            // label.
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = anchor,
                richText = true,
                wordWrap = false,
                fontStyle = bold && f == null ? FontStyle.Bold : FontStyle.Normal,
                normal = { textColor = color ?? Cream },
                font = f,
            };
        }

        /// <summary>Black is never right in this palette: a soft shadow gives
        /// text weight over water, sky and planks alike. The rect is snapped to
        /// whole pixels first, so centred and right-aligned text never loses an
        /// edge to the clip rect.
        /// </summary>
        public static void Shadowed(Rect r, string text, GUIStyle s)
        {
            var clip = s.clipping;
            r = Snap(r, text, s, out var anchor);
            // Rounded wider, so the word can't end up clipped by its own mesh.
            // Text style only: the alignment is restored below.
            if (s.alignment != anchor) s.clipping = TextClipping.Overflow;
            // The shadow's alpha follows the text's alpha, so faded text gets a faded shadow.
            var c = s.normal.textColor;
            s.normal.textColor = new Color(0.08f, 0.06f, 0.03f, 0.5f * c.a);
            // The shadow is drawn first, 1 px down and right, so the real text lands on top of it.
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, s);
            s.normal.textColor = c;
            GUI.Label(r, text, s);
            // Snap and the clipping change both altered the caller's style, so both are put back
            // here.
            s.alignment = anchor;
            s.clipping = clip;
        }

        /// <summary>Snaps a text rect to whole pixels. For single-line centred or
        /// right-aligned text the rect is narrowed to the measured text width,
        /// placed on a whole pixel, and the style switched to left alignment so
        /// the glyphs land exactly there. The original anchor is handed back.</summary>
        public static Rect Snap(Rect r, string text, GUIStyle s, out TextAnchor anchor0)
        {
            anchor0 = s.alignment;
            // Rounding comes first so that every edge derived from the rect is integral.
            r = new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));
            // 0=Left 1=Center 2=Right, independent of the vertical axis.
            int h = (int)s.alignment % 3,
                v = (int)s.alignment / 3;
            // Wrapped text or an embedded newline: the widest line is ambiguous,
            // so those keep their own alignment.
            if (h != 0 && !s.wordWrap && text.IndexOf('\n') < 0)
            {
                // Ceil keeps the width whole, so with the rect already rounded, the left edge
                // worked out below is also a whole pixel.
                float w = Mathf.Ceil(s.CalcSize(new GUIContent(text)).x);
                // Centred text starts at the floor of the spare width's half, and right-aligned
                // text ends at the rounded right edge. For example, with x 100, width 80 and text
                // 33 px wide, centred text starts at 100 + floor(23.5) = 123, and right-aligned
                // text starts at 180 - 33 = 147.
                float left = h == 1 ? r.x + Mathf.Floor((r.width - w) / 2f) : r.xMax - w;
                // The spare pixels keep a final subpixel advance from clipping.
                r = new Rect(left, r.y, w + 4, r.height);
                // The style itself is changed here. The caller gets the old anchor through anchor0
                // and must put it back.
                s.alignment = (TextAnchor)(v * 3); // keep only the vertical axis
            }
            return r;
        }

        /// <summary>A 9-sliced image. When the rect is too small to hold both
        /// borders, the whole slice is drawn shrunk so the corners keep their
        /// shape instead of overlapping.</summary>
        public static void Sliced(Texture2D t, int border, Rect r, float scale = 1f)
        {
            // Only Repaint draws. Layout and input events cost nothing here.
            if (t == null || Event.current.type != EventType.Repaint) return;
            // The style is cached per texture, so the border passed the first time a texture is
            // drawn is the one used for it afterwards.
            if (!s_Sliced.TryGetValue(t, out var s))
                s_Sliced[t] = s = new GUIStyle { normal = { background = t }, border = Off(border) };
            float want = scale;
            // The scale is capped so both borders fit in the shorter side. A 36 px border in a
            // rect 50 px high gives 50 / 72 ≈ 0.69, so the corners are drawn at 69%.
            if (border > 0) want = Mathf.Min(want, Mathf.Min(r.width, r.height) / (2f * border));

            // No border at all: a plain stretch, there is nothing to protect.
            if (border == 0)
            { GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true); return; }

            // The tolerance sends scale-1 calls with float noise down the plain path, which skips
            // the matrix.
            if (want >= 0.999f) { s.Draw(r, false, false, false, false); return; }
            // Scaling the rect alone would cut the GUI clip by the same factor;
            // shrink it inside an extended matrix instead (scale nests multiply).
            var m = GUI.matrix;
            GUI.matrix = m * Matrix4x4.TRS(new Vector3(r.x, r.y, 0), Quaternion.identity, new Vector3(want, want, 1));
            // The rect is divided by the scale so it covers r exactly once the matrix applies: 50
            // / 0.69 ≈ 72, and 72 × 0.69 ≈ 50.
            s.Draw(new Rect(0, 0, r.width / want, r.height / want), false, false, false, false);
            GUI.matrix = m;
        }
        static readonly Dictionary<Texture2D, GUIStyle> s_Sliced = new Dictionary<Texture2D, GUIStyle>();

        public static void Sliced(string name, Rect r, float scale = 1f)
            => Sliced(UiArt.Tex(name), BorderOf(name), r, scale);

        /// <summary>A panel of whatever this session uses, 1:1: the 14-px border
        /// is already the source's.</summary>
        public static void Panel(Rect r)
        {
            if (HasArt) Sliced("panel", r);
            else Sliced(PanelTex, 11, r);
        }

        /// <summary>A floating card: bigger source and bigger rounding than a
        /// panel; a plain panel without the art.</summary>
        public static void Card(Rect r, float scale = 1f)
        {
            if (HasArt) Sliced("card", r, scale);
            else Panel(r);
        }

        /// <summary>A capsule progress bar: the fill never gets narrower than
        /// its height, so it stays rounded even when nearly empty.</summary>
        public static void Bar(Rect r, float f, Color? col = null, string fill = null)
        {
            if (!HasArt)
            {
                GUI.DrawTexture(r, White, ScaleMode.StretchToFill, true, 0, new Color(0, 0, 0, 0.45f), 0, r.height / 2);
                // The fill is never narrower than its height. At width 200, height 10 and f 0.02,
                // the fill is max(10, 4) = 10.
                if (f > 0.001f) GUI.DrawTexture(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * Mathf.Clamp01(f)), r.height),
                    White, ScaleMode.StretchToFill, true, 0, col ?? Gold, 0, r.height / 2);
                return;
            }
            Sliced("track", r);
            if (f <= 0.001f) return;
            var fr = new Rect(r.x, r.y, Mathf.Max(r.height, r.width * Mathf.Clamp01(f)), r.height);
            var tint = GUI.color;
            // The tint multiplies the current GUI.color and is restored after the draw.
            if (col != null) GUI.color = tint * col.Value; // re-used white, no new texture
            // An explicit colour always means the white piece.
            Sliced(col == null ? fill ?? "fill" : "fill_white", fr);
            GUI.color = tint;
        }

        /// <summary>A little keycap: Q or D, Tab. Returns the width used.</summary>
        public static float Key(float x, float y, string key, float h = 22)
        {
            var style = Text(13, TextAnchor.MiddleCenter, true, Ink);
            // The width is at least the height, so a single letter gets a square cap. Otherwise
            // the width is the text plus 6 px on each side.
            float w = Mathf.Max(h, style.CalcSize(new GUIContent(key)).x + 12);
            var r = new Rect(x, y, w, h);
            // The keycap art is drawn 2 px larger on every side than the label rect.
            if (HasArt)
            {
                Sliced("key", new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4));
            }
            else
            {
                Sliced(KeyTex, 7, r);
            }
            // One pixel up, to sit centred on the cap.
            GUI.Label(new Rect(r.x, r.y - 1, r.width, r.height), key, style);
            return w;
        }

        public static void Badge(Rect r, int trade, string tradeName)
        {
            var art = UiArt.Badge(trade);
            if (art != null) { GUI.DrawTexture(r, art, ScaleMode.ScaleToFit, true); return; }
            // Negative trades map to the first colour, and larger ones wrap. For example, trade 7
            // with 5 colours uses index 2.
            var c = Shell.TradeColors[Mathf.Max(0, trade) % Shell.TradeColors.Length];
            // A radius of half the width makes a circle when the rect is square.
            GUI.DrawTexture(r, White, ScaleMode.StretchToFill, true, 0, c, 0, r.width / 2);
            // An empty name shows "?"; otherwise only the first letter is shown.
            GUI.Label(r, string.IsNullOrEmpty(tradeName) ? "?" : tradeName.Substring(0, 1),
                Text((int)(r.height * .5f), TextAnchor.MiddleCenter, true, new Color(.15f, .12f, .1f)));
        }

        /// <summary>A skin button: one of the two action buttons the design funnels
        /// everything through, or the three small variants the sheet defines
        /// (plain, active tab, and off-state for a toggle).
        /// Returns true when clicked, like GUI.Button.</summary>
        public enum ButtonKind { Main, Quiet, Small, SmallOn, SmallOff }
        public static bool Button(Rect r, string text, ButtonKind kind = ButtonKind.Main, int size = 0, bool enabled = true)
        {
            var e = Event.current;
            bool hover = enabled && r.Contains(e.mousePosition);
            // Press reads the polled mouse state, not the event. It only changes the art and the 1
            // px nudge.
            bool press = hover && Input.GetMouseButton(0);
            // This depends on the enum order: Small, SmallOn and SmallOff must stay after Main and
            // Quiet.
            bool small = (int)kind >= (int)ButtonKind.Small;
            // A size of 0 means the default for the kind: 14 for small buttons, 20 for the others.
            if (size == 0) size = small ? 14 : 20;

            string tex;
            if (HasArt)
            {
                switch (kind)
                {
                    case ButtonKind.Main: tex = press ? "button_down" : hover ? "button_hover" : "button"; break;
                    case ButtonKind.Quiet: tex = hover ? "button_quiet_hover" : "button_quiet"; break;
                    // The active tab is a solid fill with no hover or press state.
                    case ButtonKind.SmallOn: tex = "btn_sm_on"; break;
                    case ButtonKind.SmallOff: tex = hover ? "btn_sm_hover" : "btn_sm_off"; break;
                    default: tex = press ? "btn_sm_down" : hover ? "btn_sm_hover" : "btn_sm"; break;
                }
                var prev = GUI.color;
                // A disabled button draws its art at half alpha, and the previous tint is restored
                // right after.
                if (!enabled) GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * .5f);
                Sliced(tex, r);
                GUI.color = prev;
            }
            else GUI.Box(r, GUIContent.none);

            Color col = kind == ButtonKind.Quiet || kind == ButtonKind.SmallOn ? Cream : kind == ButtonKind.SmallOff ? (hover ? Ink : Dim) : Ink;
            if (!enabled) col.a *= .55f;
            var st = Text(size, TextAnchor.MiddleCenter, true, col);
            st.wordWrap = false;
            float nudge = press ? 1 : 0; // the click: 1 px down
            // The label sits 1 or 2 px high so it centres on the art, and a press drops it by 1.
            GUI.Label(new Rect(r.x, r.y - (small ? 1 : 2) + nudge, r.width, r.height), text, st);
            // An invisible button handles the click, so the art drawn above sets the look. A
            // disabled button never reaches it, so it never reports a click.
            return enabled && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>A sky-world text field. The caller calls ApplySkin first, which
        /// is where the shared re-skin belongs; no second full GUI.skin copy here.</summary>
        public static string Field(Rect r, string value, int size = 18)
        {
            var s = new GUIStyle(GUI.skin.textField) { fontSize = size, alignment = TextAnchor.MiddleLeft, font = Font(false) };
            if (HasArt)
                s.normal.background = s.hover.background = s.focused.background = s.active.background = UiArt.Tex("field");
            // 18 matches the "field" entry in the border table.
            if (HasArt) { s.border = Off(18); s.padding = new RectOffset(14, 14, 4, 4); }
            return GUI.TextField(r, value, s);
        }

        /// <summary>A slider on one row: the capsule track fills from the left up
        /// to the knob's centre. Click or drag anywhere on it. Returns the new
        /// value between min and max, like GUI.HorizontalSlider.</summary>
        public static float Slider(Rect r, float v, float min, float max)
        {
            // An id is taken on every event so this control's id stays the same across layout,
            // input and repaint.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            // Click and drag only; no step buttons.
            float knob = r.height + 8;
            // This maps the pointer so the knob's centre follows it. Max(1) keeps the divisor
            // positive when the rect is no wider than the knob.
            float At(Vector2 p) => Mathf.Lerp(min, max, Mathf.Clamp01((p.x - r.x - knob / 2) / Mathf.Max(1f, r.width - knob)));
            // The hit area reaches 8 px above and below the track, so the whole knob overhang is
            // clickable.
            var hit = new Rect(r.x, r.y - 8, r.width, r.height + 16);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // Taking hotControl keeps the drag with this slider even after the pointer
                    // leaves the hit area.
                    if (hit.Contains(e.mousePosition) && e.button == 0) { GUIUtility.hotControl = id; v = At(e.mousePosition); GUI.changed = true; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { v = At(e.mousePosition); GUI.changed = true; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    // InverseLerp clamps, so a value outside min..max draws the knob at the
                    // nearest end.
                    float f = Mathf.InverseLerp(min, max, v);
                    // Left edge of the knob; it travels the track minus its own width.
                    float kx = r.x + f * (r.width - knob);
                    // The fill runs to the knob's centre. With width 200, height 10 and knob 18, f
                    // 0.5 gives kx 91, centre 100 and fill 0.5. At f 0 the fill is still 9/200.
                    Bar(r, (kx + knob / 2 - r.x) / r.width);
                    var knobR = new Rect(kx, r.y + r.height / 2 - knob / 2, knob, knob);
                    if (HasArt) GUI.DrawTexture(knobR, UiArt.Tex("knob"), ScaleMode.StretchToFill, true);
                    else GUI.DrawTexture(knobR, White, ScaleMode.StretchToFill, true, 0, Cream, 0, knob / 2);
                    break;
            }
            return v;
        }
        #region HUD

        public static void Slot(Rect r, string item, int count, bool selected, string keyLabel = null, string corner = null, string label = null)
        {
            if (HasArt) Sliced(selected ? "slot_sel" : "slot", r);
            else Sliced(selected ? SlotSelTex : SlotTex, 9, r);
            if (item != null)
            {
                // The icon area is inset 9 px at the top and sides and 17 px at the bottom, which
                // leaves room for the name strip.
                var ir = new Rect(r.x + 9, r.y + 9, r.width - 18, r.height - 26);
                var col = ItemColor(item);
                var icon = ItemArt.Icon(item);
                if (icon != null)
                {
                    GUI.DrawTexture(ir, White, ScaleMode.StretchToFill, true, 0, new Color(col.r, col.g, col.b, 0.2f), 0, 6);
                    GUI.DrawTexture(new Rect(ir.x - 3, ir.y - 5, ir.width + 6, ir.height + 8), icon, ScaleMode.ScaleToFit, true);
                }
                else
                {
                    GUI.DrawTexture(ir, White, ScaleMode.StretchToFill, true, 0, col, 0, 5);
                    GUI.DrawTexture(new Rect(ir.x, ir.y, ir.width, ir.height * .42f), White, ScaleMode.StretchToFill, true, 0, new Color(1, 1, 1, .18f), 0, 5);
                    var initials = Text(15, TextAnchor.MiddleCenter, true, Color.Lerp(col, Color.black, .65f));
                    // With no icon, the first two letters of the item stand in for it.
                    GUI.Label(ir, item.Length > 2 ? item.Substring(0, 2) : item, initials);
                }
                Shadowed(new Rect(r.x, r.yMax - 20, r.width, 16), label ?? item, Text(10, TextAnchor.MiddleCenter, color: selected ? Cream : Dim));
                // The count shows only for stacks of more than one.
                if (count > 1) Shadowed(new Rect(r.x, r.yMax - 37, r.width - 8, 16), count.ToString(), Text(14, TextAnchor.LowerRight, true));
            }
            if (keyLabel != null) Shadowed(new Rect(r.x + 7, r.y + 4, 20, 14), keyLabel, Text(11, TextAnchor.UpperLeft, true, selected ? Gold : Dim));
            if (corner != null) Shadowed(new Rect(r.x, r.y + 4, r.width - 7, 14), corner, Text(10, TextAnchor.UpperRight, true, Gold));
        }
        #endregion
    }
}
