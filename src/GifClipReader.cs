/*
 * Reads the frames of a GIF, animated or of one frame, with System.Drawing: the frames of its frame
 * dimension and their delays (property 0x5100), which give each frame's start time and the clip's
 * duration.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace Valroria
{
    /// <summary>ClipReader for .gif files.</summary>
    internal class GifClipReader : ClipReader
    {
        private readonly Image img;
        /// <summary>The dimension of the frames: time, but page for a one-frame GIF in libgdiplus.</summary>
        private readonly FrameDimension frames;
        /// <summary>Frame delays in seconds.</summary>
        private readonly double[] delays;
        /// <summary>The frame returned by Read, reused for every frame.</summary>
        private readonly Bitmap frame;
        private int index;
        private double at;

        public GifClipReader(string path)
        {
            img = Image.FromFile(path);
            Size = img.Size;
            frame = new Bitmap(Size.Width, Size.Height, PixelFormat.Format32bppArgb);
            frames = new FrameDimension(img.FrameDimensionsList[0]);
            delays = new double[img.GetFrameCount(frames)];
            // Windows GDI+ gives every frame's delay at once; libgdiplus only the active frame's.
            byte[] all = Delays();
            for (int i = 0; i < delays.Length; i++)
            {
                int cs;
                if (all.Length >= 4 * delays.Length) cs = BitConverter.ToInt32(all, 4 * i);
                else
                {
                    img.SelectActiveFrame(frames, i);
                    cs = BitConverter.ToInt32(Delays(), 0);
                }
                // Like browsers, a delay under 2/100 s plays as 1/10 s.
                delays[i] = (cs < 2 ? 10 : cs) / 100.0;
                Duration += delays[i];
            }
        }

        /// <summary>The delay property in hundredths of a second; 0 for a GIF without one.</summary>
        private byte[] Delays()
        {
            return img.PropertyIdList.Contains(0x5100) ? img.GetPropertyItem(0x5100).Value : new byte[4 * delays.Length];
        }

        public override Bitmap Read(out double time)
        {
            time = at;
            if (index >= delays.Length) return null;
            img.SelectActiveFrame(frames, index);
            using (var g = Graphics.FromImage(frame))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImage(img, new Rectangle(Point.Empty, Size));
            }
            at += delays[index++];
            return frame;
        }

        public override void Dispose()
        {
            img.Dispose();
            frame.Dispose();
        }
    }
}
