/*
 * Renders a mockup's animated timeline into an MP4 on a background thread while a modal-looking
 * progress window offers Cancel. Record first settles the output size from a cheap preview render,
 * then the worker draws each frame, hands it to Mp4Sink with its timestamp and posts progress to
 * the window. The worker and the window share only the volatile Cancelled flag and BeginInvoke
 * calls. When the worker ends, the owner's UI thread closes the window and either deletes the
 * partial file or records, counts and announces the finished video.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Valroria
{
    // Mockup as a video: the animated timeline, encoded frame by frame on a background
    // thread. A mockup without animation still writes at least one frame.
    internal static class MockupVideoExport
    {
        public static void Record(Form owner, TrayApp app, Bitmap source, MockupStyle look, MockupTimeline line, string title, int outHeight, int fps,
            ClipSource clip = null, string path = null)
        {
            if (!VideoQuota.CanExport()) return;   // Free plan's monthly video allowance used up.
            // Without Pro the requested height is capped at 720, so 1080 becomes 720 while 480
            // stays 480.
            if (!Plan.IsPro) outHeight = Math.Min(outHeight, 720);
            if (path == null)
            {
                using (var dlg = new SaveFileDialog { Filter = "MP4 video|*.mp4", FileName = "Mockup_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".mp4" })
                {
                    // A folder that can't be created is ignored and the dialog opens wherever it
                    // defaults to.
                    try { Directory.CreateDirectory(app.Folder); dlg.InitialDirectory = app.Folder; } catch { }
                    if (dlg.ShowDialog(owner) != DialogResult.OK) return;
                    path = dlg.FileName;
                }
            }

            var style0 = line.StyleAt(look, 0);
            const float maxSrc = 640f;
            // k shrinks the source so its longer side is at most 640 pixels, e.g. 3200 wide gives
            // 0.2, so the probe render that only measures the framed size stays cheap.
            float k = Math.Min(1f, maxSrc / Math.Max(source.Width, source.Height));
            Size outSize;
            using (var small = Shrink(source, k))
            using (var probe = Mockup.Render(small, style0, title, k)) outSize = probe.Size;
            double ratio = (double)outSize.Width / outSize.Height;
            // The requested height drives landscape output: if the probe were 700×420 (ratio
            // 1.667) and outHeight 720, W becomes 1200 and H 720.
            int H = outHeight, W = (int)Math.Round(H * ratio);
            // For portrait mockups outHeight bounds the width instead, so the shorter side always
            // equals outHeight.
            if (ratio < 1) { W = outHeight; H = (int)Math.Round(W / ratio); }
            W -= W % 2; H -= H % 2;                 // H.264 wants even dimensions.
            // Scale of the full-size source that fills the output width; never above 1.
            float scale = Math.Min(1f, W / (float)outSize.Width * k);

            var progress = new VideoProgressForm();
            progress.Show(owner);
            var thread = new Thread(() =>
            {
                Exception err = null;
                bool cancelled = false;
                Bitmap thumb = null;
                try
                {
                    // An editable clip supplies its own frame for each moment, with the
                    // cursor painted into it.
                    using (var small = clip == null ? Shrink(source, scale) : null)
                    using (var cursor = clip == null ? null : new ClipCursor(clip))
                    using (var sink = new Mp4Sink(path, W, H, fps))
                    using (var frame = new Bitmap(W, H, PixelFormat.Format32bppArgb))
                    {
                        // A 2.5 second timeline at 30 fps gives 75 frames; a zero-length timeline
                        // still gives one.
                        int frames = Math.Max(1, (int)Math.Ceiling(line.Length * fps));
                        for (int i = 0; i < frames; i++)
                        {
                            // Cancel is checked once per frame, so stopping waits for the frame in
                            // progress.
                            if (progress.Cancelled) { cancelled = true; break; }
                            var style = line.StyleAt(look, (double)i / fps);
                            // A clip's frame for this moment is shrunk to the same scale as the
                            // still source and disposed after drawing.
                            var fit = cursor == null ? null : Shrink(cursor.At((double)i / fps), scale);
                            using (var img = Mockup.Render(fit ?? small, style, title, scale))
                            using (var g = Graphics.FromImage(frame))
                            {
                                // Black fills any part the rendered mockup leaves transparent,
                                // since the same frame bitmap is reused for every frame.
                                g.Clear(Color.Black);
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                g.DrawImage(img, 0, 0, W, H);
                            }
                            if (fit != null) fit.Dispose();
                            // The first frame is copied because frame is overwritten each loop and
                            // disposed when the loop ends.
                            if (i == 0) thumb = new Bitmap(frame);
                            sink.Add(frame, TimeSpan.FromSeconds((double)i / fps));
                            // Frame 0 of 75 reports 1%, the last reports 100%.
                            int pct = (i + 1) * 100 / frames;
                            // Progress is posted with BeginInvoke so the worker never waits on the
                            // UI thread.
                            // A window closed meanwhile has set Cancelled and takes no more.
                            if (!progress.Cancelled) progress.BeginInvoke(new Action(() => progress.SetProgress(pct)));
                        }
                        // Finish receives the total duration, frames / fps, and is skipped on
                        // cancel so the incomplete file can be deleted.
                        if (!cancelled) sink.Finish(TimeSpan.FromSeconds((double)frames / fps));
                    }
                }
                catch (Exception ex) { err = ex; }

                // Everything after encoding runs on the owner's UI thread, which is required for
                // closing the form and showing dialogs.
                owner.BeginInvoke(new Action(() =>
                {
                    progress.Close();
                    // A cancelled or failed export leaves no partial MP4 behind; a failing delete
                    // is ignored.
                    // The first frame's copy goes to history only on success.
                    if (cancelled || err != null) { try { File.Delete(path); } catch { } if (thumb != null) thumb.Dispose(); }
                    if (err != null)
                        MessageBox.Show(owner, "The video couldn't be saved:\n" + err.Message, "Valroria", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    else if (!cancelled)
                    {
                        Fun.Record("record", 1);
                        VideoQuota.Count();
                        if (thumb != null) app.History.Add(thumb, path, "Valroria", "Mockup video", "mp4");
                        string saved = path;
                        ShareTarget target = QuickFolders.Target(Path.GetDirectoryName(path));
                        NoticeForm.Notify(target, "Video saved", Path.GetFileName(path) + " · " + W + "×" + H, "Show", () =>
                        {
                            try { Process.Start("explorer.exe", "/select,\"" + saved + "\""); } catch { }
                        });
                    }
                }));
            }) { IsBackground = true };
            thread.Start();
        }

        static Bitmap Shrink(Bitmap src, float k)
        {
            // Even at full scale a copy is returned, so callers can always dispose the result.
            if (k >= 0.999f) return new Bitmap(src);
            // Each side is kept at least one pixel, so tiny images at small k still produce a
            // valid bitmap.
            var b = new Bitmap(Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, b.Width, b.Height);
            }
            return b;
        }
    }

    // ====================== Progress window ======================

    /// <summary>Progress bar and Cancel for exports that take a noticeable moment — the
    /// button stops the job.</summary>
    class VideoProgressForm : Form
    {
        int pct;
        /// <summary>
        /// Volatile because the export thread reads it while the UI thread sets it.
        /// </summary>
        public volatile bool Cancelled;
        public string Caption = "Rendering frames…";
        readonly FluentButton cancel;

        public VideoProgressForm()
        {
            Text = "Recording video";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            Font = Theme.UI(10f);
            ClientSize = new Size(Dpi.S(380), Dpi.S(130));
            DoubleBuffered = true;
            cancel = new FluentButton("Cancel", null, ButtonKind.Standard) { Width = Dpi.S(100) };
            cancel.Location = new Point(ClientSize.Width - Dpi.S(20) - cancel.Width, ClientSize.Height - Dpi.S(48));
            // The button disables itself so a second click does nothing while the worker finishes
            // its current frame.
            cancel.Click += delegate { Cancelled = true; cancel.Enabled = false; cancel.Text = "Stopping…"; };
            // Closing the window by its close box stops the job the same way.
            FormClosing += delegate { Cancelled = true; };
            Controls.Add(cancel);
            HandleCreated += delegate { Theme.StyleWindow(this); };
        }

        public void SetProgress(int p) { pct = p; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            TextRenderer.DrawText(g, Caption + " " + pct + "%", Theme.Semibold(10.5f), new Point(Dpi.S(20), Dpi.S(18)), Theme.Text, TextFormatFlags.NoPrefix);
            var track = new RectangleF(Dpi.S(20), Dpi.S(52), ClientSize.Width - Dpi.S(40), Dpi.S(8));
            Theme.FillRound(g, track, track.Height / 2, Theme.Blend(BackColor, Theme.Text, 0.12f));
            // The bar is never narrower than its height, so at 0% it still shows a round dot.
            Theme.FillRound(g, new RectangleF(track.X, track.Y, Math.Max(track.Height, track.Width * pct / 100f), track.Height), track.Height / 2, Theme.Accent);
        }
    }
}
