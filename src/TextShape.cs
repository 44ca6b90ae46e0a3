/*
 * Renders text as a vector path in one of six styles, with the font family chosen by style.
 * BuildPath is the single source of geometry: Draw fills and strokes the path, Bounds measures it
 * with style-specific padding, and FitSize rebuilds it repeatedly while shrinking Size. Every call
 * to these rebuilds the path from the current Text, Size, P, Style and Centered.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valroria
{
    /// <summary>Configurable text with several vector styles.</summary>
    internal class TextShape : Shape
    {
        public static readonly string[] Styles = { "Classic", "Bubble", "Neon", "Typewriter", "Gradient", "Meme" };

        public PointF P;
        public string Text;
        public float Size;
        public bool Centered;
        public string Style = "Classic";

        public override bool UsesTextSize { get { return true; } }
        public override float TextSize { get { return Size; } set { Size = value; } }

        /// <summary>
        /// Meme style always shows uppercase, and null text becomes empty.
        /// </summary>
        private string Shown { get { return Style != "Meme" ? (Text ?? "") : (Text ?? "").ToUpperInvariant(); } }

        private static readonly Color[] Rainbow =
        {
            Color.FromArgb(255, 59, 48), Color.FromArgb(255, 149, 0), Color.FromArgb(255, 204, 0),
            Color.FromArgb(52, 199, 89), Color.FromArgb(0, 199, 190), Color.FromArgb(0, 122, 255),
            Color.FromArgb(175, 82, 222)
        };

        private GraphicsPath BuildPath()
        {
            GraphicsPath path = new GraphicsPath();
            string family = Style == "Meme" ? "Impact" : Style == "Typewriter" ? "Courier New" : (Style == "Bubble" || Style == "Neon") ? "Segoe UI Black" : "Segoe UI";
            FontStyle fs = Style == "Meme" || Style == "Bubble" || Style == "Neon" ? FontStyle.Regular : FontStyle.Bold;
            FontFamily ff;
            // If the family cannot be created, the code falls back to bold Segoe UI.
            try { ff = new FontFamily(family); }
            catch { ff = new FontFamily("Segoe UI"); fs = FontStyle.Bold; }
            using (ff)
            using (StringFormat sf = new StringFormat(StringFormat.GenericDefault) { Alignment = Centered ? StringAlignment.Center : StringAlignment.Near })
                path.AddString(Shown, ff, (int)fs, Size, P, sf);
            return path;
        }

        public override void Draw(Graphics g, Bitmap source)
        {
            using (GraphicsPath path = BuildPath())
            {
                RectangleF b = path.GetBounds();
                // Empty text yields a zero-width path, and nothing is drawn.
                if (b.Width <= 0) return;
                switch (Style)
                {
                    case "Bubble":
                        // The bubble extends 32% of Size past the text horizontally and 24%
                        // vertically.
                        float pad = Size * 0.32f;
                        RectangleF bub = RectangleF.Inflate(b, pad, pad * 0.75f);
                        using (GraphicsPath p = Theme.RoundRect(bub, Size * 0.30f))
                        using (SolidBrush fill = new SolidBrush(Color)) g.FillPath(fill, p);
                        using (SolidBrush ink = new SolidBrush(Contrast(Color))) g.FillPath(ink, path);
                        break;
                    case "Neon":
                        // Five overlapping strokes with alpha 28, from 0.45·Size wide down to
                        // 0.09·Size, build up a glow that is densest near the glyphs.
                        for (int i = 5; i >= 1; i--)
                            using (Pen glow = new Pen(Color.FromArgb(28, Color), Size * .09f * i) { LineJoin = LineJoin.Round })
                                g.DrawPath(glow, path);
                        using (Pen core = new Pen(Color, Math.Max(1.5f, Size / 18f)) { LineJoin = LineJoin.Round })
                            g.DrawPath(core, path);
                        // The fill is the colour mixed toward white by Theme.Blend with factor
                        // 0.75.
                        using (SolidBrush fill = new SolidBrush(Theme.Blend(Color, Color.White, 0.75f))) g.FillPath(fill, path);
                        break;
                    case "Typewriter":
                        RectangleF paper = RectangleF.Inflate(b, Size * .25f, Size * .2f);
                        using (GraphicsPath p = Theme.RoundRect(paper, Size * .12f))
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(245, 255, 255, 255))) g.FillPath(fill, p);
                        using (SolidBrush ink = new SolidBrush(Color.FromArgb(25, 25, 25))) g.FillPath(ink, path);
                        break;
                    case "Gradient":
                        // The outline is drawn before the fill, so only its outer half stays
                        // visible.
                        using (Pen dark = new Pen(Color.FromArgb(200, 0, 0, 0), Math.Max(2f, Size / 9f)) { LineJoin = LineJoin.Round })
                            g.DrawPath(dark, path);
                        // The Red and Blue endpoints given here are replaced by
                        // InterpolationColors below.
                        using (LinearGradientBrush lgb = new LinearGradientBrush(RectangleF.Inflate(b, 2, 2), Color.Red, Color.Blue, 0f))
                        {
                            ColorBlend blend = new ColorBlend(Rainbow.Length);
                            // Positions are spread evenly from 0 to 1, in steps of 1/6 for the
                            // seven colours, across the inflated text bounds.
                            for (int i = 0; i < Rainbow.Length; i++) { blend.Colors[i] = Rainbow[i]; blend.Positions[i] = i / (float)(Rainbow.Length - 1); }
                            lgb.InterpolationColors = blend;
                            g.FillPath(lgb, path);
                        }
                        break;
                    case "Meme":
                        using (Pen outline = new Pen(Color.Black, Math.Max(2f, Size / 7f)) { LineJoin = LineJoin.Round })
                            g.DrawPath(outline, path);
                        using (SolidBrush fill = new SolidBrush(Color.White)) g.FillPath(fill, path);
                        break;
                    default:
                        // The halo takes the opposite tone to the text's contrast colour, so the
                        // text stands out on any background.
                        Color halo = Contrast(Color) == Color.Black ? Color.FromArgb(210, 0, 0, 0) : Color.FromArgb(230, 255, 255, 255);
                        using (Pen outline = new Pen(halo, Math.Max(2f, Size / 7f)) { LineJoin = LineJoin.Round })
                            g.DrawPath(outline, path);
                        using (SolidBrush fill = new SolidBrush(Color)) g.FillPath(fill, path);
                        break;
                }
            }
        }

        public override RectangleF Bounds
        {
            get
            {
                using (GraphicsPath p = BuildPath())
                {
                    RectangleF b = p.GetBounds();
                    // Empty text still gets a Size-by-Size box at P.
                    if (b.Width <= 0) b = new RectangleF(P, new SizeF(Size, Size));
                    // The padding covers the drawn extras: the bubble's 0.32·Size inset, half of
                    // the 0.45·Size neon glow, the typewriter paper's 0.25·Size margin, or half of
                    // the Size/7 outline.
                    float pad = Style == "Bubble" ? Size * 0.40f : Style == "Neon" ? Size * 0.45f : Style == "Typewriter" ? Size * 0.25f : Size / 6f;
                    b.Inflate(pad, pad);
                    return b;
                }
            }
        }

        public override void Move(float dx, float dy) { P = new PointF(P.X + dx, P.Y + dy); }

        /// <summary>Shrinks the font until the text fits inside <paramref name="width"/>.</summary>
        public float FitSize(float width, float max)
        {
            float result = max;
            // Each try shrinks the size by 8%; for example 40 becomes 36.8, then 33.86. The loop
            // stops when the path fits, after 40 tries, or once the size reaches 8 or less, which
            // can leave it just below 8.
            for (int tries = 0; tries < 40 && result > 8; tries++)
            {
                Size = result;
                using (GraphicsPath p = BuildPath())
                    if (p.GetBounds().Width <= width) break;
                result *= 0.92f;
            }
            // The final size is left in Size as well as returned.
            Size = result;
            return result;
        }
    }
}
