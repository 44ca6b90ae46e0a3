/*
 * Runs an auto-scrolling capture from a small toolbar placed beside the region. When shown, it
 * captures a first frame, scrolls once and starts a timer. Each tick recaptures the region and
 * compares per-row hashes with the last accepted frame to find how many rows the content moved. It
 * then keeps only the newly revealed bottom rows as a strip. The strips, the running height and
 * the previous hashes carry state between ticks. Finish stacks the strips into one bitmap,
 * restores the cursor and passes the result to the callback at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Auto-scrolling capture: takes a frame, scrolls the content under
    /// the region, detects how far it moved from overlap rows and stitches the new
    /// sections. Capture stops when the content stops moving, the user presses Esc
    /// or clicks Done, or the size limit is reached.</summary>
    class ScrollCapture : Form
    {
        readonly Rectangle rect;
        readonly Action<Bitmap> done;
        readonly List<Bitmap> strips = new List<Bitmap>();
        readonly Timer timer = new Timer { Interval = 450 };
        /// <summary>
        /// Row hashes of the last accepted frame; only replaced when a shift was found, so a
        /// stalled frame never becomes the reference.
        /// </summary>
        int[] prevRows;
        /// <summary>
        /// stalls counts consecutive ticks without a usable shift and is reset on every success.
        /// </summary>
        int totalH, frames, stalls;
        Point savedCursor;
        bool finished;

        public ScrollCapture(Rectangle rect, Action<Bitmap> done)
        {
            this.rect = rect;
            this.done = done;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Flyout; Font = Theme.UI(10);
            DoubleBuffered = true;
            ClientSize = new Size(Dpi.S(330), Dpi.S(48));
            var doneButton = new FluentButton("Done", "\uE73E", ButtonKind.Accent) { Bounds = new Rectangle(Dpi.S(226), Dpi.S(8), Dpi.S(94), Dpi.S(32)) };
            doneButton.Click += (s, e) => Finish();
            Controls.Add(doneButton);
            var wa = Screen.FromRectangle(rect).WorkingArea;
            // Centres the toolbar on the region horizontally, clamped to the work area; e.g. work
            // area 0..1920, width 330, region centre 1900 gives 1735, clamped to 1590.
            int cx = Math.Max(wa.Left, Math.Min(wa.Right - Width, rect.X + rect.Width / 2 - Width / 2));
            // Prefers below the region, then above it, else the top-right corner of the work area.
            if (rect.Bottom + Dpi.S(10) + Height <= wa.Bottom) Location = new Point(cx, rect.Bottom + Dpi.S(10));
            else if (rect.Top - Height - Dpi.S(10) >= wa.Top) Location = new Point(cx, rect.Top - Height - Dpi.S(10));
            else Location = new Point(wa.Right - Width - Dpi.S(12), wa.Top + Dpi.S(12));
            timer.Tick += Tick;
        }
        /// <summary>
        /// Showing without activation leaves focus with the window being captured.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= 0x80 | 0x08; return cp; } }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.RoundCorners(Handle, false);
            ScreenCapture.ExcludeFromCapture(Handle);
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            savedCursor = Cursor.Position;
            // The first frame is kept whole; later frames only add their new bottom rows.
            var first = ScreenCapture.CaptureRect(rect, false);
            strips.Add(first);
            totalH = first.Height;
            prevRows = RowHashes(first);
            frames = 1;
            ScrollOnce();
            timer.Start();
        }
        Point Center { get { return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2); } }
        void ScrollOnce()
        {
            Cursor.Position = Center;
            // Wheel notches scale with region height, one per 260 px, clamped 1..5; 800 px gives
            // 3, 2000 px gives 5, 200 px gives 1.
            int clicks = Math.Max(1, Math.Min(5, rect.Height / 260));
            Native.mouse_event(Native.MOUSEEVENTF_WHEEL, 0, 0, -120 * clicks, IntPtr.Zero);
        }

        void Tick(object sender, EventArgs e)
        {
            // Key 27 is Escape, and bit 0x8000 means it is down now; it is polled because this
            // unactivated form receives no key events.
            if ((Native.GetAsyncKeyState(27) & 0x8000) != 0) { Finish(); return; }  // Esc → stop
            var cur = ScreenCapture.CaptureRect(rect, false);
            var rows = RowHashes(cur);
            int shift = FindShift(prevRows, rows);
            // Both no movement (0) and no confident match (-1) count as a stall; one stall retries
            // the scroll, two in a row end the capture.
            if (shift <= 0)
            {
                cur.Dispose();
                if (++stalls >= 2) Finish(); else ScrollOnce();
                return;
            }
            stalls = 0;
            // Keeps the bottom shift rows, which just scrolled into view; height 600 and shift 150
            // keep rows 450..599.
            strips.Add(ImageUtil.Crop(cur, new Rectangle(0, cur.Height - shift, cur.Width, shift)));
            cur.Dispose();
            totalH += shift;
            prevRows = rows;
            frames++;
            Invalidate();
            if (totalH > 32000 || frames > 120) Finish(); else ScrollOnce();
        }

        // One hash per row, sampling mid-width so edge scrollbars don't interfere.
        static int[] RowHashes(Bitmap b)
        {
            // Locking as 32bpp ARGB makes each pixel one int, so stride/4 is ints per row.
            var bd = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new int[bd.Stride / 4 * b.Height];
            Marshal.Copy(bd.Scan0, px, 0, px.Length);
            int stride = bd.Stride / 4;
            b.UnlockBits(bd);
            var rh = new int[b.Height];
            // Samples about 240 columns between 3% and 92% of the width; width 1000 gives x0=30,
            // x1=920, step 3.
            int x0 = b.Width * 3 / 100, x1 = b.Width * 92 / 100, step = Math.Max(1, (x1 - x0) / 240);
            for (int y = 0; y < b.Height; y++)
            {
                // FNV-1a offset basis and prime, applied to whole pixel values rather than bytes.
                int hash = unchecked((int)2166136261);
                for (int x = x0; x < x1; x += step) hash = (hash ^ px[y * stride + x]) * 16777619;
                rh[y] = hash;
            }
            return rh;
        }

        // Returns rows the content scrolled (prev[y] == cur[y - shift]); 0 if it
        // didn't move, -1 if no confident match (animation / reflow).
        static int FindShift(int[] prev, int[] cur)
        {
            int n = prev.Length;
            int same = 0;
            for (int y = 0; y < n; y++) if (prev[y] == cur[y]) same++;
            if (same > n * 0.97) return 0;
            // Minimum overlap is 8 rows or a sixth of the height; n=600 tries shifts 1..500.
            int minOv = Math.Max(8, n / 6);
            int best = -1; double bestErr = 1;
            for (int s = 1; s <= n - minOv; s++)
            {
                int ov = n - s, diffs = 0, allowed = (int)(ov * 0.20);
                // Counting stops once diffs pass 20% of the overlap, so a bad candidate's error
                // stays near 0.2. Strict < keeps the smallest shift on ties.
                for (int y = 0; y < ov && diffs <= allowed; y++) if (prev[y + s] != cur[y]) diffs++;
                double err = (double)diffs / ov;
                if (err < bestErr) { bestErr = err; best = s; }
            }
            return bestErr < 0.15 ? best : -1;
        }

        void Finish()
        {
            if (finished) return;
            finished = true;
            timer.Stop();
            Cursor.Position = savedCursor;
            Hide();
            // totalH always equals the sum of the strip heights, so the strips fill the bitmap
            // exactly.
            var result = new Bitmap(rect.Width, totalH, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(result))
            {
                int y = 0;
                foreach (var s in strips) { g.DrawImage(s, new Rectangle(0, y, s.Width, s.Height)); y += s.Height; s.Dispose(); }
            }
            strips.Clear();
            // The form closes before the callback, which then owns the result bitmap.
            Close();
            done(result);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(BackColor);
            if (!Theme.IsWin11) using (var p = new Pen(Theme.ControlStroke)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            Icons.Draw(g, "scroll", new RectangleF(Dpi.S(14), (Height - Dpi.S(18)) / 2f, Dpi.S(18), Dpi.S(18)), Theme.Accent);
            TextRenderer.DrawText(g, "Scrolling… " + totalH + " px  \u2022  Esc to stop", Theme.UI(9.5f), new Rectangle(Dpi.S(40), 0, Dpi.S(184), Height), Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
