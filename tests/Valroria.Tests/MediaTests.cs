/*
 * MP4 recording and export through Mp4Sink (the Media Foundation stand-in encodes with ffmpeg),
 * MP4 reading through Mp4ClipReader, and text and face recognition through TextGrab (the WinRT
 * stand-in hands on to tesseract and OpenCV).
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
    public class MediaTests
    {
        [Fact]
        public void RecordsOwnWindowAsMp4OfItsLength()
        {
            string path = Path.Combine(TempDir(), "rec.mp4");
            Exception error = null;
            bool done = false;
            var clock = new Stopwatch();
            using (var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(80, 80), ClientSize = new Size(160, 120), BackColor = Color.Green })
            {
                f.Show();
                Pump(() => false, 400);
                var rec = new Recorder(f.RectangleToScreen(f.ClientRectangle), path, "MP4", 15, false);
                rec.Completed += (r, ex) => { error = ex; done = true; };
                rec.Start();
                clock.Start();
                Pump(() => false, 2000);
                rec.Stop();
                clock.Stop();
                Pump(() => done, 10000);
            }
            Assert.Null(error);
            Assert.Equal("h264,160,120", Probe(path, "stream=codec_name,width,height"));
            double seconds = double.Parse(Probe(path, "format=duration"), CultureInfo.InvariantCulture);
            Assert.InRange(seconds, clock.Elapsed.TotalSeconds - 0.6, clock.Elapsed.TotalSeconds + 0.6);

            // Read back through the clip reader the clip editor uses.
            using (var reader = ClipReader.Open(path))
            {
                Assert.Equal(new Size(160, 120), reader.Size);
                double t;
                var frame = reader.Read(out t);
                Assert.Equal(0, t);
                var c = frame.GetPixel(80, 60);
                Assert.True(c.G > 100 && c.R < 60 && c.B < 60, c.ToString());
            }
        }

        [Fact]
        public void ExportsGifClipToMp4()
        {
            string dir = TempDir(), src = Path.Combine(dir, "clip.gif"), dest = Path.Combine(dir, "clip.mp4");
            Gif(src, 64, 48, 1, null, Color.Red, Color.Blue);
            var edit = new ClipEdit { Format = "MP4", In = 0, Out = 2, SourceFps = 10 };
            int last = 0;
            using (var thumb = ClipExport.Write(src, dest, edit, () => false, p => last = p))
                Assert.NotNull(thumb);
            Assert.Equal(100, last);
            Assert.Equal("h264,64,48", Probe(dest, "stream=codec_name,width,height"));
            Assert.Equal(2.0, double.Parse(Probe(dest, "format=duration"), CultureInfo.InvariantCulture), 1);
        }

        [Fact]
        public void RecognisesTextAndFindsSensitiveWords()
        {
            OcrOutput output = null; Exception error = null;
            using (var host = new Control())
            using (var bmp = new Bitmap(640, 120))
            {
                var _ = host.Handle;
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    using (var font = new Font("DejaVu Sans", 22))
                    {
                        g.DrawString("Invoice for Anna", font, Brushes.Black, 10, 10);
                        g.DrawString("mail anna@example.org", font, Brushes.Black, 10, 60);
                    }
                }
                TextRecognizer.Recognize(bmp, host, (o, ex) => { output = o; error = ex; });
                Pump(() => output != null || error != null, 20000);
            }
            Assert.Null(error);
            Assert.Equal("Invoice for Anna" + Environment.NewLine + "mail anna@example.org", output.Text);
            Assert.Equal(2, output.Lines.Count);
            var email = output.Words.Single(w => w.Text == "anna@example.org");
            Assert.Equal(1, email.Line);
            Assert.Equal(new[] { email.Rect }, TextRecognizer.SensitiveWords(output).ToArray());
        }

        [Fact]
        public void FindsTheFaceInAPhoto()
        {
            List<RectangleF> faces = null; Exception error = null;
            using (var host = new Control())
            using (var photo = new Bitmap("/usr/lib/python3/dist-packages/skimage/data/astronaut.png"))
            {
                var _ = host.Handle;
                FaceFinder.Find(photo, host, (r, ex) => { faces = r; error = ex; });
                Pump(() => faces != null || error != null, 20000);
            }
            Assert.Null(error);
            var face = Assert.Single(faces);
            // The astronaut's face is in the upper middle of the 512x512 photo.
            Assert.InRange(face.X + face.Width / 2, 180, 280);
            Assert.InRange(face.Y + face.Height / 2, 60, 180);
        }
    }
}
