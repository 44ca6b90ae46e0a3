/*
 * Random access to an edited recording for the mockup window, over the clip editor's decoded
 * frames (one JPEG per distinct frame at the editor's reduced scale). Preview maps mockup time to
 * source time through the trim and speed, crops to the edit's area and sizes the frame; the
 * export reads the full-resolution file again through ClipCursor, using Path and Edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace Valroria
{
    /// <summary>An edited clip, seekable by output time, built from the editor's frame cache.</summary>
    internal class ClipSource : IDisposable
    {
        public readonly string Path;
        public readonly ClipEdit Edit;
        private readonly List<double> times;
        private readonly List<int> slots;
        private readonly List<byte[]> jpegs;
        /// <summary>Ratio of the stored JPEGs to the source frame.</summary>
        private readonly float pscale;
        private readonly Size full;

        /// <summary>The last frame returned by Preview, owned here and reused.</summary>
        private Bitmap frame;
        private int frameSlot = -1;
        private float frameScale;

        public ClipSource(string path, ClipEdit edit, List<double> times, List<int> slots, List<byte[]> jpegs, float scale, Size full)
        {
            Path = path;
            Edit = edit;
            this.times = times;
            this.slots = slots;
            this.jpegs = jpegs;
            pscale = scale;
            this.full = full;
        }

        /// <summary>Output length in seconds.</summary>
        public double Length { get { return Edit.Length; } }

        /// <summary>
        /// The frame at output time t, cropped to the edit's area and sized to area × scale. The
        /// bitmap belongs to this source and stays valid until the next call.
        /// </summary>
        public Bitmap Preview(double t, float scale)
        {
            // Source time, kept just below the out point like the editor's playhead.
            double s = Math.Min(Edit.In + t * Edit.Speed, Edit.Out - .0001);
            int lo = 0, hi = times.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (times[mid] <= s + 1e-6) lo = mid; else hi = mid - 1;
            }
            int slot = slots[lo];
            if (slot == frameSlot && scale == frameScale) return frame;

            var a = Edit.Area(full);
            var size = new Size(Math.Max(1, (int)Math.Round(a.Width * scale)), Math.Max(1, (int)Math.Round(a.Height * scale)));
            if (frame == null || frame.Size != size)
            {
                if (frame != null) frame.Dispose();
                frame = new Bitmap(size.Width, size.Height);
            }
            using (var ms = new MemoryStream(jpegs[slot]))
            using (var img = Image.FromStream(ms))
            using (var g = Graphics.FromImage(frame))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(img, new Rectangle(Point.Empty, size),
                    new RectangleF(a.X * pscale, a.Y * pscale, a.Width * pscale, a.Height * pscale), GraphicsUnit.Pixel);
            }
            frameSlot = slot;
            frameScale = scale;
            return frame;
        }

        public void Dispose()
        {
            if (frame != null) frame.Dispose();
            frame = null;
        }
    }
}
