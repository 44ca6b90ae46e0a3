/*
 * Exports an edited recording and grabs single frames from it. Write decodes the source with
 * ClipReader (through ClipCursor), samples it at the output frame rate along the trimmed, sped-up
 * timeline, crops and resizes each frame and feeds GifSink or Mp4Sink. It runs on a worker
 * thread, reports progress in percent and returns the first frame as a thumbnail.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Valroria
{
    /// <summary>Writes edited clips and reads single frames of recordings.</summary>
    internal static class ClipExport
    {
        /// <summary>
        /// The frame at source time t at full resolution, cropped (Empty = whole frame), owned by
        /// the caller; null when the file has no frames.
        /// </summary>
        public static Bitmap FrameAt(string path, double t, Rectangle crop)
        {
            using (var cursor = new ClipCursor(path, new ClipEdit { In = t, Out = double.MaxValue, Crop = crop }))
            {
                var f = cursor.At(0);
                return f == null ? null : new Bitmap(f);
            }
        }

        /// <summary>
        /// Writes src to dest with the edit applied, as GIF (at most 20 fps, like recordings) or
        /// MP4. Returns a copy of the first frame, or null when cancelled part way.
        /// </summary>
        public static Bitmap Write(string src, string dest, ClipEdit edit, Func<bool> cancelled, Action<int> progress)
        {
            int fps = edit.Format == "GIF" ? Math.Min(20, edit.SourceFps) : edit.SourceFps;
            int frames = Math.Max(1, (int)Math.Ceiling(edit.Length * fps));
            Bitmap thumb = null;
            using (var cursor = new ClipCursor(src, edit))
            {
                var size = edit.OutputSize(cursor.Full);
                using (IFrameSink sink = edit.Format == "GIF" ? (IFrameSink)new GifSink(dest, size.Width, size.Height)
                                                              : new Mp4Sink(dest, size.Width, size.Height, fps))
                using (var frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb))
                using (var g = Graphics.FromImage(frame))
                {
                    // Scaled the way Recorder scales its grabs.
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    for (int i = 0; i < frames; i++)
                    {
                        if (cancelled())
                        {
                            if (thumb != null) thumb.Dispose();
                            return null;
                        }
                        g.DrawImage(cursor.At((double)i / fps), 0, 0, size.Width, size.Height);
                        if (thumb == null) thumb = new Bitmap(frame);
                        sink.Add(frame, TimeSpan.FromSeconds((double)i / fps));
                        progress((i + 1) * 100 / frames);
                    }
                    sink.Finish(TimeSpan.FromSeconds(edit.Length));
                }
            }
            return thumb;
        }
    }
}
