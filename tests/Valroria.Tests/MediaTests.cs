/*
 * MP4 recording, clip export and the mockup video through Mp4Sink (the Media Foundation stand-in
 * encodes with ffmpeg), and MP4 reading through Mp4ClipReader (the WinRT stand-in hands on to ffmpeg).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    /// <summary>
    /// Each test writes an MP4 into its own temporary folder and checks the file with Probe.
    /// Probe's answer is compared as comma-joined text, such as "h264,160,120" for codec, width and
    /// height, or parsed as a number for duration and frame count.
    /// </summary>
    public class MediaTests
    {
        [Fact]
        public void RecordsOwnWindowAsMp4OfItsLength()
        {
            string path = Path.Combine(TempDir(), "rec.mp4");
            // error and done are set by the Completed handler, which can run after Stop returns,
            // so the test pumps messages until done turns true.
            Exception error = null;
            bool done = false;
            // The duration check compares against the measured span between Start and Stop rather
            // than the nominal 700 ms pump, which can run longer.
            var clock = new Stopwatch();
            // A plain green client area of known size gives the size and colour checks a
            // reference. Manual placement keeps the form at Location.
            using (var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(80, 80), ClientSize = new Size(160, 120), BackColor = Color.Green })
            {
                f.Show();
                // A condition that never turns true makes Pump just run the message loop for 400
                // ms, so the form is painted before recording starts.
                Pump(() => false, 400);
                // At 21 fps a clip of 11-20 frames lasts a hair over frame count × period, so the
                // reader's last time falls after the last frame.
                var rec = new Recorder(f.RectangleToScreen(f.ClientRectangle), path, "MP4", 21, false);
                rec.Completed += (r, ex) => { error = ex; done = true; };
                rec.Start();
                clock.Start();
                Pump(() => false, 700);
                rec.Stop();
                clock.Stop();
                // Encoding finishes after Stop, so the test waits up to 10 s for Completed.
                Pump(() => done, 10000);
            }
            Assert.Null(error);
            Assert.Equal("h264,160,120", Probe(path, "stream=codec_name,width,height"));
            double seconds = double.Parse(Probe(path, "format=duration"), CultureInfo.InvariantCulture);
            // The window is 0.6 s on each side of the measured span. For example, 0.75 s elapsed
            // accepts a duration from 0.15 to 1.35 s.
            Assert.InRange(seconds, clock.Elapsed.TotalSeconds - 0.6, clock.Elapsed.TotalSeconds + 0.6);

            // Read back through the clip reader the clip editor uses, to the last frame.
            using (var reader = ClipReader.Open(path))
            {
                Assert.Equal(new Size(160, 120), reader.Size);
                double t;
                var frame = reader.Read(out t);
                Assert.Equal(0, t);
                var c = frame.GetPixel(80, 60);
                // H.264 is lossy, so the centre pixel is checked against loose bounds for green
                // rather than an exact colour.
                Assert.True(c.G > 100 && c.R < 60 && c.B < 60, c.ToString());
                // frames starts at 1 for the frame already read above, and nb_read_frames is the
                // count the probe decodes from the stream.
                int frames = 1, probed = int.Parse(Probe(path, "stream=nb_read_frames"));
                while (reader.Read(out t) != null) frames++;
                Assert.InRange(frames, probed - 1, probed + 1);
            }
        }

        [Fact]
        public void ExportsGifClipToMp4()
        {
            string dir = TempDir(), src = Path.Combine(dir, "clip.gif"), dest = Path.Combine(dir, "clip.mp4");
            Gif(src, 64, 48, 1, null, Color.Red, Color.Blue);
            var edit = new ClipEdit { Format = "MP4", In = 0, Out = 2, SourceFps = 10 };
            int last = 0;
            // The cancel callback always answers false, and the progress callback keeps only the
            // latest value, which must end at 100.
            using (var thumb = ClipExport.Write(src, dest, edit, () => false, p => last = p))
                Assert.NotNull(thumb);
            Assert.Equal(100, last);
            Assert.Equal("h264,64,48", Probe(dest, "stream=codec_name,width,height"));
            // Precision 1 rounds both values to one decimal, so the clip cut from In 0 to Out 2
            // must last about two seconds.
            Assert.Equal(2.0, double.Parse(Probe(dest, "format=duration"), CultureInfo.InvariantCulture), 1);
        }

        [Fact]
        public void MockupTimelineExportsAnMp4AndCountsTheQuota()
        {
            var app = NewApp();
            var owner = new Form();
            try
            {
                owner.Show();
                string path = Path.Combine(TempDir(), "mockup.mp4");
                var shot = new Bitmap(320, 200);
                shot.SetResolution(96, 96);
                using (var g = Graphics.FromImage(shot)) g.Clear(Color.Red);
                int before = app.History.Items.Count;
                // The expected height of 240 and the one-second duration checked below come from
                // the 240 and MinLength 1 passed here.
                MockupVideoExport.Record(owner, app, shot, new MockupStyle(), new MockupTimeline { MinLength = 1 }, "Demo", 240, 10, null, path);
                // Record returns before the file is written. A new history item is the sign the
                // video was saved, awaited for up to 30 s.
                Assert.True(Pump(() => app.History.Items.Count > before, 30000), "no video saved");
                Assert.Equal("h264,240", Probe(path, "stream=codec_name,height"));
                Assert.Equal(1.0, double.Parse(Probe(path, "format=duration"), CultureInfo.InvariantCulture), 1);
                // Exactly one video export is counted against the quota.
                Assert.Equal(1, VideoQuota.Used);
            }
            finally { owner.Dispose(); Exit(app); }
        }
    }
}
