/*
 * Reads an edited recording forward for export: At(t) gives the frame shown at output time t
 * (source time In + t × Speed, held below Out) at full source resolution, cropped to the edit's
 * area. It decodes the file with ClipReader, so t must not go backwards.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Valroria
{
    /// <summary>Forward-only frame supplier over an edited clip's file.</summary>
    internal class ClipCursor : IDisposable
    {
        private readonly ClipReader reader;
        private readonly ClipEdit edit;
        private readonly Rectangle area;
        /// <summary>Source frame size.</summary>
        public readonly Size Full;

        /// <summary>The cropped copy returned by At, owned here.</summary>
        private Bitmap shown;
        /// <summary>The next frame read but not yet reached (reader-owned), and its time.</summary>
        private Bitmap next;
        private double nextTime;

        public ClipCursor(ClipSource clip) : this(clip.Path, clip.Edit) { }

        public ClipCursor(string path, ClipEdit edit)
        {
            reader = ClipReader.Open(path);
            this.edit = edit;
            Full = reader.Size;
            area = edit.Area(Full);
            next = reader.Read(out nextTime);
        }

        /// <summary>
        /// The frame at output time t, or null for a clip without frames. Past the end the last
        /// frame is held. The bitmap stays valid until the next call or Dispose.
        /// </summary>
        public Bitmap At(double t)
        {
            double s = Math.Min(edit.In + t * edit.Speed, edit.Out - .0001);
            // A frame is copied before the next Read, since the reader reuses its bitmap.
            while (next != null && (shown == null || nextTime <= s + 1e-6))
            {
                if (shown != null) shown.Dispose();
                shown = next.Clone(area, PixelFormat.Format32bppArgb);
                next = reader.Read(out nextTime);
            }
            return shown;
        }

        public void Dispose()
        {
            reader.Dispose();
            if (shown != null) shown.Dispose();
        }
    }
}
