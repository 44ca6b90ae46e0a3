/*
 * Decodes a screen recording into memory on a background thread, then lets the user trim, speed up
 * or slow down, crop and rescale it before exporting it, grabbing one frame or passing it to the
 * mockup window. While loading, the picture view paints the progress that the decoder thread
 * writes. Once loading finishes, every change goes into one ClipEdit object and then through
 * Changed, which refreshes the labels, the view and the timeline. The playhead time is the shared
 * state: the timeline, the keys and the play timer move it, and ShowFrame decodes the frame that
 * belongs to it. Saving and frame grabs run on worker threads and report back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Valroria
{
    // An editor for a screen recording. Trim the ends, change the speed,
    // crop it, and save it as MP4 or GIF. The frames decode off the screen
    // thread while the editor shows the progress.
    internal class ClipEditorForm : Form
    {
        /// <summary>
        /// Indexed by the speed control's selection, so the order must match its labels. Index 1 is
        /// 1×, which is both the default and the setting that needs no plan check.
        /// </summary>
        private static readonly double[] Speeds = { 0.5, 1, 1.5, 2, 4 };
        /// <summary>
        /// Indexed by the size control's selection, in the same order as its "100%", "75%", "50%"
        /// labels.
        /// </summary>
        private static readonly float[] Sizes = { 1f, .75f, .5f };

        private readonly TrayApp app;
        /// <summary>
        /// The recording on disk. Export, frame grabs and the mockup read it again from this path
        /// instead of using the reduced in-memory copy.
        /// </summary>
        private readonly string path;

        // Every frame, kept in memory as JPEGs.
        private readonly List<double> times = new List<double>();
        /// <summary>
        /// Lists with one entry per decoded frame: times holds the frame's start in seconds, and
        /// slots holds the index of its JPEG in jpegs. A run of identical frames shares one JPEG.
        /// For example, frames A, A, B give jpegs [A, B] and slots [0, 0, 1].
        /// </summary>
        private readonly List<int> slots = new List<int>();
        private readonly List<byte[]> jpegs = new List<byte[]>();
        /// <summary>
        /// Forty-eight timeline thumbnails. One Bitmap can appear several times when several
        /// samples land on the same stored frame.
        /// </summary>
        private readonly List<Bitmap> strip = new List<Bitmap>();

        /// <summary>
        /// Source frame size in pixels. Crop rectangles and output sizes are measured against it.
        /// </summary>
        private Size full;
        private double duration;
        /// <summary>
        /// Ratio of the editing copy to the source: at most 1, and set so the copy fits within
        /// 1280×800.
        /// </summary>
        private float pscale = 1f;
        /// <summary>
        /// Written by the loader thread and read by the UI thread, hence volatile. closing also
        /// tells the decode loop to stop.
        /// </summary>
        private volatile bool loaded, closing;
        private volatile int loadPct;
        /// <summary>
        /// Set by the loader thread only when decoding throws; Loaded reads it after being
        /// marshalled back to the UI thread.
        /// </summary>
        private string loadError;

        private Bitmap shown;
        /// <summary>
        /// Slot of the bitmap held in shown. -1 matches no slot, so the first ShowFrame always
        /// decodes a JPEG.
        /// </summary>
        private int shownSlot = -1;

        private ClipEdit edit = new ClipEdit();
        /// <summary>
        /// Playhead position in source seconds, kept between 0 and duration by Seek.
        /// </summary>
        private double time;
        private bool playing;
        /// <summary>
        /// Playback computes the position from the wall-clock time since playStart, not from tick
        /// counts, so late or missed timer ticks don't slow it down.
        /// </summary>
        private DateTime playStart;
        private double playFrom;
        private readonly System.Windows.Forms.Timer player = new System.Windows.Forms.Timer { Interval = 15 };
        /// <summary>
        /// Only repaints the view while loading, so the progress that the decoder thread writes to
        /// loadPct gets shown.
        /// </summary>
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 100 };

        private readonly ClipView view;
        private readonly ClipTimeline line;
        private readonly StackPanel side;
        private readonly SegmentedControl speedSeg, formatSeg, sizeSeg;
        private readonly ToggleSwitch cropSw;
        private readonly FluentLabel inLbl, outLbl, summary;

        /// <summary>
        /// Opens the editor modelessly. A missing file only gets a message box, and no window is
        /// created.
        /// </summary>
        public static void Open(TrayApp app, string path)
        {
            if (!File.Exists(path))
            {
                MessageBox.Show("That recording isn't there any more:\n" + path, "Valroria");
                return;
            }
            var w = new ClipEditorForm(app, path);
            w.Show();
            w.Activate();
        }

        private ClipEditorForm(TrayApp app, string path)
        {
            Anim.Intro(this);
            this.app = app;
            this.path = path;
            Text = "Edit recording — " + Path.GetFileName(path);
            Icon = app.AppIcon;
            Font = Theme.UI(10f);
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterScreen;

            var a = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Asks for 1240×800 (DPI-scaled) but keeps 40 scaled pixels inside the working area of
            // the screen under the cursor.
            ClientSize = new Size(Math.Min(Dpi.S(1240), a.Width - Dpi.S(40)), Math.Min(Dpi.S(800), a.Height - Dpi.S(40)));
            MinimumSize = new Size(Dpi.S(880), Dpi.S(560));
            HandleCreated += delegate { Theme.StyleWindow(this); };

            // Starts in the source's own format: a .gif recording stays GIF, and any other
            // extension is treated as MP4.
            edit.Format = Path.GetExtension(path).ToLowerInvariant() == ".gif" ? "GIF" : "MP4";

            side = new StackPanel
            {
                Dock = DockStyle.Right, Width = Dpi.S(380),
                Padding = new Padding(Dpi.S(8), Dpi.S(14), Dpi.S(20), Dpi.S(20)),
                BackColor = Theme.Bg,
            };
            side.Controls.Add(Header("Trim"));
            inLbl = new FluentLabel("0:00.0", Theme.Semibold(10f), TextRole.Primary, false) { Width = Dpi.S(64) };
            outLbl = new FluentLabel("0:00.0", Theme.Semibold(10f), TextRole.Primary, false) { Width = Dpi.S(64) };
            var inBtn = new FluentButton("Playhead", "\uE8C6", ButtonKind.Standard) { Width = Dpi.S(112) };
            // Sets the start to the current playhead. SetIn ignores the click until frames are
            // loaded.
            inBtn.Click += delegate { SetIn(time); };
            var outBtn = new FluentButton("Playhead", "\uE8C6", ButtonKind.Standard) { Width = Dpi.S(112) };
            outBtn.Click += delegate { SetOut(time); };
            side.Controls.Add(new SettingCard(null, "Start", "Drag the handles on the timeline, or press I").Add(inLbl, inBtn));
            side.Controls.Add(new SettingCard(null, "End", "Or press O at the playhead").Add(outLbl, outBtn));

            side.Controls.Add(Header("Speed"));
            speedSeg = new SegmentedControl(new[] { "0.5×", "1×", "1.5×", "2×", "4×" }, null);
            speedSeg.SelectedIndex = 1;
            speedSeg.SelectedIndexChanged += delegate
            {
                // Normal speed is free; only changing the speed is Pro.
                if (speedSeg.SelectedIndex != 1 && !Plan.Require("video-edit"))
                {
                    speedSeg.SelectedIndex = 1;
                    return;
                }
                // Maps the chosen segment to its factor, for example index 3 to 2.0. Playback and
                // the summary both read edit.Speed; playback goes on from where it is now.
                playFrom = time; playStart = DateTime.Now;
                edit.Speed = Speeds[speedSeg.SelectedIndex];
                Changed();
            };
            side.Controls.Add(new SettingCard(null, "Playback speed", "Speed through long waits, or slow down a quick click") { Pro = true }.SetBottom(speedSeg));

            side.Controls.Add(Header("Crop"));
            cropSw = new ToggleSwitch(false);
            // Turning the crop off is free; dragging one is Pro.
            cropSw.CheckedChanged += delegate
            {
                if (cropSw.Checked && !Plan.Require("video-edit"))
                {
                    cropSw.Checked = false;
                    return;
                }
                // In crop mode the view shows the whole frame with handles. Outside it, the view
                // zooms to the current crop.
                view.Cropping = cropSw.Checked;
                view.Invalidate();
            };
            var reset = new FluentButton("Reset", null, ButtonKind.Standard) { Width = Dpi.S(80) };
            // An empty rectangle means no crop, and the whole frame is kept.
            reset.Click += delegate { edit.Crop = Rectangle.Empty; Changed(); };
            side.Controls.Add(new SettingCard(null, "Crop", "Turn on, then drag on the video to keep just that part") { Pro = true }.Add(reset, cropSw));

            side.Controls.Add(Header("Save as"));
            formatSeg = new SegmentedControl(new[] { "MP4", "GIF" }, null);
            formatSeg.SelectedIndex = edit.Format == "GIF" ? 1 : 0;
            // The source's format, captured once. Switching back to it never needs the plan check;
            // only choosing the other format does.
            var originalFormat = edit.Format;
            formatSeg.SelectedIndexChanged += delegate
            {
                var chosen = formatSeg.SelectedIndex == 1 ? "GIF" : "MP4";
                if (chosen != originalFormat && !Plan.Require("video-edit"))
                {
                    formatSeg.SelectedIndex = originalFormat == "GIF" ? 1 : 0;
                    return;
                }
                edit.Format = chosen;
                Changed();
            };
            side.Controls.Add(new SettingCard(null, "Format", "MP4 is small and sharp; GIF plays anywhere, like Jira and GitHub comments") { Pro = true }.SetBottom(formatSeg));
            sizeSeg = new SegmentedControl(new[] { "100%", "75%", "50%" }, null);
            sizeSeg.SelectedIndexChanged += delegate { edit.Scale = Sizes[sizeSeg.SelectedIndex]; Changed(); };
            side.Controls.Add(new SettingCard(null, "Size", "Smaller files upload faster").SetBottom(sizeSeg));

            summary = new FluentLabel("", Theme.UI(9.5f), TextRole.Secondary, true)
                { Margin = new Padding(Dpi.S(4), Dpi.S(8), 0, 0), Height = Dpi.S(40) };
            side.Controls.Add(summary);

            side.Controls.Add(Header("Screenshot"));
            var frameBtn = new FluentButton("Grab frame", "\uE722", ButtonKind.Standard) { Width = Dpi.S(132) };
            frameBtn.Click += delegate { GrabFrame(); };
            side.Controls.Add(new SettingCard(null, "This frame", "Open the frame under the playhead in the image editor").Add(frameBtn));

            // Docking is laid out from the last-added control back to the first. So side takes the
            // right edge first, line then takes the bottom of what is left, and view fills the
            // rest. Adding them in another order would change which control spans which area.
            view = new ClipView(this) { Dock = DockStyle.Fill };
            line = new ClipTimeline(this) { Dock = DockStyle.Bottom };
            Controls.Add(view);
            Controls.Add(line);
            Controls.Add(side);

            player.Tick += delegate { PlayTick(); };
            poll.Tick += delegate { view.Invalidate(); };
            // Removed again in OnFormClosed, so a theme change never reaches a closed editor.
            Theme.Changed += OnThemeChanged;
        }

        private FluentLabel Header(string text)
        {
            return new FluentLabel(text, Theme.Semibold(9f), TextRole.Secondary, false)
            {
                Margin = new Padding(Dpi.S(4), Dpi.S(18), 0, Dpi.S(6)),
                Height = Dpi.S(22),
            };
        }

        private void OnThemeChanged()
        {
            BackColor = Theme.Bg;
            side.BackColor = Theme.Bg;
            Invalidate(true);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            poll.Start();
            // Started from Shown rather than the constructor, so the window is on screen showing
            // its progress before decoding takes any time.
            StartLoading();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Set first, so the decode loop stops at its next frame and the loader thread skips
            // marshalling Loaded to a closed form.
            closing = true;
            Theme.Changed -= OnThemeChanged;
            player.Dispose();
            poll.Dispose();
            if (shown != null) shown.Dispose();
            // strip is filled on the loader thread and only becomes stable once Loaded has set
            // loaded. Before that, the loader may still be adding bitmaps.
            if (loaded) foreach (var b in strip) b.Dispose();
            base.OnFormClosed(e);
        }

        // The whole recording is decoded on a background thread; the view
        // shows the progress meanwhile.
        private void StartLoading()
        {
            // Any failure is caught into loadError, so Loaded runs on the UI thread whether or not
            // decoding worked, and it shows the error there.
            var t = new Thread(delegate ()
            {
                try { Decode(); }
                catch (Exception ex) { loadError = ex.Message; }
                if (closing) return;
                // BeginInvoke throws once the window handle is gone, which can happen if the form
                // closed between the check above and this call. The empty catch drops the result
                // in that case.
                try { BeginInvoke(new Action(Loaded)); } catch { }
            });
            t.IsBackground = true;
            t.Name = "Valroria clip loader";
            t.Start();
        }

        private void Decode()
        {
            // Reads every frame in order and scales it into one reused bitmap. A JPEG is stored
            // only when the pixels differ from the last stored frame, and every frame still gets a
            // times and slots entry.
            using (var reader = ClipReader.Open(path))
            {
                full = reader.Size;
                duration = reader.Duration;

                // The editing copy is kept to at most 1280×800.
                pscale = Math.Min(1280f / full.Width, 800f / full.Height);
                if (pscale > 1) pscale = 1;
                int sw = Math.Max(1, (int)Math.Round(full.Width * pscale)), sh = Math.Max(1, (int)Math.Round(full.Height * pscale));

                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var ep = new EncoderParameters(1))
                using (var scaled = new Bitmap(sw, sh, PixelFormat.Format32bppRgb))
                using (var g = Graphics.FromImage(scaled))
                {
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                    // At scale 1 the frame is drawn at its own size, so nearest-neighbour copies
                    // pixels without filtering.
                    g.InterpolationMode = pscale < 1f ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;

                    // Two pixel buffers that are swapped: lastPixels holds the last stored frame,
                    // and pixels receives each new frame. A frame is compared with the last one
                    // stored, not just the one before it.
                    int[] lastPixels = null;
                    var pixels = new int[sw * sh];

                    Bitmap frame;
                    double t;
                    while (!closing && (frame = reader.Read(out t)) != null)
                    {
                        g.DrawImage(frame, 0, 0, sw, sh);
                        var data = scaled.LockBits(new Rectangle(0, 0, sw, sh), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                        for (int y = 0; y < sh; y++)
                            Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * sw, sw);
                        scaled.UnlockBits(data);

                        // A still screen stores one frame, not thirty.
                        if (lastPixels == null || !Same(lastPixels, pixels))
                        {
                            using (var ms = new MemoryStream())
                            {
                                scaled.Save(ms, codec, ep);
                                jpegs.Add(ms.ToArray());
                            }
                            // Swapping avoids allocating a new buffer per frame. The second buffer
                            // is allocated only the first time a frame is stored.
                            var swap = lastPixels ?? new int[pixels.Length];
                            lastPixels = pixels;
                            pixels = swap;
                        }
                        // Points at the newest stored JPEG whether or not this frame added one, so
                        // a repeated frame reuses the earlier copy.
                        slots.Add(jpegs.Count - 1);
                        times.Add(t);
                        // Capped at 99 because 100% would only show once everything, strip
                        // included, is done. When the reader reports no duration, progress stays
                        // at 0.
                        if (duration > 0) loadPct = (int)Math.Min(99, t / duration * 100);
                    }
                }
            }
            // Closing mid-decode leaves quietly. The thread sees closing and never calls back.
            if (closing) return;
            if (times.Count == 0) throw new InvalidDataException("This recording has no frames.");

            // Average gap between frames, used to give the last frame its own time span. For
            // example, frames at 0, 0.1, 0.2 and 0.3 with a reported 0.3 s give a step of 0.1 and
            // a duration of 0.4. A single frame uses 0.1.
            double step = times.Count > 1 ? (times[times.Count - 1] - times[0]) / (times.Count - 1) : 0.1;
            duration = Math.Max(duration, times[times.Count - 1] + step);

            // A small strip of the whole length, for the scrubber.
            BuildStrip();
        }

        /// <summary>
        /// Exact comparison of two equal-length pixel arrays. Any single differing pixel counts as
        /// a new frame.
        /// </summary>
        private static bool Same(int[] a, int[] b)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Samples the clip at the centres of 48 equal slices; for example, sample 0 sits at 0.5/48
        /// of the duration. Thumbnails are 60 scaled pixels high and keep the source's aspect
        /// ratio.
        /// </summary>
        private void BuildStrip()
        {
            int h = Dpi.S(60);
            int w = Math.Max(1, h * full.Width / Math.Max(1, full.Height));
            var decoded = new Dictionary<int, Bitmap>();
            for (int i = 0; i < 48; i++)
            {
                double t = (i + .5) / 48.0 * duration;
                int slot = slots[IndexAt(t)];
                Bitmap b;
                if (!decoded.TryGetValue(slot, out b))
                {
                    // A frame that falls on several samples is decoded once
                    // and shared between them.
                    b = new Bitmap(w, h);
                    using (var f = Jpeg(slot))
                    using (var g = Graphics.FromImage(b))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(f, 0, 0, w, h);
                    }
                    decoded[slot] = b;
                }
                strip.Add(b);
            }
        }

        /// <summary>
        /// Decodes one stored JPEG. The stream must outlive an image loaded from it, so the result
        /// is copied into a new Bitmap before the stream is disposed.
        /// </summary>
        private Bitmap Jpeg(int slot)
        {
            using (var ms = new MemoryStream(jpegs[slot]))
            using (var img = Image.FromStream(ms))
                return new Bitmap(img);
        }

        private void Loaded()
        {
            // Stopped before anything else, since the progress repaint is no longer needed whether
            // loading worked or failed.
            poll.Stop();
            if (IsDisposed) return;
            if (loadError != null)
            {
                MessageBox.Show(this, "This recording couldn't be opened:\n" + loadError, "Valroria",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }
            loaded = true;
            edit.In = 0;
            edit.Out = duration;
            // Average frames per second over the whole clip, repeats included, clamped to 5–60.
            // For example, 300 frames over 10 s give 30.
            edit.SourceFps = Math.Max(5, Math.Min(60, (int)Math.Round(times.Count / Math.Max(.1, duration))));
            time = 0;
            ShowFrame();
            UpdateLabels();
        }

        // Largest index whose frame time is at or before t.
        private int IndexAt(double t)
        {
            int lo = 0, hi = times.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (times[mid] <= t + 1e-6) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        // The frame for the playhead; at the out point itself, the last frame
        // that is kept rather than the first one that is cut.
        private void ShowFrame()
        {
            if (!loaded) return;
            int i = IndexAt(time >= edit.Out ? edit.Out - .0001 : time);
            int slot = slots[i];
            // A new bitmap is decoded only when the slot changes, so playing through a still
            // stretch decodes nothing. The old bitmap is disposed only after shown points at its
            // replacement.
            if (slot != shownSlot)
            {
                var prev = shown;
                shown = Jpeg(slot);
                shownSlot = slot;
                if (prev != null) prev.Dispose();
            }
            view.Invalidate();
            line.Invalidate();
        }

        /// <summary>
        /// Any jump stops playback first, then clamps the playhead to the clip, so a drag or key
        /// never fights the play timer.
        /// </summary>
        private void Seek(double t)
        {
            StopPlay();
            time = Math.Max(0, Math.Min(duration, t));
            ShowFrame();
        }

        private void Step(int dir)
        {
            if (!loaded) return;
            int i = IndexAt(time);
            // Going back from inside a frame goes to that frame's start; going back from a frame's
            // start goes to the previous frame. With times 0, 0.1, 0.2: from 0.15 it goes to 0.1,
            // and from 0.1 to 0. Going forward always goes to the next frame's start, stopping at
            // the last frame.
            if (dir < 0) Seek(time > times[i] + 1e-4 ? times[i] : times[Math.Max(0, i - 1)]);
            else Seek(times[Math.Min(times.Count - 1, i + 1)]);
        }

        private void TogglePlay()
        {
            if (!loaded) return;
            if (playing) { StopPlay(); return; }
            // Playback restarts at the in point when the playhead is before it, or at the out
            // point or within 0.02 s of it.
            if (time >= edit.Out - .02 || time < edit.In) time = edit.In;
            playFrom = time;
            playStart = DateTime.Now;
            playing = true;
            line.SetPlaying(true);
            player.Start();
        }

        private void StopPlay()
        {
            if (!playing) return;
            playing = false;
            player.Stop();
            line.SetPlaying(false);
        }

        private void PlayTick()
        {
            // For example, at speed 2, started from 3.0 s with 1.5 s elapsed, the position is 6.0
            // s. Playback stops and rests exactly at the out point once it gets there.
            double t = playFrom + (DateTime.Now - playStart).TotalSeconds * edit.Speed;
            bool end = t >= edit.Out;
            time = end ? edit.Out : t;
            ShowFrame();
            if (end) StopPlay();
        }

        private void SetIn(double t)
        {
            if (!loaded) return;
            edit.In = Math.Max(0, Math.Min(edit.Out - .1, t));
            Changed();
        }

        private void SetOut(double t)
        {
            if (!loaded) return;
            // Mirrors SetIn: the end stays at least 0.1 s after the start and never past the
            // clip's duration.
            edit.Out = Math.Min(duration, Math.Max(edit.In + .1, t));
            Changed();
        }

        /// <summary>
        /// Every change to edit goes through here, so the labels, picture and timeline never show
        /// stale values.
        /// </summary>
        private void Changed()
        {
            UpdateLabels();
            view.Invalidate();
            line.Invalidate();
        }

        private void UpdateLabels()
        {
            if (!loaded) return;
            inLbl.Text = Clock(edit.In);
            outLbl.Text = Clock(edit.Out);
            // Free keeps to 720p; the export is flattened to it on the way out.
            edit.Limit = Plan.IsPro ? Size.Empty : new Size(1280, 720);
            var at = edit.OutputSize(full);
            summary.Text = "You'll get " + Clock(edit.Length) + " of video, "
                + at.Width + " × " + at.Height + " px, as " + edit.Format + "."
                + (Plan.IsPro ? "" : " " + VideoQuota.Summary + ".");
        }

        /// <summary>
        /// Formats seconds as minutes and tenths; 75.4 s becomes "1:15.4". Negative input shows as
        /// 0:00.0.
        /// </summary>
        private static string Clock(double s)
        {
            // Rounded to tenths first, so 59.96 carries to 1:00.0.
            s = Math.Round(Math.Max(0, s), 1);
            int m = (int)(s / 60);
            return m + ":" + (s - m * 60).ToString("00.0");
        }

        /// <summary>
        /// Runs before the focused control sees the key, so the shortcuts work wherever focus is.
        /// Returning true keeps the key from reaching that control.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Space: TogglePlay(); return true;
                case Keys.Left: Step(-1); return true;
                case Keys.Right: Step(1); return true;
                case Keys.Home: Seek(edit.In); return true;
                case Keys.End: Seek(edit.Out); return true;
                case Keys.I: SetIn(time); return true;
                case Keys.O: SetOut(time); return true;
                // With crop mode off, Escape closes the editor.
                case Keys.Escape:
                    // Escape in crop mode only puts the controls away.
                    if (cropSw.Checked) { cropSw.Checked = false; return true; }
                    Close(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// With ask set, the user picks the destination. Otherwise the file goes next to the source
        /// as name_edited, then name_edited (2), (3) and so on, until an unused name is found.
        /// </summary>
        private void Save(bool ask)
        {
            if (!loaded) return;
            StopPlay();
            if (!VideoQuota.CanExport()) return;
            UpdateLabels();
            string ext = edit.Format == "GIF" ? ".gif" : ".mp4";
            string folder = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string dest;
            if (ask)
            {
                using (var sd = new SaveFileDialog
                {
                    Filter = edit.Format == "GIF" ? "GIF animation|*.gif" : "MP4 video|*.mp4",
                    FileName = baseName + "_edited" + ext,
                    InitialDirectory = folder,
                })
                {
                    if (sd.ShowDialog(this) != DialogResult.OK) return;
                    dest = sd.FileName;
                }
            }
            else
            {
                dest = Path.Combine(folder, baseName + "_edited" + ext);
                for (int n = 2; File.Exists(dest); n++)
                    dest = Path.Combine(folder, baseName + "_edited (" + n + ")" + ext);
            }

            // Saving over the recording being read goes to a temporary file
            // first, which is then copied over it. On failure the recording
            // stays as it was.
            bool same = string.Equals(Path.GetFullPath(dest), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
            // The path comparison ignores case, as Windows paths do. When the destination is the
            // source itself, the export writes to a sibling file first.
            var writeTo = same ? Path.Combine(folder, baseName + ".valroria-saving" + ext) : dest;
            // The worker exports from its own copy of the edit, not from the object the controls
            // change.
            var e = edit.Clone();
            var progress = new VideoProgressForm { Text = "Saving video", Caption = "Saving video…" };

            progress.Show(this);
            // The editor is disabled until the worker's result comes back, so nothing can change
            // or start a second save meanwhile.
            Enabled = false;

            var worker = new Thread(delegate ()
            {
                Exception err = null;
                Bitmap thumb = null;
                try
                {
                    // The cancel check and the progress report are called from the worker.
                    // Progress is marshalled to the progress window and dropped if that window is
                    // already gone. A null thumbnail is treated as no finished file.
                    thumb = ClipExport.Write(path, writeTo, e,
                        delegate { return progress.Cancelled; },
                        delegate (int pct) { try { progress.BeginInvoke(new Action(delegate { progress.SetProgress(pct); })); } catch { } });
                    // The source is overwritten only after a complete export, so a failed or empty
                    // one leaves it as it was.
                    if (thumb != null && same)
                    {
                        File.Copy(writeTo, dest, true);
                        File.Delete(writeTo);
                    }
                }
                catch (Exception ex) { err = ex; }
                try
                {
                    BeginInvoke(new Action(delegate ()
                    {
                        Enabled = true;
                        progress.Close();
                        // When the destination is not the source, writeTo is the destination
                        // itself, so a failed or empty export removes the partial file there.
                        if (thumb == null || err != null)
                        {
                            try { File.Delete(writeTo); } catch { }
                        }
                        if (err != null)
                        {
                            MessageBox.Show(this, "The video couldn't be saved:\n" + err.Message, "Valroria",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        if (thumb != null) Saved(dest, thumb, e.Length);
                    }));
                }
                catch { }
            });
            worker.IsBackground = true;
            worker.Name = "Valroria clip saver";
            worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread after a finished export. It counts the export against the quota,
        /// records the file and thumbnail in history, shows the result and closes the editor.
        /// </summary>
        private void Saved(string dest, Bitmap thumb, double seconds)
        {
            VideoQuota.Count();
            string id = app.History.Add(thumb, dest, "Valroria", "Edited recording", edit.Format.ToLowerInvariant());
            app.ShowRecording(thumb, dest, id, TimeSpan.FromSeconds(seconds));
            Close();
        }

        // Hands the edited clip, with the cropped frame at its start, to the
        // mockup window.
        internal void ToMockup()
        {
            if (!loaded) return;
            StopPlay();

            Cursor.Current = Cursors.WaitCursor;
            Bitmap zoomed;
            try
            {
                zoomed = ClipExport.FrameAt(path, edit.In, edit.Crop);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Couldn't read the recording:\n" + e.Message, "Valroria");
                return;
            }
            finally { Cursor.Current = Cursors.Default; }
            // A null frame ends the hand-over with no message.
            if (zoomed == null) return;

            var clip = new ClipSource(path, edit.Clone(), times, slots, jpegs, pscale, full);
            try { MockupForm.RunClip(this, app, clip, zoomed, Path.GetFileNameWithoutExtension(path)); }
            finally { clip.Dispose(); zoomed.Dispose(); }
        }

        private void GrabFrame()
        {
            if (!loaded) return;
            StopPlay();
            // Uses the start time of the frame under the playhead. The time and crop are read here
            // on the UI thread, before the worker starts.
            double t = times[IndexAt(time)];
            var crop = edit.Crop;
            UseWaitCursor = true;

            var worker = new Thread(delegate ()
            {
                Bitmap frame = null;
                Exception err = null;
                try { frame = ClipExport.FrameAt(path, t, crop); }
                catch (Exception e) { err = e; }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // The wait cursor is cleared here, so it clears whether the grab worked or
                        // failed.
                        UseWaitCursor = false;
                        if (err != null)
                        {
                            MessageBox.Show(this, "Couldn't take that frame:\n" + err.Message, "Valroria");
                            return;
                        }
                        if (frame != null) app.OpenEditor(frame, null, null); // hands the frame over
                    }));
                }
                catch { }
            });
            worker.IsBackground = true;
            worker.Name = "Valroria frame grab";
            worker.Start();
        }

        // The picture. Paints whatever frame the playhead is on, fitted in
        // the part that's kept, and takes over the drag while crop is on.
        private class ClipView : Control
        {
            /// <summary>
            /// The fields below are recomputed on every paint and then used by the mouse code:
            /// drawn is the source area's rectangle on screen, region the source pixels being
            /// shown, and k the screen pixels per source pixel.
            /// </summary>
            private readonly ClipEditorForm f;
            public bool Cropping;

            private RectangleF drawn;     // where the kept area is on screen
            private Rectangle region;     // in the full frame
            private float k = 1;
            private int drag = -1;        // 0-7 handles, 8 moving, 9 new crop
            private Point downAt;
            /// <summary>
            /// The crop when the button went down. Every drag step is computed from this and the
            /// press point, so rounding doesn't add up over many moves.
            /// </summary>
            private Rectangle cropAtDown;

            public ClipView(ClipEditorForm f)
            {
                this.f = f;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// The full source frame, in source pixels. It stands in whenever the crop is empty.
            /// </summary>
            private Rectangle Whole { get { return new Rectangle(Point.Empty, f.full); } }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(Theme.Canvas);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                if (!f.loaded)
                {
                    // Still decoding: show how far it has got.
                    var bar = new RectangleF(Width / 2f - Dpi.S(140), Height / 2f + Dpi.S(6), Dpi.S(280), Dpi.S(8));
                    TextRenderer.DrawText(g, "Opening the recording… " + f.loadPct + "%", Theme.Semibold(10.5f),
                        new Rectangle(0, (int)bar.Y - Dpi.S(36), Width, Dpi.S(24)), Theme.Text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                    Theme.FillRound(g, bar, bar.Height / 2, Theme.Blend(Theme.Canvas, Theme.Text, .12f));
                    Theme.FillRound(g, new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * f.loadPct / 100f), bar.Height), bar.Height / 2, Theme.Accent);
                    return;
                }
                if (f.shown == null) return;

                // Crop mode shows the whole frame so the area outside the crop stays visible to
                // drag into. Otherwise the view zooms to the crop.
                region = Cropping || f.edit.Crop.IsEmpty ? Whole : f.edit.Area(f.full);
                int pad = Dpi.S(28);
                var avail = new Rectangle(pad, pad, Math.Max(10, Width - pad * 2), Math.Max(10, Height - pad * 2));
                // For example, a 1920×1080 region in an 800×500 area gives k = min(0.417, 0.463) =
                // 0.417, drawn at 800×450 with 25 pixels above and below.
                k = Math.Min(avail.Width / (float)region.Width, avail.Height / (float)region.Height);
                float dw = region.Width * k, dh = region.Height * k;
                drawn = new RectangleF(avail.X + (avail.Width - dw) / 2f, avail.Y + (avail.Height - dh) / 2f, dw, dh);

                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                float pk = f.pscale;
                // The region is in source pixels, but shown is the reduced copy, so it is scaled
                // by pscale. At pscale 0.5, a region starting at x = 960 reads from x = 480.
                g.DrawImage(f.shown, drawn, new RectangleF(region.X * pk, region.Y * pk, region.Width * pk, region.Height * pk), GraphicsUnit.Pixel);
                g.PixelOffsetMode = PixelOffsetMode.Default;
                using (var p = new Pen(Theme.Stroke))
                    g.DrawRectangle(p, drawn.X - .5f, drawn.Y - .5f, drawn.Width, drawn.Height);

                if (Cropping) PaintCrop(g);
            }

            private RectangleF ToScreen(Rectangle r)
            {
                return new RectangleF(drawn.X + (r.X - region.X) * k, drawn.Y + (r.Y - region.Y) * k, r.Width * k, r.Height * k);
            }

            /// <summary>
            /// Inverse of ToScreen. The result is clamped to 0 through the full width and height
            /// inclusive, so a drag can reach the right and bottom edges.
            /// </summary>
            private Point ToSource(Point p)
            {
                int x = (int)Math.Round((p.X - drawn.X) / k + region.X);
                int y = (int)Math.Round((p.Y - drawn.Y) / k + region.Y);
                return new Point(Math.Max(0, Math.Min(f.full.Width, x)), Math.Max(0, Math.Min(f.full.Height, y)));
            }

            private RectangleF CropOnScreen
            {
                get { return ToScreen(f.edit.Crop.IsEmpty ? Whole : f.edit.Area(f.full)); }
            }

            /// <summary>
            /// Clockwise from the top-left: 0 top-left, 1 top, 2 top-right, 3 right, 4
            /// bottom-right, 5 bottom, 6 bottom-left, 7 left. HandleCursors and the handle cases in
            /// OnMouseMove rely on this order.
            /// </summary>
            private PointF[] Handles(RectangleF r)
            {
                float mx = r.X + r.Width / 2, my = r.Y + r.Height / 2;
                return new[]
                {
                    new PointF(r.Left, r.Top), new PointF(mx, r.Top), new PointF(r.Right, r.Top),
                    new PointF(r.Right, my), new PointF(r.Right, r.Bottom),
                    new PointF(mx, r.Bottom), new PointF(r.Left, r.Bottom), new PointF(r.Left, my),
                };
            }

            private void PaintCrop(Graphics g)
            {
                var r = CropOnScreen;
                // Dim everything outside the crop, keep the rest bright.
                using (var outside = new Region(drawn))
                using (var shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                {
                    outside.Exclude(r);
                    g.FillRegion(shade, outside);
                }
                using (var thirds = new Pen(Color.FromArgb(90, 255, 255, 255)))
                    for (int i = 1; i < 3; i++)
                    {
                        g.DrawLine(thirds, r.X + r.Width * i / 3f, r.Y, r.X + r.Width * i / 3f, r.Bottom);
                        g.DrawLine(thirds, r.X, r.Y + r.Height * i / 3f, r.Right, r.Y + r.Height * i / 3f);
                    }
                using (var frame = new Pen(Color.White, 1.5f))
                    g.DrawRectangle(frame, r.X, r.Y, r.Width, r.Height);

                float s = Dpi.S(10);
                foreach (var h in Handles(r))
                {
                    var box = new RectangleF(h.X - s / 2, h.Y - s / 2, s, s);
                    Theme.FillRound(g, box, Dpi.S(3), Color.White);
                    Theme.DrawRound(g, box, Dpi.S(3), Theme.Accent, 1.5f);
                }

                // The size label shows the crop in source pixels. The chip sits above the crop but
                // never higher than the top of the picture.
                var pxSize = f.edit.Area(f.full);
                string info = pxSize.Width + " × " + pxSize.Height;
                var font = Theme.Semibold(9f);
                var sz = TextRenderer.MeasureText(info, font);
                var chip = new RectangleF(r.X, Math.Max(drawn.Y, r.Y - sz.Height - Dpi.S(10)), sz.Width + Dpi.S(14), sz.Height + Dpi.S(6));
                Theme.FillRound(g, chip, chip.Height / 2, Color.FromArgb(200, 0, 0, 0));
                TextRenderer.DrawText(g, info, font, Rectangle.Round(chip), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }

            /// <summary>
            /// Indexed by HitTest's result: the eight handles, then 8 for move and 9 for a new
            /// crop.
            /// </summary>
            private static readonly Cursor[] HandleCursors =
            {
                Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
                Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
                Cursors.SizeAll, Cursors.Cross,
            };

            // Which handle, or whether over the crop or the dimmed part, or
            // nowhere near the crop at all.
            private int HitTest(Point p)
            {
                // Handles are tested first, within 9 scaled pixels, so they win over the inside.
                // The inside counts as move only when a crop exists. With no crop, the handles sit
                // on the frame's edges and any other press starts a new crop.
                var r = CropOnScreen;
                var hs = Handles(r);
                for (int i = 0; i < hs.Length; i++)
                    if (Math.Abs(p.X - hs[i].X) <= Dpi.S(9) && Math.Abs(p.Y - hs[i].Y) <= Dpi.S(9)) return i;
                if (r.Contains(p) && !f.edit.Crop.IsEmpty) return 8;
                return 9;
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left || !f.loaded) return;
                if (!Cropping)
                {
                    // On the picture itself, play and pause.
                    if (drawn.Contains(e.Location)) f.TogglePlay();
                    return;
                }
                f.StopPlay();
                drag = HitTest(e.Location);
                downAt = e.Location;
                // With no crop yet, drags start from the whole frame, so a handle drag trims the
                // frame's own edge.
                cropAtDown = f.edit.Crop.IsEmpty ? Whole : f.edit.Area(f.full);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!Cropping || !f.loaded)
                {
                    Cursor = f.loaded && drawn.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
                    return;
                }
                // Without a drag in progress, the cursor just shows what a press here would do.
                if (drag < 0) { Cursor = HandleCursors[HitTest(e.Location)]; return; }

                // Both points are in source pixels. The drag is measured from the press point, not
                // from the previous move.
                var a = ToSource(downAt);
                var b = ToSource(e.Location);
                var c0 = cropAtDown;
                int l = c0.Left, t = c0.Top, r = c0.Right, bt = c0.Bottom;

                switch (drag)
                {
                    case 8: // move it, keeping its size
                        // The offset is clamped so the crop stays inside the frame. In a
                        // 1000-pixel-wide frame, a crop spanning 100–900 dragged right by 300
                        // moves only 100.
                        int dx = Math.Max(-c0.Left, Math.Min(f.full.Width - c0.Right, b.X - a.X));
                        int dy = Math.Max(-c0.Top, Math.Min(f.full.Height - c0.Bottom, b.Y - a.Y));
                        f.edit.Crop = new Rectangle(c0.X + dx, c0.Y + dy, c0.Width, c0.Height);
                        break;
                    case 9: // a new one from scratch
                        // Min and max put the corners in order, so a drag up or to the left still
                        // makes a valid rectangle.
                        f.edit.Crop = Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                        break;
                    default: // one of the eight handles
                        // Handles 0, 6 and 7 move the left edge; 2, 3 and 4 the right; 0, 1 and 2
                        // the top; 4, 5 and 6 the bottom. Each edge stays at least 16 source
                        // pixels from its opposite edge: with the right edge at 500, dragging the
                        // left edge to 600 leaves it at 484.
                        if (drag == 0 || drag == 6 || drag == 7) l = Math.Min(b.X, r - 16);
                        if (drag == 2 || drag == 3 || drag == 4) r = Math.Max(b.X, l + 16);
                        if (drag == 0 || drag == 1 || drag == 2) t = Math.Min(b.Y, bt - 16);
                        if (drag == 4 || drag == 5 || drag == 6) bt = Math.Max(b.Y, t + 16);
                        f.edit.Crop = Rectangle.FromLTRB(l, t, r, bt);
                        break;
                }
                f.Changed();
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (drag < 0) return;
                var c = f.edit.Crop;
                // A new crop smaller than 16 pixels in either direction is taken as a click and
                // reverts to the crop from before the press, or to none.
                if (drag == 9 && (c.Width < 16 || c.Height < 16)) f.edit.Crop = cropAtDown == Whole ? Rectangle.Empty : cropAtDown;
                // A crop covering the whole frame is stored as empty, so "no crop" has only one
                // form.
                if (f.edit.Crop == Whole) f.edit.Crop = Rectangle.Empty;
                drag = -1;
                f.Changed();
            }
        }

        // The strip everything is trimmed against, with the kept range on it
        // and buttons under it.
        private class ClipTimeline : FluentControl
        {
            private readonly ClipEditorForm f;
            private readonly FluentButton play, save, saveAs;
            private int drag;  // 0 none, 1 in, 2 out, 3 the playhead line
            /// <summary>
            /// The HitTest code under the pointer, using the same numbering as drag. Paint uses it
            /// to highlight the handle being hovered.
            /// </summary>
            private int hot;

            public ClipTimeline(ClipEditorForm f)
            {
                this.f = f;
                Height = S(160);

                play = new FluentButton("", "\uE768", ButtonKind.Accent) { Width = S(44), Height = S(36) };
                play.Click += delegate { f.TogglePlay(); };
                saveAs = new FluentButton("Save as…", null, ButtonKind.Standard) { Height = S(36) };
                saveAs.Width = saveAs.GetPreferredSize(Size.Empty).Width;
                saveAs.Click += delegate { f.Save(true); };
                save = new FluentButton("Next: Mockup", "\uE72A", ButtonKind.Accent) { Height = S(36) };
                save.Width = Math.Max(S(96), save.GetPreferredSize(Size.Empty).Width);
                save.Click += delegate { f.ToMockup(); };

                var tips = new ToolTip();
                tips.SetToolTip(play, "Play / pause (Space)");
                tips.SetToolTip(save, "Put the video in a frame on a background, with camera moves");
                tips.SetToolTip(saveAs, "Save the edited video as MP4 or GIF");

                Controls.AddRange(new Control[] { play, saveAs, save });
                // Called once here to apply the current colours to the timeline and its buttons.
                OnThemeChanged();
            }

            public void SetPlaying(bool on)
            {
                play.Glyph = on ? "\uE769" : "\uE768";
                play.Invalidate();
            }

            protected override void OnThemeChanged()
            {
                BackColor = Theme.Canvas;
                foreach (Control c in Controls) c.BackColor = Theme.Canvas;
                Invalidate(true);
            }

            // Side margin of the filmstrip and the buttons.
            private int Pad { get { return S(24); } }

            /// <summary>
            /// The filmstrip rectangle is 60 scaled pixels high and at least 100 wide. XOf and
            /// TimeOf map time to x along it in a straight line.
            /// </summary>
            private Rectangle Strip { get { return new Rectangle(Pad, S(18), Math.Max(S(100), Width - Pad * 2), S(60)); } }

            private float XOf(double t)
            {
                var s = Strip;
                // For example, a strip at x = 24 and 1000 wide with a 20 s clip puts 5 s at x =
                // 274. The guard avoids dividing by a zero duration.
                return s.X + (float)(t / Math.Max(.001, f.duration) * s.Width);
            }

            private double TimeOf(int x)
            {
                var s = Strip;
                return Math.Max(0, Math.Min(f.duration, (x - s.X) / (double)Math.Max(1, s.Width) * f.duration));
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                // Setting Height in the constructor triggers layout before the buttons exist, so
                // layout waits until save is set.
                if (save == null) return;
                int y = Height - S(50);
                // Play on the left; Save as and Mockup on the right.
                play.Location = new Point(Pad, y);
                save.Location = new Point(Width - Pad - save.Width, y);
                saveAs.Location = new Point(save.Left - S(8) - saveAs.Width, y);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var divider = new Pen(Theme.Divider)) g.DrawLine(divider, 0, 0, Width, 0);

                var s = Strip;
                float radius = S(10);
                if (!f.loaded)
                {
                    Theme.FillRound(g, s, radius, Theme.Layer);
                    return;
                }

                // The frames side by side, in their own cells: a frame on
                // screen for a while takes more of the strip than one that's
                // only there for a beat.
                using (var clip = Theme.RoundRect(s, radius))
                {
                    var old = g.Clip;
                    g.SetClip(clip, CombineMode.Intersect);
                    using (var layer = new SolidBrush(Theme.Layer)) g.FillRectangle(layer, s);

                    var first = f.strip[0];
                    // Each cell has the frame's aspect ratio at the strip's height, at least 24
                    // scaled pixels wide, and shows the sample under its centre. On a 1000-pixel
                    // strip, a cell centred 500 pixels in shows sample 24 of 48.
                    float cell = Math.Max(S(24), s.Height * first.Width / (float)first.Height);
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    for (float x = s.X; x < s.Right; x += cell)
                    {
                        int i = Math.Max(0, Math.Min(f.strip.Count - 1, (int)(((x + cell / 2) - s.X) / s.Width * f.strip.Count)));
                        g.DrawImage(f.strip[i], x, s.Y, cell, s.Height);
                    }

                    using (var shade = new SolidBrush(Color.FromArgb(170, Theme.Canvas)))
                    {
                        float xi = XOf(f.edit.In), xo = XOf(f.edit.Out);
                        if (xi > s.X) g.FillRectangle(shade, s.X, s.Y, xi - s.X, s.Height);
                        if (xo < s.Right) g.FillRectangle(shade, xo, s.Y, s.Right - xo, s.Height);
                    }
                    g.Clip = old;
                }

                // The kept range, with a short bar to grab each end by.
                float a = XOf(f.edit.In), b = XOf(f.edit.Out);
                float bw = S(14);
                // At least two bars wide, so the start and end bars never overlap when the kept
                // range is very short.
                var keep = new RectangleF(a, s.Y - S(2), Math.Max(bw * 2, b - a), s.Height + S(4));
                Theme.DrawRound(g, RectangleF.Inflate(keep, -1.5f, -1.5f), radius, Theme.Accent, S(3));
                for (int end = 0; end < 2; end++)
                {
                    float x = end == 0 ? keep.X : keep.Right - bw;
                    var bar = new RectangleF(x, keep.Y, bw, keep.Height);
                    // hot and drag use 1 for the start and 2 for the end, which is why the index
                    // is offset by one.
                    bool h = end + 1 == hot || end + 1 == drag;
                    Theme.FillRound(g, bar, radius * .8f, h ? Theme.AccentHover : Theme.Accent);
                    // A short line, for grabbing.
                    using (var dot = new Pen(Theme.OnAccent, S(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(dot, bar.X + bw / 2, bar.Y + bar.Height / 2 - S(9), bar.X + bw / 2, bar.Y + bar.Height / 2 + S(9));
                    }
                }

                // Tick spacing: the smallest step that leaves room for a label.
                double[] spacings = { .5, 1, 2, 5, 10, 15, 30, 60, 120, 300 };
                // For example, a 60 s clip on a 1000-pixel strip with a 64-pixel minimum: 0.5 s is
                // 8 px apart, 1 s 17, 2 s 33, and 5 s 83, so 5 s is used. If none is wide enough,
                // 600 s is used.
                double tick = spacings.FirstOrDefault(v => v / Math.Max(.001, f.duration) * s.Width >= S(64));
                if (tick == 0) tick = 600;
                int ty = s.Bottom + S(8);
                using (var pen = new Pen(Theme.TextTertiary))
                    for (double t = 0; t <= f.duration + 1e-6; t += tick)
                    {
                        float x = XOf(t);
                        g.DrawLine(pen, x, ty, x, ty + S(6));
                        // Whole-second ticks are labelled m:ss. Half-second ticks use Clock, which
                        // adds the tenth.
                        string cl = tick >= 1
                            ? ((int)(t / 60)) + ":" + ((int)Math.Round(t) % 60).ToString("00")
                            : Clock(t);  // with a tenth, once there's room for it
                        var tsz = TextRenderer.MeasureText(cl, Theme.UI(8.5f));
                        // A label that would run past the control is left out.
                        if (x + S(3) + tsz.Width <= Width - S(4))
                            TextRenderer.DrawText(g, cl, Theme.UI(8.5f),
                                new Point((int)x + S(3), ty - S(1)), Theme.TextTertiary, TextFormatFlags.NoPrefix);
                    }

                // The playhead.
                float ph = XOf(f.time);
                using (var line = new Pen(Theme.Text, S(2)))
                    g.DrawLine(line, ph, s.Y - S(8), ph, s.Bottom + S(8));
                using (var knob = new SolidBrush(Theme.Text)) g.FillEllipse(knob, ph - S(6), s.Y - S(12), S(12), S(12));
                var ts = Clock(f.time) + " / " + Clock(f.duration);
                TextRenderer.DrawText(g, ts, Theme.Semibold(10f),
                    new Point(play.Right + S(14), play.Top + S(9)), Theme.Text, TextFormatFlags.NoPrefix);
                // The kept length follows the clock.
                int tsw = TextRenderer.MeasureText(ts, Theme.Semibold(10f)).Width;
                // The first length is in source time. When the speed isn't 1×, edit.Length is
                // added as the playing time.
                string keptText = "Keeping " + Clock(f.edit.Out - f.edit.In) + (f.edit.Speed != 1 ? "  ·  plays in " + Clock(f.edit.Length) : "");
                TextRenderer.DrawText(g, keptText, Theme.UI(9.5f),
                    new Point(play.Right + S(14) + tsw + S(28), play.Top + S(10)), Theme.TextSecondary, TextFormatFlags.NoPrefix);
            }

            private int HitTest(Point p)
            {
                var s = Strip;
                // Pointer events above or below a band around the strip count as nothing, so the
                // buttons below don't start a drag.
                if (p.Y < s.Y - S(14) || p.Y > s.Bottom + S(28)) return 0;
                float a = XOf(f.edit.In), b = XOf(f.edit.Out);
                float bw = S(14);
                // The end bars only catch the pointer within the strip's height; below that,
                // everything is the playhead. The start is checked first, so it wins when both
                // bars overlap.
                if (p.Y <= s.Bottom + S(4))
                {
                    if (p.X >= a - S(4) && p.X <= a + bw) return 1;
                    if (p.X >= b - bw && p.X <= b + S(4)) return 2;
                }
                return 3;
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left || !f.loaded) return;
                drag = HitTest(e.Location);
                // A press moves the handle or playhead right away, even without any movement.
                if (drag != 0) DragTo(e.X);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!f.loaded) return;
                if (drag != 0) { DragTo(e.X); return; }
                int h = HitTest(e.Location);
                Cursor = (h == 1 || h == 2) ? Cursors.SizeWE : (h == 3 ? Cursors.Hand : Cursors.Default);
                if (h != hot) { hot = h; Invalidate(); }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                drag = 0;
                Invalidate();
                base.OnMouseUp(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                hot = 0;
                Invalidate();
                base.OnMouseLeave(e);
            }

            /// <summary>
            /// Dragging an end also moves the playhead to it, so the picture shows the new first or
            /// last kept frame. Seek stops any playback first.
            /// </summary>
            private void DragTo(int x)
            {
                double t = TimeOf(x);
                if (drag == 1) { f.SetIn(t); f.Seek(f.edit.In); }
                else if (drag == 2) { f.SetOut(t); f.Seek(f.edit.Out); }
                else f.Seek(t);
            }
        }
    }
}
