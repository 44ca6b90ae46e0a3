/*
 * Stand-in for Windows' WinRT API (Windows.Graphics.Imaging), which Linux lacks: a SoftwareBitmap
 * holding Bgra8 or Gray8 pixels, made from a buffer and converted between the two, and written as
 * a PNM file for the Debian tools that the OCR and face stand-ins hand on to.
 */
using System;
using System.IO;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    /// <summary>Pixel layouts, with Windows' values.</summary>
    public enum BitmapPixelFormat { Gray8 = 62, Bgra8 = 87 }

    /// <summary>A pixel rectangle.</summary>
    public struct BitmapBounds
    {
        public uint X, Y, Width, Height;
    }

    /// <summary>An uncompressed bitmap in memory.</summary>
    public sealed class SoftwareBitmap
    {
        internal readonly int Width, Height;
        internal readonly BitmapPixelFormat Format;
        internal readonly byte[] Pixels;

        SoftwareBitmap(BitmapPixelFormat format, int width, int height, byte[] pixels)
        {
            Format = format; Width = width; Height = height; Pixels = pixels;
        }

        /// <summary>Copies a buffer of tightly packed rows.</summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            var bytes = ((ByteBuffer)source).Bytes;
            int size = width * height * (format == BitmapPixelFormat.Gray8 ? 1 : 4);
            if (bytes.Length < size) throw new ArgumentException("The buffer is too small for the bitmap.");
            var pixels = new byte[size];
            Buffer.BlockCopy(bytes, 0, pixels, 0, size);
            return new SoftwareBitmap(format, width, height, pixels);
        }

        /// <summary>A copy in another pixel format.</summary>
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format)
        {
            if (source.Format == format) return new SoftwareBitmap(format, source.Width, source.Height, (byte[])source.Pixels.Clone());
            int n = source.Width * source.Height;
            var pixels = new byte[format == BitmapPixelFormat.Gray8 ? n : n * 4];
            for (int i = 0; i < n; i++)
            {
                if (format == BitmapPixelFormat.Gray8)
                {
                    byte b = source.Pixels[i * 4], g = source.Pixels[i * 4 + 1], r = source.Pixels[i * 4 + 2];
                    pixels[i] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                }
                else
                {
                    pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = source.Pixels[i];
                    pixels[i * 4 + 3] = 255;
                }
            }
            return new SoftwareBitmap(format, source.Width, source.Height, pixels);
        }

        /// <summary>Writes the pixels as a binary PGM (Gray8) or PPM (Bgra8) file.</summary>
        internal void SavePnm(string path)
        {
            bool gray = Format == BitmapPixelFormat.Gray8;
            using (var f = File.Create(path))
            {
                var header = Encoding.ASCII.GetBytes((gray ? "P5" : "P6") + "\n" + Width + " " + Height + "\n255\n");
                f.Write(header, 0, header.Length);
                if (gray) { f.Write(Pixels, 0, Pixels.Length); return; }
                var rgb = new byte[Width * Height * 3];
                for (int i = 0, n = Width * Height; i < n; i++)
                {
                    rgb[i * 3] = Pixels[i * 4 + 2]; rgb[i * 3 + 1] = Pixels[i * 4 + 1]; rgb[i * 3 + 2] = Pixels[i * 4];
                }
                f.Write(rgb, 0, rgb.Length);
            }
        }
    }
}
