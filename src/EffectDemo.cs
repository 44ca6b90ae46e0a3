/*
 * Paints a rectangle centred in the control, filled with the supplied picture scaled to cover it
 * or with a drawn mock window, and clipped to the outline of an EffectFrame. It then passes that
 * frame to PreviewEffects.Draw with a time that keeps growing. A 30 ms timer runs only while the
 * window handle exists, and it only invalidates; all drawing happens in OnPaint. A resize discards
 * the cached frame and scaled picture so the next paint rebuilds both.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Mock window or scaled image showing the selected effect live.</summary>
    internal class EffectDemo : FluentControl
    {
        private readonly Bitmap image;
        private Bitmap scaled;
        private EffectFrame frame;
        private readonly Timer timer = new Timer { Interval = 30 };
        private readonly DateTime start = DateTime.Now;
        // Whether the last paint drew the effect, so the tick after turning it off clears it.
        private bool drawn;

        /// <summary>
        /// These fields are read on every paint, so a change shows on the next timer tick with no
        /// other call.
        /// </summary>
        public string Effect = "Comet";
        public string ColorKey = "accent";
        public float Speed = 1f;
        public bool On = true;

        public EffectDemo(Bitmap image)
        {
            this.image = image;
            Height = S(180);
            // The tick only asks for a repaint, and skips it while the effect is off or the
            // control is disabled and the last paint has no effect left to clear.
            timer.Tick += (s, e) => { if (On && Enabled || drawn) Invalidate(); };
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); timer.Start(); }
        protected override void OnHandleDestroyed(EventArgs e) { timer.Stop(); base.OnHandleDestroyed(e); }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Both caches are sized from FrameRect, which depends on Width and Height, so OnPaint
            // rebuilds them lazily.
            frame = null;
            if (scaled != null) { scaled.Dispose(); scaled = null; }
        }

        RectangleF FrameRect
        {
            get
            {
                // The width is Width less S(48), capped at S(320); the height is always S(140);
                // the rectangle is centred both ways.
                float w = Math.Min(Width - S(48), S(320)), h = S(140);
                return new RectangleF((Width - w) / 2, (Height - h) / 2, w, h);
            }
        }

        void EnsureScaled(RectangleF r)
        {
            // With no image or a rect under 2 wide, scaled stays null and OnPaint draws the mock
            // instead.
            if (image == null || scaled != null || r.Width < 2) return;
            scaled = new Bitmap((int)r.Width, (int)r.Height);
            using (var g = Graphics.FromImage(scaled))
            {
                // This is cover scaling: the larger ratio fills the rect and the overflow is
                // cropped evenly. For a 320×140 rect and a 640×480 image, s is max(0.5, 0.29) =
                // 0.5, which gives 320×240 drawn at y = -50.
                double s = Math.Max(r.Width / image.Width, r.Height / image.Height);
                int w = (int)Math.Ceiling(image.Width * s), h = (int)Math.Ceiling(image.Height * s);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, new Rectangle((scaled.Width - w) / 2, (scaled.Height - h) / 2, w, h));
            }
        }

        void DrawMock(Graphics g, RectangleF r)
        {
            using (var b = new SolidBrush(Theme.Canvas)) g.FillRectangle(b, r);
            // An inset card with three dots along its top, four bars at fixed fractions of the
            // inner width, and an accent block in its lower right corner.
            var win = RectangleF.Inflate(r, -S(18), -S(16));
            Theme.FillRound(g, win, S(5), Theme.IsDark ? Color.FromArgb(43, 43, 43) : Color.White);
            for (int i = 0; i < 3; i++)
                Theme.FillRound(g, new RectangleF(win.X + S(10) + i * S(12), win.Y + S(9), S(7), S(7)), S(4), Theme.TextTertiary);
            float[] lines = { .62f, .8f, .45f, .7f };
            for (int i = 0; i < lines.Length; i++)
                Theme.FillRound(g, new RectangleF(win.X + S(12), win.Y + S(28) + i * S(14), (win.Width - S(24)) * lines[i], S(6)), S(3),
                    Color.FromArgb(90, Theme.TextTertiary));
            Theme.FillRound(g, new RectangleF(win.Right - S(64), win.Bottom - S(26), S(52), S(16)), S(4), Theme.Accent);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            var r = FrameRect;
            // Below 20 wide only the background is cleared.
            if (r.Width < 20) return;
            if (frame == null) frame = new EffectFrame(r, S(6));
            EnsureScaled(r);
            // Restoring this state removes the clip before the border stroke, so the outline is
            // drawn unclipped.
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pth = frame.Path())
            {
                g.SetClip(pth);
                if (scaled != null) g.DrawImage(scaled, r.X, r.Y, scaled.Width, scaled.Height);
                else DrawMock(g, r);
            }
            g.Restore(state);
            Theme.DrawRound(g, r, S(6), Theme.ControlStroke, 1);
            // The time is the seconds since construction times Speed, so it keeps running while
            // the effect is off.
            drawn = On && Enabled;
            if (drawn)
                PreviewEffects.Draw(g, frame, Effect, PreviewEffects.ColorsFor(ColorKey),
                    (DateTime.Now - start).TotalSeconds * Speed);
        }

        protected override void Dispose(bool disposing)
        {
            // image is not disposed here; it stays with whoever passed it in.
            if (disposing) { timer.Dispose(); if (scaled != null) scaled.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
