/*
 * Mockups and preview effects as the program opens them. Beautify runs in an editor that the tray
 * app opened on a known capture (left half red, right half blue); a timer adjusts the mockup
 * window's style and presses Apply, and the editor's new image is read back pixel by pixel.
 * Settings ▸ Preview effect is opened on a red effect and its live demo is painted into a bitmap.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    public class MockupTests : IClassFixture<AppFixture>, IDisposable
    {
        static readonly Color Navy = Color.FromArgb(0x1E, 0x2A, 0x44), Mist = Color.FromArgb(0xF2, 0xF2, 0xF4);
        readonly TrayApp app;

        public MockupTests(AppFixture f) { app = f.App; }
        public void Dispose() { Clean(); }

        /// <summary>
        /// Beautify on a 200 × 120 capture with padding 20, no shadow, square corners and the given
        /// background; change edits the window's style before Apply. Returns the editor's image.
        /// </summary>
        Bitmap Beautify(string background, Action<MockupForm, MockupStyle> change)
        {
            new MockupStyle { Background = background, Padding = 20, Radius = 0, Shadow = "none" }.SaveTo(app.Settings);
            // 96 dpi, as ScreenCapture gives its grabs (ScreenCapture.cs:76); Mono makes new bitmaps 0 dpi.
            var shot = new Bitmap(200, 120);
            shot.SetResolution(96, 96);
            using (var g = Graphics.FromImage(shot)) { g.Clear(Color.Red); g.FillRectangle(Brushes.Blue, 100, 0, 100, 120); }
            app.OpenEditor(shot, null, null);
            var ed = Open<EditorForm>();
            Application.DoEvents();
            var answer = Answer<MockupForm>(f => { change(f, Get<MockupStyle>(f, "style")); f.DialogResult = DialogResult.OK; });
            try { Call(ed, "Beautify"); answer(); return (Bitmap)Call(ed, "Flatten"); }
            finally { ed.Dispose(); }
        }

        static void Near(Color want, Color got, int tol = 6)
        {
            Assert.True(Math.Abs(want.R - got.R) <= tol && Math.Abs(want.G - got.G) <= tol && Math.Abs(want.B - got.B) <= tol, want + " expected, got " + got);
        }

        [Fact]
        public void BeautifyPutsTheCaptureOnTheBackgroundAndAFreePlanFallsBackToPlain()
        {
            Plan.TestTier = PlanTier.Free;
            try
            {
                // A Pro gradient on the free plan reverts to the plain mist; the card sits padding 20 in.
                using (var img = Beautify("b:neon", (f, s) => { }))
                {
                    Assert.Equal(new Size(240, 160), img.Size);
                    Near(Mist, img.GetPixel(3, 3));
                    Near(Mist, img.GetPixel(19, 80));
                    Near(Color.Red, img.GetPixel(21, 80));
                    Near(Color.Red, img.GetPixel(119, 21));
                    Near(Color.Blue, img.GetPixel(121, 138));
                    Near(Mist, img.GetPixel(236, 157));
                }
                // A frame bar goes on top of the capture, so the card grows taller than the capture.
                using (var img = Beautify("#1E2A44", (f, s) => s.Frame = "mac"))
                {
                    Assert.True(img.Height > 160);
                    Near(Navy, img.GetPixel(3, 3));
                    Near(Color.Blue, img.GetPixel(200, img.Height - 22));
                    Assert.NotEqual(Color.Red.ToArgb(), img.GetPixel(30, 22).ToArgb());
                }
            }
            finally { Plan.TestTier = null; }
        }

        [Fact]
        public void TiltIsAPerspectiveWarpAndClicksMapBackToTheCapture()
        {
            PointF? focus = null;
            using (var img = Beautify("#1E2A44", (f, s) =>
            {
                s.TiltY = 30;
                Call(f, "Rebuild");
                var layout = Get<MockupLayout>(f, "layout");
                Assert.True(layout.Tilted);
                focus = layout.ToSource(layout.Focus);
            }))
            {
                // Perspective keeps no parallels: the card's near edge is taller than its far edge.
                Func<int, int> height = x => Enumerable.Range(0, img.Height).Count(y => { var c = img.GetPixel(x, y); return c.R > 150 || c.B > 150; });
                var cols = Enumerable.Range(0, img.Width).Where(x => height(x) > 0).ToList();
                int left = height(cols.First() + 2), right = height(cols.Last() - 2);
                Assert.True(Math.Abs(left - right) > 12, left + " vs " + right);
                // Both halves of the capture still show.
                Assert.Contains(cols, x => img.GetPixel(x, img.Height / 2).R > 200);
                Assert.Contains(cols, x => img.GetPixel(x, img.Height / 2).B > 200);
            }
            Assert.True(focus.HasValue);
            Assert.InRange(focus.Value.X, 0.49f, 0.51f);
            Assert.InRange(focus.Value.Y, 0.49f, 0.51f);
        }

        [Fact]
        public void CameraBlurSoftensAwayFromTheFocusOnly()
        {
            // Focus on the left edge of the capture: the red/blue seam far to the right turns soft.
            using (var img = Beautify("#1E2A44", (f, s) => { s.Blur = 20; s.FocusX = 0; s.FocusY = 500; s.FocusRange = 0; }))
            {
                var seam = img.GetPixel(120, 80);
                Assert.True(seam.R > 40 && seam.B > 40, "blurred seam " + seam);
                Near(Color.Red, img.GetPixel(23, 80), 30);
            }
        }

        [Fact]
        public void SettingsPreviewPageShowsTheEffectInItsDemo()
        {
            app.Settings.PreviewEffectEnabled = true;
            app.Settings.PreviewEffect = "Spin";
            app.Settings.PreviewEffectColors = "#FF0000";
            using (var f = new SettingsForm(app))
            {
                f.ShowPage("Preview effect");
                f.Show();
                Application.DoEvents();
                var demo = All(f).OfType<EffectDemo>().Single();
                Assert.True(demo.Width > 100);
                Func<Color> top = () =>
                {
                    using (var bmp = new Bitmap(demo.Width, demo.Height))
                    using (var g = Graphics.FromImage(bmp))
                    {
                        Call(demo, "OnPaint", new PaintEventArgs(g, demo.ClientRectangle));
                        // The top edge of the demo frame, halfway along.
                        return bmp.GetPixel(demo.Width / 2, (demo.Height - Dpi.S(140)) / 2);
                    }
                };
                Func<Color, bool> red = c => c.R > 200 && c.G < 80 && c.B < 80;
                Assert.True(red(top()), "effect edge");
                demo.On = false;
                Assert.False(red(top()), "no effect when off");
            }
        }

        [Fact]
        public void BlurKeepsTheSizeAndSoftensAHardEdge()
        {
            using (var b = new Bitmap(400, 100))
            {
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.Black); g.FillRectangle(Brushes.White, 200, 0, 200, 100); }
                using (var s = Mockup.Blur(b, 28))
                {
                    Assert.Equal(b.Size, s.Size);
                    int edge = s.GetPixel(200, 50).R;
                    Assert.InRange(edge, 60, 195);
                    Assert.True(s.GetPixel(5, 50).R < 10 && s.GetPixel(395, 50).R > 245);
                }
            }
        }
    }
}
