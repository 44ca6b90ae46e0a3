/*
 * Shows a borderless, topmost pop-up of pinned capture actions. It is placed near the cursor on
 * that cursor's screen and slides in from the edge where the working area is cut short. The
 * constructor lays out tiles and header buttons, picks the start and target positions, and grabs
 * one blurred backdrop that every paint draws at a fixed screen offset. A timer eases position and
 * opacity, per-tile springs drive hover, and a staggered clock drives the tile pop. Clicks, number
 * keys and losing focus all close the panel through SafeClose before any action runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria {
    /// <summary>The quick start pop-up: it sits where the tray icon sits, not in the middle of your screen.
    /// Glass panel over a blurred snapshot of the backdrop, spring-animated tiles, and hotkeys shown
    /// right on the tile.</summary>
    internal class QuickPanel : Form {
        private readonly TrayApp app;
        private readonly string[] ids;
        private readonly Func<string, string> hotkeyFor;
        private readonly Bitmap logo;
        private Bitmap glass;                // blurred snapshot of what's behind the panel
        private Point glassAt;               // screen position of that snapshot
        private Rectangle gearRect, moreRect, editRect, petRect;
        private readonly List<Rectangle> tiles = new List<Rectangle>();
        private readonly List<Spring> tileHover = new List<Spring>();
        /// <summary>
        /// Holds a HitTest code: a tile index, 10 to 13 for header buttons and pet, or -1 for
        /// nothing.
        /// </summary>
        private int hover = -1;
        private readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 15 };
        /// <summary>
        /// The one clock shared by the slide, the fade, the repaint loop and the per-tile stagger.
        /// </summary>
        private readonly DateTime opened = DateTime.Now;
        private Point target;
        /// <summary>
        /// Pixel offset the panel starts from; a positive value starts it below its target so it
        /// rises, a negative one starts it above.
        /// </summary>
        private int slide;
        /// <summary>
        /// Set by the first SafeClose so later calls do nothing.
        /// </summary>
        private bool closing;

        public QuickPanel(TrayApp app, string[] ids, Func<string, string> hotkeyFor) {
            this.app = app;
            // An empty pin list falls back to the region tile, so the width and centring maths
            // always has at least one tile.
            this.ids = ids.Length > 0 ? ids : new[] { "region" };
            this.hotkeyFor = hotkeyFor;
            logo = Icons.AppBitmap(Dpi.S(18));

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Flyout;
            Font = Theme.UI(10f);
            DoubleBuffered = true;
            KeyPreview = true;

            int pad = Dpi.S(14), tile = Dpi.S(84), height = Dpi.S(92), gap = Dpi.S(8), top = Dpi.S(46);
            int n = this.ids.Length;
            int width = pad * 2 + n * tile + (n - 1) * gap;            // grows to fit however many you pinned
            width = Math.Max(width, Dpi.S(260));

            // In unscaled units two tiles give 2·14 + 2·84 + 8 = 204, raised to 260, and the row
            // starts at (260 − 176) / 2 = 42 so it stays centred in the wider panel.
            int x = (width - (n * tile + (n - 1) * gap)) / 2;
            for (int i = 0; i < n; i++) tiles.Add(new Rectangle(x + i * (tile + gap), top, tile, height));
            // One spring per tile, each starting at 0 and repainting on change unless the form has
            // been disposed.
            for (int i = 0; i < n; i++) tileHover.Add(new Spring(0f, () => { if (!IsDisposed) Invalidate(); }, 0.30f, 0.55f));
            ClientSize = new Size(width, top + height + pad);

            // Header buttons line up from the right edge, 36 units apart: gear, then more, then
            // edit; the pet area ends 8 units left of edit.
            gearRect = new Rectangle(width - Dpi.S(44), Dpi.S(8), Dpi.S(32), Dpi.S(30));
            moreRect = new Rectangle(width - Dpi.S(80), Dpi.S(8), Dpi.S(32), Dpi.S(30));
            editRect = new Rectangle(width - Dpi.S(116), Dpi.S(8), Dpi.S(32), Dpi.S(30));
            // With the tray pet on, the header left of the buttons belongs to the pet.
            petRect = app.Settings.TrayPet
                ? new Rectangle(Dpi.S(8), Dpi.S(6), editRect.Left - Dpi.S(16), Dpi.S(34))
                : Rectangle.Empty;

            // It sits near where you clicked instead of in the middle of the screen, and slides in
            // from the taskbar's edge.
            Point cursor = Cursor.Position;
            Screen scr = Screen.FromPoint(cursor);
            Rectangle work = scr.WorkingArea;
            // The panel is centred on the cursor's x and then clamped to keep a 12-unit margin
            // inside the working area. A cursor near the right edge therefore pins it to
            // work.Right − Width − 12.
            int panelX = Math.Max(work.Left + Dpi.S(12), Math.Min(work.Right - Width - Dpi.S(12), cursor.X - Width / 2));
            int panelY;
            // A working area that stops short of the screen's bottom means that edge is reserved,
            // so the panel sits above it and starts 14 units lower. A reserved top edge flips the
            // slide negative, and with neither the bottom placement is used.
            if (work.Bottom < scr.Bounds.Bottom)          { panelY = work.Bottom - Height - Dpi.S(12); slide = Dpi.S(14); }   // taskbar at the bottom
            else if (work.Top > scr.Bounds.Top)           { panelY = work.Top + Dpi.S(12);             slide = -Dpi.S(14); }  // taskbar at the top
            else                                          { panelY = work.Bottom - Height - Dpi.S(12); slide = Dpi.S(14); }
            target = new Point(panelX, panelY);
            // The window opens at the offset position; the timer tick walks it to target.
            Location = new Point(panelX, panelY + slide);

            // Snapshot the backdrop under where the panel will be, then blur it once: no per-frame capture.
            Rectangle capture = new Rectangle(panelX - Dpi.S(6), Math.Min(panelY, panelY + slide) - Dpi.S(6), Width + Dpi.S(12), Height + Math.Abs(slide) + Dpi.S(12));
            glass = Frost(capture);
            glassAt = capture.Location;

            // Starts fully transparent; opacity follows the same eased value as the position.
            Opacity = 0;
            anim.Tick += delegate {
                // An ease-out cubic over 170 ms: at 85 ms p is 0.5 and e is 0.875, so the panel
                // has covered seven eighths of the slide and is 87.5% opaque.
                double p = Math.Min(1d, (DateTime.Now - opened).TotalMilliseconds / 170d);
                double e = 1d - Math.Pow(1d - p, 3d);
                Location = new Point(target.X, target.Y + (int)(slide * (1d - e)));
                // Only the backdrop's drawn offset depends on window position, so a repaint per
                // tick is needed only when a backdrop exists.
                if (glass != null) Invalidate();
                Opacity = e;
                if (p >= 1d) anim.Stop();
            };
        }

        /// <summary>Blur whatever's on screen behind this rectangle, then lay a frost wash and a little noise
        /// so the glass has some texture instead of reading as a photo.</summary>
        internal static Bitmap Frost(Rectangle r) {
            // Any failure in capture or blur yields null, and OnPaint then shows only the plain
            // background colour.
            try {
                using (Bitmap src = ScreenCapture.CaptureRect(r, false))
                using (Bitmap blurred = Mockup.Blur(src, Dpi.S(36))) {
                    var outp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(outp)) {
                        g.DrawImageUnscaled(blurred, 0, 0);
                        Color wash = Theme.IsDark ? Theme.Flyout : Color.White;
                        // The wash covers the blur at alpha 168 on dark themes and 158 on light
                        // ones.
                        using (var b = new SolidBrush(Color.FromArgb(Theme.IsDark ? 168 : 158, wash)))
                            g.FillRectangle(b, 0, 0, r.Width, r.Height);
                        // A fixed seed gives the same noise pattern on every opening.
                        var rnd = new Random(11);
                        // One dot per ten pixels, alternating between a faint white and a faint
                        // black, with strengths swapped between dark and light themes.
                        using (var light = new SolidBrush(Color.FromArgb(Theme.IsDark ? 9 : 14, 255, 255, 255)))
                        using (var darkB = new SolidBrush(Color.FromArgb(Theme.IsDark ? 12 : 8, 0, 0, 0)))
                            for (int i = r.Width * r.Height / 10; i > 0; i--)     // a 1/10 sprinkle: texture, not distraction
                                g.FillRectangle(i % 2 == 0 ? light : darkB, rnd.Next(r.Width), rnd.Next(r.Height), 1, 1);
                    }
                    return outp;
                }
            } catch { return null; }
        }

        // Glass fills and edges, tuned per theme.
        private static Color Glass(float strength) {
            // Light themes multiply strength by five, so Glass(0.06f) gives alpha 15 on dark and
            // 76 on light, capped at 255.
            return Theme.IsDark ? Color.FromArgb(Math.Min(255, (int)(255 * strength)), 255, 255, 255)
                                : Color.FromArgb(Math.Min(255, (int)(255 * strength * 5)), 255, 255, 255);
        }
        private static Color GlassEdge(float a) {
            // Edges are white on dark themes and black at 80% strength on light; the values passed
            // here stay at or below 0.24.
            return Theme.IsDark ? Color.FromArgb((int)(255 * a), 255, 255, 255)
                                : Color.FromArgb((int)(255 * a * 0.8f), 0, 0, 0);
        }

        protected override CreateParams CreateParams {
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x80 | 0x08; return cp; }   // toolwindow, topmost
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Corner rounding and capture exclusion both need a window handle, so they run here
            // rather than in the constructor.
            Theme.RoundCorners(Handle, false);
            ScreenCapture.ExcludeFromCapture(Handle);    // it shouldn't end up in its own screenshot
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The repaint callback returns false once the form is disposed or after 60 ms per tile
            // plus 420 ms. With three tiles that is 600 ms, which outlasts the last tile's pop
            // ending at 60·2 + 360 = 480 ms.
            Anim.Run(() => {
                if (IsDisposed) return false;
                Invalidate();
                return (DateTime.Now - opened).TotalMilliseconds < 60 * tiles.Count + 420;
            });
            // Making the panel foreground routes keys to it and lets OnDeactivate, which closes
            // it, fire when focus moves elsewhere.
            Activate();
            Native.SetForegroundWindow(Handle);
            anim.Start();
        }

        protected override void OnDeactivate(EventArgs e) {
            base.OnDeactivate(e);
            SafeClose();
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) SafeClose();
            // Keys.D1 to D9 are consecutive, so D1 maps to tile 0 and D3 to tile 2. Escape and
            // other keys fall outside 0..ids.Length−1 and run nothing.
            int n = (int)e.KeyCode - (int)Keys.D1;        // numbers pick a tile without the mouse
            if (n >= 0 && n < ids.Length) Run(n);
        }

        private void SafeClose() {
            if (closing) return;                          // close once, and not from inside the
            closing = true;                               // event that asked for it
            // Close is posted rather than called, so it runs after the current handler returns. A
            // Deactivate raised while closing finds the flag set and returns.
            BeginInvoke((Action)Close);
        }

        // Run the action a beat after this window is gone, so a still-open flyout on top
        // doesn't cover what the action shows.
        private void Run(int i) {
            string id = ids[i];
            SafeClose();
            app.RunActionLater(id);
        }

        /// <summary>
        /// Tiles are tested first and return their index; header buttons return fixed codes that
        /// OnMouseClick and the codes array in OnPaint match on.
        /// </summary>
        private int HitTest(Point p) {
            for (int i = 0; i < tiles.Count; i++) if (tiles[i].Contains(p)) return i;
            if (gearRect.Contains(p)) return 10;
            if (moreRect.Contains(p)) return 11;
            if (editRect.Contains(p)) return 13;
            if (petRect.Contains(p)) return 12;           // the pet opens the achievements
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            int h = HitTest(e.Location);
            if (h != hover) {
                // Only tile codes have springs; button and pet codes just change the cursor and
                // repaint.
                if (hover >= 0 && hover < tileHover.Count) tileHover[hover].To(0);
                if (h >= 0 && h < tileHover.Count) tileHover[h].To(1);
                hover = h;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e) {
            // Dropping the code stops the button and pet hover backgrounds from drawing; a hovered
            // tile's spring goes back to rest.
            if (hover >= 0 && hover < tileHover.Count) tileHover[hover].To(0);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            int h = HitTest(e.Location);
            if (h >= 0 && h < tiles.Count) { Run(h); return; }
            if (h == 10) { SafeClose(); app.OpenSettings("General"); return; }
            if (h == 12) { SafeClose(); AchievementsForm.Open(); return; }
            if (h == 13) { SafeClose(); app.RunActionLater("editor"); return; }   // overview, same reason as Run
            if (h == 11) {
                // The menu is anchored at the more button's bottom-left corner in screen
                // coordinates.
                Point at = PointToScreen(new Point(moreRect.Left, moreRect.Bottom));
                SafeClose();
                app.ShowTrayMenu(at);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Clearing first leaves BackColor wherever the backdrop is missing.
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Drawing at glassAt minus the current position keeps the backdrop fixed on screen
            // while the window slides over it.
            if (glass != null) g.DrawImageUnscaled(glass, glassAt.X - Left, glassAt.Y - Top);   // frosted backdrop
            // Flyout border, stronger at the top edge.
            using (var edgeBrush = new LinearGradientBrush(new Rectangle(0, 0, Width, Height),
                                   GlassEdge(0.22f), GlassEdge(0.06f), 90f))
            using (var p = new Pen(edgeBrush))
            using (GraphicsPath path = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Dpi.S(8)))
                g.DrawPath(p, path);
            if (!Theme.IsWin11) using (var p = new Pen(Theme.ControlStroke)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

            // The pet takes the logo's place when it's on.
            if (petRect.IsEmpty) {
                g.DrawImage(logo, Dpi.S(16), Dpi.S(14));
                TextRenderer.DrawText(g, "Valroria", Theme.Semibold(10f), new Point(Dpi.S(42), Dpi.S(13)), Theme.Text, TextFormatFlags.NoPrefix);
            } else {
                if (hover == 12) Theme.FillRound(g, petRect, Dpi.S(8), Glass(0.08f));   // a feather in the cap, not a button
                EmojiRenderer.Draw(g, Fun.PetEmoji, new RectangleF(Dpi.S(13), Dpi.S(10), Dpi.S(24), Dpi.S(24)));   // their face, not a generic one
                TextRenderer.DrawText(g, Fun.PetName, Theme.Semibold(10f), new Point(Dpi.S(42), Dpi.S(8)), Theme.Text, TextFormatFlags.NoPrefix);   // their name
                int level = Fun.LevelNow;
                // With a streak of 3 the line reads "Lv 5  ·  3-day streak" for level 5; a streak
                // of 0 or 1 shows the stage name instead.
                string sub = "Lv " + level + (Fun.Streak > 1 ? "  ·  " + Fun.Streak + "-day streak" : "  ·  " + Fun.StageName);
                TextRenderer.DrawText(g, sub, Theme.UI(8f), new Point(Dpi.S(42), Dpi.S(25)), Theme.TextSecondary, TextFormatFlags.NoPrefix);
            }
            {
                // The three arrays are parallel: rectangle, glyph and hit code for edit, more and
                // gear.
                Rectangle[] hoverBg = { editRect, moreRect, gearRect };
                string[] glyphs = { "\uE70F", "\uE712", "\uE713" };
                int[] codes = { 13, 11, 10 };
                for (int i = 0; i < hoverBg.Length; i++) {
                    if (hover == codes[i]) Theme.FillRound(g, hoverBg[i], Dpi.S(8), Glass(0.10f));
                    Theme.DrawGlyph(g, glyphs[i], hoverBg[i], Theme.Text, Dpi.S(14));
                }
            }

            for (int i = 0; i < tiles.Count; i++) {
                Rectangle ra = tiles[i];
                // An id missing from QuickActions.Ids gives -1 and fails when indexing Glyphs and
                // Names, so every pinned id must be listed there.
                int action = Array.IndexOf(QuickActions.Ids, ids[i]);
                bool primary = i == 0;                       // the first tile is the main one
                float t = Anim.Clamp01(tileHover[i].Value);
                double age = (DateTime.Now - opened).TotalMilliseconds;
                // Each tile starts 60 ms after the one before it and pops over 360 ms. Tile 2 at
                // 300 ms has p = (300 − 120) / 360 = 0.5, is already fully opaque because alpha =
                // min(1, 2p), and scales by 0.90 + 0.10·OutBack(0.5), plus up to 0.02 on hover.
                double p = Math.Max(0d, Math.Min(1d, (age - 60 * i) / 360d));
                float scale = 0.90f + 0.10f * (float)Anim.OutBack(p) + 0.02f * t;              // spring pop + hover lift
                float alpha = (float)Math.Min(1d, p * 2d);
                // The scaled rectangle keeps the tile's centre, so the pop grows outward from the
                // middle.
                RectangleF hop = new RectangleF(ra.X + ra.Width * (1 - scale) / 2, ra.Y + ra.Height * (1 - scale) / 2,
                                                ra.Width * scale, ra.Height * scale);
                Color textCol;
                if (primary) {
                    // The primary tile's gradient lightens toward white at the top and deepens
                    // toward AccentHover at the bottom as hover t rises, both ends at up to 240
                    // alpha.
                    Color top = Theme.Blend(Theme.Accent, Color.White, 0.18f + 0.08f * t);   // light from above
                    Color bot = Theme.Blend(Theme.Accent, Theme.AccentHover, t);
                    using (GraphicsPath tp = Theme.RoundRect(hop, Dpi.S(14)))
                    using (var b = new LinearGradientBrush(hop, Color.FromArgb((int)(240 * alpha), top), Color.FromArgb((int)(240 * alpha), bot), 90f)) {
                        g.FillPath(b, tp);
                        using (var rim = new Pen(Color.FromArgb((int)(70 * alpha), 255, 255, 255))) g.DrawPath(rim, tp);
                    }
                    textCol = Theme.OnAccent;
                } else {
                    // Glass tiles: a frosted plate with a glossy rim, same language as the panel itself.
                    using (GraphicsPath tp = Theme.RoundRect(hop, Dpi.S(14))) {
                        Color fill = Glass(0.06f + 0.06f * t);
                        // The fill takes its alpha from the hover-raised glass strength scaled by
                        // the pop alpha, and its colour from Glass(0.06f).
                        using (var b = new SolidBrush(Color.FromArgb((int)(fill.A * alpha), Glass(0.06f).R, Glass(0.06f).G, Glass(0.06f).B)))
                            g.FillPath(b, tp);
                        // The brush rectangle reaches one pixel past the path at the top and
                        // bottom, so the gradient's ends sit outside the drawn shape.
                        using (var wash = new LinearGradientBrush(RectangleF.Inflate(hop, 0, 1),
                                   Color.FromArgb((int)(28 * alpha), 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f)) {
                            // The highlight fades from the top edge to fully transparent by 55% of
                            // the height, so only the upper part of the tile is lit.
                            wash.Blend = new Blend { Factors = new[] { 0f, .6f, 1f, 1f }, Positions = new[] { 0f, .3f, .55f, 1f } };
                            g.FillPath(wash, tp);                                        // light pooled near the top
                        }
                        Color stroke = GlassEdge(0.14f + 0.10f * t);
                        using (var edge = new Pen(Color.FromArgb((int)(stroke.A * alpha), GlassEdge(0.1f).R, GlassEdge(0.1f).G, GlassEdge(0.1f).B))) g.DrawPath(edge, tp);
                    }
                    textCol = Theme.Text;
                }
                // The label fades in from the background colour and reaches its full colour at p =
                // 0.625, slightly after the tile itself.
                textCol = Theme.Blend(BackColor, textCol, (float)Math.Min(1d, p * 1.6));

                Theme.DrawGlyph(g, QuickActions.Glyphs[action],
                    new RectangleF(ra.X, ra.Y + Dpi.S(12), ra.Width, Dpi.S(26)), textCol, Dpi.S(22));
                TextRenderer.DrawText(g, QuickActions.Names[action], Theme.UI(9f),
                    new Rectangle(ra.X + 2, ra.Y + Dpi.S(43), ra.Width - 4, Dpi.S(20)), textCol,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);

                string hk = hotkeyFor(ids[i]);
                // A null or empty hotkey draws no badge.
                if (!string.IsNullOrEmpty(hk)) {
                    Font kf = Theme.UI(7.5f);
                    // Badge width is the text width plus 12, capped at the tile width minus 8; a
                    // longer label is ellipsised to fit.
                    int kw = Math.Min(ra.Width - Dpi.S(8), TextRenderer.MeasureText(hk, kf, Size.Empty,
                             TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Dpi.S(12));
                    RectangleF kr = new RectangleF(ra.X + (ra.Width - kw) / 2f, ra.Y + Dpi.S(66), kw, Dpi.S(17));
                    Theme.FillRound(g, kr, Dpi.S(5),
                        primary ? Color.FromArgb((int)(46 * alpha), 255, 255, 255) : Color.FromArgb((int)(Glass(0.07f).A * alpha), Glass(0.07f).R, Glass(0.07f).G, Glass(0.07f).B));
                    TextRenderer.DrawText(g, hk, kf, Rectangle.Round(kr),
                        primary ? Theme.Blend(BackColor, textCol, 0.85f) : Theme.TextSecondary,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }

        protected override void Dispose(bool disposing) {
            // The timer, logo and backdrop bitmaps belong to this form and are released with it.
            if (disposing) { anim.Dispose(); logo.Dispose(); if (glass != null) glass.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
