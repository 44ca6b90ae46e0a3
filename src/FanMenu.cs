/*
 * Shows one full-monitor popup of quick-action cards around the cursor and hands the chosen action
 * to the tray app once the popup has closed. Toggle keeps at most one instance in a static field,
 * and a FormClosed handler clears that field. The constructor builds the card list and their
 * resting slots. Handle creation captures the backdrop and sets up a DIB section that a GDI+
 * Bitmap draws into directly. OnShown then starts a per-frame loop that animates, paints and
 * presents the window. Input sets hover, keyboard focus or a choice, and Dismiss starts a timed
 * fade, after which Frame closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valroria {
    // A screen-sized layered window: on open the monitor is captured, blurred and dimmed, and a fan of action cards
    // is composited over it near the cursor. Escape or any outside click dismisses, and 1-9 fire an action. One frame
    // loop redraws only the fan's bounding box from the backdrop, blends in the animated cards and pushes the result
    // with a single per-pixel-alpha UpdateLayeredWindow.
    internal class FanMenu : Form {
        /// <summary>
        /// The single live menu, or null; the FormClosed handler added in Toggle resets it so a
        /// later Toggle opens a fresh one.
        /// </summary>
        private static FanMenu open;

        public static bool IsOpen { get { return open != null && !open.IsDisposed; } }
        public static void Toggle(TrayApp app, string[] ids, Func<string, string> hotkeyFor) {
            // A second Toggle while the menu is up closes it with no choice instead of stacking
            // another instance.
            if (IsOpen) { open.Dismiss(-1); return; }
            open = new FanMenu(app, ids, hotkeyFor);
            // This handler is attached before any added by Dismiss, so it runs first and IsOpen
            // already reads false when the chosen action starts.
            open.FormClosed += delegate { open = null; };
            open.Show();
        }

        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref PT dst, ref SZ size,
            IntPtr hdcSrc, ref PT src, int key, ref BLEND blend, int flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BIH bmi, uint usage,
            out IntPtr bits, IntPtr section, uint offset);

        private readonly TrayApp app;
        private readonly Rectangle screen;
        /// <summary>
        /// The cursor position kept at least 40 scaled pixels inside the working area, stored
        /// relative to the monitor's top-left so it matches canvas pixels.
        /// </summary>
        private readonly Point anchor;
        private readonly List<Item> items = new List<Item>();
        private readonly DateTime opened = DateTime.Now;

        /// <summary>
        /// The canvas region repainted on every frame after the first, in monitor-local pixels and
        /// clipped to the monitor.
        /// </summary>
        private Rectangle fanBox;
        private Bitmap backdrop;
        private IntPtr memDC, dib, oldObj;
        private Bitmap canvas;
        /// <summary>
        /// Each of these is -1 for none; chosen only adds a 6% pop to that card's scale while the
        /// fan fades out.
        /// </summary>
        private int hover = -1, keyFocus = -1, chosen = -1;
        private bool firstFrame = true, closing;
        private DateTime closedAt;

        private float PillW { get { return Dpi.S(236); } }
        private float PillH { get { return Dpi.S(50); } }

        private FanMenu(TrayApp app, string[] ids, Func<string, string> hotkeyFor) {
            this.app = app;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
            KeyPreview = true; Text = "Quick actions";
            Point cursor = Cursor.Position;
            Screen scr = Screen.FromPoint(cursor);
            screen = scr.Bounds;
            // The window covers the whole monitor, taskbar included, so every click on that screen
            // reaches this form.
            Bounds = screen;

            // The requested known actions, then editor and history if missing, then settings last.
            List<string> pick = ids.Where(i => Array.IndexOf(QuickActions.Ids, i) >= 0).ToList();
            // Duplicate ids are not removed, so a repeated id yields a repeated card.
            foreach (string d in new[] { "editor", "history" }) if (!pick.Contains(d)) pick.Add(d);
            foreach (string id in pick) {
                int d = Array.IndexOf(QuickActions.Ids, id);
                items.Add(new Item {
                    Id = id, Label = id == "editor" ? "Open editor" : QuickActions.Names[d],
                    Glyph = QuickActions.Glyphs[d], Keys = hotkeyFor(id)
                });
            }
            items.Add(new Item { Id = "settings", Label = "Settings", Glyph = "\uE713", Keys = "" });
            // Every card's hover spring starts at 0; Frame retargets it to 1 or 0 on each tick.
            foreach (Item it in items) it.Hover = new Spring(0, () => { }, 0.3f, 0.6f);

            Rectangle wa = scr.WorkingArea;
            // For example, with a cursor 10 pixels from the working area's right edge, anchorX
            // becomes Right - 40, so the fan and pin never hug the edge.
            int anchorX = Math.Max(wa.Left + Dpi.S(40), Math.Min(wa.Right - Dpi.S(40), cursor.X));
            int anchorY = Math.Max(wa.Top + Dpi.S(40), Math.Min(wa.Bottom - Dpi.S(40), cursor.Y));
            anchor = new Point(anchorX - screen.X, anchorY - screen.Y);
            LayoutFan(wa);
        }

        // Cards stack vertically on the side of the anchor facing the middle of the working area, bowed outward in
        // the middle and tilted along the arc; the stack's centre is clamped so it stays inside the working area.
        private void LayoutFan(Rectangle wa) {
            // sx and sy are -1 when the anchor lies past the middle, so the cards open toward the
            // larger free side.
            int sx = anchor.X + screen.X > wa.Left + wa.Width / 2 ? -1 : 1;
            int sy = anchor.Y + screen.Y > wa.Top + wa.Height / 2 ? -1 : 1;
            int n = items.Count;
            // Worked example, taking each Dpi.S value as its argument: gap = 64, and with n = 5, r
            // = 256 is the distance between the centres of the first and last cards.
            float gap = PillH + Dpi.S(14);
            float r = gap * (n - 1);
            float spread = Dpi.S(46), corner = Dpi.S(30);
            // The stack's centre sits about half its height away from the anchor, here 118 pixels,
            // so the fan hangs below or above the cursor rather than straddling it.
            float centerY = anchor.Y + sy * (r / 2f - Dpi.S(10));
            RectangleF max = new RectangleF(wa.X - screen.X, wa.Y - screen.Y, wa.Width, wa.Height);
            // The clamp keeps a full card height of margin beyond the stack's ends at the top and
            // bottom of the working area.
            centerY = Math.Max(max.Top + r / 2f + PillH, Math.Min(max.Bottom - r / 2f - PillH, centerY));
            for (int i = 0; i < n; i++) {
                // t runs evenly from -1 to 1, e.g. -1, -0.5, 0, 0.5, 1 for five cards; a single
                // card gets t = 0.
                float t = n == 1 ? 0 : -1 + 2f * i / (n - 1);
                // With those numbers, dx is 194 for the middle card, 182.5 at t = ±0.5 and 148 at
                // the ends, which gives the bow; dy spreads the cards from -128 to +128.
                float dx = corner + PillW / 2 + spread * (1 - t * t), dy = t * r / 2;
                items[i].Slot = new PointF(anchor.X + sx * dx, centerY + dy);
                // The tilt runs up to 16 degrees at the ends, mirrored by sx so the arc curves the
                // same way on either side.
                items[i].Angle = sx * t * 16;
            }
            // The fan box covers every card with room for hover and pop scaling; after the first full paint only
            // this region is redrawn.
            RectangleF box = new RectangleF(anchor.X, anchor.Y, 1, 1);
            // Each card adds a generous 1.5 × PillW by PillW box so rotated, scaled or
            // hover-pushed cards stay inside the repainted area.
            foreach (Item it in items)
                box = RectangleF.Union(box, new RectangleF(it.Slot.X - PillW * 0.75f, it.Slot.Y - PillW * 0.5f,
                    PillW * 1.5f, PillW));
            fanBox = Rectangle.Intersect(Rectangle.Round(RectangleF.Inflate(box, Dpi.S(24), Dpi.S(24))),
                new Rectangle(Point.Empty, screen.Size));
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_LAYERED
                cp.ExStyle |= 0x80 | 0x8 | 0x80000;
                return cp;
            }
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Called before the screen is captured below.
            ScreenCapture.ExcludeFromCapture(Handle);
            try {
                // A blurred, tinted capture of the monitor as the backdrop; a plain dim fill if capture fails.
                using (Bitmap shot = ScreenCapture.CaptureRect(screen, includeCursor: false))
                using (Bitmap blurred = Mockup.Blur(shot, Dpi.S(28))) {
                    // The premultiplied format matches the canvas, so the backdrop can be copied
                    // straight over it.
                    backdrop = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppPArgb);
                    using (var g = Graphics.FromImage(backdrop)) {
                        g.DrawImageUnscaled(blurred, 0, 0);
                        using (var veil = new SolidBrush(Theme.IsDark
                            ? Color.FromArgb(120, 0, 0, 0) : Color.FromArgb(90, 235, 232, 245)))
                            g.FillRectangle(veil, 0, 0, screen.Width, screen.Height);
                    }
                }
            } catch {
                backdrop = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(backdrop)) g.Clear(Color.FromArgb(150, 0, 0, 0));
            }
            // A negative height makes a top-down DIB, so row 0 is the top row, just as in the GDI+
            // Bitmap that wraps the same memory with a stride of Width × 4.
            BIH bmi = new BIH();
            bmi.Size = Marshal.SizeOf(typeof(BIH));
            bmi.Width = screen.Width; bmi.Height = -screen.Height; bmi.Planes = 1; bmi.BitCount = 32;
            // The screen DC is needed only to create a compatible memory DC and is released right
            // away.
            IntPtr screenDC = GetDC(IntPtr.Zero);
            memDC = CreateCompatibleDC(screenDC);
            ReleaseDC(IntPtr.Zero, screenDC);
            IntPtr bits;
            dib = CreateDIBSection(memDC, ref bmi, 0, out bits, IntPtr.Zero, 0);
            // The previous object is kept so Dispose can select it back before the DIB is deleted.
            oldObj = SelectObject(memDC, dib);
            // The canvas wraps the DIB's own bits, so GDI+ drawing lands directly in the surface
            // that UpdateLayeredWindow reads from memDC.
            canvas = new Bitmap(screen.Width, screen.Height, screen.Width * 4,
                PixelFormat.Format32bppPArgb, bits);
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Activation is needed for key input to arrive, and for OnDeactivate to dismiss the
            // menu later when focus moves away.
            Activate();
            Native.SetForegroundWindow(Handle);
            Sound.PlayPreset("soft", app.Settings);
            // The callback returns false once the form has been disposed.
            Anim.Run(() => { if (IsDisposed) return false; Frame(); return !IsDisposed; });
        }
        /// <summary>
        /// Switching to another window or app dismisses the menu with no choice.
        /// </summary>
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); Dismiss(-1); }

        // The window fades in over 160ms and out over 170ms; cards enter 28ms apart with a 300ms back-eased
        // entrance and leave with a cubic ease.
        private float Progress(int i) {
            // While closing, every card shares the same value, falling from 1 to 0 over 170 ms
            // regardless of i.
            if (closing) {
                double c = (DateTime.Now - closedAt).TotalMilliseconds / 170;
                return (float)Math.Max(0, 1 - Anim.OutCubic(Math.Min(1, c)));
            }
            // Card i starts 28 × i ms after opening; for example, card 3 begins at 84 ms and
            // settles at 384 ms.
            double p = ((DateTime.Now - opened).TotalMilliseconds - 28 * i) / 300;
            return (float)Anim.OutBack(Math.Max(0, Math.Min(1, p)));
        }
        private byte WindowAlpha() {
            double w = closing
                ? 1 - (DateTime.Now - closedAt).TotalMilliseconds / 170
                : (DateTime.Now - opened).TotalMilliseconds / 160;
            // The fade is linear and clamped to 0 to 255; on close it reaches 0 at 170 ms, just
            // before Frame closes the form at 180 ms.
            return (byte)(255 * Math.Max(0, Math.Min(1, w)));
        }

        private void Frame() {
            if (canvas == null) return;
            // A card glows when it is under the mouse or has keyboard focus; only one of those two
            // is set at a time.
            for (int i = 0; i < items.Count; i++)
                items[i].Hover.To(i == hover || i == keyFocus ? 1 : 0);
            using (var g = Graphics.FromImage(canvas)) {
                // SourceCopy replaces the last frame's pixels instead of blending over them, which
                // keeps the premultiplied alpha from building up.
                g.CompositingMode = CompositingMode.SourceCopy;
                // The first frame fills the whole monitor. Later frames restore only the fan box,
                // because all drawing is clipped to it and pixels outside it never change.
                if (firstFrame) { g.DrawImageUnscaled(backdrop, 0, 0); firstFrame = false; }
                else g.DrawImage(backdrop, fanBox, fanBox, GraphicsUnit.Pixel);
                g.CompositingMode = CompositingMode.SourceOver;
                g.SetClip(fanBox);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                // While opening, the anchor pin fades in 1.4 times faster than the first card, so
                // it is fully visible once that card is about 71% of the way through its entrance.
                float core = closing ? Progress(0) : Math.Min(1, Progress(0) * 1.4f);
                using (var ring = new SolidBrush(Color.FromArgb((int)(70 * core), Theme.Accent)))
                    g.FillEllipse(ring, anchor.X - Dpi.S(16), anchor.Y - Dpi.S(16), Dpi.S(32), Dpi.S(32));
                using (var pin = new SolidBrush(Color.FromArgb((int)(255 * core), Theme.Accent)))
                    g.FillEllipse(pin, anchor.X - Dpi.S(8), anchor.Y - Dpi.S(8), Dpi.S(16), Dpi.S(16));
                // Cards are drawn from last to first so card 0 ends up on top, which matches
                // HitTest checking card 0 first when cards overlap.
                for (int i = items.Count - 1; i >= 0; i--) DrawCard(g, i);
            }
            Present(WindowAlpha());
            // The extra 10 ms past the fade lets one fully transparent frame be presented before
            // the window closes.
            if (closing && (DateTime.Now - closedAt).TotalMilliseconds > 180) Close();
        }

        /// <summary>
        /// Shared by drawing and hit testing, so the clickable area always follows the animated
        /// position, tilt and scale.
        /// </summary>
        private void Place(int i, out PointF c, out float angle, out float scale) {
            Item it = items[i];
            float p = Progress(i), h = Anim.Clamp01(it.Hover.Value);
            // Cards travel out from the anchor along their slot offset; hover pushes them slightly further out.
            float ox = it.Slot.X - anchor.X, oy = it.Slot.Y - anchor.Y;
            float ln = (float)Math.Sqrt(ox * ox + oy * oy);
            // Dividing by the offset's length makes hover push the card a fixed 10 × h scaled
            // pixels farther out, whatever its distance from the anchor.
            float bulge = Dpi.S(10) * h / Math.Max(1, ln);
            c = new PointF(anchor.X + ox * (1 + bulge) * p, anchor.Y + oy * (1 + bulge) * p);
            angle = it.Angle * p;
            // Scale grows from 0.35 at p = 0 to 1 at p = 1 and is capped at 1.0325 if p
            // overshoots; hover adds up to 5% more.
            scale = (0.35f + 0.65f * Math.Min(1.05f, p)) * (1 + 0.05f * h) * (i == chosen ? 1.06f : 1);
        }
        private void DrawCard(Graphics g, int i) {
            Item it = items[i];
            PointF c; float angle, scale;
            Place(i, out c, out angle, out scale);
            // The overshoot is cut at 1 here, so the opacity and hover maths below stay in range.
            float p = Math.Min(1, Progress(i));
            // Nearly hidden cards are skipped, both before their staggered entrance and at the end
            // of the fade-out.
            if (p <= 0.01f) return;
            float h = Anim.Clamp01(it.Hover.Value);
            float w = PillW, hh = PillH;
            GraphicsState state = g.Save();
            g.TranslateTransform(c.X, c.Y);
            g.RotateTransform(angle);
            g.ScaleTransform(scale, scale);
            RectangleF r = new RectangleF(-w / 2, -hh / 2, w, hh);
            // Card opacity reaches 255 when p is about 0.67, ahead of the end of the motion.
            int a = (int)(255 * Math.Min(1, p * 1.5f));
            // Six rounded rectangles, largest first, each grown by 1.6 pixels per step and shifted
            // down by 5 plus up to 3 more with hover, stack into a soft drop shadow.
            for (int k = 6; k >= 1; k--)
                using (GraphicsPath gp = Theme.RoundRect(new RectangleF(r.X - k * 1.6f, r.Y - k * 1.6f + Dpi.S(5) + h * Dpi.S(3),
                    r.Width + k * 3.2f, r.Height + k * 3.2f), Dpi.S(16) + k * 1.6f))
                using (var sh = new SolidBrush(Color.FromArgb((int)(a * (0.035f + 0.02f * h)), 0, 0, 0)))
                    g.FillPath(sh, gp);
            Color fill = Theme.IsDark ? Color.FromArgb(46, 46, 49) : Color.White;
            // Hover tints the fill up to 8% toward the accent, and beyond h = 0.3 the border
            // switches to the accent colour.
            fill = Theme.Blend(fill, Theme.Accent, 0.08f * h);
            Color ink = Theme.IsDark ? Color.FromArgb(242, 242, 242) : Color.FromArgb(22, 22, 24);
            Color mute = Theme.IsDark ? Color.FromArgb(154, 154, 160) : Color.FromArgb(122, 122, 128);
            using (GraphicsPath gp = Theme.RoundRect(r, Dpi.S(16)))
            using (var b = new SolidBrush(Color.FromArgb(a, fill)))
            using (var pen = new Pen(Color.FromArgb((int)(a * (Theme.IsDark ? 0.12f : 0.06f) + 60 * h),
                h > 0.3f ? Theme.Accent : (Theme.IsDark ? Color.White : Color.Black)), 1)) {
                g.FillPath(b, gp); g.DrawPath(pen, gp);
            }
            // A card with no hotkey text shows its 1 to 9 digit shortcut instead; when hotkey text
            // is shown, the digit still works from OnKeyDown.
            string keys = string.IsNullOrEmpty(it.Keys) ? (i < 9 ? (i + 1).ToString() : "") : it.Keys;
            // The key label's measured width plus padding is taken out of the label's space, so
            // long labels end in an ellipsis before reaching the keys.
            float keysW = keys.Length == 0 ? 0 : g.MeasureString(keys, Theme.UI(8.5f)).Width + Dpi.S(8);
            float ix = r.X + Dpi.S(18);
            Theme.DrawGlyph(g, it.Glyph, new RectangleF(ix, r.Y, Dpi.S(22), r.Height),
                Color.FromArgb(a, Theme.Blend(ink, Theme.AccentText, h)), Dpi.S(18));
            using (var lbl = new SolidBrush(Color.FromArgb(a, ink)))
            using (var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(it.Label, Theme.Semibold(11), lbl, new RectangleF(ix + Dpi.S(34), r.Y,
                    r.Right - Dpi.S(14) - keysW - (ix + Dpi.S(34)), r.Height), sf);
            if (keys.Length > 0)
                using (var km = new SolidBrush(Color.FromArgb(a, mute)))
                using (var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(keys, Theme.UI(8.5f), km, new RectangleF(r.Right - Dpi.S(16) - keysW, r.Y, keysW, r.Height), sf);
            // Restoring the saved state undoes this card's translate, rotate and scale so the next
            // card starts from the untransformed canvas.
            g.Restore(state);
        }

        private void Present(byte alpha) {
            IntPtr screenDC = GetDC(IntPtr.Zero);
            try {
                // The destination is the monitor's top-left in virtual-screen coordinates, and the
                // source starts at 0,0 of the whole-monitor DIB.
                PT dst = new PT { X = screen.X, Y = screen.Y };
                SZ size = new SZ { W = screen.Width, H = screen.Height };
                PT src = new PT();
                // AC_SRC_OVER, AC_SRC_ALPHA, ULW_ALPHA
                BLEND blend = new BLEND { Op = 0, Flags = 0, Alpha = alpha, Format = 1 };
                // The per-pixel alpha of the DIB is multiplied by the window alpha, which gives
                // the global fade; the colour key argument is unused with these flags.
                UpdateLayeredWindow(Handle, screenDC, ref dst, ref size, memDC, ref src, 0, ref blend, 2);
            } finally { ReleaseDC(IntPtr.Zero, screenDC); }
        }

        private int HitTest(Point p) {
            for (int i = 0; i < items.Count; i++) {
                PointF c; float angle, scale;
                Place(i, out c, out angle, out scale);
                // Undoes the card's transform: the point relative to the card's centre is turned
                // back by its angle and divided by its scale, then checked against the unscaled
                // pill's half sizes.
                double rad = -angle * Math.PI / 180;
                double dx = p.X - c.X, dy = p.Y - c.Y;
                float lx = (float)(dx * Math.Cos(rad) - dy * Math.Sin(rad)) / scale;
                float ly = (float)(dx * Math.Sin(rad) + dy * Math.Cos(rad)) / scale;
                // The first match wins, which is the topmost card because cards are painted in
                // reverse order.
                if (Math.Abs(lx) <= PillW / 2 && Math.Abs(ly) <= PillH / 2) return i;
            }
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            int h = closing ? -1 : HitTest(e.Location);
            // A mouse move onto a different card clears keyboard focus, so Enter then needs the
            // arrow keys again.
            if (h != hover) { hover = h; keyFocus = -1; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Any mouse-up closes the menu. A left click on a card chooses it, while a click on the
        /// backdrop or with another button closes with no choice.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (!closing) Dismiss(e.Button == MouseButtons.Left ? HitTest(e.Location) : -1); }
        protected override void OnKeyDown(KeyEventArgs e) {
            int n = items.Count;
            // Digits are limited to the number of cards. Down or Tab from no selection moves to
            // card 0 and Up moves to the last card; for example, with five cards, Up from card 0
            // gives (0 + 4) % 5 = 4. Enter acts only on keyboard focus, not on a card that is
            // merely hovered.
            if (e.KeyCode == Keys.Escape) { Dismiss(-1); }
            else if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9 && e.KeyCode - Keys.D1 < n) { Dismiss((int)e.KeyCode - (int)Keys.D1); }
            else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Tab) { keyFocus = (Math.Max(keyFocus, hover) + 1) % n; hover = -1; }
            else if (e.KeyCode == Keys.Up) { keyFocus = (Math.Max(0, Math.Max(keyFocus, hover)) + n - 1) % n; hover = -1; }
            else if (e.KeyCode == Keys.Enter && keyFocus >= 0) { Dismiss(keyFocus); }
            else { base.OnKeyDown(e); return; }
            // Only keys handled above are marked handled; all others fall through to the base
            // handler.
            e.Handled = true;
        }

        public void Dismiss(int choice) {
            // Later calls while the fade runs are ignored, so a key press and a click cannot both
            // choose.
            if (closing || IsDisposed) return;
            closing = true; chosen = choice; closedAt = DateTime.Now;
            // With no choice the form closes once the fade ends and nothing runs.
            if (choice < 0) return;
            string id = items[choice].Id;
            // The chosen action runs once the fan has closed.
            FormClosed += delegate {
                // The id is read when Dismiss is called, and the action starts from the FormClosed
                // event after the popup has gone.
                if (id == "settings") app.OpenSettings(); else app.RunActionLater(id);
            };
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The canvas wraps the DIB's memory, so it is disposed before the DIB is freed.
                if (canvas != null) canvas.Dispose();
                // The original object is selected back into memDC so the DIB is no longer selected
                // when it is deleted, and then the DC is deleted.
                if (memDC != IntPtr.Zero) { SelectObject(memDC, oldObj); DeleteObject(dib); DeleteDC(memDC); }
                if (backdrop != null) backdrop.Dispose();
            }
            base.Dispose(disposing);
        }

        private class Item {
            public string Id, Label, Glyph, Keys;
            /// <summary>
            /// The card's resting centre in monitor-local pixels; Place scales its offset from the
            /// anchor by the entrance progress.
            /// </summary>
            public PointF Slot;
            public float Angle;
            /// <summary>
            /// Animated hover amount; readers clamp it to 0 to 1 before use.
            /// </summary>
            public Spring Hover;
        }
        /// <summary>
        /// Field order and widths follow the Win32 BITMAPINFOHEADER layout that CreateDIBSection
        /// reads; a Compression of 0 means uncompressed RGB.
        /// </summary>
        private struct BIH { public int Size, Width, Height; public short Planes, BitCount; public int Compression, SizeImage, XPels, YPels, ClrUsed, ClrImportant; }
        /// <summary>
        /// Follows BLENDFUNCTION byte for byte: blend operation, flags, constant alpha and alpha
        /// format.
        /// </summary>
        private struct BLEND { public byte Op, Flags, Alpha, Format; }
        private struct PT { public int X, Y; }
        private struct SZ { public int W, H; }
    }
}
