/*
 * The base classes of the editor's annotations. Shape holds the colour and stroke every kind
 * shares, and the defaults the editor relies on for selecting, hit testing and undo. BoxShape is a
 * shape spanned by two drag corners A and B, with eight resize handles around its box. Everything
 * is in image coordinates; the caller sets any zoom transform before Draw.
 */
using System;
using System.Drawing;

namespace Valroria
{
    /// <summary>An annotation drawn over the editor's base image.</summary>
    internal abstract class Shape
    {
        public Color Color;
        public float Width;

        /// <summary>True for shapes whose size follows the editor's text size.</summary>
        public virtual bool UsesTextSize { get { return false; } }
        /// <summary>The text size of shapes that use one; inert otherwise.</summary>
        public virtual float TextSize { get { return 0; } set { } }

        /// <summary>Draws the shape in image coordinates; source is the base image.</summary>
        public abstract void Draw(Graphics g, Bitmap source);
        /// <summary>The area the selection frame surrounds.</summary>
        public abstract RectangleF Bounds { get; }
        /// <summary>Shifts the shape by an offset in image pixels.</summary>
        public abstract void Move(float dx, float dy);

        /// <summary>Points the user can drag to reshape the shape; none by default.</summary>
        public virtual PointF[] Handles() { return new PointF[0]; }
        /// <summary>Moves handle i to p; Shift constrains it.</summary>
        public virtual void SetHandle(int i, PointF p, bool shift) { }
        /// <summary>True when p lies on the shape, within tol image pixels.</summary>
        public virtual bool Hit(PointF p, float tol) { return RectangleF.Inflate(Bounds, tol, tol).Contains(p); }
        /// <summary>An independent copy for the undo history.</summary>
        public virtual Shape Clone() { return (Shape)MemberwiseClone(); }

        /// <summary>Snaps b to the nearest horizontal, vertical or diagonal direction from a.</summary>
        public static PointF Snap45(PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            // k counts eighths of a turn: even values are the axes, odd ones the diagonals.
            int k = (int)Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4));
            if (k % 2 == 0) return k % 4 == 0 ? new PointF(b.X, a.Y) : new PointF(a.X, b.Y);
            float s = (Math.Abs(dx) + Math.Abs(dy)) / 2;
            return new PointF(a.X + Math.Sign(dx) * s, a.Y + Math.Sign(dy) * s);
        }

        /// <summary>Black on light colours, white on dark ones; exactly Color.Black or Color.White.</summary>
        protected static Color Contrast(Color c) { return Theme.Luma(c) > 0.6 ? Color.Black : Color.White; }

        /// <summary>Distance from p to the segment a-b.</summary>
        protected static float Distance(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
            // t is the position of p's projection along the segment, clamped to its ends.
            float t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len));
            float x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return (float)Math.Sqrt(x * x + y * y);
        }
    }

    /// <summary>A shape spanned by two drag corners, resized by eight handles around its box.</summary>
    internal abstract class BoxShape : Shape
    {
        public PointF A, B;

        /// <summary>The rectangle between A and B, with positive sides whichever way it was dragged.</summary>
        public RectangleF Box
        {
            get { return RectangleF.FromLTRB(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y), Math.Max(A.X, B.X), Math.Max(A.Y, B.Y)); }
        }

        /// <summary>True when resizing always keeps the sides equal.</summary>
        protected virtual bool KeepSquare { get { return false; } }

        public override RectangleF Bounds { get { return Box; } }

        public override void Move(float dx, float dy)
        {
            A = new PointF(A.X + dx, A.Y + dy);
            B = new PointF(B.X + dx, B.Y + dy);
        }

        /// <summary>Corners and edge midpoints clockwise from the top-left: 0 TL, 1 top, 2 TR, 3 right, 4 BR, 5 bottom, 6 BL, 7 left.</summary>
        public override PointF[] Handles()
        {
            RectangleF r = Box;
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            return new[]
            {
                new PointF(r.Left, r.Top), new PointF(cx, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, cy),
                new PointF(r.Right, r.Bottom), new PointF(cx, r.Bottom), new PointF(r.Left, r.Bottom), new PointF(r.Left, cy)
            };
        }

        public override void SetHandle(int i, PointF p, bool shift)
        {
            RectangleF r = Box;
            float l = r.Left, t = r.Top, rt = r.Right, b = r.Bottom;
            bool left = i == 0 || i == 6 || i == 7, top = i <= 2;
            // An edge stops 1 px short of the opposite one, so a handle always keeps its side and
            // the opposite edge stays where it was.
            if (left) l = Math.Min(p.X, rt - 1);
            if (i >= 2 && i <= 4) rt = Math.Max(p.X, l + 1);
            if (top) t = Math.Min(p.Y, b - 1);
            if (i >= 4 && i <= 6) b = Math.Max(p.Y, t + 1);
            if (KeepSquare || shift)
            {
                // Corners take the longer side; an edge sets both sides to its own length. The
                // edges opposite the dragged handle stay put.
                float s = i % 2 == 0 ? Math.Max(rt - l, b - t) : (i == 1 || i == 5 ? b - t : rt - l);
                if (left) l = rt - s; else rt = l + s;
                if (top) t = b - s; else b = t + s;
            }
            A = new PointF(l, t);
            B = new PointF(rt, b);
        }
    }
}
