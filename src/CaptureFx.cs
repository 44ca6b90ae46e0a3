/*
 * Plays the capture animation picked in the settings. Resolve turns the stored setting into an
 * effect id, and Play then does nothing, runs the existing flash, or opens an FxWindow. FxWindow
 * builds its particles or a scaled copy of the screenshot in its constructor. When its handle is
 * created it allocates a top-down premultiplied DIB that a GDI+ canvas draws into directly. Once
 * shown, each timer tick clears that canvas, draws the effect from the time elapsed since OnShown,
 * and pushes the pixels with UpdateLayeredWindow; the window closes itself after its duration, and
 * Dispose frees the GDI objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valroria
{
    // Playback of the capture "animation" setting. Flash uses the existing flash;
    // the other effects run in a click-through layered overlay around the area.
    internal static class CaptureFx
    {
        /// <summary>
        /// Ids and Names are parallel arrays: Names[i] is the display label for Ids[i], so both
        /// must keep the same order and length.
        /// </summary>
        public static readonly string[] Ids = { "none", "flash", "confetti", "sparkles", "pixels", "fly" };
        public static readonly string[] Names = { "None", "Camera flash", "Confetti burst", "Sparkles", "Disintegrate", "Fly to tray" };

        /// <summary>
        /// Returns the stored id only when it is one of Ids; an empty or unknown value falls back
        /// to the CaptureFlash flag, so that case gives "flash" when the flag is true and "none"
        /// otherwise.
        /// </summary>
        public static string Resolve(AppSettings s)
        {
            string v = s.CaptureAnimation;
            if (string.IsNullOrEmpty(v) || Array.IndexOf(Ids, v) < 0)
                return s.CaptureFlash ? "flash" : "none";
            return v;
        }

        public static void Play(string kind, Rectangle area, Bitmap img)
        {
            // A zero-sized area or Presentation.Quiet skips every effect, including the flash.
            if (area.Width <= 0 || area.Height <= 0 || Presentation.Quiet) return;
            switch (kind)
            {
                case "none":
                    break;
                case "flash":
                    FlashForm.Play(area);
                    break;
                // Every other id, unknown ones included, goes to FxWindow, whose constructor
                // treats any kind it does not recognise as fly; exceptions from creating or
                // showing the window are swallowed, so a failed effect never interrupts the
                // capture.
                default:
                    try { new FxWindow(kind, area, img).Show(); } catch { }
                    break;
            }
        }
    }

    // A click-through, topmost layered window sized to its effect's bounds and
    // excluded from screen capture while animating.
    internal class FxWindow : Form
    {
        private readonly string kind;
        private readonly Rectangle area;
        /// <summary>
        /// Window bounds in screen coordinates; every effect draws in screen coordinates and Frame
        /// shifts by -win to map onto the canvas.
        /// </summary>
        private readonly Rectangle win;
        /// <summary>
        /// The timer only sets the redraw rate; positions come from elapsed time, so late or
        /// skipped ticks change smoothness but not timing.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 15 };
        private readonly double duration;
        private DateTime start;
        /// <summary>
        /// memDC owns the DIB while it is selected in; oldObj is the object it replaced and must be
        /// selected back before the DIB is deleted.
        /// </summary>
        private IntPtr memDC = IntPtr.Zero, dib = IntPtr.Zero, oldObj = IntPtr.Zero;
        /// <summary>
        /// Wraps the DIB's own pixel memory, so GDI+ drawing lands directly in what Push sends to
        /// the screen.
        /// </summary>
        private Bitmap canvas;
        private Bitmap shot;                           // screenshot for fly

        // particles; layout depends on the effect (confetti: x, y, vx, vy, angle, spin, colorIndex, shape)
        private readonly List<float[]> parts = new List<float[]>();
        /// <summary>
        /// One colour per pixels block, looked up through the index stored in that block's p[5].
        /// </summary>
        private readonly List<Color> colors = new List<Color>();
        private readonly Random rnd = new Random();
        /// <summary>
        /// block is the side of a pixels block in screen pixels; simSteps counts the 60 Hz confetti
        /// steps already applied.
        /// </summary>
        private int block, simSteps;

        public FxWindow(string kind, Rectangle area, Bitmap img)
        {
            this.kind = kind;
            this.area = area;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Rectangle screen = Screen.FromRectangle(area).Bounds;
            float f = Dpi.Factor;
            switch (kind)
            {
                case "confetti":
                    // The confetti window reaches 180*f past each side, 160*f above and 320*f
                    // below the area, so pieces have room to fall, and it is clipped to the
                    // monitor.
                    win = Rectangle.Intersect(screen, Rectangle.FromLTRB(area.Left - (int)(180 * f), area.Top - (int)(160 * f),
                                                                         area.Right + (int)(180 * f), area.Bottom + (int)(320 * f)));
                    duration = 1.5;
                    // 110 pieces, advanced in Confetti() in fixed steps.
                    for (int i = 0; i < 110; i++)
                        parts.Add(new float[] { area.Left + (float)rnd.NextDouble() * area.Width,
                                                area.Top + (float)rnd.NextDouble() * Math.Min(area.Height, 60f * f),
                                                (float)(rnd.NextDouble() - 0.5) * 9 * f, -(3 + (float)rnd.NextDouble() * 9) * f,
                                                (float)rnd.NextDouble() * 360, (float)(rnd.NextDouble() - 0.5) * 24,
                                                rnd.Next(StickerSets.Vivid.Length), (float)rnd.NextDouble() });  // [7] shape
                    break;
                case "sparkles":
                    win = Rectangle.Intersect(screen, Rectangle.Inflate(area, (int)(48 * f), (int)(48 * f)));
                    duration = 1.1;
                    // Every third sparkle (i = 0, 3, 6…) lands anywhere inside the area; the rest
                    // land on its outline.
                    for (int i = 0; i < 26; i++)
                    {
                        PointF at;
                        if (i % 3 == 0)
                            at = new PointF(area.Left + (float)rnd.NextDouble() * area.Width, area.Top + (float)rnd.NextDouble() * area.Height);
                        else
                        {
                            // a point along the area's outline
                            double d = rnd.NextDouble() * 2 * (area.Width + area.Height);
                            // d walks the perimeter clockwise: top edge left to right, right edge
                            // downward, bottom edge right to left, left edge upward; for a 100×50
                            // area, d = 120 lands on the right edge 20 pixels below the top.
                            at = d < area.Width ? new PointF(area.Left + (float)d, area.Top)
                               : d < area.Width + area.Height ? new PointF(area.Right, area.Top + (float)(d - area.Width))
                               : d < 2 * area.Width + area.Height ? new PointF(area.Right - (float)(d - area.Width - area.Height), area.Bottom)
                               : new PointF(area.Left, area.Bottom - (float)(d - 2 * area.Width - area.Height));
                        }
                        // Layout: x, y, start delay of 0–0.55 s, peak size of 10*f to 28*f, base
                        // angle of 0–45 degrees.
                        parts.Add(new float[] { at.X, at.Y, (float)rnd.NextDouble() * 0.55f,
                                                (10 + (float)rnd.NextDouble() * 18) * f, (float)rnd.NextDouble() * 45 });
                    }
                    break;
                case "pixels":
                    // The window extends 220*f up and to the right but only 40*f left and down,
                    // because blocks drift up and to the right.
                    win = Rectangle.Intersect(screen, Rectangle.FromLTRB(area.Left - (int)(40 * f), area.Top - (int)(220 * f),
                                                                         area.Right + (int)(220 * f), area.Bottom + (int)(40 * f)));
                    duration = 1.3;
                    // Blocks are at least 6*f pixels, otherwise the longest side divided by 46; a
                    // 920×400 area at f = 1 gives max(6, 20) = 20, so 46 columns by 20 rows.
                    block = Math.Max((int)(6 * f), Math.Max(area.Width, area.Height) / 46);
                    // Ceiling division, so a partial block at the right or bottom edge still gets
                    // its own cell.
                    int cols = Math.Max(1, (area.Width + block - 1) / block), rows = Math.Max(1, (area.Height + block - 1) / block);
                    // Drawing the screenshot into a cols×rows bitmap leaves one averaged colour
                    // per block.
                    using (Bitmap map = new Bitmap(cols, rows, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics mg = Graphics.FromImage(map))
                        {
                            mg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            mg.DrawImage(img, 0, 0, cols, rows);
                        }
                        for (int r = 0; r < rows; r++)
                            for (int c = 0; c < cols; c++)
                            {
                                // Layout: x, y of the block's top-left; a start delay that grows
                                // from 0 to 0.55 s left to right plus up to 0.2 s of jitter, so
                                // the break-up sweeps across; a drift of 20*f to 80*f right and
                                // 40*f to 180*f up; the colour index; a final rotation within ±45
                                // degrees.
                                parts.Add(new float[] {
                                    area.Left + c * block, area.Top + r * block,
                                    (float)c / cols * 0.55f + (float)rnd.NextDouble() * 0.2f,
                                    (20 + (float)rnd.NextDouble() * 60) * f, -(40 + (float)rnd.NextDouble() * 140) * f,
                                    colors.Count, (float)(rnd.NextDouble() - 0.5) * 90 });
                                // The colour is added after the part, so colors.Count captured
                                // above equals this colour's index.
                                colors.Add(map.GetPixel(c, r));
                            }
                    }
                    break;
                default: // fly
                    // Fly covers the whole monitor, since the shot travels to a corner of the
                    // working area.
                    win = screen;
                    duration = 0.75;
                    // Only shrinks, never enlarges: the longest side is capped at 900, so an
                    // 1800×1000 shot becomes 900×500.
                    double scale = Math.Min(1, 900.0 / Math.Max(img.Width, img.Height));
                    shot = new Bitmap(Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale)), PixelFormat.Format32bppPArgb);
                    using (Graphics sg = Graphics.FromImage(shot))
                    {
                        sg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        sg.DrawImage(img, 0, 0, shot.Width, shot.Height);
                    }
                    break;
            }
            // An empty intersection, such as an area off this monitor, falls back to the area
            // itself, so the window and its DIB always have a positive size.
            if (win.Width <= 0 || win.Height <= 0) win = area;
            Bounds = win;
            timer.Tick += (s, e) => Frame();
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// Layered is required by UpdateLayeredWindow, transparent lets clicks pass through, tool
        /// window keeps it off the taskbar and Alt+Tab, and no-activate together with
        /// ShowWithoutActivation leaves focus where it was.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get { const int WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000, WS_EX_TOPMOST = 0x8;
                  CreateParams cp = base.CreateParams; cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Excluding the overlay keeps it out of any capture taken while it animates.
            ScreenCapture.ExcludeFromCapture(Handle);

            BIH bmi = new BIH();
            bmi.Size = Marshal.SizeOf(typeof(BIH));
            bmi.Width = win.Width;
            bmi.Height = -win.Height;        // top-down
            bmi.Planes = 1; bmi.BitCount = 32;

            // The screen DC is needed only to create a compatible memory DC and is released at
            // once.
            IntPtr screenDC = GetDC(IntPtr.Zero);
            memDC = CreateCompatibleDC(screenDC);
            ReleaseDC(IntPtr.Zero, screenDC);
            // CreateDIBSection returns a pointer to the pixel memory in bits; selecting the DIB
            // into memDC lets UpdateLayeredWindow read those same pixels.
            dib = CreateDIBSection(memDC, ref bmi, 0, out IntPtr bits, IntPtr.Zero, 0);
            oldObj = SelectObject(memDC, dib);
            // premultiplied ARGB DIB == byte order we push with AC_SRC_ALPHA
            canvas = new Bitmap(win.Width, win.Height, win.Width * 4, PixelFormat.Format32bppPArgb, bits);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Timing starts once the window is visible, and the first frame is drawn here instead
            // of waiting for the first tick.
            start = DateTime.Now;
            Frame();
            timer.Start();
        }

        private void Frame()
        {
            double t = (DateTime.Now - start).TotalSeconds;
            // canvas is null once Dispose has run, so a late tick closes instead of drawing into
            // freed memory.
            if (t >= duration || canvas == null)
            {
                timer.Stop();
                Close();
                return;
            }
            using (Graphics g = Graphics.FromImage(canvas))
            {
                // Every effect redraws everything from its state each frame, so the previous frame
                // is cleared to fully transparent first.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TranslateTransform(-win.X, -win.Y);   // virtual coordinates
                switch (kind)
                {
                    case "confetti": Confetti(g, t); break;
                    case "sparkles": Sparkles(g, t); break;
                    case "pixels": Pixels(g, t); break;
                    default: Fly(g, t); break;
                }
            }
            Push();
        }

        // ---- per-frame composite (premultiplied ARGB) ----

        private void Push()
        {
            IntPtr screenDC = GetDC(IntPtr.Zero);
            PT dst = new PT { X = win.X, Y = win.Y };
            PT src = new PT();
            SZ sz = new SZ { W = win.Width, H = win.Height };
            BLEND blend = new BLEND { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
            UpdateLayeredWindow(Handle, screenDC, ref dst, ref sz, memDC, ref src, 0, ref blend, 0x2);
            ReleaseDC(IntPtr.Zero, screenDC);
        }

        // ---- effects ----

        private void Confetti(Graphics g, double t)
        {
            // fade stays at 1 until the last 0.4 s, then falls linearly to 0; with a duration of
            // 1.5, t = 1.3 gives 0.5.
            float fade = (float)Math.Max(0, Math.Min(1, (duration - t) / 0.4));
            // Advance the sim by whole 60 Hz steps for frame-rate independence.
            int targetSteps = (int)(t * 60);
            float f = Dpi.Factor;
            while (simSteps < targetSteps)
            {
                foreach (float[] p in parts)
                {
                    p[0] += p[2]; p[1] += p[3];
                    // Each step adds 0.32*f of gravity to the vertical speed, then damps both
                    // speeds by 1.5%.
                    p[3] += 0.32f * f; p[2] *= 0.985f; p[3] *= 0.985f;
                }
                simSteps++;
            }
            foreach (float[] p in parts)
            {
                // Sway is recomputed from time, not stored, giving up to ±6*f pixels; p[7] offsets
                // the phase so pieces do not swing together.
                float sway = (float)(Math.Sin(t * 60 / 9 + p[7] * 6) * 6) * f;
                float cx = p[0] + sway, cy = p[1];
                GraphicsState gs = g.Save();
                g.TranslateTransform(cx, cy);
                g.RotateTransform(p[4] + p[5] * (float)(t * 60));
                // flutter squashes the height between 0 and full size, so each piece seems to turn
                // over as it falls.
                float flutter = (float)Math.Abs(Math.Cos(t * 60 / 6 + p[7] * 10));
                Color c = StickerSets.Vivid[(int)p[6]];
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(255 * fade), c)))
                {
                    // Shape values below 0.25, about a quarter of the pieces, become dots; the
                    // rest become ribbons.
                    if (p[7] < 0.25f)
                        g.FillEllipse(b, -3.5f * f, -3.5f * f * flutter, 7 * f, 7 * f * flutter);
                    else
                        g.FillRectangle(b, -5f * f, -2.5f * f * flutter, 10 * f, 5 * f * flutter); // ribbon, 2:1
                }
                g.Restore(gs);
            }
        }

        private void Sparkles(Graphics g, double t)
        {
            foreach (float[] p in parts)
            {
                // Each sparkle lives 0.5 s after its delay; the largest delay of 0.55 s ends at
                // 1.05 s, inside the 1.1 s duration.
                double life = (t - p[2]) / 0.5;
                if (life <= 0 || life >= 1) continue;
                // The sine makes the size grow from 0, peak at mid-life and shrink back to 0.
                float sz = p[3] * (float)Math.Sin(life * Math.PI);
                GraphicsState gs = g.Save();
                g.TranslateTransform(p[0], p[1]);
                g.RotateTransform(p[4] + (float)life * 90);
                using (SolidBrush glow = new SolidBrush(Color.FromArgb(70, 255, 230, 140)))
                    g.FillEllipse(glow, -sz * 0.7f, -sz * 0.7f, sz * 1.4f, sz * 1.4f);
                // A faint glow sits under a near-white star, with a smaller yellow star drawn on
                // top as the core.
                using (GraphicsPath p4 = Star(sz)) // four-point star
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(250, 255, 252, 230))) g.FillPath(b, p4);
                using (GraphicsPath p4 = Star(sz * 0.45f))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 255, 214, 10))) g.FillPath(b, p4);
                g.Restore(gs);
            }
        }

        /// <summary>
        /// Eight points every 45 degrees alternate between radius r and 0.18r, giving a four-point
        /// star with tips at 0, 90, 180 and 270 degrees; the caller disposes the path.
        /// </summary>
        private static GraphicsPath Star(float r)
        {
            GraphicsPath p = new GraphicsPath();
            PointF[] pts = new PointF[8];
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4, rr = i % 2 == 0 ? r : r * 0.18f;
                pts[i] = new PointF((float)(Math.Cos(a) * rr), (float)(Math.Sin(a) * rr));
            }
            p.AddPolygon(pts);
            return p;
        }

        private void Pixels(Graphics g, double t)
        {
            // Antialiasing is turned off so the blocks keep hard square edges.
            g.SmoothingMode = SmoothingMode.None;
            foreach (float[] p in parts)
            {
                // Before its delay b is 0, so the block sits in place, opaque and full-sized,
                // until its turn.
                double b = Math.Max(0, (t - p[2]) / 0.6);
                if (b >= 1) continue;
                // Squaring b makes the movement start slowly and speed up, while the alpha below
                // fades linearly.
                float e = (float)(b * b);
                Color c = colors[(int)p[5]];
                int a = (int)(255 * (1 - b));
                // Blocks shrink to 40% of their size as e reaches 1.
                float size = block * (1 - e * 0.6f);
                GraphicsState gs = g.Save();
                // Adding half a block moves the origin to the block's centre, so the rotation and
                // shrinking happen around it.
                g.TranslateTransform(p[0] + p[3] * e * 3 + block / 2f, p[1] + p[4] * e * 1.5f + block / 2f);
                g.RotateTransform(p[6] * e);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(a, c)))
                    g.FillRectangle(brush, -size / 2, -size / 2, size, size);
                g.Restore(gs);
            }
        }

        private void Fly(Graphics g, double t)
        {
            // p stays 0 for the first 18% of the duration, then eases in as ((u − 0.18)/0.82)^2.2;
            // u = 0.59 gives about 0.22.
            double u = t / duration;
            // brief hold, then ease into the tray
            double p = u < 0.18 ? 0 : Math.Pow((u - 0.18) / 0.82, 2.2);
            Rectangle wa = Screen.FromRectangle(area).WorkingArea;
            // The target keeps the area's aspect ratio with its longest side at Dpi.S(40).
            float dw = Dpi.S(40) * (float)area.Width / Math.Max(area.Width, area.Height);
            float dh = Dpi.S(40) * (float)area.Height / Math.Max(area.Width, area.Height);
            // The target is centred Dpi.S(60) in from the working area's right edge and straddles
            // its bottom edge.
            RectangleF target = new RectangleF(wa.Right - Dpi.S(60) - dw / 2, wa.Bottom - dh / 2, dw, dh);
            // During the hold the shot dips to 96% of its size and back, a small pulse before it
            // moves.
            float scaleJitter = u < 0.18 ? (float)(1 - 0.04 * Math.Sin(u / 0.18 * Math.PI)) : 1;

            float cx = Lerp(area.X + area.Width / 2f, target.X + dw / 2, p);
            float cy = Lerp(area.Y + area.Height / 2f, target.Y + dh / 2, p);
            float w = Lerp(area.Width, dw, p) * scaleJitter, h = Lerp(area.Height, dh, p) * scaleJitter;
            RectangleF r = new RectangleF(cx - w / 2, cy - h / 2, w, h);
            // alpha stays full until the last 15%, then falls linearly; u = 0.925 gives 127.
            int alpha = (int)(255 * Math.Min(1, (1 - u) / 0.15));
            // The corner radius shrinks from Dpi.S(10)+2 to 2 as the shot reaches the target.
            float radius = Math.Max(2, Dpi.S(10) * (1 - (float)p) + 2);
            // Three rounded rectangles, each wider and shifted 4 pixels down, overlap at alpha/10
            // so the shadow darkens towards the card.
            for (int i = 3; i >= 1; i--) // drop shadow
                using (GraphicsPath gp = Theme.RoundRect(new RectangleF(r.X - i * 2, r.Y - i * 2 + 4, r.Width + i * 4, r.Height + i * 4), radius + i * 2))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha / 10, 0, 0, 0))) g.FillPath(b, gp);

            g.InterpolationMode = InterpolationMode.Bilinear;
            using (GraphicsPath clip = Theme.RoundRect(r, radius))
            {
                g.SetClip(clip);
                using (ImageAttributes ia = new ImageAttributes())
                {
                    // Matrix33 scales the image's alpha, fading the screenshot with alpha;
                    // clipping to the rounded rectangle gives it round corners.
                    ColorMatrix cm = new ColorMatrix { Matrix33 = alpha / 255f };
                    ia.SetColorMatrix(cm);
                    g.DrawImage(shot, Rectangle.Round(r), 0, 0, shot.Width, shot.Height, GraphicsUnit.Pixel, ia);
                }
                g.ResetClip();
                using (Pen edge = new Pen(Color.FromArgb(alpha * 200 / 255, 255, 255, 255), 2))
                    g.DrawPath(edge, clip);
            }
        }

        /// <summary>
        /// Linear interpolation: t = 0 gives a and t = 1 gives b.
        /// </summary>
        private static float Lerp(float a, float b, double t) { return (float)(a + (b - a) * t); }

        protected override void Dispose(bool disposing)
        {
            // The managed objects are freed only when disposing; canvas goes first because it
            // wraps the DIB's memory, which the block below frees.
            if (disposing)
            {
                timer.Dispose();
                if (canvas != null) { canvas.Dispose(); canvas = null; }
                if (shot != null) shot.Dispose();
            }
            // The GDI handles are released on either path, and the old object is selected back
            // first because GDI does not delete a bitmap still selected into a DC.
            if (memDC != IntPtr.Zero)
            {
                SelectObject(memDC, oldObj);
                DeleteObject(dib);
                DeleteDC(memDC);
                memDC = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// These structs mirror the Win32 POINT, SIZE, BLENDFUNCTION and BITMAPINFOHEADER layouts,
        /// so their field order and sizes must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct PT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct SZ { public int W, H; }
        [StructLayout(LayoutKind.Sequential)] private struct BLEND { public byte Op, Flags, Alpha, Format; }
        [StructLayout(LayoutKind.Sequential)] private struct BIH
        {
            public int Size, Width, Height; public short Planes, BitCount;
            public int Compression, SizeImage, XPels, YPels, ClrUsed, ClrImportant;
        }
        [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref PT dst, ref SZ size, IntPtr hdcSrc, ref PT src, int key, ref BLEND blend, int flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BIH bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
    }
}
