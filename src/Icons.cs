/*
 * Draws the app's own vector icons: the logo (as a bitmap or a Windows icon built in memory) and
 * the named tool icons of the editor toolbar, the tool buttons and the scrolling-capture bar.
 * Every tool icon is drawn with lines and shapes in one colour, scaled to the rectangle it is
 * given; "stamp:<kind>" hands over to StampShape.DrawKind and "emoji:<e>" to EmojiRenderer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Valroria
{
    /// <summary>The logo and the named toolbar icons.</summary>
    internal static class Icons
    {
        /// <summary>Valroria green, the logo colour whatever the theme accent is.</summary>
        static readonly Color Brand = Color.FromArgb(0x34, 0xAA, 0x6F);

        /// <summary>The logo: a green rounded square with white viewfinder corners and a lens dot.</summary>
        public static Bitmap AppBitmap(int size)
        {
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float s = size;
                using (var path = Theme.RoundRect(new RectangleF(0, 0, s - 1, s - 1), s * 0.22f))
                using (var b = new SolidBrush(Brand)) g.FillPath(b, path);
                using (var p = new Pen(Color.White, Math.Max(1.5f, s * 0.09f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    float a = s * 0.24f, z = s * 0.76f, l = s * 0.17f;
                    g.DrawLines(p, new[] { new PointF(a, a + l), new PointF(a, a), new PointF(a + l, a) });
                    g.DrawLines(p, new[] { new PointF(z - l, a), new PointF(z, a), new PointF(z, a + l) });
                    g.DrawLines(p, new[] { new PointF(z, z - l), new PointF(z, z), new PointF(z - l, z) });
                    g.DrawLines(p, new[] { new PointF(a + l, z), new PointF(a, z), new PointF(a, z - l) });
                }
                using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, s * 0.4f, s * 0.4f, s * 0.2f, s * 0.2f);
            }
            return bmp;
        }

        /// <summary>
        /// The logo as an Icon that owns its image: a one-entry 32-bit .ico is written to memory
        /// and loaded, so no icon handle is left to free.
        /// </summary>
        public static Icon MakeAppIcon(int size)
        {
            using (var bmp = AppBitmap(size))
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                int mask = (size + 31) / 32 * 4 * size, pixels = size * size * 4;
                w.Write((short)0); w.Write((short)1); w.Write((short)1);                 // ICONDIR
                w.Write((byte)(size >= 256 ? 0 : size)); w.Write((byte)(size >= 256 ? 0 : size));
                w.Write((short)0); w.Write((short)1); w.Write((short)32);                 // colours, reserved, planes, bits
                w.Write(40 + pixels + mask); w.Write(22);                                 // size and offset of the image
                w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(pixels + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                // Rows go bottom-up in BGRA order, which is how a 32bppArgb bitmap lies in memory.
                var data = bmp.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var row = new byte[size * 4];
                for (int y = size - 1; y >= 0; y--)
                {
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    w.Write(row);
                }
                bmp.UnlockBits(data);
                w.Write(new byte[mask]);                                                   // AND mask: alpha decides
                w.Flush();
                ms.Position = 0;
                return new Icon(ms, size, size);
            }
        }

        /// <summary>Draws the named icon into r in colour c; unknown names draw nothing.</summary>
        public static void Draw(Graphics g, string name, RectangleF r, Color c)
        {
            if (name.StartsWith("stamp:")) { StampShape.DrawKind(g, name.Substring(6), r); return; }
            if (name.StartsWith("emoji:")) { EmojiRenderer.Draw(g, name.Substring(6), r); return; }
            var st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Math.Min(r.Width, r.Height);
            // A centred square; icons are laid out in fractions of it.
            var q = new RectangleF(r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s);
            Func<float, float, PointF> P = (x, y) => new PointF(q.X + x * s, q.Y + y * s);
            Func<float, float, float, float, RectangleF> R = (x, y, w, h) => new RectangleF(q.X + x * s, q.Y + y * s, w * s, h * s);
            using (var pen = new Pen(c, Math.Max(1.2f, s * 0.09f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var brush = new SolidBrush(c))
            using (var faint = new SolidBrush(Color.FromArgb(c.A * 2 / 5, c)))
            {
                switch (name)
                {
                    case "arrow":
                        g.DrawLine(pen, P(.18f, .82f), P(.8f, .2f));
                        g.DrawLines(pen, new[] { P(.42f, .2f), P(.8f, .2f), P(.8f, .58f) });
                        break;
                    case "rect":
                        using (var path = Theme.RoundRect(R(.12f, .22f, .76f, .56f), s * .06f)) g.DrawPath(pen, path);
                        break;
                    case "ellipse":
                        g.DrawEllipse(pen, R(.1f, .2f, .8f, .6f));
                        break;
                    case "line":
                        g.DrawLine(pen, P(.18f, .82f), P(.82f, .18f));
                        break;
                    case "text":
                        g.DrawLine(pen, P(.2f, .2f), P(.8f, .2f));
                        g.DrawLine(pen, P(.5f, .2f), P(.5f, .82f));
                        g.DrawLine(pen, P(.38f, .82f), P(.62f, .82f));
                        break;
                    case "callout":
                        using (var path = Theme.RoundRect(R(.1f, .14f, .8f, .54f), s * .12f)) g.DrawPath(pen, path);
                        g.DrawLines(pen, new[] { P(.3f, .68f), P(.26f, .88f), P(.48f, .68f) });
                        break;
                    case "step":
                        g.DrawEllipse(pen, R(.1f, .1f, .8f, .8f));
                        g.DrawLines(pen, new[] { P(.42f, .38f), P(.53f, .3f), P(.53f, .7f) });
                        break;
                    case "stamp":
                        // A rubber stamp: knob, neck, base and the print line under it.
                        g.DrawEllipse(pen, R(.36f, .1f, .28f, .24f));
                        g.DrawLine(pen, P(.5f, .34f), P(.5f, .5f));
                        using (var path = Theme.RoundRect(R(.18f, .5f, .64f, .18f), s * .04f)) g.DrawPath(pen, path);
                        g.DrawLine(pen, P(.16f, .86f), P(.84f, .86f));
                        break;
                    case "blur":
                        // A 3×3 pixel grid in a checker of full and faint squares.
                        for (int i = 0; i < 9; i++)
                            g.FillRectangle(i % 2 == 0 ? (Brush)brush : faint, R(.14f + i % 3 * .25f, .14f + i / 3 * .25f, .22f, .22f));
                        break;
                    case "redact":
                        g.FillRectangle(brush, R(.12f, .3f, .76f, .22f));
                        g.DrawLine(pen, P(.14f, .72f), P(.6f, .72f));
                        break;
                    case "spot":
                        g.FillRectangle(faint, R(.08f, .16f, .84f, .68f));
                        g.FillEllipse(brush, R(.34f, .3f, .32f, .4f));
                        break;
                    case "stroke":
                        for (int i = 0; i < 3; i++)
                            using (var p = new Pen(c, Math.Max(1f, s * (.05f + i * .06f))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                                g.DrawLine(p, P(.16f, .24f + i * .26f), P(.84f, .24f + i * .26f));
                        break;
                    case "ocr":
                        // Scan corners around two lines of text.
                        g.DrawLines(pen, new[] { P(.1f, .3f), P(.1f, .1f), P(.3f, .1f) });
                        g.DrawLines(pen, new[] { P(.7f, .1f), P(.9f, .1f), P(.9f, .3f) });
                        g.DrawLines(pen, new[] { P(.9f, .7f), P(.9f, .9f), P(.7f, .9f) });
                        g.DrawLines(pen, new[] { P(.3f, .9f), P(.1f, .9f), P(.1f, .7f) });
                        g.DrawLine(pen, P(.32f, .4f), P(.68f, .4f));
                        g.DrawLine(pen, P(.32f, .6f), P(.58f, .6f));
                        break;
                    case "beautify":
                        // A framed picture with a four-point sparkle on its corner.
                        using (var path = Theme.RoundRect(R(.08f, .26f, .64f, .62f), s * .08f)) g.DrawPath(pen, path);
                        g.FillPolygon(brush, new[] { P(.78f, .04f), P(.83f, .17f), P(.96f, .22f), P(.83f, .27f), P(.78f, .4f), P(.73f, .27f), P(.6f, .22f), P(.73f, .17f) });
                        break;
                    case "scroll":
                        // A page with an arrow running down it.
                        using (var path = Theme.RoundRect(R(.2f, .08f, .6f, .84f), s * .08f)) g.DrawPath(pen, path);
                        g.DrawLine(pen, P(.5f, .26f), P(.5f, .72f));
                        g.DrawLines(pen, new[] { P(.36f, .58f), P(.5f, .72f), P(.64f, .58f) });
                        break;
                }
            }
            g.Restore(st);
        }
    }
}
