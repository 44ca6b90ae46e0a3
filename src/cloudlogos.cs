/*
 * Paints each cloud drive's badge onto a Graphics at a requested pixel size, choosing the artwork
 * by target id. Every mark is built from geometry scaled by that size. Poly turns fractional
 * coordinate pairs into a scaled, offset polygon, Cloud joins ellipses and a rectangle into one
 * outline, and Theme's rounded-rectangle helpers supply the tile. Has checks only the id prefix,
 * so a prefixed id with no case in Draw leaves the surface unpainted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace Valroria {
  // Drive marks drawn at any size: a white tile with a blue gradient OneDrive
  // cloud, the green/yellow/blue Google Drive triangle, Dropbox's diamonds on a
  // blue tile, a white cloud on a blue gradient iCloud tile, and the blue Box
  // tile with its wordmark.
  internal static class CloudLogos {
    /// <summary>
    /// Null-safe, and true for any id with the prefix, even one Draw has no artwork for.
    /// </summary>
    public static bool Has(string id) { return id != null && id.StartsWith("cloud:"); }
    /// <summary>
    /// xy holds flattened x,y pairs in fractions of s. With size 100 (s=78, ox=11, oy=14), the pair
    /// (0.5,0.31) lands at (50,38.18). An odd trailing value is ignored by the integer division,
    /// and the caller disposes the path.
    /// </summary>
    static GraphicsPath Poly(float s, float ox, float oy, params float[] xy) {
      var p = new GraphicsPath();
      PointF[] pts = new PointF[xy.Length / 2];
      for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(ox + xy[i * 2] * s, oy + xy[i * 2 + 1] * s);
      p.AddPolygon(pts);
      return p;
    }
    static GraphicsPath Cloud(RectangleF r) {
      // Winding fill makes the overlapping ellipses and rectangle fill as one solid shape, where
      // Alternate would leave holes in the overlaps. All offsets are fractions of r, so the cloud
      // fits any rectangle.
      var p = new GraphicsPath { FillMode = FillMode.Winding };
      float x = r.X, y = r.Y, w = r.Width, h = r.Height;
      p.AddEllipse(x + w * 0.02f, y + h * 0.42f, w * 0.40f, h * 0.52f);
      p.AddEllipse(x + w * 0.22f, y + h * 0.10f, w * 0.50f, h * 0.70f);
      p.AddEllipse(x + w * 0.56f, y + h * 0.32f, w * 0.42f, h * 0.62f);
      p.AddRectangle(new RectangleF(x + w * 0.20f, y + h * 0.60f, w * 0.60f, h * 0.34f));
      return p;
    }
    public static void Draw(Graphics g, string id, int size) {
      // SmoothingMode here, and TextRenderingHint in the Box case, are set on the caller's
      // Graphics and not restored.
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // The half-pixel inset and size-1 keep the antialiased tile edge inside the size×size
      // square; the corner radius is 24% of size, for example 7.68 at size 32.
      RectangleF full = new RectangleF(0.5f, 0.5f, size - 1, size - 1);
      float corner = size * 0.24f;
      switch (id) {
        case "cloud:onedrive": {
          Theme.FillRoundExact(g, full, corner, Color.White);
          // At size 40 the cloud box is (4.8,9.6,30.4,20.8), and the gradient runs at 60 degrees
          // across it.
          RectangleF r = new RectangleF(size * 0.12f, size * 0.24f, size * 0.76f, size * 0.52f);
          using (var cp = Cloud(r))
          using (var b = new LinearGradientBrush(r, Color.FromArgb(40, 168, 234), Color.FromArgb(3, 100, 184), 60f))
            g.FillPath(b, cp);
          break;
        }
        case "cloud:gdrive": {
          Theme.FillRoundExact(g, full, corner, Color.White);
          // The three polygons share one scale and offset, so their shared corners line up exactly
          // at every size.
          float s = size * 0.78f, ox = size * 0.11f, oy = size * 0.14f;
          using (var a = Poly(s, ox, oy, 0.33f, 0.02f, 0.5f, 0.31f, 0.17f, 0.88f, 0.0f, 0.59f))
          using (var b = Poly(s, ox, oy, 0.33f, 0.02f, 0.67f, 0.02f, 1f, 0.59f, 0.67f, 0.59f))
          using (var c = Poly(s, ox, oy, 0.33f, 0.59f, 1f, 0.59f, 0.83f, 0.88f, 0.17f, 0.88f)) {
            using (var br = new SolidBrush(Color.FromArgb(0, 172, 71))) g.FillPath(br, a);
            using (var br = new SolidBrush(Color.FromArgb(255, 186, 0))) g.FillPath(br, b);
            using (var br = new SolidBrush(Color.FromArgb(38, 132, 252))) g.FillPath(br, c);
          }
          break;
        }
        case "cloud:dropbox": {
          Theme.FillRoundExact(g, full, corner, Color.FromArgb(0, 97, 255));
          float s = size * 0.70f, ox = size * 0.15f, oy = size * 0.14f;
          // t and u are the half-width and half-height of each diamond around centre c. The centre
          // (0.25,0.20) gives (0,0.20), (0.25,0.04), (0.5,0.20) and (0.25,0.36) before scaling.
          float t = 0.25f, u = 0.16f;
          float[][] d = { new float[] { 0.25f, 0.20f }, new float[] { 0.75f, 0.20f },
                          new float[] { 0.25f, 0.52f }, new float[] { 0.75f, 0.52f } };
          using (var br = new SolidBrush(Color.White)) {
            foreach (float[] c in d)
              using (var p = Poly(s, ox, oy, c[0] - t, c[1], c[0], c[1] - u, c[0] + t, c[1], c[0], c[1] + u))
                g.FillPath(br, p);
            using (var p = Poly(s, ox, oy, 0.27f, 0.80f, 0.50f, 0.66f, 0.73f, 0.80f, 0.50f, 0.94f))
              g.FillPath(br, p);
          }
          break;
        }
        case "cloud:icloud": {
          // A gradient tile needs a brush, so the rounded path comes from Theme.RoundRect and is
          // filled here instead of through FillRoundExact.
          using (var tile = new LinearGradientBrush(full, Color.FromArgb(91, 184, 245), Color.FromArgb(29, 111, 232), 90f))
          using (var p = Theme.RoundRect(full, corner))
            g.FillPath(tile, p);
          using (var cp = Cloud(new RectangleF(size * 0.14f, size * 0.25f, size * 0.72f, size * 0.50f)))
          using (var br = new SolidBrush(Color.White))
            g.FillPath(br, cp);
          break;
        }
        case "cloud:box": {
          Theme.FillRoundExact(g, full, corner, Color.FromArgb(0, 97, 213));
          // The font is sized in pixels at 40% of size, and the layout box is raised by 4% of size
          // with text centred both ways.
          using (var font = new Font("Segoe UI", size * 0.4f, FontStyle.Bold, GraphicsUnit.Pixel))
          using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.DrawString("box", font, Brushes.White, new RectangleF(0, -size * 0.04f, size, size), sf);
          }
          break;
        }
      }
    }
  }
}
