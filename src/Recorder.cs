/*
 * Records a screen region to a GIF or MP4 file on a background thread until it is stopped,
 * cancelled or an hour has passed. The constructor fixes the format, an even-sided capture
 * rectangle, the output size and the frame rate; Start launches Run, which grabs frames on a
 * wall-clock schedule, scales them and feeds a sink. Stop and Cancel only set flags the loop
 * polls: Stop keeps the file, while Cancel or an error deletes it. Completed fires on the worker
 * thread after the sink is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace Valroria {
    /// <summary>Records a screen region frame by frame on a background thread, with a wall-clock cap so a
    /// forgotten recording can't fill the disk: the frame *count* grows with elapsed time, not a counter,
    /// so 60 minutes means 60 minutes.</summary>
    internal class Recorder {
        public readonly Rectangle Rect;
        public readonly Size OutSize;
        public readonly string Path;
        public readonly string Format;
        private readonly int fps;
        private readonly bool cursor;
        /// <summary>
        /// Set from the caller's thread and polled by the worker loop.
        /// </summary>
        private volatile bool stopFlag, cancelFlag;
        private readonly Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Set by the worker to a copy of the first frame sent to the sink.
        /// </summary>
        public Bitmap FirstFrame;
        public bool Cancelled { get { return cancelFlag; } }
        public TimeSpan Elapsed { get { return sw.Elapsed; } }

        public event Action<Recorder, Exception> Completed;

        public Recorder(Rectangle rect, string path, string format, int fps, bool cursor, Size limit = default(Size)) {
            Format = format == "GIF" ? "GIF" : "MP4";
            // Clearing the low bit rounds odd sides down, 1365 to 1364, and never below 2.
            if (Format == "MP4") rect = new Rectangle(rect.X, rect.Y, Math.Max(2, rect.Width & ~1), Math.Max(2, rect.Height & ~1)); // h264 wants even sides
            Rect = rect;
            // With a 1920×1080 region and a 1280×720 limit both ratios are 0.667, so output is
            // 1280×720. sc never exceeds 1, so a region is never enlarged.
            double sc = limit.IsEmpty ? 1 : Math.Min(1, Math.Min((double)limit.Width / Math.Max(rect.Width, rect.Height), (double)limit.Height / Math.Min(rect.Width, rect.Height)));
            int ow = Math.Max(2, (int)(rect.Width * sc)), oh = Math.Max(2, (int)(rect.Height * sc));
            if (Format == "MP4") { ow &= ~1; oh &= ~1; }
            OutSize = sc < 1 ? new Size(ow, oh) : rect.Size;
            Path = path;
            // GIF is capped at 20 first, then every format is held to 5..60: a GIF asked for 30
            // records at 20, and an MP4 asked for 2 records at 5.
            this.fps = Math.Max(5, Math.Min(60, Format == "GIF" ? Math.Min(fps, 20) : fps));
            this.cursor = cursor;
        }

        public void Start() {
            var t = new Thread(Run) { IsBackground = true, Name = "Valroria recorder" };
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
        }
        public void Stop()   { stopFlag = true; }
        public void Cancel() { cancelFlag = true; }

        /// <summary>Grab loop: per frame it copies the screen into a 32bpp buffer, draws the cursor over it,
        /// scales it down if needed and hands it to the sink. Paced by the wall clock, not a fixed timer,
        /// so a slow frame gets the next grab late instead of dragging every later one behind it.</summary>
        private void Run() {
            Exception error = null;
            IFrameSink sink = null;
            try {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                int w = Rect.Width, h = Rect.Height;
                sink = Format == "GIF" ? (IFrameSink)new GifSink(Path, OutSize.Width, OutSize.Height)
                                       : new Mp4Sink(Path, OutSize.Width, OutSize.Height, fps);

                // Each grab reuses one full-size bitmap; the smaller one exists only when the
                // output is scaled.
                using (var frame = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(frame))
                using (var small = OutSize != Rect.Size ? new Bitmap(OutSize.Width, OutSize.Height, PixelFormat.Format32bppArgb) : null)
                using (Graphics gs = small != null ? Graphics.FromImage(small) : null) {
                    if (gs != null) { gs.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; gs.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half; }
                    sw.Start();
                    long n = 0;
                    while (!stopFlag && !cancelFlag) {
                        // Frame n is due at n·1000/fps ms, so at 30 fps frame 3 is due at 100 ms.
                        // Sleeps are capped at 10 ms so Stop and Cancel are noticed quickly.
                        long due = n * 1000 / fps, now = sw.ElapsedMilliseconds;
                        if (now < due) { Thread.Sleep((int)Math.Min(due - now, 10)); continue; }
                        try { g.CopyFromScreen(Rect.X, Rect.Y, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy); }
                        catch { Thread.Sleep(50); if (sw.Elapsed.TotalMinutes >= 60) break; continue; }   // screen locked / mode change: try again shortly
                        if (cursor) ScreenCapture.DrawCursor(g, Rect.Location);
                        Bitmap img = frame;
                        if (gs != null) { gs.DrawImage(frame, 0, 0, OutSize.Width, OutSize.Height); img = small; }
                        if (FirstFrame == null) FirstFrame = ImageUtil.Copy(img);
                        sink.Add(img, sw.Elapsed);
                        // If encoding frame 10 at 30 fps ran until 500 ms, n jumps to max(11, 15)
                        // = 15, dropping the missed slots instead of grabbing a burst.
                        n = Math.Max(n + 1, sw.ElapsedMilliseconds * fps / 1000);   // resync if encoding stole time
                        if (sw.Elapsed.TotalMinutes >= 60) break;                    // wall-clock limit, not a counter
                    }
                    // Stop and the hour cap both finish the file; a cancelled recording skips
                    // finishing.
                    if (!cancelFlag) sink.Finish(sw.Elapsed);
                }
            } catch (Exception ex) {
                error = ex;
            } finally {
                sw.Stop();
                if (sink != null) try { sink.Dispose(); } catch {}
                // A partial file is removed on cancel or on any error.
                if (cancelFlag || error != null) try { File.Delete(Path); } catch {}
            }
            // Copying the handler first means an unsubscribe on another thread cannot null it
            // between the check and the call.
            Action<Recorder, Exception> done = Completed;
            if (done != null) done(this, error);
        }
    }
}
