/*
 * Renders a screenshot as a mockup and holds the catalogue the mockup window offers: backgrounds by
 * category, canvas aspects, window frames and quick looks. Render builds the card (frame bar,
 * screenshot, border, rounded corners) at source resolution, sizes the canvas from the padding and
 * the aspect, paints the background and the card's shadow, then places the card: scaled and moved
 * when flat, or resampled through a perspective homography when tilted, since GDI+ maps only
 * affinely. The camera blur mixes in a blurred copy of the canvas by distance from the focus point.
 * Blur is a three-pass box blur on pixel arrays, run on a shrunken copy for large radii.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Valroria
{
    /// <summary>Mockup renderer and its catalogue of backgrounds, aspects, frames and looks.</summary>
    internal static class Mockup
    {
        /// <summary>One background: Kind is S solid, L gradient, M mesh, G glow, D dots, R grid, T stripes, or X (blur, image).</summary>
        sealed class Bg { public string Key, Name; public int Cat; public char Kind; public Color[] Cols; }

        /// <summary>Background tabs, in order.</summary>
        public static readonly string[] Categories = { "Plain", "Gradients", "Meshes", "Glows", "Patterns" };
        /// <summary>Canvas shapes: "auto" fits the card and padding; the others are fixed width:height ratios.</summary>
        public static readonly string[] Aspects = { "auto", "16:9", "4:3", "1:1", "4:5", "9:16" };
        /// <summary>Window frame keys, "none" first; FrameNames are their labels.</summary>
        public static readonly string[] Frames = { "none", "browser", "mac", "windows" };
        /// <summary>Labels for Frames, in the same order.</summary>
        public static readonly string[] FrameNames = { "None", "Browser", "macOS", "Windows" };
        /// <summary>Names of the quick looks ApplyLook knows.</summary>
        public static readonly string[] Looks = { "Clean", "Browser", "Tilted", "Glass", "Night", "Focus" };

        static Bg B(string key, string name, int cat, char kind, params string[] hex)
        {
            return new Bg { Key = key, Name = name, Cat = cat, Kind = kind, Cols = hex.Select(ColorTranslator.FromHtml).ToArray() };
        }

        static readonly Bg[] All =
        {
            B("#F2F2F4", "Mist", 0, 'S', "#F2F2F4"), B("#FFFFFF", "White", 0, 'S', "#FFFFFF"), B("#E9E4DA", "Sand", 0, 'S', "#E9E4DA"),
            B("#DCE7F5", "Sky", 0, 'S', "#DCE7F5"), B("#E3F0E1", "Sage", 0, 'S', "#E3F0E1"), B("#F6E1E6", "Blush", 0, 'S', "#F6E1E6"),
            B("#2B2B30", "Graphite", 0, 'S', "#2B2B30"), B("#121216", "Ink", 0, 'S', "#121216"), B("#1E2A44", "Navy", 0, 'S', "#1E2A44"),
            B("blur", "Blurred screenshot", 0, 'X', "#C8CCD6", "#9AA3B5"), B("image", "Your image", 0, 'X', "#D6D9E0"),
            B("b:valroria", "Valroria", 1, 'L', "#7F5AF0", "#2CB1BC"), B("b:sunset", "Sunset", 1, 'L', "#FF7E5F", "#FEB47B"),
            B("b:ocean", "Ocean", 1, 'L', "#2E3192", "#1BFFFF"), B("b:candy", "Candy", 1, 'L', "#F9A8D4", "#C4B5FD", "#93C5FD"),
            B("b:peach", "Peach", 1, 'L', "#FFD3A5", "#FD6585"), B("b:forest", "Forest", 1, 'L', "#134E5E", "#71B280"),
            B("b:dusk", "Dusk", 1, 'L', "#2C3E50", "#FD746C"), B("b:lime", "Lime", 1, 'L', "#D4FC79", "#96E6A1"),
            B("b:royal", "Royal", 1, 'L', "#141E30", "#243B55"), B("b:flare", "Flare", 1, 'L', "#F12711", "#F5AF19"),
            B("b:aurora", "Aurora", 2, 'M', "#0F172A", "#22D3EE", "#A78BFA", "#34D399"), B("b:pastel", "Pastel", 2, 'M', "#FDF2F8", "#FBCFE8", "#BFDBFE", "#DDD6FE"),
            B("b:tropic", "Tropic", 2, 'M', "#FFF7ED", "#FDBA74", "#F472B6", "#60A5FA"), B("b:lagoon", "Lagoon", 2, 'M', "#ECFEFF", "#67E8F9", "#A7F3D0", "#93C5FD"),
            B("b:berry", "Berry", 2, 'M', "#1E1B4B", "#DB2777", "#7C3AED", "#F59E0B"), B("b:meadow", "Meadow", 2, 'M', "#F7FEE7", "#BEF264", "#FDE68A", "#86EFAC"),
            B("b:ember", "Ember", 3, 'G', "#0B0B0F", "#FF6B35", "#F7C548"), B("b:neon", "Neon", 3, 'G', "#07070D", "#00E5FF", "#FF2E88"),
            B("b:nebula", "Nebula", 3, 'G', "#0A0614", "#9B7BFF", "#FF7AB6"), B("b:halo", "Halo", 3, 'G', "#0C111D", "#5EEAD4"),
            B("b:solar", "Solar", 3, 'G', "#140A00", "#FFB020"), B("b:rosegl", "Rose", 3, 'G', "#12060A", "#FB7185", "#F0ABFC"),
            B("b:dots", "Dots", 4, 'D', "#F4F4F6", "#E6E6EC", "#C9C9D3"), B("b:grid", "Grid", 4, 'R', "#0F172A", "#1E293B", "#334155"),
            B("b:stripes", "Stripes", 4, 'T', "#FDE68A", "#FCA5A5", "#FFFFFF"), B("b:blueprint", "Blueprint", 4, 'R', "#1E3A8A", "#1D4ED8", "#93C5FD"),
            B("b:nightdots", "Night dots", 4, 'D', "#1F1B2E", "#2D2640", "#6D5BD0"),
        };

        /// <summary>How many backgrounds there are, the blurred screenshot and own image included.</summary>
        public static int Count { get { return All.Length; } }

        /// <summary>The plain fills Basic keeps.</summary>
        public static SwatchItem[] Solids { get { return All.Where(b => b.Kind == 'S').Select(Item).ToArray(); } }

        /// <summary>The category tab of a key; any hex or unknown key lands on Plain.</summary>
        public static int CategoryOf(string key)
        {
            var b = Find(key);
            return b == null ? 0 : b.Cat;
        }

        /// <summary>Swatch rows of one category, seven to a row; blur and image get their own row.</summary>
        public static List<SwatchItem[]> RowsFor(int category)
        {
            var rows = new List<SwatchItem[]>();
            foreach (var group in new[] { All.Where(b => b.Cat == category && b.Kind != 'X'), All.Where(b => b.Cat == category && b.Kind == 'X') })
            {
                var items = group.Select(Item).ToArray();
                for (int i = 0; i < items.Length; i += 7) rows.Add(items.Skip(i).Take(7).ToArray());
            }
            return rows;
        }

        static SwatchItem Item(Bg b)
        {
            var it = new SwatchItem(b.Key, b.Name, () => b.Cols, b.Key == "blur" ? "\uE727" : b.Key == "image" ? "\uE8B9" : null);
            // Everything past a plain fill shows a mini-card: the background with a small white card on it.
            if (b.Kind != 'S' && b.Kind != 'X')
                it.Preview = w =>
                {
                    var bmp = Background(b.Key, null, null, Math.Max(1, w), Math.Max(1, w));
                    using (var g = Graphics.FromImage(bmp))
                    using (var p = Theme.RoundRect(new RectangleF(w * .25f, w * .32f, w * .5f, w * .36f), w * .06f))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.FillPath(Brushes.White, p);
                    }
                    return bmp;
                };
            return it;
        }

        static Bg Find(string key)
        {
            return All.FirstOrDefault(b => string.Equals(b.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Sets the fields one quick look is made of.</summary>
        public static void ApplyLook(MockupStyle s, string look)
        {
            switch (look)
            {
                case "Clean": Look(s, "#F2F2F4", "none", false, 64, 12, 0, "glass", "medium", 0, 0, 0, 0); break;
                case "Browser": Look(s, "b:valroria", "browser", false, 80, 10, 0, "glass", "large", 0, 0, 0, 0); break;
                case "Tilted": Look(s, "b:aurora", "none", false, 72, 14, 0, "glass", "large", 10, -18, -2, 0); s.Scale = 86; break;
                case "Glass": Look(s, "b:candy", "none", false, 72, 20, 16, "glass", "medium", 0, 0, 0, 0); break;
                case "Night": Look(s, "b:nebula", "mac", true, 72, 12, 0, "glass", "large", 0, 0, 0, 0); break;
                case "Focus": Look(s, "blur", "none", false, 64, 16, 0, "white", "large", 6, -14, 0, 18); s.FocusX = s.FocusY = 500; s.FocusRange = 30; break;
            }
        }

        static void Look(MockupStyle s, string bg, string frame, bool dark, int pad, int radius, int border, string bcol, string shadow,
            int tx, int ty, int rz, int blur)
        {
            s.Background = bg; s.Frame = frame; s.FrameDark = dark; s.Padding = pad; s.Radius = radius; s.Border = border;
            s.BorderColor = bcol; s.Shadow = shadow; s.TiltX = tx; s.TiltY = ty; s.RotZ = rz; s.Fov = 45; s.Blur = blur;
            s.Scale = 100; s.OffsetX = s.OffsetY = 0;
        }

        // ---- rendering ----

        /// <summary>A new bitmap of the whole mockup; src is only read.</summary>
        public static Bitmap Render(Bitmap src, MockupStyle style, string title, float scale)
        {
            MockupLayout layout;
            return Render(src, style, title, scale, out layout);
        }

        /// <summary>A new bitmap of the whole mockup, and where the card landed on it. Never throws.</summary>
        public static Bitmap Render(Bitmap src, MockupStyle style, string title, float scale, out MockupLayout layout)
        {
            layout = new MockupLayout { Zoom = 1 };
            try { return Draw(src, style, title ?? "", scale > 0 ? scale : 1f, layout); }
            catch
            {
                // The screenshot alone, with a layout that maps it one to one.
                layout = new MockupLayout { Zoom = 1, Shape = new RectangleF(0, 0, src.Width, src.Height), CardW = src.Width, CardH = src.Height,
                    SrcW = src.Width, SrcH = src.Height, Focus = new PointF(src.Width / 2f, src.Height / 2f) };
                return new Bitmap(src);
            }
        }

        static Bitmap Draw(Bitmap src, MockupStyle s, string title, float k, MockupLayout L)
        {
            int W = src.Width, H = src.Height;
            // Frame bar height: about 2.2 % of the original width, between 30 and 64 px, times scale.
            int hb = Array.IndexOf(Frames, s.Frame) > 0 ? (int)Math.Round(Math.Max(30f, Math.Min(64f, W / k * 0.022f)) * k) : 0;
            int b = (int)Math.Round(Math.Max(0, s.Border) * k);
            int cw = W + 2 * b, ch = H + hb + 2 * b;
            float R = Math.Max(0, s.Radius) * k;
            float zoom = Math.Max(1f, s.Zoom / 100f), pfx = s.FocusX / 1000f * W, pfy = s.FocusY / 1000f * H;

            Bitmap card = new Bitmap(cw, ch, PixelFormat.Format32bppArgb);
            using (var content = new Bitmap(W, H + hb, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(content))
                {
                    if (hb > 0) DrawFrame(g, s, title, W, hb);
                    g.InterpolationMode = zoom > 1 ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(src, new RectangleF(0, hb, W, H), new RectangleF(pfx - pfx / zoom, pfy - pfy / zoom, W / zoom, H / zoom), GraphicsUnit.Pixel);
                }
                using (var g = Graphics.FromImage(card))
                using (var tex = new TextureBrush(content) { WrapMode = WrapMode.Clamp })
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    if (b > 0) using (var p = Theme.RoundRect(new RectangleF(0, 0, cw, ch), R)) using (var br = new SolidBrush(BorderColor(s.BorderColor))) g.FillPath(br, p);
                    tex.TranslateTransform(b, b);
                    using (var p = Theme.RoundRect(new RectangleF(b, b, W, H + hb), b > 0 ? Math.Max(R - b, R * .5f) : R)) g.FillPath(tex, p);
                }
            }

            // Canvas: the card plus padding, widened or heightened to a fixed aspect.
            float pad = Math.Max(0, s.Padding) * k, CW = cw + 2 * pad, CH = ch + 2 * pad, ratio = AspectRatio(s.Aspect);
            if (ratio > 0) { if (CW / CH < ratio) CW = CH * ratio; else CH = CW / ratio; }
            int OW = Math.Max(1, (int)Math.Round(CW)), OH = Math.Max(1, (int)Math.Round(CH));
            // Card size: Scale of the padded fit, or with Balance the size that leaves the same gap on every side.
            float f = s.SC / 100f;
            if (s.Balance)
            {
                f = 1f;
                if (Math.Abs(cw - ch) > 0.5f)
                {
                    float e = (OW - OH) / (float)(cw - ch);
                    if (e > 0 && e * cw <= OW && e * ch <= OH) f = e;
                }
            }
            f = Math.Max(0.01f, f);
            float cx = OW / 2f + s.OX / 100f * OW / 2f, cy = OH / 2f + s.OY / 100f * OH / 2f;

            L.CardW = cw; L.CardH = ch; L.ContentX = b; L.ContentY = b + hb; L.SrcW = W; L.SrcH = H;
            L.Zoom = zoom; L.PfX = pfx; L.PfY = pfy; L.Scale = f; L.Tilted = s.Tilted;

            // Card corners on the canvas, TL TR BR BL, and the map from card fraction (u, v) to canvas.
            PointF[] quad = Corners(s, cx, cy, f * cw / 2f, f * ch / 2f);
            double[] M = SquareToQuad(quad);
            var bounds = Bounds(quad);
            L.Shape = L.Tilted ? bounds : new RectangleF(cx - f * cw / 2f, cy - f * ch / 2f, f * cw, f * ch);
            if (L.Tilted)
            {
                // ToSource takes (p − Shape.XY) / Scale; folding that into the inverse gives A..I.
                double[] N = Invert(M);
                double sx = L.Shape.X, sy = L.Shape.Y;
                L.A = N[0] * f; L.B = N[1] * f; L.C = N[0] * sx + N[1] * sy + N[2];
                L.D = N[3] * f; L.E = N[4] * f; L.F = N[3] * sx + N[4] * sy + N[5];
                L.G = N[6] * f; L.H = N[7] * f; L.I = N[6] * sx + N[7] * sy + N[8];
            }
            // The focus point: a fraction of the source, through the zoom, onto the card, onto the canvas.
            double fu = (b + pfx + (s.FocusX / 1000.0 * W - pfx) * zoom) / cw, fv = (b + hb + pfy + (s.FocusY / 1000.0 * H - pfy) * zoom) / ch;
            L.Focus = Apply(M, fu, fv);

            Bitmap canvas = Background(s.Background, s.Image, src, OW, OH);
            using (card)
            {
                using (var g = Graphics.FromImage(canvas))
                {
                    DrawShadow(g, s.Shadow, quad, L.Tilted ? 0 : R * f, k * f, OW, OH);
                    if (!L.Tilted)
                    {
                        bool exact = Math.Abs(f - 1) < 1e-3;
                        g.InterpolationMode = exact ? InterpolationMode.NearestNeighbor : s.Video ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        var r = L.Shape;
                        if (exact) r = new RectangleF((float)Math.Round(r.X), (float)Math.Round(r.Y), cw, ch);
                        using (var ia = new ImageAttributes())
                        {
                            ia.SetWrapMode(WrapMode.TileFlipXY);
                            g.DrawImage(card, new[] { r.Location, new PointF(r.Right, r.Y), new PointF(r.X, r.Bottom) }, new RectangleF(0, 0, cw, ch), GraphicsUnit.Pixel, ia);
                        }
                    }
                }
                // The canvas is locked for the warp only once its Graphics is gone.
                if (L.Tilted) Warp(card, canvas, Invert(M), bounds);
            }
            if (s.Blur > 0) CameraBlur(canvas, s.Blur * k, s.FocusRange, L.Focus);
            // The screenshot's resolution goes with it; libgdiplus makes new bitmaps 0 dpi, which
            // the editor's SetResolution calls refuse.
            canvas.SetResolution(src.HorizontalResolution > 0 ? src.HorizontalResolution : 96, src.VerticalResolution > 0 ? src.VerticalResolution : 96);
            return canvas;
        }

        static float AspectRatio(string a)
        {
            var p = (a ?? "").Split(':');
            float w, h;
            if (p.Length == 2 && float.TryParse(p[0], out w) && float.TryParse(p[1], out h) && w > 0 && h > 0) return w / h;
            return 0;
        }

        static Color BorderColor(string key)
        {
            switch (key)
            {
                case "glass": return Color.FromArgb(110, 255, 255, 255);
                case "white": case "light": return Color.White;
                case "black": case "dark": return Color.FromArgb(24, 24, 28);
                case "accent": return Theme.Accent;
            }
            try { return ColorTranslator.FromHtml(key); } catch { return Color.FromArgb(110, 255, 255, 255); }
        }

        /// <summary>The title bar of a browser tab, a macOS window or a Windows window, across the top of the content.</summary>
        static void DrawFrame(Graphics g, MockupStyle s, string title, int w, int hb)
        {
            bool dark = s.FrameDark;
            Color bar = dark ? Color.FromArgb(42, 42, 46) : Color.FromArgb(234, 234, 238), ink = dark ? Color.FromArgb(230, 230, 234) : Color.FromArgb(60, 60, 67);
            Color raised = dark ? Color.FromArgb(58, 58, 63) : Color.White;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (var br = new SolidBrush(bar)) g.FillRectangle(br, 0, 0, w, hb);
            var text = new RectangleF(0, 0, w, hb);
            var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            if (s.Frame != "windows")
            {
                Color[] lights = { Color.FromArgb(255, 95, 87), Color.FromArgb(254, 188, 46), Color.FromArgb(40, 200, 64) };
                for (int i = 0; i < 3; i++)
                    using (var br = new SolidBrush(lights[i])) g.FillEllipse(br, hb * .35f + i * hb * .42f, hb * .35f, hb * .3f, hb * .3f);
            }
            if (s.Frame == "browser")
            {
                // A tab holding the title, then an address field.
                float x = hb * 1.7f, tw = Math.Min(w * .3f, hb * 7f);
                text = new RectangleF(x, hb * .22f, tw, hb * .78f);
                using (var br = new SolidBrush(raised))
                {
                    using (var p = Theme.RoundRect(new RectangleF(x, hb * .22f, tw, hb * 1f), hb * .2f)) g.FillPath(br, p);
                    float ax = x + tw + hb * .4f;
                    if (w - hb * .5f - ax > hb) using (var p = Theme.RoundRect(new RectangleF(ax, hb * .28f, w - hb * .5f - ax, hb * .48f), hb * .24f)) g.FillPath(br, p);
                }
            }
            else if (s.Frame == "windows")
            {
                fmt.Alignment = StringAlignment.Near;
                text = new RectangleF(hb * .45f, 0, w - hb * 4.6f, hb);
                using (var pen = new Pen(ink, Math.Max(1f, hb / 28f)))
                {
                    float c = hb * 1.35f, m = hb * .18f, x0 = w - c * 3;
                    g.DrawLine(pen, x0 + c / 2 - m, hb / 2f, x0 + c / 2 + m, hb / 2f);
                    g.DrawRectangle(pen, x0 + c * 1.5f - m, hb / 2f - m, m * 2, m * 2);
                    g.DrawLine(pen, x0 + c * 2.5f - m, hb / 2f - m, x0 + c * 2.5f + m, hb / 2f + m);
                    g.DrawLine(pen, x0 + c * 2.5f - m, hb / 2f + m, x0 + c * 2.5f + m, hb / 2f - m);
                }
            }
            if (hb >= 10 && text.Width > 4 && title.Length > 0)
                using (var font = new Font(FontFamily.GenericSansSerif, hb * .36f, GraphicsUnit.Pixel))
                using (var br = new SolidBrush(ink))
                    g.DrawString(title, font, br, text, fmt);
            fmt.Dispose();
        }

        /// <summary>The card's four corners on the canvas: rotated in 3-D, projected from a camera whose distance follows the field of view, then rolled.</summary>
        static PointF[] Corners(MockupStyle s, float cx, float cy, float hw, float hh)
        {
            double ax = s.TX * Math.PI / 180, ay = s.TY * Math.PI / 180, rz = s.RZ * Math.PI / 180;
            double fov = Math.Max(10, Math.Min(120, s.FV)) * Math.PI / 180, half = Math.Sqrt(hw * hw + hh * hh);
            // Never nearer than the card's half diagonal, so no corner passes behind the camera.
            double dist = half * (1 + 1 / Math.Tan(fov / 2));
            var pts = new PointF[4];
            double[] xs = { -hw, hw, hw, -hw }, ys = { -hh, -hh, hh, hh };
            for (int i = 0; i < 4; i++)
            {
                double x = xs[i] * Math.Cos(ay), z = xs[i] * Math.Sin(ay), y = ys[i];
                double y2 = y * Math.Cos(ax) + z * Math.Sin(ax), z2 = -y * Math.Sin(ax) + z * Math.Cos(ax);
                double p = dist / (dist + z2), px = x * p, py = y2 * p;
                pts[i] = new PointF((float)(cx + px * Math.Cos(rz) - py * Math.Sin(rz)), (float)(cy + px * Math.Sin(rz) + py * Math.Cos(rz)));
            }
            return pts;
        }

        /// <summary>The 3×3 map taking the unit square onto quad (TL, TR, BR, BL), row-major.</summary>
        static double[] SquareToQuad(PointF[] q)
        {
            double x0 = q[0].X, y0 = q[0].Y, x1 = q[1].X, y1 = q[1].Y, x2 = q[2].X, y2 = q[2].Y, x3 = q[3].X, y3 = q[3].Y;
            double sx = x0 - x1 + x2 - x3, sy = y0 - y1 + y2 - y3, gg = 0, hh = 0;
            double dx1 = x1 - x2, dx2 = x3 - x2, dy1 = y1 - y2, dy2 = y3 - y2, den = dx1 * dy2 - dx2 * dy1;
            if (Math.Abs(den) > 1e-12) { gg = (sx * dy2 - dx2 * sy) / den; hh = (dx1 * sy - sx * dy1) / den; }
            return new[] { x1 - x0 + gg * x1, x3 - x0 + hh * x3, x0, y1 - y0 + gg * y1, y3 - y0 + hh * y3, y0, gg, hh, 1 };
        }

        static double[] Invert(double[] m)
        {
            double a = m[0], b = m[1], c = m[2], d = m[3], e = m[4], f = m[5], g = m[6], h = m[7], i = m[8];
            return new[] { e * i - f * h, c * h - b * i, b * f - c * e, f * g - d * i, a * i - c * g, c * d - a * f, d * h - e * g, b * g - a * h, a * e - b * d };
        }

        static PointF Apply(double[] m, double x, double y)
        {
            double w = m[6] * x + m[7] * y + m[8];
            return new PointF((float)((m[0] * x + m[1] * y + m[2]) / w), (float)((m[3] * x + m[4] * y + m[5]) / w));
        }

        static RectangleF Bounds(PointF[] q)
        {
            float x0 = q.Min(p => p.X), y0 = q.Min(p => p.Y);
            return new RectangleF(x0, y0, q.Max(p => p.X) - x0, q.Max(p => p.Y) - y0);
        }

        /// <summary>
        /// Draws the card onto the canvas through the inverse homography inv (canvas pixel to card
        /// fraction), sampling bilinearly in premultiplied alpha; samples off the card count as clear,
        /// which also smooths the edges.
        /// </summary>
        static void Warp(Bitmap card, Bitmap canvas, double[] inv, RectangleF box)
        {
            int cw = card.Width, ch = card.Height, OW = canvas.Width, OH = canvas.Height;
            int[] tp = Pixels(card), dp = Pixels(canvas);
            for (int i = 0; i < tp.Length; i++)
            {
                int c = tp[i], a = (c >> 24) & 255;
                if (a < 255) tp[i] = (a << 24) | ((((c >> 16) & 255) * a / 255) << 16) | ((((c >> 8) & 255) * a / 255) << 8) | ((c & 255) * a / 255);
            }
            int x0 = Math.Max(0, (int)box.X - 1), x1 = Math.Min(OW, (int)Math.Ceiling(box.Right) + 1);
            int y0 = Math.Max(0, (int)box.Y - 1), y1 = Math.Min(OH, (int)Math.Ceiling(box.Bottom) + 1);
            for (int y = y0; y < y1; y++)
            {
                double py = y + .5, px = x0 + .5;
                double nu = inv[0] * px + inv[1] * py + inv[2], nv = inv[3] * px + inv[4] * py + inv[5], nw = inv[6] * px + inv[7] * py + inv[8];
                for (int x = x0; x < x1; x++, nu += inv[0], nv += inv[3], nw += inv[6])
                {
                    if (Math.Abs(nw) < 1e-12) continue;
                    double tx = nu / nw * cw - .5, ty = nv / nw * ch - .5;
                    if (tx < -1 || ty < -1 || tx >= cw || ty >= ch) continue;
                    int ix = (int)Math.Floor(tx), iy = (int)Math.Floor(ty);
                    double fx = tx - ix, fy = ty - iy;
                    double sa = 0, sr = 0, sg = 0, sb = 0;
                    for (int n = 0; n < 4; n++)
                    {
                        int qx = ix + (n & 1), qy = iy + (n >> 1);
                        if (qx < 0 || qy < 0 || qx >= cw || qy >= ch) continue;
                        double wgt = ((n & 1) == 1 ? fx : 1 - fx) * ((n >> 1) == 1 ? fy : 1 - fy);
                        int c = tp[qy * cw + qx];
                        sa += ((c >> 24) & 255) * wgt; sr += ((c >> 16) & 255) * wgt; sg += ((c >> 8) & 255) * wgt; sb += (c & 255) * wgt;
                    }
                    if (sa < .5) continue;
                    int o = y * OW + x, d = dp[o];
                    double k = 1 - sa / 255;
                    int ra = Math.Min(255, (int)(sa + ((d >> 24) & 255) * k + .5));
                    int rr = Math.Min(255, (int)(sr + ((d >> 16) & 255) * k + .5));
                    int rg = Math.Min(255, (int)(sg + ((d >> 8) & 255) * k + .5));
                    int rb = Math.Min(255, (int)(sb + (d & 255) * k + .5));
                    dp[o] = (ra << 24) | (rr << 16) | (rg << 8) | rb;
                }
            }
            Put(canvas, dp);
        }

        /// <summary>A soft shadow under the card outline, drawn from a quarter-size blurred mask.</summary>
        static void DrawShadow(Graphics g, string kind, PointF[] quad, float radius, float unit, int OW, int OH)
        {
            int i = Array.IndexOf(new[] { "small", "medium", "large" }, kind);
            if (i < 0) return;
            float blur = new[] { 10f, 28f, 56f }[i] * unit, dy = new[] { 4f, 12f, 26f }[i] * unit;
            int alpha = new[] { 70, 90, 110 }[i];
            float d = Math.Max(1f, blur / 6f);
            int mw = (int)Math.Ceiling(OW / d) + 1, mh = (int)Math.Ceiling(OH / d) + 1;
            using (var mask = new Bitmap(mw, mh, PixelFormat.Format32bppArgb))
            {
                using (var mg = Graphics.FromImage(mask))
                using (var path = new GraphicsPath())
                using (var br = new SolidBrush(Color.FromArgb(alpha, 0, 0, 0)))
                {
                    mg.SmoothingMode = SmoothingMode.AntiAlias;
                    var q = quad.Select(p => new PointF(p.X / d, (p.Y + dy) / d)).ToArray();
                    if (radius > 0) using (var rp = Theme.RoundRect(Bounds(q), radius / d)) mg.FillPath(br, rp);
                    else { path.AddPolygon(q); mg.FillPath(br, path); }
                }
                using (var soft = blur / d >= 1 ? Blur(mask, (int)Math.Round(blur / d)) : new Bitmap(mask))
                {
                    g.InterpolationMode = InterpolationMode.Bilinear;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(soft, new RectangleF(0, 0, mw * d, mh * d), new RectangleF(0, 0, mw, mh), GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>Mixes a blurred copy in, by distance from the focus: sharp within FocusRange % of the half diagonal, fully blurred farther out.</summary>
        static void CameraBlur(Bitmap canvas, float radius, int range, PointF focus)
        {
            int w = canvas.Width, h = canvas.Height;
            if (radius < .5f) return;
            int[] sharp = Pixels(canvas), soft;
            using (var bl = Blur(canvas, Math.Max(1, (int)Math.Round(radius)))) soft = Pixels(bl);
            double half = Math.Sqrt(w * (double)w + h * (double)h) / 2, r0 = Math.Max(0, Math.Min(90, range)) / 100.0, band = Math.Max(.15, (1 - r0) * .6);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double dx = x + .5 - focus.X, dy = y + .5 - focus.Y;
                    double t = Math.Max(0, Math.Min(1, (Math.Sqrt(dx * dx + dy * dy) / half - r0) / band));
                    if (t <= 0) continue;
                    t = t * t * (3 - 2 * t);
                    int o = y * w + x;
                    sharp[o] = Mix(sharp[o], soft[o], t);
                }
            Put(canvas, sharp);
        }

        static int Mix(int a, int b, double t)
        {
            int r = 0;
            for (int s = 0; s < 32; s += 8)
            {
                int ca = (a >> s) & 255, cb = (b >> s) & 255;
                r |= ((int)(ca + (cb - ca) * t + .5) & 255) << s;
            }
            return r;
        }

        // ---- backgrounds ----

        /// <summary>A new opaque w×h bitmap of the background for key; unknown keys give the default.</summary>
        static Bitmap Background(string key, string image, Bitmap src, int w, int h)
        {
            var bg = Find(key);
            Color solid = Color.Empty;
            if (bg == null) { try { solid = ColorTranslator.FromHtml(key); } catch { } if (solid.IsEmpty) bg = Find("b:valroria"); }
            if (bg == null || bg.Kind == 'S')
            {
                var plain = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(plain)) g.Clear(Color.FromArgb(255, bg == null ? solid : bg.Cols[0]));
                return plain;
            }
            if (bg.Kind == 'X')
            {
                Image pic = null;
                try { pic = bg.Key == "blur" ? src : Image.FromFile(image); } catch { }
                if (pic == null) return Smooth(Find("b:valroria"), w, h);
                var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                // Cover-scaled: the larger ratio fills the canvas and the overflow is cropped evenly.
                float c = Math.Max((float)w / pic.Width, (float)h / pic.Height);
                var dest = new RectangleF((w - pic.Width * c) / 2, (h - pic.Height * c) / 2, pic.Width * c, pic.Height * c);
                if (bg.Key == "image")
                {
                    using (var g = Graphics.FromImage(bmp)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(pic, dest); }
                    pic.Dispose();
                    return bmp;
                }
                // The blurred screenshot: drawn small, blurred, then stretched back, which is soft and cheap.
                float d = Math.Max(1f, Math.Max(w, h) / 240f);
                using (var small = new Bitmap(Math.Max(1, (int)(w / d)), Math.Max(1, (int)(h / d)), PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(small))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        g.DrawImage(pic, new RectangleF(dest.X / d, dest.Y / d, dest.Width / d, dest.Height / d));
                    }
                    using (var soft = Blur(small, 8)) Put(bmp, Resample(Pixels(soft), soft.Width, soft.Height, w, h));
                }
                return bmp;
            }
            // Patterns lie over a gradient of their first two colours, drawn in the third.
            bool pattern = bg.Kind == 'D' || bg.Kind == 'R' || bg.Kind == 'T';
            var outp = Smooth(pattern ? new Bg { Kind = 'L', Cols = new[] { bg.Cols[0], bg.Cols[1] } } : bg, w, h);
            if (!pattern) return outp;
            float cell = Math.Max(4f, Math.Max(w, h) / 40f);
            using (var g = Graphics.FromImage(outp))
            using (var br = new SolidBrush(Color.FromArgb(bg.Kind == 'T' ? 90 : 200, bg.Cols[2])))
            using (var pen = new Pen(Color.FromArgb(160, bg.Cols[2]), Math.Max(1f, cell / 24f)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (bg.Kind == 'D')
                    for (float y = cell / 2; y < h; y += cell) for (float x = cell / 2; x < w; x += cell) g.FillEllipse(br, x - cell * .1f, y - cell * .1f, cell * .2f, cell * .2f);
                if (bg.Kind == 'R')
                {
                    for (float x = 0; x < w; x += cell) g.DrawLine(pen, x, 0, x, h);
                    for (float y = 0; y < h; y += cell) g.DrawLine(pen, 0, y, w, y);
                }
                if (bg.Kind == 'T')
                    for (float x = -h; x < w; x += cell * 2)
                        g.FillPolygon(br, new[] { new PointF(x, h), new PointF(x + cell, h), new PointF(x + cell + h, 0), new PointF(x + h, 0) });
            }
            return outp;
        }

        /// <summary>Gradients, meshes and glows: worked out per pixel on a small grid, then resampled smoothly to w×h.</summary>
        static Bitmap Smooth(Bg bg, int w, int h)
        {
            float d = Math.Max(1f, Math.Max(w, h) / 160f);
            int sw = Math.Max(1, (int)Math.Ceiling(w / d)), sh = Math.Max(1, (int)Math.Ceiling(h / d));
            var px = new int[sw * sh];
            float[][] spots = { new[] { .15f, .2f }, new[] { .85f, .3f }, new[] { .45f, .9f }, new[] { .9f, .95f } };
            float aspect = (float)w / Math.Max(1, h);
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    float u = (x + .5f) / sw, v = (y + .5f) / sh;
                    Color c;
                    if (bg.Kind == 'L') c = Ramp(bg.Cols, (u * w + v * h) / (w + h));
                    else
                    {
                        c = bg.Cols[0];
                        for (int i = 1; i < bg.Cols.Length; i++)
                        {
                            // Meshes spread soft blobs; glows rise from the bottom and one top corner.
                            float bx = bg.Kind == 'M' ? spots[i - 1][0] : i == 1 ? .5f : .12f, by = bg.Kind == 'M' ? spots[i - 1][1] : i == 1 ? 1.1f : -.1f;
                            float dx = (u - bx) * aspect, dy = v - by, s2 = bg.Kind == 'M' ? .18f : .22f;
                            double t = Math.Exp(-(dx * dx + dy * dy) / s2) * (bg.Kind == 'M' ? .95 : .9);
                            c = Lerp(c, bg.Cols[i], t);
                        }
                    }
                    px[y * sw + x] = c.ToArgb() | unchecked((int)0xFF000000);
                }
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            Put(bmp, Resample(px, sw, sh, w, h));
            return bmp;
        }

        static Color Ramp(Color[] cs, float t)
        {
            if (cs.Length == 1) return cs[0];
            t = Math.Max(0, Math.Min(1, t)) * (cs.Length - 1);
            int i = Math.Min(cs.Length - 2, (int)t);
            return Lerp(cs[i], cs[i + 1], t - i);
        }

        static Color Lerp(Color a, Color b, double t)
        {
            return Color.FromArgb(255, (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        // ---- blur and pixel access ----

        /// <summary>A blurred copy of src, the same size. Large radii blur a block-averaged shrunken copy and resample it back.</summary>
        public static Bitmap Blur(Bitmap src, int radius)
        {
            int w = src.Width, h = src.Height;
            int d = Math.Max(1, radius / 6), sw = Math.Max(1, w / d), sh = Math.Max(1, h / d), r = Math.Max(1, radius / d);
            int[] full = Pixels(src), a = full;
            if (d > 1)
            {
                // Each small pixel is the mean of its d×d block; the last row and column take the remainder.
                a = new int[sw * sh];
                var sum = new long[sw * sh * 4];
                var cnt = new int[sw * sh];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int o = Math.Min(sh - 1, y / d) * sw + Math.Min(sw - 1, x / d), c = full[y * w + x];
                        sum[o * 4] += (c >> 24) & 255; sum[o * 4 + 1] += (c >> 16) & 255; sum[o * 4 + 2] += (c >> 8) & 255; sum[o * 4 + 3] += c & 255;
                        cnt[o]++;
                    }
                for (int o = 0; o < a.Length; o++)
                    a[o] = (int)(sum[o * 4] / cnt[o]) << 24 | (int)(sum[o * 4 + 1] / cnt[o]) << 16 | (int)(sum[o * 4 + 2] / cnt[o]) << 8 | (int)(sum[o * 4 + 3] / cnt[o]);
            }
            var t = new int[a.Length];
            // Three box passes each way come close to a Gaussian.
            for (int i = 0; i < 3; i++) { Box(a, t, sw, sh, r, true); Box(t, a, sw, sh, r, false); }
            var outp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            Put(outp, d > 1 ? Resample(a, sw, sh, w, h) : a);
            return outp;
        }

        /// <summary>Bilinear resize of a pixel array, sampling at pixel centres with the edges held.</summary>
        static int[] Resample(int[] s, int sw, int sh, int w, int h)
        {
            var t = new int[w * h];
            float kx = (float)sw / w, ky = (float)sh / h;
            for (int y = 0; y < h; y++)
            {
                float sy = Math.Max(0, Math.Min(sh - 1, (y + .5f) * ky - .5f));
                int y0 = (int)sy, y1 = Math.Min(sh - 1, y0 + 1);
                float fy = sy - y0;
                for (int x = 0; x < w; x++)
                {
                    float sx = Math.Max(0, Math.Min(sw - 1, (x + .5f) * kx - .5f));
                    int x0 = (int)sx, x1 = Math.Min(sw - 1, x0 + 1);
                    float fx = sx - x0;
                    int p = s[y0 * sw + x0], q = s[y0 * sw + x1], u = s[y1 * sw + x0], v = s[y1 * sw + x1], r = 0;
                    for (int k = 0; k < 32; k += 8)
                    {
                        float top = ((p >> k) & 255) + (((q >> k) & 255) - ((p >> k) & 255)) * fx;
                        float bot = ((u >> k) & 255) + (((v >> k) & 255) - ((u >> k) & 255)) * fx;
                        r |= ((int)(top + (bot - top) * fy + .5f) & 255) << k;
                    }
                    t[y * w + x] = r;
                }
            }
            return t;
        }

        /// <summary>One box-blur pass along rows or columns, with a running sum per channel and edges held.</summary>
        static void Box(int[] s, int[] t, int w, int h, int r, bool rows)
        {
            int lines = rows ? h : w, n = rows ? w : h, step = rows ? 1 : w, lstep = rows ? w : 1;
            int div = 2 * r + 1;
            for (int l = 0; l < lines; l++)
            {
                int b0 = l * lstep, sa = 0, sr = 0, sg = 0, sb = 0;
                for (int i = -r; i <= r; i++)
                {
                    int c = s[b0 + Math.Max(0, Math.Min(n - 1, i)) * step];
                    sa += (c >> 24) & 255; sr += (c >> 16) & 255; sg += (c >> 8) & 255; sb += c & 255;
                }
                for (int i = 0; i < n; i++)
                {
                    t[b0 + i * step] = ((sa / div) << 24) | ((sr / div) << 16) | ((sg / div) << 8) | (sb / div);
                    int ci = s[b0 + Math.Min(i + r + 1, n - 1) * step], co = s[b0 + Math.Max(i - r, 0) * step];
                    sa += ((ci >> 24) & 255) - ((co >> 24) & 255); sr += ((ci >> 16) & 255) - ((co >> 16) & 255);
                    sg += ((ci >> 8) & 255) - ((co >> 8) & 255); sb += (ci & 255) - (co & 255);
                }
            }
        }

        static int[] Pixels(Bitmap b)
        {
            var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * b.Width, b.Width);
            b.UnlockBits(data);
            return px;
        }

        static void Put(Bitmap b, int[] px)
        {
            var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < b.Height; y++) Marshal.Copy(px, y * b.Width, data.Scan0 + y * data.Stride, b.Width);
            b.UnlockBits(data);
        }
    }
}
