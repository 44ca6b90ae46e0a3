/*
 * The rounded rectangle that preview effects run along. Path gives its outline for clipping and
 * stroking, and At walks the outline clockwise from the top-left end of the top edge, through the
 * four straight edges and the four quarter arcs, so an effect can place a point at any fraction of
 * the way round.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valroria
{
    /// <summary>Geometry of the framed preview rectangle that border effects run along.</summary>
    internal class EffectFrame
    {
        /// <summary>The framed rectangle and its corner radius, at most half its shorter side.</summary>
        public readonly RectangleF Rect;
        public readonly float Radius;

        public EffectFrame(RectangleF rect, float radius)
        {
            Rect = rect;
            // A radius past half the shorter side would make the arcs overlap.
            Radius = Math.Max(0, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2));
        }

        float EdgeW { get { return Math.Max(0, Rect.Width - 2 * Radius); } }
        float EdgeH { get { return Math.Max(0, Rect.Height - 2 * Radius); } }
        float Arc { get { return (float)(Math.PI * Radius / 2); } }

        /// <summary>Length of the whole outline in pixels.</summary>
        public float Length { get { return 2 * (EdgeW + EdgeH) + 4 * Arc; } }

        /// <summary>A new outline path; the caller disposes it.</summary>
        public GraphicsPath Path() { return Theme.RoundRect(Rect, Radius); }

        /// <summary>The point at fraction t of the way round (any t; it wraps).</summary>
        public PointF At(double t)
        {
            float[] seg = { EdgeW, Arc, EdgeH, Arc, EdgeW, Arc, EdgeH, Arc };
            double d = (t % 1 + 1) % 1 * Length;
            int i = 0;
            while (i < 7 && d > seg[i]) d -= seg[i++];
            float f = seg[i] > 0 ? (float)Math.Min(1, d / seg[i]) : 0, r = Radius;
            float x0 = Rect.X, y0 = Rect.Y, x1 = Rect.Right, y1 = Rect.Bottom;
            switch (i)
            {
                case 0: return new PointF(x0 + r + f * EdgeW, y0);
                case 2: return new PointF(x1, y0 + r + f * EdgeH);
                case 4: return new PointF(x1 - r - f * EdgeW, y1);
                case 6: return new PointF(x0, y1 - r - f * EdgeH);
            }
            // Arcs 1, 3, 5 and 7 turn round the top-right, bottom-right, bottom-left and top-left centres.
            float cx = i == 1 || i == 3 ? x1 - r : x0 + r, cy = i == 1 || i == 7 ? y0 + r : y1 - r;
            double a = (-90 + (i - 1) / 2 * 90 + f * 90) * Math.PI / 180;
            return new PointF((float)(cx + r * Math.Cos(a)), (float)(cy + r * Math.Sin(a)));
        }
    }
}
