/*
 * Image helpers shared by the capture pipeline, the editor and sharing: exact pixel copies and
 * crops that keep the DPI tag, and the export path. Every copy to the clipboard, PNG export and
 * save is enlarged pixel-for-pixel (nearest neighbour) by the export scale, which EffectiveScale
 * lowers for images that would get too big. Save picks the file format from the extension and
 * creates the target folder first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Pixel-exact copies, crops, clipboard and file export with the export scale.</summary>
    internal static class ImageUtil
    {
        /// <summary>An enlarged export never goes past this many pixels (about 256 MB of ARGB).</summary>
        const long MaxExportPixels = 64L * 1000 * 1000;
        static int exportScale = 1;

        /// <summary>Requested export enlargement, kept within 1..4 (callers index a 4-entry table with it).</summary>
        public static int ExportScale
        {
            get { return exportScale; }
            set { exportScale = Math.Max(1, Math.Min(4, value)); }
        }

        /// <summary>The scale actually used for a w×h image: ExportScale, lowered until the result fits MaxExportPixels.</summary>
        public static int EffectiveScale(int width, int height)
        {
            int s = ExportScale;
            while (s > 1 && (long)width * height * s * s > MaxExportPixels) s--;
            return s;
        }

        /// <summary>An independent 32-bit copy with the same pixels and resolution.</summary>
        public static Bitmap Copy(Image img)
        {
            var r = new Rectangle(0, 0, img.Width, img.Height);
            var bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
            KeepDpi(bmp, img, 1);
            using (var g = Graphics.FromImage(bmp)) CopyExact(g, img, r, r);
            return bmp;
        }

        /// <summary>An independent copy of the part r of src, with src's resolution.</summary>
        public static Bitmap Crop(Bitmap src, Rectangle r)
        {
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            KeepDpi(bmp, src, 1);
            using (var g = Graphics.FromImage(bmp)) CopyExact(g, src, new Rectangle(0, 0, r.Width, r.Height), r);
            return bmp;
        }

        /// <summary>
        /// Gives to the resolution of from times s. A bitmap made in memory under Mono reports 0
        /// DPI, which SetResolution refuses, so it is left as it is.
        /// </summary>
        static void KeepDpi(Bitmap to, Image from, int s)
        {
            if (from.HorizontalResolution > 0 && from.VerticalResolution > 0)
                to.SetResolution(from.HorizontalResolution * s, from.VerticalResolution * s);
        }

        /// <summary>
        /// Copies srcRect of src into dest pixel for pixel: no DPI scaling, no smoothing, no
        /// blending. The modes it sets are put back afterwards one by one, since Mono's Restore
        /// leaves the compositing mode as source copy.
        /// </summary>
        public static void CopyExact(Graphics g, Image src, Rectangle dest, Rectangle srcRect)
        {
            var mode = g.CompositingMode;
            var interpolation = g.InterpolationMode;
            var offset = g.PixelOffsetMode;
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(src, dest, srcRect, GraphicsUnit.Pixel);
            g.CompositingMode = mode;
            g.InterpolationMode = interpolation;
            g.PixelOffsetMode = offset;
        }

        /// <summary>
        /// A new bitmap enlarged by the effective export scale (a plain copy at 1×). Each pixel is
        /// repeated s×s times by hand: Mono's GDI+ blends neighbours even in nearest-neighbour mode.
        /// </summary>
        static Bitmap Scaled(Bitmap bmp)
        {
            int s = EffectiveScale(bmp.Width, bmp.Height), w = bmp.Width, h = bmp.Height;
            if (s == 1) return Copy(bmp);
            var big = new Bitmap(w * s, h * s, PixelFormat.Format32bppArgb);
            // The resolution grows with the pixels, so DPI-aware apps still show the original size.
            KeepDpi(big, bmp, s);
            var sd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var bd = big.LockBits(new Rectangle(0, 0, w * s, h * s), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            int[] row = new int[w], wide = new int[w * s];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(sd.Scan0 + y * sd.Stride, row, 0, w);
                for (int x = 0; x < wide.Length; x++) wide[x] = row[x / s];
                for (int k = 0; k < s; k++) Marshal.Copy(wide, 0, bd.Scan0 + (y * s + k) * bd.Stride, wide.Length);
            }
            big.UnlockBits(bd);
            bmp.UnlockBits(sd);
            return big;
        }

        /// <summary>
        /// Puts the scaled image on the clipboard; false when another app holds the clipboard.
        /// The clipboard keeps its own bitmap, so the caller may dispose bmp at once.
        /// </summary>
        public static bool CopyToClipboard(Bitmap bmp)
        {
            try { Clipboard.SetImage(Scaled(bmp)); return true; }
            catch (ExternalException) { return false; }
        }

        /// <summary>The scaled image as PNG bytes.</summary>
        public static byte[] ExportPng(Bitmap bmp)
        {
            using (var big = Scaled(bmp))
            using (var ms = new MemoryStream())
            {
                big.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Saves the scaled image; .jpg/.jpeg give JPEG at jpegQuality, .bmp a bitmap, anything
        /// else PNG. The folder is created when missing.
        /// </summary>
        public static void Save(Bitmap bmp, string path, int jpegQuality)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            using (var big = Scaled(bmp))
            {
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".jpg":
                    case ".jpeg":
                        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        using (var p = new EncoderParameters(1))
                        {
                            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpegQuality);
                            big.Save(path, codec, p);
                        }
                        break;
                    case ".bmp": big.Save(path, ImageFormat.Bmp); break;
                    default: big.Save(path, ImageFormat.Png); break;
                }
            }
        }
    }
}
