/*
 * Capture jobs through TrayApp as the program joins them: region (dragged in the selector over an
 * xterm, which names it), fixed-size region, active window, current monitor, all screens, delayed
 * capture of each mode, repeat last region, cancelling, what happens after a capture (preview,
 * editor) and the preview's actions, and ImageUtil.Save's formats and export scale.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    public class CaptureTests
    {
        readonly string folder = Path.Combine(TempDir(), "shots");

        /// <summary>A TrayApp saving into a folder that does not exist yet, with no sound.</summary>
        TrayApp Start(Action<AppSettings> set = null)
        {
            return NewApp(s => { s.PlaySound = false; s.SaveFolder = folder; s.DelaySeconds = 1; if (set != null) set(s); });
        }

        static Action<RegionSelector> Drag(int x1, int y1, int x2, int y2)
        {
            return sel => { Call(sel, "OnMouseDown", M(x1, y1)); Call(sel, "OnMouseMove", M(x2, y2)); Call(sel, "OnMouseUp", M(x2, y2)); };
        }

        [Fact]
        public void Region_DragCopiesSavesAddsHistoryAndPreviews()
        {
            TrayApp app = Start();
            var xterm = System.Diagnostics.Process.Start("xterm", "-T RegionTerm -geometry 40x10+0+0");
            try
            {
                string name, title = null;
                Assert.True(Pump(() => { ScreenCapture.WindowInfo(ScreenCapture.WindowAt(new Point(60, 40)), out name, out title); return title == "RegionTerm"; }));
                int before = app.History.Items.Count;
                Answer<RegionSelector>(Drag(110, 70, 10, 10));   // dragged up-left
                Clipboard.Clear();
                app.RunAction("region");
                var e = Captured(app, before);
                Assert.Equal(new Size(100, 60), new Size(e.W, e.H));
                Assert.Equal(folder, Path.GetDirectoryName(e.Path));
                Assert.StartsWith("Screenshot_", Path.GetFileName(e.Path));
                using (var saved = Image.FromFile(e.Path)) Assert.Equal(new Size(100, 60), saved.Size);
                Assert.True(Clipboard.ContainsImage());
                Assert.Equal("10,10,100,60", app.Settings.LastRegion);
                Assert.Equal("xterm RegionTerm", e.App + " " + e.Title);   // the window at the selection's centre
                Assert.True(Pump(() => Open<PreviewForm>() != null, 2000), "no preview");
            }
            finally { xterm.Kill(); Exit(app); }
        }

        [Fact]
        public void Region_EscCancels_AndTheNextCaptureRuns()
        {
            TrayApp app = Start();
            try
            {
                int before = app.History.Items.Count;
                bool closed = false;
                Answer<RegionSelector>(sel => { sel.FormClosed += (s, e) => closed = true; Call(sel, "OnKeyDown", new KeyEventArgs(Keys.Escape)); });
                app.RunAction("region");
                Assert.True(Pump(() => closed));
                Application.DoEvents();
                Assert.Equal(before, app.History.Items.Count);
                app.RunAction("monitor");
                Captured(app, before);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void FixedSize_FromMenu_ClickTakesTheBox()
        {
            TrayApp app = Start();
            try
            {
                int before = app.History.Items.Count;
                Answer<RegionSelector>(sel => { Call(sel, "OnMouseMove", M(1270, 5)); Call(sel, "OnMouseDown", M(1270, 5)); Call(sel, "OnMouseUp", M(1270, 5)); });
                Menu(app, "Fixed-size region", "640 × 480").PerformClick();
                var e = Captured(app, before);
                Assert.Equal(new Size(640, 480), new Size(e.W, e.H));
                Assert.Equal("640,0,640,480", app.Settings.LastRegion);   // kept inside the screen
            }
            finally { Exit(app); }
        }

        /// <summary>A plain window made active, for the active-window captures; Exit closes it.</summary>
        static Form Target()
        {
            var win = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(200, 150, 320, 240) };
            win.Show();
            win.Activate();
            Pump(() => false, 300);
            return win;
        }

        [Fact]
        public void Window_CapturesTheActiveWindow()
        {
            TrayApp app = Start(s => s.AfterCapture = "None");
            try
            {
                Form win = Target();
                int before = app.History.Items.Count;
                Menu(app, "Capture active window").PerformClick();
                var e = Captured(app, before);
                Assert.Equal(win.Size, new Size(e.W, e.H));
            }
            finally { Exit(app); }
        }

        [Theory]
        [InlineData("monitor")]
        [InlineData("all")]
        public void MonitorAndAllScreens_CaptureTheWholeScreen(string id)
        {
            TrayApp app = Start();
            try
            {
                int before = app.History.Items.Count;
                app.RunAction(id);
                var e = Captured(app, before);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, new Size(e.W, e.H));
            }
            finally { Exit(app); }
        }

        [Theory]
        [InlineData("Region", 100)]
        [InlineData("Active window", 320)]
        [InlineData("Current monitor", 1280)]
        [InlineData("All screens", 1280)]
        public void Delayed_CountsDownThenCaptures(string mode, int width)
        {
            TrayApp app = Start();
            try
            {
                Target();
                int before = app.History.Items.Count;
                if (mode == "Region") Answer<RegionSelector>(Drag(10, 10, 110, 70));
                DateTime start = DateTime.Now;
                Menu(app, "Delayed capture", mode).PerformClick();
                Assert.True(Pump(() => Open<CountdownForm>() != null, 2000), "no countdown");
                var e = Captured(app, before);
                Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(1), "captured before the countdown ended");
                Assert.Equal(width, e.W);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Countdown_EscCancels_AndTheNextCaptureRuns()
        {
            TrayApp app = Start(s => s.DelaySeconds = 5);
            try
            {
                int before = app.History.Items.Count;
                app.RunAction("delayed");
                Assert.True(Pump(() => Open<CountdownForm>() != null, 2000), "no countdown");
                Call(Open<CountdownForm>(), "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.True(Pump(() => Open<CountdownForm>() == null, 2000));
                app.RunAction("monitor");
                Captured(app, before, 3000);
                Assert.Null(Open<RegionSelector>());
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Repeat_RecapturesTheLastRegionWithoutSelector()
        {
            TrayApp app = Start(s => s.LastRegion = "20,30,120,80");
            try
            {
                int before = app.History.Items.Count;
                app.RunAction("repeat");
                var e = Captured(app, before);
                Assert.Equal(new Size(120, 80), new Size(e.W, e.H));
            }
            finally { Exit(app); }
        }

        [Fact]
        public void AfterCaptureEditor_OpensTheEditor()
        {
            TrayApp app = Start(s => s.AfterCapture = "Editor");
            try
            {
                app.RunAction("monitor");
                Assert.True(Pump(() => Open<EditorForm>() != null), "no editor");
                Assert.Null(Open<PreviewForm>());
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Preview_PinsEditsAndClosesOnItsOwn()
        {
            TrayApp app = Start(s => s.PreviewSeconds = 0);
            try
            {
                PreviewForm shown = null;
                app.Activity += a => { if (a == "captured") shown = Open<PreviewForm>(); };
                Func<PreviewForm> capture = () => { shown = null; app.RunAction("monitor"); Assert.True(Pump(() => shown != null), "no preview"); return shown; };
                Action<PreviewForm, string> click = (p, text) => ((FluentButton)p.Controls.Cast<Control>().First(c => c.Text == text)).PerformClick();
                click(capture(), "Pin");
                Assert.NotNull(Open<PinForm>());
                click(capture(), "Edit");
                Assert.True(Pump(() => Open<EditorForm>() != null, 3000), "no editor");
                Assert.True(app.LastImage.Width > 0);   // the preview left the last capture alive
                app.Settings.PreviewSeconds = 1;
                var last = capture();
                Assert.True(Pump(() => last.IsDisposed, 3000), "the preview stayed after 1 s");
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Pin_ClickThroughIsUndoneFromTheTrayMenu()
        {
            TrayApp app = Start();
            try
            {
                using (var b = new Bitmap(50, 40)) app.Pin(b);
                var pin = Open<PinForm>();
                pin.SetClickThrough(true);
                Assert.True(pin.ClickThrough);
                Menu(app, "Pinned images", "Make all clickable again").PerformClick();
                Assert.False(pin.ClickThrough);
            }
            finally { Exit(app); }
        }

        [Theory]
        [InlineData(".png", 1)]
        [InlineData(".jpg", 2)]
        [InlineData(".bmp", 3)]
        public void Save_FormatFromExtension_ScaledAndFolderCreated(string ext, int scale)
        {
            var formats = new[] { ImageFormat.Png, ImageFormat.Jpeg, ImageFormat.Bmp };
            string path = Path.Combine(folder, "deep", "shot" + ext);
            try
            {
                ImageUtil.ExportScale = scale;
                using (var bmp = new Bitmap(30, 20))
                {
                    for (int y = 0; y < 20; y++) bmp.SetPixel(0, y, Color.Red);
                    ImageUtil.Save(bmp, path, 90);
                }
                using (var img = new Bitmap(path))
                {
                    Assert.Equal(formats[scale - 1].Guid, img.RawFormat.Guid);
                    Assert.Equal(new Size(30 * scale, 20 * scale), img.Size);
                    if (ext != ".jpg")   // pixel for pixel: the red column stays sharp
                    {
                        Assert.Equal(Color.Red.ToArgb(), img.GetPixel(scale - 1, 5).ToArgb());
                        Assert.NotEqual(Color.Red.ToArgb(), img.GetPixel(scale, 5).ToArgb());
                    }
                }
                Assert.Equal(1, ImageUtil.EffectiveScale(6000, 6000));   // too big to enlarge
            }
            finally { ImageUtil.ExportScale = 1; }
        }
    }
}
