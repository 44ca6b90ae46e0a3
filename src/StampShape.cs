/*
 * Draws vector stamps: coloured round or triangular symbols, a star, a heart, or a text pill
 * badge. Draw hands the shape's Box to the static DrawKind, which callers can also use to draw any
 * kind into an arbitrary rectangle. Symbols are scaled from fractions of a centred square, while
 * badges fill the whole rectangle. Kinds and Names are parallel arrays, so an index into one
 * matches the other.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valroria
{
    /// <summary>Vector stamp/sticker: a coloured check/cross/warning/info/"?" badge or NEW/BUG/FIX/TODO badge.</summary>
    internal class StampShape : BoxShape
    {
        /// <summary>
        /// Order matters: IsBadge treats every entry from index 7 ("new") onward as a text badge.
        /// </summary>
        public static readonly string[] Kinds = { "check", "cross", "warn", "info", "question", "star", "heart", "new", "bug", "fix", "todo", "done", "wip" };
        public static readonly string[] Names = { "Check", "Cross", "Warning", "Info", "Question", "Star", "Heart", "NEW badge", "BUG badge", "FIX badge", "TODO badge", "DONE badge", "WIP badge" };

        public string Kind = "check";

        /// <summary>
        /// An unknown kind gives index -1 and so counts as not a badge.
        /// </summary>
        public static bool IsBadge(string kind) { return Array.IndexOf(Kinds, kind) >= 7; }

        public override void Draw(Graphics g, Bitmap source)
        {
            DrawKind(g, Kind, Box);
        }

        /// <summary>Draws a stamp at a given rect.</summary>
        public static void DrawKind(Graphics g, string kind, RectangleF r)
        {
            // Rectangles under 4 px on either side draw nothing.
            if (r.Width < 4 || r.Height < 4) return;
            // Saving the state lets the anti-aliasing change be undone by the Restore at the end,
            // so the caller's Graphics is left as it was.
            GraphicsState st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Math.Min(r.Width, r.Height);
            // For a 100x40 rectangle, s is 40 and the 40x40 square starts 30 px in, centred
            // horizontally.
            RectangleF sq = new RectangleF(r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f, s, s);
            // The symbol stroke is 11% of the square's side, but never thinner than 2 px; for
            // example s = 50 gives 5.5.
            float penWidth = Math.Max(2f, s * 0.11f);
            using (Pen symbol = new Pen(Color.White, penWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                switch (kind)
                {
                    case "check":
                        Circle(g, sq, Color.FromArgb(22, 163, 74));
                        g.DrawLines(symbol, new[] { P(sq, .28f, .52f), P(sq, .44f, .68f), P(sq, .73f, .36f) });
                        break;
                    case "cross":
                        Circle(g, sq, Color.FromArgb(220, 38, 38));
                        g.DrawLine(symbol, P(sq, .33f, .33f), P(sq, .67f, .67f));
                        g.DrawLine(symbol, P(sq, .67f, .33f), P(sq, .33f, .67f));
                        break;
                    case "warn":
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            // Points at 4% and 96% leave room for the rim pen, whose round joins
                            // soften the triangle's corners.
                            path.AddPolygon(new[] { P(sq, .5f, .08f), P(sq, .96f, .9f), P(sq, .04f, .9f) });
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(245, 158, 11))) g.FillPath(fill, path);
                            using (Pen rim = new Pen(Color.FromArgb(245, 158, 11), s * 0.08f) { LineJoin = LineJoin.Round })
                                g.DrawPath(rim, path);
                        }
                        using (Pen dark = new Pen(Color.FromArgb(40, 30, 0), penWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            g.DrawLine(dark, P(sq, .5f, .38f), P(sq, .5f, .6f));
                            // A line of near-zero length with round caps draws a dot; the info and
                            // question marks use the same trick.
                            g.DrawLine(dark, P(sq, .5f, .76f), P(sq, .5f, .765f));
                        }
                        break;
                    case "info":
                        Circle(g, sq, Color.FromArgb(37, 99, 235));
                        g.DrawLine(symbol, P(sq, .5f, .45f), P(sq, .5f, .72f));
                        g.DrawLine(symbol, P(sq, .5f, .29f), P(sq, .5f, .295f));
                        break;
                    case "question":
                        Circle(g, sq, Color.FromArgb(124, 58, 237));
                        using (GraphicsPath q = new GraphicsPath())
                        {
                            // A 270° arc starting at the left (180°) forms the hook, and the
                            // following line continues it down into the stem.
                            q.AddArc(sq.X + s * .36f, sq.Y + s * .22f, s * .28f, s * .26f, 180, 270);
                            q.AddLine(P(sq, .5f, .48f), P(sq, .5f, .58f));
                            g.DrawPath(symbol, q);
                        }
                        g.DrawLine(symbol, P(sq, .5f, .74f), P(sq, .5f, .745f));
                        break;
                    case "star":
                        PointF[] pts = new PointF[10];
                        for (int i = 0; i < 10; i++)
                        {
                            // Starts straight up (-π/2) and steps 36°, so the 10 points alternate
                            // between the outer radius (.48s) and the inner radius (.2s).
                            double angle = -Math.PI / 2 + i * Math.PI / 5;
                            float rr = (i % 2 == 0 ? .48f : .2f) * s;
                            // The centre sits at .53 of the height, a little below the middle.
                            pts[i] = new PointF(sq.X + s / 2 + (float)Math.Cos(angle) * rr, sq.Y + s * .53f + (float)Math.Sin(angle) * rr);
                        }
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(250, 204, 21))) g.FillPolygon(fill, pts);
                        using (Pen rim = new Pen(Color.FromArgb(202, 138, 4), Math.Max(1, s * .03f)) { LineJoin = LineJoin.Round })
                            g.DrawPolygon(rim, pts);
                        break;
                    case "heart":
                        using (GraphicsPath h = new GraphicsPath())
                        {
                            // Four Bezier curves run from the bottom tip up around the left lobe,
                            // dip to the centre notch, then go around the right lobe and back to
                            // the tip.
                            h.AddBezier(P(sq, .5f, .88f), P(sq, .1f, .6f), P(sq, 0f, .25f), P(sq, .27f, .15f));
                            h.AddBezier(P(sq, .27f, .15f), P(sq, .42f, .1f), P(sq, .5f, .22f), P(sq, .5f, .3f));
                            h.AddBezier(P(sq, .5f, .3f), P(sq, .5f, .22f), P(sq, .58f, .1f), P(sq, .73f, .15f));
                            h.AddBezier(P(sq, .73f, .15f), P(sq, 1f, .25f), P(sq, .9f, .6f), P(sq, .5f, .88f));
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(236, 72, 153))) g.FillPath(fill, h);
                        }
                        break;
                    // Every unmatched kind ends here, including the badge kinds and unknown
                    // strings, and gets its uppercase text on a pill.
                    default: Badge(g, r, kind.ToUpperInvariant(), BadgeColor(kind)); break;
                }
            }
            g.Restore(st);
        }

        private static Color BadgeColor(string kind)
        {
            switch (kind)
            {
                case "new": return Color.FromArgb(22, 163, 74);
                case "bug": return Color.FromArgb(220, 38, 38);
                case "fix": return Color.FromArgb(37, 99, 235);
                case "todo": return Color.FromArgb(234, 88, 12);
                case "done": return Color.FromArgb(13, 148, 136);
                // "wip" and any unlisted kind use this fallback colour.
                default: return Color.FromArgb(124, 58, 237);
            }
        }

        private static void Badge(Graphics g, RectangleF r, string text, Color c)
        {
            // A corner radius of half the height makes the ends fully round.
            using (GraphicsPath p = Theme.RoundRect(r, r.Height / 2))
            using (SolidBrush b = new SolidBrush(c))
                g.FillPath(b, p);
            // The font height is half the badge height, with a minimum of 6 px.
            using (Font f = new Font("Segoe UI", Math.Max(6f, r.Height * 0.5f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, f, Brushes.White, new RectangleF(r.X, r.Y + r.Height * 0.03f, r.Width, r.Height), sf);
        }

        private static void Circle(Graphics g, RectangleF sq, Color c)
        {
            // A translucent black ellipse, offset 2% right and 5% down, is filled first so it
            // shows as a drop shadow under the disc.
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(50, 0, 0, 0))) g.FillEllipse(sh, sq.X + sq.Width * .02f, sq.Y + sq.Height * .05f, sq.Width, sq.Height);
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, sq);
        }

        /// <summary>
        /// Maps fractional coordinates (0..1) inside r to absolute points.
        /// </summary>
        private static PointF P(RectangleF r, float x, float y) { return new PointF(r.X + r.Width * x, r.Y + r.Height * y); }
    }
}
