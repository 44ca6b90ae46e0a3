/*
 * Draws a numbered disc centred on P, whose diameter follows the shared TextSize. Bounds adds a
 * small margin to the drawn disc, and Move shifts only P.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valroria
{
    /// <summary>A numbered step marker for walk‑throughs.</summary>
    internal class StepShape : Shape
    {
        public PointF P;
        public int N;
        public float Size;

        public override bool UsesTextSize { get { return true; } }
        public override float TextSize { get { return Size; } set { Size = value; } }

        public override void Draw(Graphics g, Bitmap source)
        {
            // The diameter is 1.45 times Size; Size 20 gives a 29 px disc.
            float d = Size * 1.45f;
            RectangleF r = new RectangleF(P.X - d / 2, P.Y - d / 2, d, d);
            // The shadow is offset 1.5 px right and 2 px down.
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillEllipse(sh, r.X + 1.5f, r.Y + 2f, d, d);
            using (SolidBrush fill = new SolidBrush(Color)) g.FillEllipse(fill, r);
            using (Pen ring = new Pen(Color.White, Math.Max(2f, Size / 12f))) g.DrawEllipse(ring, r);
            using (GraphicsPath p = new GraphicsPath())
            using (FontFamily ff = new FontFamily("Segoe UI"))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush ink = new SolidBrush(Contrast(Color)))
            {
                // The number, at 0.8 of Size, is centred in the disc and filled with the contrast
                // of the disc colour.
                p.AddString(N.ToString(), ff, (int)FontStyle.Bold, Size * 0.8f, r, sf);
                g.FillPath(ink, p);
            }
        }

        public override RectangleF Bounds
        {
            // The extra 4 px allows for the ring and shadow spilling past the disc.
            get { float d = Size * 1.45f + 4; return new RectangleF(P.X - d / 2, P.Y - d / 2, d, d); }
        }

        public override void Move(float dx, float dy) { P = new PointF(P.X + dx, P.Y + dy); }
    }
}
