/*
 * Defines the skin catalogue and turns the chosen skin plus user overrides into the live theme.
 * Skins.All is a data table whose first entry is the Default skin, which Find falls back to. Use
 * copies a skin's effect, sound and animation into the settings. ApplyTheme sets Theme's radius,
 * stroke and font, then its colours. Parallel id and name arrays list the corner, font and border
 * overrides, and SkinPicker draws every skin as a clickable tile in the skin's own colours,
 * reporting the chosen id through ValueChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>
    /// A skin = a theme + a preview effect + a capture animation + a sound, as one choice. Adding a
    /// skin is a data edit. No skin = today's behaviour exactly.
    /// </summary>
    internal class Skin
    {
        /// <summary>
        /// Id is what the settings store and what Find matches case-insensitively. Name, Emoji and
        /// Description are shown on the gallery tiles.
        /// </summary>
        public string Id, Name, Emoji, Description;
        /// <summary>"Light" or "Dark".</summary>
        public string Mode;
        /// <summary>Hex accent colour.</summary>
        public string Accent;
        /// <summary>Hex tint blended into the background by TintAmount.</summary>
        public string Tint;
        /// <summary>
        /// This is a blend weight from 0 to 1. In the gallery, 0.75 leaves a quarter of the base
        /// grey.
        /// </summary>
        public float TintAmount;
        public string Effect;        // preview wallpaper effect id
        public string EffectColors;  // g:name or a hex list
        public string Sound;         // built-in SoundPreset id
        public string Animation;     // preview capture animation id
        /// <summary>
        /// Multiplies the corner radii drawn in the gallery and handed to Theme.RadiusScale; 0
        /// gives square corners.
        /// </summary>
        public float Radius = 1f;    // corner personality; Traits() labels extremes
        public float Border = 1f;    // border weight
        public string Font = "Funnel"; // type personality
    }

    internal static class Skins
    {
        public static string Traits(Skin k)
        {
            // Only values outside the middle bands earn a label. A skin with the defaults (Radius
            // 1, Border 1, Funnel) gets no traits, and the gallery shows its Description instead.
            var t = new System.Collections.Generic.List<string>();
            // New skins say what they DO, in writing, since the swatch can't carry a personality.
            if (k.Radius < 0.2f) t.Add("Square");
            else if (k.Radius < 0.7f) t.Add("Subtle corners");
            else if (k.Radius > 1.4f) t.Add("Extra round");
            if (k.Font == "Mono") t.Add("Mono");
            else if (k.Font == "Serif") t.Add("Serif");
            else if (k.Font == "Segoe") t.Add("Segoe UI");
            if (k.Border > 1.5f) t.Add("Bold borders");
            // Cyber (Radius 0.25, Mono, Border 1.6) gives "Subtle corners · Mono · Bold borders".
            // No traits yields null rather than an empty string.
            return t.Count == 0 ? null : string.Join(" · ", t);
        }

        /// <summary>Finds a skin by id; unknown ⇒ Default.</summary>
        public static Skin Find(string id)
        {
            // A null or unknown id matches nothing and yields All[0], so the Default entry must
            // stay first in All.
            return All.FirstOrDefault(k => string.Equals(k.Id, id, System.StringComparison.OrdinalIgnoreCase))
                ?? All[0];
        }
        /// <summary>
        /// This is also true for unknown ids, since those resolve to Default.
        /// </summary>
        public static bool IsDefault(AppSettings s) { return Find(s.Skin).Id == "Default"; }

        /// <summary>
        /// Re-derive the UI theme from settings + current skin.
        /// </summary>
        public static void ApplyTheme(AppSettings s)
        {
            // Non-Pro users get the stored skin only if Plan.FreeSkin allows it. Their corner,
            // border and font overrides are replaced with empty ids, so the skin's own values
            // apply.
            bool pro = Plan.IsPro;
            Skin k = Find((pro || Plan.FreeSkin(s.Skin)) ? s.Skin : "Default");
            string cid = pro ? s.UiCorners : "";
            string bid = pro ? s.UiBorders : "";
            string fid = pro ? s.UiFont : "";
            // Index 0 is the empty "theme default" id and -1 is an unknown one, so ci > 0 admits
            // only a real override. For example, "round" is index 4, giving scale 1.7.
            int ci = Array.IndexOf(CornerIds, cid ?? "");
            Theme.RadiusScale = ci > 0 ? CornerScales[ci] : k.Radius;
            // "soft" forces 1 and "bold" forces 2. Anything else, including empty or null, falls
            // back to the skin's Border.
            Theme.StrokeScale = bid == "bold" ? 2f : bid == "soft" ? 1f : k.Border;
            // The old default id counts as unset.
            Theme.FontKey = string.IsNullOrEmpty(fid) || fid == "Inter" ? k.Font : fid;

            // The scales and font are set before this branch, so the Default skin also picks up
            // the overrides. Only its colours come from the user's own theme mode and accent.
            if (k.Id == "Default")
            {
                Theme.Apply(s.ThemeMode, s.AccentColor);
                return;
            }
            // A missing or unparsable tint becomes Color.Empty.
            Theme.Apply(k.Mode, k.Accent, Theme.ParseHex(k.Tint, Color.Empty), k.TintAmount);
        }

        /// <summary>
        /// Switch skins: select it and copy its preview effect, sound and capture animation into the settings.
        /// </summary>
        public static void Use(AppSettings s, string id)
        {
            // Storing k.Id rather than id saves the canonical casing, and an unknown id is stored
            // as Default.
            Skin k = Find(id);
            s.Skin = k.Id;
            // Choosing Default changes only the skin. The preview effect, sound and animation
            // copied in by an earlier skin stay in the settings.
            if (k.Id == "Default") return;
            s.PreviewEffect = k.Effect;
            s.PreviewEffectColors = k.EffectColors;
            // The preview effect is switched on even if the user had turned it off.
            s.PreviewEffectEnabled = true;
            // SoundFile holds the preset id behind a "builtin:" prefix, for example "builtin:pop"
            // for Kawaii.
            s.SoundFile = "builtin:" + k.Sound;
            s.CaptureAnimation = k.Animation;
        }

        // New skins are data, not code. Each entry pairs a whole look (mode + accent) with a sound
        // and a preview effect.
        public static readonly Skin[] All = new Skin[]
        {
            new Skin { Id = "Default", Name = "Windows", Emoji = "\U0001FA9F", Description = "Your Windows theme and accent" },
            new Skin { Id = "Kawaii", Name = "Kawaii Pastel", Emoji = "\U0001F380", Description = "Soft pink, bubbly pops and sparkles", Mode = "Light", Accent = "#FF6FB5", Tint = "#FFD6EA", TintAmount = 0.55f, Effect = "Pulse", EffectColors = "g:candy", Sound = "pop", Animation = "sparkles", Radius = 1.7f },
            new Skin { Id = "Cyber", Name = "Cyber Neon", Emoji = "\U0001F47E", Description = "Dark purple, neon cyan, laser zaps", Mode = "Dark", Accent = "#00E5FF", Tint = "#1A0B2E", TintAmount = 0.75f, Effect = "TwinComets", EffectColors = "g:neon", Sound = "zap", Animation = "pixels", Radius = 0.25f, Border = 1.6f, Font = "Mono" },
            new Skin { Id = "Matcha", Name = "Matcha", Emoji = "\U0001F375", Description = "Calm greens and quiet clicks", Mode = "Light", Accent = "#5E9C4C", Tint = "#E3EED6", TintAmount = 0.6f, Effect = "Shine", EffectColors = "g:mint", Sound = "soft", Animation = "fly", Radius = 1.3f },
            new Skin { Id = "Midnight", Name = "Midnight", Emoji = "\U0001F319", Description = "Deep indigo with a gentle chime", Mode = "Dark", Accent = "#9B7BFF", Tint = "#120F24", TintAmount = 0.75f, Effect = "Comet", EffectColors = "g:aurora", Sound = "chime", Animation = "sparkles" },
            new Skin { Id = "Sunset", Name = "Sunset", Emoji = "\U0001F305", Description = "Warm dusk tones and confetti", Mode = "Dark", Accent = "#FF7A59", Tint = "#2A1416", TintAmount = 0.7f, Effect = "Spin", EffectColors = "g:sunset", Sound = "swoosh", Animation = "confetti", Radius = 1.2f },
            new Skin { Id = "Y2K", Name = "Y2K", Emoji = "\U0001F4BF", Description = "Chrome blue, 8-bit coins, early-internet energy", Mode = "Light", Accent = "#4F7CFF", Tint = "#E8F0FF", TintAmount = 0.6f, Effect = "Marching", EffectColors = "g:rainbow", Sound = "coin", Animation = "confetti", Radius = 0.6f, Border = 1.6f, Font = "Segoe" },
            new Skin { Id = "Terminal", Name = "Terminal", Emoji = "\U0001F4BB", Description = "Green phosphor, square corners, monospace", Mode = "Dark", Accent = "#39FF14", Tint = "#030803", TintAmount = 0.85f, Effect = "Marching", EffectColors = "g:mint", Sound = "beep", Animation = "pixels", Radius = 0f, Border = 1.4f, Font = "Mono" },
            new Skin { Id = "Paper", Name = "Paper", Emoji = "\U0001F4C4", Description = "Warm paper, ink-orange, serif type", Mode = "Light", Accent = "#C2410C", Tint = "#F3EBDD", TintAmount = 0.7f, Effect = "Shine", EffectColors = "g:sunset", Sound = "soft", Animation = "fly", Radius = 0.4f, Font = "Serif" },
            new Skin { Id = "Brutalist", Name = "Brutalist", Emoji = "\U0001F9F1", Description = "Hard edges, heavy borders, loud yellow", Mode = "Light", Accent = "#FFD400", Tint = "#FFFFFF", TintAmount = 0.5f, Effect = "Pulse", EffectColors = "g:fire", Sound = "shutter", Animation = "flash", Radius = 0f, Border = 2.2f },
            new Skin { Id = "Nord", Name = "Nord", Emoji = "❄\uFE0F", Description = "Arctic blue-grey, frosty and calm", Mode = "Dark", Accent = "#88C0D0", Tint = "#2E3440", TintAmount = 0.85f, Effect = "Comet", EffectColors = "g:ocean", Sound = "chime", Animation = "sparkles", Radius = 0.8f },
            new Skin { Id = "Dracula", Name = "Dracula", Emoji = "\U0001F9DB", Description = "The coder's purple, in monospace", Mode = "Dark", Accent = "#BD93F9", Tint = "#282A36", TintAmount = 0.85f, Effect = "TwinComets", EffectColors = "g:candy", Sound = "zap", Animation = "pixels", Font = "Mono" },
            new Skin { Id = "Solarized", Name = "Solarized", Emoji = "\U0001F31E", Description = "Cream and blue, made for long sessions", Mode = "Light", Accent = "#268BD2", Tint = "#FDF6E3", TintAmount = 0.8f, Effect = "Shine", EffectColors = "g:ocean", Sound = "beep", Animation = "fly", Radius = 0.5f, Font = "Mono" },
            new Skin { Id = "Ocean", Name = "Ocean", Emoji = "\U0001F30A", Description = "Deep teal, round and flowing", Mode = "Dark", Accent = "#22D3EE", Tint = "#0B1E2D", TintAmount = 0.8f, Effect = "Spin", EffectColors = "g:ocean", Sound = "swoosh", Animation = "fly", Radius = 1.6f },
            new Skin { Id = "Mono", Name = "Mono", Emoji = "⚫", Description = "Black and white, nothing extra", Mode = "Dark", Accent = "#F5F5F5", Tint = "#0E0E0E", TintAmount = 0.6f, Effect = "Shine", EffectColors = "g:aurora", Sound = "slr", Animation = "flash", Radius = 0.6f, Border = 1.3f },
            new Skin { Id = "Rose", Name = "Rosé", Emoji = "\U0001F339", Description = "Muted rose on plum, elegant serif", Mode = "Dark", Accent = "#EBBCBA", Tint = "#191724", TintAmount = 0.8f, Effect = "Pulse", EffectColors = "g:candy", Sound = "chime", Animation = "sparkles", Radius = 1.3f, Font = "Serif" },
            new Skin { Id = "Coffee", Name = "Coffee", Emoji = "☕", Description = "Latte tones, cosy and warm", Mode = "Light", Accent = "#8B5E3C", Tint = "#EFE3D3", TintAmount = 0.7f, Effect = "Shine", EffectColors = "g:sunset", Sound = "soft", Animation = "fly", Font = "Serif" },
            new Skin { Id = "Arcade", Name = "Arcade", Emoji = "\U0001F579\uFE0F", Description = "Hot pink pixels, square and loud", Mode = "Dark", Accent = "#FF2E88", Tint = "#140A24", TintAmount = 0.8f, Effect = "Marching", EffectColors = "g:rainbow", Sound = "coin", Animation = "pixels", Radius = 0f, Border = 1.8f, Font = "Mono" },
        };

        /// <summary>
        /// Parallel to CornerNames and CornerScales: one index picks the id, the label and the
        /// radius scale, so an entry must be added to all three at once. "rounded" maps to 1, the
        /// same as no override.
        /// </summary>
        public static readonly string[] CornerIds = { "", "sharp", "subtle", "rounded", "round" };
        public static readonly string[] CornerNames = { "Theme default", "Sharp", "Subtle", "Rounded", "Extra round" };
        /// <summary>
        /// ApplyTheme never reads index 0, because for an empty id it takes the skin's own Radius.
        /// </summary>
        static readonly float[] CornerScales = { 1f, 0f, 0.5f, 1f, 1.7f };

        /// <summary>
        /// Parallel to FontNames. An empty id means the skin's font, and ApplyTheme also treats a
        /// stored "Inter" as empty.
        /// </summary>
        public static readonly string[] FontIds = { "", "Funnel", "Segoe", "Mono", "Serif" };
        public static readonly string[] FontNames = { "Theme default", "Funnel Sans", "Segoe UI", "Monospace", "Serif" };

        /// <summary>
        /// Parallel to BorderNames. "soft", shown as Hairline, maps to stroke scale 1, and "bold"
        /// maps to 2.
        /// </summary>
        public static readonly string[] BorderIds = { "", "soft", "bold" };
        public static readonly string[] BorderNames = { "Theme default", "Hairline", "Bold" };
    }

    /// <summary>
    /// The skin gallery: a grid of tiles, each a mini window in the skin's own colours with an
    /// accent pill, its emoji, name and traits.
    /// </summary>
    class SkinPicker : FluentControl
    {
        /// <summary>
        /// The height calculation and Tile both use this column count, so they change together.
        /// </summary>
        const int Cols = 4;

        /// <summary>
        /// This is always a real skin id, since the constructor normalises it through Find and
        /// clicks take ids from Skins.All.
        /// </summary>
        public string Value;
        public event EventHandler ValueChanged;
        /// <summary>
        /// Index into Skins.All of the tile under the mouse, or -1 when there is none. OnClick
        /// selects from it.
        /// </summary>
        int hover = -1;

        public SkinPicker(string value)
        {
            Value = Skins.Find(value).Id;
            Cursor = System.Windows.Forms.Cursors.Hand;
            // Ceiling division: 18 skins over 4 columns gives 5 rows, so the height at 100% is 5 ×
            // (92 + 10) + 4 = 514.
            int rows = (Skins.All.Length + Cols - 1) / Cols;
            Height = rows * (TileH + S(10)) + S(4);
        }

        int TileH { get { return S(92); } }

        Rectangle Tile(int i)
        {
            int gap = S(10);
            // Tile width comes from the current Width at each call, so tiles follow resizing while
            // Height stays fixed. For example, Width 438 gives (438 − 8 − 30) / 4 = 100.
            int w = (Width - S(8) - gap * (Cols - 1)) / Cols;
            // With that width, index 5 lands in column 1, row 1, at x = 4 + 110 = 114 and y = 4 +
            // 102 = 106 at 100%.
            return new Rectangle(S(4) + (i % Cols) * (w + gap), S(4) + (i / Cols) * (TileH + gap), w, TileH);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = -1;
            for (int i = 0; i < Skins.All.Length; i++)
                if (Tile(i).Contains(e.Location)) h = i;
            // The control repaints only when the hovered tile changes, not on every mouse move.
            if (h != hover) { hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Clears the highlight when the mouse leaves the control.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Clicks in the gaps between tiles leave hover at -1 and change nothing. Clicking the
            // selected tile again still raises ValueChanged.
            if (hover < 0) return;
            Value = Skins.All[hover].Id;
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (int i = 0; i < Skins.All.Length; i++)
            {
                Skin k = Skins.All[i];
                Rectangle t = Tile(i);
                bool sel = k.Id == Value;
                // Resolve the skin's colours independently of the live app palette.
                Color desk, acc;
                // The Default tile uses fixed greys that follow only light or dark mode, plus a
                // fixed accent, rather than the user's system accent.
                if (k.Id == "Default")
                {
                    desk = Theme.IsDark ? Color.FromArgb(43, 43, 43) : Color.FromArgb(247, 247, 248);
                    acc = Theme.FromHex("#34AA6F");
                }
                else
                {
                    Color baseColor = k.Mode == "Dark" ? Color.FromArgb(32, 32, 32) : Color.FromArgb(243, 243, 243);
                    // Mixes the mode's base grey with the tint by TintAmount. An unparsable tint
                    // falls back to the base itself, so the blend leaves the base unchanged.
                    desk = Theme.Blend(baseColor, Theme.ParseHex(k.Tint, baseColor), k.TintAmount);
                    acc = Theme.ParseHex(k.Accent, Theme.Accent);
                }
                float scale = k.Radius;
                // The tile radius keeps at least 0.15 of 8 scaled px, so skins with Radius 0 still
                // get slightly rounded tiles while their mini window below stays square.
                Theme.FillRoundExact(g, t, S(8) * Math.Max(0.15f, scale), hover == i ? Theme.Hover(Theme.Layer) : Theme.Layer);
                // The mini window in the skin's desktop colour, with an accent pill.
                Rectangle w = new Rectangle(t.X + S(6), t.Y + S(6), t.Width - S(12), S(34));
                Theme.FillRoundExact(g, w, S(5) * scale, desk);
                Theme.FillRoundExact(g, new RectangleF(w.Right - S(44), w.Y + S(11), S(34), S(12)), S(6) * scale, acc);
                EmojiRenderer.Draw(g, k.Emoji, new RectangleF(w.X + S(8), w.Y + S(5), S(24), S(24)));
                TextRenderer.DrawText(g, k.Name, Theme.FontFor(k.Font, 9.5f, true), new Rectangle(t.X + S(8), w.Bottom + S(6), t.Width - S(16), S(20)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                string traits = Skins.Traits(k);
                TextRenderer.DrawText(g, traits ?? k.Description, Theme.UI(8f), new Rectangle(t.X + S(8), w.Bottom + S(26), t.Width - S(16), S(18)), traits != null ? Theme.AccentText : Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // The lock marks skins that ApplyTheme would replace with Default for a non-Pro
                // user.
                if (!Plan.IsPro && !Plan.FreeSkin(k.Id))
                    ProBadge.Lock(g, new PointF(t.Right - S(16), w.Bottom + S(16)), S(18));
                // Selected tiles get an accent stroke 2 scaled px wide and the rest a 1 px stroke,
                // both ×1.6 for Border above 1.5, the same threshold Traits uses. The half-pixel
                // inset centres the stroke on whole pixels.
                using (Pen bp = new Pen(sel ? Theme.Accent : Theme.Stroke, (sel ? S(2) : 1f) * (k.Border > 1.5f ? 1.6f : 1f)))
                using (GraphicsPath outline = Theme.RoundRect(new RectangleF(t.X + .5f, t.Y + .5f, t.Width - 1, t.Height - 1), S(8) * Math.Max(0.15f, scale)))
                    g.DrawPath(bp, outline);
            }
        }
    }
}
