/*
 * Clips: recording a region to GIF, exporting an edited clip from the clip editor, and the GIF
 * LZW encoder read back by System.Drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    public class ClipTests
    {
        /// <summary>
        /// Returns the centre pixel of each frame in playback order. SelectActiveFrame moves the
        /// image to frame i along the time dimension, and the Bitmap copy taken right after holds
        /// that frame, so GetPixel reads it.
        /// </summary>
        static Color[] Centres(string path)
        {
            using (var img = Image.FromFile(path))
                return Enumerable.Range(0, img.GetFrameCount(FrameDimension.Time)).Select(i =>
                {
                    img.SelectActiveFrame(FrameDimension.Time, i);
                    using (var b = new Bitmap(img)) return b.GetPixel(b.Width / 2, b.Height / 2);
                }).ToArray();
        }

        [Fact]
        public void RecordsOwnWindowAsLoopingGif()
        {
            // Records the client area of a red 120 × 80 form, turns it blue half way and stops. It
            // then checks the GIF's size, frame count, loop extension, and first and last colours.
            string path = Path.Combine(TempDir(), "rec.gif");
            Exception error = null;
            bool done = false;
            using (var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(60, 60), ClientSize = new Size(120, 80), BackColor = Color.Red })
            {
                f.Show();
                Pump(() => false, 400);
                var rec = new Recorder(f.RectangleToScreen(f.ClientRectangle), path, "GIF", 10, false);
                // The handler keeps the exception and sets done. The wait below polls done, so the
                // file is only read once the recorder reports completion.
                rec.Completed += (r, ex) => { error = ex; done = true; };
                rec.Start();
                Pump(() => false, 700);
                f.BackColor = Color.Blue;
                Pump(() => false, 700);
                rec.Stop();
                Pump(() => done, 5000);
            }
            Assert.Null(error);
            var probe = Probe(path, "stream=width,height,nb_read_frames").Split(',');
            Assert.Equal(new[] { "120", "80" }, probe.Take(2));
            // The form showed two colours, so at least two frames must be stored.
            Assert.True(int.Parse(probe[2]) >= 2);
            // The bytes after the application identifier are sub-block length 3, sub-block id 1
            // and a little-endian loop count of 0, which in GIF means loop forever.
            Assert.Contains("NETSCAPE2.0\u0003\u0001\0\0", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
            var c = Centres(path);
            Assert.Equal(Color.Red.ToArgb(), c.First().ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), c.Last().ToArgb());
        }

        [Fact]
        public void EditorExportsTrimmedCroppedFasterGif()
        {
            string dir = TempDir(), path = Path.Combine(dir, "clip.gif");
            // The source is 64 × 48 with a white 8 × 8 square drawn at the top-left, and red,
            // lime, blue and yellow frames; per the note below, each lasts 0.5 s.
            Gif(path, 64, 48, .5, g => g.FillRectangle(Brushes.White, 0, 0, 8, 8), Color.Red, Color.Lime, Color.Blue, Color.Yellow);
            var app = NewApp();
            try
            {
                app.OpenClip(path);
                var form = Application.OpenForms.OfType<ClipEditorForm>().Single();
                // Edits are only made once the form's private loaded flag is set.
                Pump(() => Get<bool>(form, "loaded"), 10000);
                // Keep 0.5-2 s (green, blue, yellow) at 1.5x, cropped away from the white corner.
                var edit = Get<ClipEdit>(form, "edit");
                edit.In = .5;
                edit.Speed = 1.5;
                edit.Crop = new Rectangle(16, 8, 32, 24);
                // Saving closes and disposes the editor, which the next wait detects.
                Call(form, "Save", false);
                Pump(() => form.IsDisposed, 20000);
                Assert.True(form.IsDisposed);
            }
            finally { Exit(app); }
            string output = Path.Combine(dir, "clip_edited.gif");
            // The crop gives 32 × 24, and three of the four frames are kept.
            Assert.Equal("32,24,3", Probe(output, "stream=width,height,nb_read_frames"));
            // The 1.5 s kept, played at 1.5× speed, lasts 1.5 / 1.5 = 1.0 s, checked to two
            // decimal places; the invariant culture matches the probe's decimal point.
            Assert.Equal(1.0, double.Parse(Probe(output, "format=duration"), System.Globalization.CultureInfo.InvariantCulture), 2);
            Assert.Equal(new[] { Color.Lime, Color.Blue, Color.Yellow }.Select(c => c.ToArgb()), Centres(output).Select(c => c.ToArgb()));
            // The crop starts at (16, 8), clear of the white corner at 0–7, so the output's
            // top-left pixel is the first kept frame's colour, lime.
            using (var first = new Bitmap(output)) Assert.Equal(Color.Lime.ToArgb(), first.GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void LzwNoiseRoundTripsThroughSystemDrawing()
        {
            // 256 colours, one per quantizer cell, in noise: codes grow to 12 bits and the table
            // is cleared several times.
            var pal = Enumerable.Range(0, 256).Select(i => Color.FromArgb((i & 7) << 5, (i >> 3 & 7) << 5, (i >> 6) << 6)).ToArray();
            // The palette gives each of the 256 indices distinct red, green and blue steps; for i
            // = 77 that is red (77 & 7) << 5 = 160, green (9 & 7) << 5 = 32 and blue 1 << 6 = 64.
            // A fixed seed makes the noise the same on every run.
            var rnd = new Random(7);
            string path = Path.Combine(TempDir(), "noise.gif");
            using (var b = new Bitmap(160, 120, PixelFormat.Format32bppArgb))
            {
                // The top 60 rows draw from all 256 colours, while the bottom 60 draw only from
                // the first four, so the encoder gets both dense and low-variety data.
                for (int y = 0; y < b.Height; y++)
                    for (int x = 0; x < b.Width; x++) b.SetPixel(x, y, pal[rnd.Next(y < 60 ? 256 : 4)]);
                using (var sink = new GifSink(path, b.Width, b.Height))
                {
                    sink.Add(b, TimeSpan.Zero);
                    sink.Finish(TimeSpan.FromSeconds(1));
                }
                // One frame, as a still screen records, read back as the clip editor does.
                using (var clip = ClipReader.Open(path))
                {
                    double t;
                    var back = clip.Read(out t);
                    // Every pixel must come back with the exact ARGB, which holds only if all 256
                    // colours survive without merging.
                    for (int y = 0; y < b.Height; y++)
                        for (int x = 0; x < b.Width; x++) Assert.Equal(b.GetPixel(x, y).ToArgb(), back.GetPixel(x, y).ToArgb());
                    // A one-frame clip has nothing more to read, so the second Read returns null.
                    Assert.Null(clip.Read(out t));
                }
            }
        }
    }
}
