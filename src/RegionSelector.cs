/*
 * The full-screen region selector. It covers the virtual screen with the frozen screenshot,
 * dimmed as OverlayDim says, and shows the area under selection at full brightness with an accent
 * border and its size. Drag to select; a click takes the window under the pointer (the window
 * list is topmost first); with a fixed size, a box of that size follows the pointer and a click
 * takes it. A crosshair and a pixel magnifier (with coordinates and colour) follow the pointer when the settings ask for them,
 * and a caption names the purpose of a text, scroll or record selection. OK leaves Result
 * relative to the frozen bitmap; Esc or a right click outside a drag cancels. Only the parts that
 * change are repainted, so the large bitmap is not redrawn on every mouse move.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Modal overlay that picks a rectangle on a frozen screenshot.</summary>
    internal class RegionSelector : Form
    {
        /// <summary>Magnifier zoom: one screen pixel becomes Zoom×Zoom.</summary>
        const int Zoom = 8;
        readonly Bitmap frozen, dimmed;
        /// <summary>Window rectangles in frozen-bitmap coordinates, clipped to it, topmost first.</summary>
        readonly List<Rectangle> windows;
        readonly AppSettings settings;
        readonly Size fixedSize;
        readonly string purpose;
        /// <summary>Desktop position of the frozen bitmap's top-left pixel, for the magnifier's coordinates.</summary>
        readonly Point origin;
        /// <summary>The monitor under the pointer at opening, in frozen coordinates; the caption is centred on it.</summary>
        readonly Rectangle captionScreen;
        Point cursor, anchor;
        bool dragging;
        /// <summary>The rectangle highlighted now: the drag, the fixed box or the window under the pointer.</summary>
        Rectangle shown;

        /// <summary>The chosen rectangle, relative to the frozen bitmap (valid after OK).</summary>
        public Rectangle Result { get; private set; }

        public RegionSelector(Bitmap frozen, Rectangle virtualScreen, List<Rectangle> windowRects, AppSettings settings, Size fixedSize, string purpose)
        {
            this.frozen = frozen;
            this.settings = settings;
            this.fixedSize = fixedSize;
            this.purpose = purpose;
            origin = virtualScreen.Location;
            var all = new Rectangle(Point.Empty, frozen.Size);
            windows = windowRects.Select(r => Rectangle.Intersect(all, new Rectangle(r.X - origin.X, r.Y - origin.Y, r.Width, r.Height)))
                                 .Where(r => !r.IsEmpty).ToList();
            dimmed = ImageUtil.Copy(frozen);
            using (var g = Graphics.FromImage(dimmed))
            using (var b = new SolidBrush(Color.FromArgb(settings.OverlayDim * 255 / 100, Color.Black)))
                g.FillRectangle(b, all);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = virtualScreen;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            Font = Theme.UI(9);
            var p = Cursor.Position;
            var scr = Screen.FromPoint(p).Bounds;
            captionScreen = new Rectangle(scr.X - origin.X, scr.Y - origin.Y, scr.Width, scr.Height);
            cursor = new Point(p.X - origin.X, p.Y - origin.Y);
            shown = Candidate();
        }

        /// <summary>What a release of the mouse would select at the current pointer position.</summary>
        Rectangle Candidate()
        {
            if (dragging)
                return Rectangle.FromLTRB(Math.Min(anchor.X, cursor.X), Math.Min(anchor.Y, cursor.Y), Math.Max(anchor.X, cursor.X), Math.Max(anchor.Y, cursor.Y));
            if (!fixedSize.IsEmpty)
            {
                // Centred on the pointer, pushed back inside the screenshot at its edges.
                int x = Math.Max(0, Math.Min(frozen.Width - fixedSize.Width, cursor.X - fixedSize.Width / 2));
                int y = Math.Max(0, Math.Min(frozen.Height - fixedSize.Height, cursor.Y - fixedSize.Height / 2));
                return Rectangle.Intersect(new Rectangle(new Point(x, y), fixedSize), new Rectangle(Point.Empty, frozen.Size));
            }
            return windows.FirstOrDefault(r => r.Contains(cursor));
        }

        /// <summary>Where the "w × h" label goes: above the selection, or inside it at the top edge.</summary>
        Rectangle LabelRect(Rectangle sel)
        {
            int h = Dpi.S(22), w = Dpi.S(100);
            int y = sel.Top - h - Dpi.S(4) >= 0 ? sel.Top - h - Dpi.S(4) : sel.Top + Dpi.S(4);
            return new Rectangle(sel.Left, y, w, h);
        }

        /// <summary>The magnifier box (zoomed pixels over a coordinate and colour strip), beside the pointer and kept on screen.</summary>
        Rectangle MagRect()
        {
            int box = Dpi.S(120) / Zoom * Zoom, h = box + Dpi.S(40), gap = Dpi.S(20);
            int x = cursor.X + gap + box <= Width ? cursor.X + gap : cursor.X - gap - box;
            int y = cursor.Y + gap + h <= Height ? cursor.Y + gap : cursor.Y - gap - h;
            return new Rectangle(x, y, box, h);
        }

        /// <summary>Areas the overlay draws that depend on the pointer: crosshair lines and magnifier.</summary>
        IEnumerable<Rectangle> PointerAreas()
        {
            if (settings.OverlayCrosshair) { yield return new Rectangle(0, cursor.Y - 1, Width, 3); yield return new Rectangle(cursor.X - 1, 0, 3, Height); }
            if (settings.ShowMagnifier) yield return Rectangle.Inflate(MagRect(), 2, 2);
        }

        Rectangle SelectionArea(Rectangle sel)
        {
            return sel.IsEmpty ? sel : Rectangle.Union(Rectangle.Inflate(sel, Dpi.S(3), Dpi.S(3)), LabelRect(sel));
        }

        /// <summary>Moves the pointer state to p and repaints what moved.</summary>
        void MoveTo(Point p)
        {
            foreach (var r in PointerAreas()) Invalidate(r);
            cursor = p;
            foreach (var r in PointerAreas()) Invalidate(r);
            var next = Candidate();
            if (next == shown) return;
            Invalidate(SelectionArea(shown));
            shown = next;
            Invalidate(SelectionArea(shown));
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
        }

        /// <summary>
        /// Off the screen before ShowDialog returns (Mono's Hide waits for the unmap), so the foreground
        /// and the window under the selection are what the selector covered.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Hide();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right)
            {
                // A right click drops a drag in progress, or cancels the selector.
                if (!dragging) { DialogResult = DialogResult.Cancel; return; }
                dragging = false;
                MoveTo(e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left || !fixedSize.IsEmpty) return;
            anchor = e.Location;
            dragging = true;
            MoveTo(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            MoveTo(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            cursor = e.Location;
            var r = Candidate();
            if (dragging)
            {
                // A drag of a few pixels counts as a click, which takes the window under the pointer.
                dragging = false;
                if (r.Width < 4 || r.Height < 4) r = Candidate();
            }
            if (r.Width <= 0 || r.Height <= 0) { MoveTo(e.Location); return; }
            Result = r;
            DialogResult = DialogResult.OK;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var clip = e.ClipRectangle;
            g.DrawImage(dimmed, clip, clip, GraphicsUnit.Pixel);
            if (!shown.IsEmpty)
            {
                var lit = Rectangle.Intersect(shown, clip);
                if (!lit.IsEmpty) g.DrawImage(frozen, lit, lit, GraphicsUnit.Pixel);
                using (var pen = new Pen(Theme.Accent, Dpi.S(2)) { Alignment = PenAlignment.Inset })
                    g.DrawRectangle(pen, shown);
                var lr = LabelRect(shown);
                Theme.FillRound(g, lr, Dpi.S(4), Color.FromArgb(210, 20, 20, 20));
                TextRenderer.DrawText(g, shown.Width + " × " + shown.Height, Font, lr, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            if (settings.OverlayCrosshair)
                using (var pen = new Pen(Color.FromArgb(170, Theme.Accent)))
                {
                    g.DrawLine(pen, 0, cursor.Y, Width, cursor.Y);
                    g.DrawLine(pen, cursor.X, 0, cursor.X, Height);
                }
            if (settings.ShowMagnifier) DrawMagnifier(g);
            if (purpose != null)
            {
                string text = purpose + "   ·   Esc to cancel";
                var size = TextRenderer.MeasureText(text, Font);
                var r = new Rectangle(captionScreen.X + (captionScreen.Width - size.Width) / 2 - Dpi.S(16), captionScreen.Y + Dpi.S(24), size.Width + Dpi.S(32), Dpi.S(36));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, r, r.Height / 2f, Theme.Flyout);
                TextRenderer.DrawText(g, text, Font, r, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                g.SmoothingMode = SmoothingMode.None;
            }
        }

        void DrawMagnifier(Graphics g)
        {
            var m = MagRect();
            int n = m.Width / Zoom;
            var box = new Rectangle(m.X, m.Y, m.Width, m.Width);
            using (var b = new SolidBrush(Theme.Flyout)) g.FillRectangle(b, m);
            // Pixel by pixel, as GDI+ on Mono smooths even a nearest-neighbour enlargement.
            for (int i = 0; i < n * n; i++)
            {
                int px = cursor.X - n / 2 + i % n, py = cursor.Y - n / 2 + i / n;
                if (px < 0 || py < 0 || px >= frozen.Width || py >= frozen.Height) continue;
                using (var b = new SolidBrush(frozen.GetPixel(px, py))) g.FillRectangle(b, box.X + i % n * Zoom, box.Y + i / n * Zoom, Zoom, Zoom);
            }
            // The pixel under the pointer is outlined in the middle of the zoomed grid.
            using (var pen = new Pen(Theme.Accent)) g.DrawRectangle(pen, box.X + n / 2 * Zoom, box.Y + n / 2 * Zoom, Zoom, Zoom);
            using (var pen = new Pen(Theme.ControlStroke)) g.DrawRectangle(pen, m.X, m.Y, m.Width - 1, m.Height - 1);
            int line = (m.Height - box.Height) / 2;
            TextRenderer.DrawText(g, (cursor.X + origin.X) + ", " + (cursor.Y + origin.Y), Font, new Rectangle(m.X, box.Bottom, m.Width, line),
                Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (!new Rectangle(Point.Empty, frozen.Size).Contains(cursor)) return;
            // The colour under the pointer: a swatch and its hex code.
            var c = frozen.GetPixel(cursor.X, cursor.Y);
            var sw = new Rectangle(m.X + Dpi.S(10), box.Bottom + line + (line - Dpi.S(12)) / 2, Dpi.S(12), Dpi.S(12));
            using (var b = new SolidBrush(Color.FromArgb(255, c))) g.FillRectangle(b, sw);
            TextRenderer.DrawText(g, "#" + (c.ToArgb() & 0xFFFFFF).ToString("X6"), Font, new Rectangle(sw.Right, box.Bottom + line, m.Right - sw.Right, line),
                Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            // frozen belongs to the caller, which crops the result from it.
            if (disposing) dimmed.Dispose();
            base.Dispose(disposing);
        }
    }
}
