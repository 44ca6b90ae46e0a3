/*
 * The program from its start, as a user meets it: the "is running" balloon and Exit, the tray
 * menu's feedback form, paywall, quick folders and pins, the clip editor's Pro gates and video
 * quota, scrolling capture of a long xterm, stickers and stamps from the editor's pickers, and the
 * capture sound's own fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Valroria.Tests
{
    public class ProgramTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static TrayApp NewApp(Action<AppSettings> set = null)
        {
            var s = new AppSettings { LastVersion = "3.2", AutoUpdate = false, TourDone = true, PlaySound = false, AfterCapture = "None" };
            if (set != null) set(s);
            s.Save();
            return new TrayApp();
        }

        static void Exit(TrayApp app)
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            typeof(TrayApp).GetMethod("ExitApp", Any).Invoke(app, null);
            Application.DoEvents();
        }

        static object Get(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }
        static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, Any).Invoke(o, args); }
        static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }

        static bool Pump(Func<bool> done, int ms = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        static ToolStripItem Menu(TrayApp app, params string[] path)
        {
            var menu = ((NotifyIcon)Get(app, "tray")).ContextMenuStrip;
            Call(menu, "OnOpening", new System.ComponentModel.CancelEventArgs());
            ToolStripItemCollection items = menu.Items;
            ToolStripItem it = null;
            for (int k = 0; k < path.Length; k++)
            {
                it = items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(path[k]));
                if (k == path.Length - 1) break;
                Call(it, "OnDropDownShow", EventArgs.Empty);   // raises DropDownOpening, which fills some submenus
                items = ((ToolStripMenuItem)it).DropDownItems;
            }
            return it;
        }

        /// <summary>Runs user on the next visible modal window of type T, from inside its loop.</summary>
        static void Answer<T>(Action<T> user) where T : Form
        {
            var t = new System.Windows.Forms.Timer { Interval = 30 };
            t.Tick += (s, e) =>
            {
                var f = Open<T>();
                if (f == null || !f.Visible) return;
                t.Dispose();
                try { user(f); } finally { f.Close(); }
            };
            t.Start();
        }

        /// <summary>Puts a recording stand-in for a command first on PATH; returns the file it logs to.</summary>
        static string Record(string command)
        {
            string dir = Path.Combine(Path.GetTempPath(), "vrec-" + Guid.NewGuid().ToString("N")), log = Path.Combine(dir, "log");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, command), "#!/bin/sh\necho \"$@\" >> '" + log + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, command)).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            return log;
        }

        [Fact]
        public void Start_AnnouncesItIsRunning_AndExitSavesAndEnds()
        {
            TrayApp app = NewApp();
            var tray = (NotifyIcon)Get(app, "tray");
            Assert.True(tray.Visible);
            Assert.StartsWith("Valroria", tray.Text);
            Assert.True(Pump(() => Application.OpenForms.Cast<Form>().Any(f => f.Text.Contains("Region capture: Ctrl+Shift+1")), 3000), "no running balloon");
            bool ended = false;
            app.ThreadExit += (s, e) => ended = true;
            app.Settings.LastRegion = "5,6,70,80";
            Menu(app, "Exit").PerformClick();
            Application.DoEvents();   // takes the loop's quit message, as Application.Run would
            Assert.True(ended);
            Assert.False(tray.Visible);
            Assert.Equal("5,6,70,80", AppSettings.Load().LastRegion);
        }

        [Fact]
        public void ReportABug_CopiesTheReport_AndMailsItThroughXdgOpen()
        {
            string path = Environment.GetEnvironmentVariable("PATH"), log = Record("xdg-open");
            TrayApp app = NewApp();
            try
            {
                Menu(app, "Help & feedback", "Report a bug").PerformClick();
                var form = Open<FeedbackForm>();
                var boxes = (FluentTextBox[])Get(form, "boxes");
                boxes[0].Box.Text = "Copy fails";
                boxes[1].Box.Text = "Nothing copied";
                ((FluentButton)Get(form, "copy")).PerformClick();
                Assert.StartsWith("Bug: Copy fails\r\n\r\nWhat happened?\r\nNothing copied", Clipboard.GetText());
                ((FluentButton)Get(form, "send")).PerformClick();
                Assert.True(Pump(() => File.Exists(log)), "the mail link never reached xdg-open");
                Assert.StartsWith("mailto:support@helpdesk.example?subject=Bug%3A%20Copy%20fails&body=What%20happened%3F", File.ReadAllText(log));
                Assert.True(form.IsDisposed);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); Exit(app); }
        }

        [Fact]
        public void GetPro_ShowsThePaywall_AndAKeyIsRefusedWithoutTheLicenceServer()
        {
            TrayApp app = NewApp();
            try
            {
                string said = null;
                Answer<PaywallForm>(p =>
                {
                    ((FluentTextBox)Get(p, "keyBox")).Box.Text = "ABCD-EFGH-IJKL-MNOP";
                    ((FluentButton)Get(p, "activate")).PerformClick();
                    var status = (FluentLabel)Get(p, "status");
                    Pump(() => status.Text != "Activating…", 20000);
                    said = status.Text;
                });
                Menu(app, "Get Valroria Pro").PerformClick();
                Assert.StartsWith("Couldn't", said);
                Assert.False(Plan.IsPro);
                Assert.True(Menu(app, "Get Valroria Pro").Available);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void QuickFoldersAndPins_FromTheTrayMenu()
        {
            string path = Environment.GetEnvironmentVariable("PATH"), log = Record("explorer.exe");
            string dir = Path.Combine(Path.GetTempPath(), "vquick-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            TrayApp app = NewApp(s => s.QuickFolders = "");
            try
            {
                QuickFolders.Add(app.Settings, dir);
                Menu(app, "Quick folders", Path.GetFileName(dir)).PerformClick();
                Assert.True(Pump(() => File.Exists(log)), "the folder was not opened");
                Assert.Equal(dir, File.ReadAllText(log).Trim());
                Menu(app, "Quick folders", "Manage quick folders").PerformClick();
                Assert.NotNull(Open<SettingsForm>());

                using (var b = new Bitmap(40, 30)) { app.Pin(b); app.Pin(b); }
                Assert.Equal("Pinned images (2)", Menu(app, "Pinned images").Text);
                Menu(app, "Pinned images", "Close all").PerformClick();
                Application.DoEvents();
                Assert.Empty(Application.OpenForms.OfType<PinForm>());
                Assert.False(Menu(app, "Pinned images").Enabled);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); Exit(app); }
        }

        [Fact]
        public void FreeClipEditor_PaywallsProEdits_AndCountsExportsAgainstTheQuota()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vquota-" + Guid.NewGuid().ToString("N")), clip = Path.Combine(dir, "clip.gif");
            Directory.CreateDirectory(dir);
            using (var sink = new GifSink(clip, 32, 24))
            using (var b = new Bitmap(32, 24, PixelFormat.Format32bppArgb))
            {
                for (int i = 0; i < 2; i++)
                {
                    using (var g = Graphics.FromImage(b)) g.Clear(i == 0 ? Color.Red : Color.Blue);
                    sink.Add(b, TimeSpan.FromSeconds(i * .5));
                }
                sink.Finish(TimeSpan.FromSeconds(1));
            }
            string usage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valroria", "usage.dat");
            File.Delete(usage);
            TrayApp app = NewApp();
            try
            {
                Func<ClipEditorForm> editor = () =>
                {
                    app.OpenClip(clip);
                    var f = Open<ClipEditorForm>();
                    Assert.True(Pump(() => (bool)Get(f, "loaded"), 10000));
                    return f;
                };
                var form = editor();
                string feature = null;
                Answer<PaywallForm>(p => feature = (string)Get(p, "headline"));
                ((SegmentedControl)Get(form, "speedSeg")).SelectedIndex = 3;
                Assert.Contains("Crop, speed up", feature);
                Assert.Equal(1.0, ((ClipEdit)Get(form, "edit")).Speed);

                Call(form, "Save", false);
                Assert.True(Pump(() => form.IsDisposed, 20000));
                Assert.Equal(4, VideoQuota.Left);
                for (int i = 0; i < 4; i++) VideoQuota.Count();
                form = editor();
                feature = null;
                Answer<PaywallForm>(p => feature = (string)Get(p, "headline"));
                Call(form, "Save", false);
                Assert.Contains("free video exports", feature);
                Assert.False(form.IsDisposed);
            }
            finally { File.Delete(usage); Exit(app); }
        }

        [Fact]
        public void ScrollingCapture_OfALongXterm_IsTallerThanTheWindow()
        {
            var xterm = Process.Start("xterm", "-geometry 80x30+300+100 -e sh -c 'seq 1 400; sleep 60'");
            TrayApp app = NewApp();
            try
            {
                Thread.Sleep(1500);
                Cursor.Position = new Point(500, 250);
                for (int i = 0; i < 40; i++) Native.mouse_event(Native.MOUSEEVENTF_WHEEL, 0, 0, 120 * 5, IntPtr.Zero);
                Thread.Sleep(300);
                var t = new System.Windows.Forms.Timer { Interval = 30 };
                t.Tick += (s, e) =>
                {
                    var sel = Open<RegionSelector>();
                    if (sel == null || !sel.Visible) return;
                    t.Dispose();
                    // Just left of the xterm, so the sampled columns cross its line numbers.
                    Call(sel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 296, 104, 0));
                    Call(sel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, 420, 490, 0));
                    Call(sel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 420, 490, 0));
                };
                t.Start();
                int before = app.History.Items.Count;
                Menu(app, "Scrolling capture").PerformClick();
                Assert.True(Pump(() => app.History.Items.Count > before, 60000), "no stitched capture");
                Assert.True(app.LastImage.Height > 1000, "stitched height " + app.LastImage.Height);
            }
            finally { xterm.Kill(); Exit(app); }
        }

        static IEnumerable<ToolStripItem> ShownMenuItems()
        {
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Any).GetValue(null);
            return strips.Select(w => w.Target as ToolStripDropDown).Where(d => d != null && d.Visible).SelectMany(d => d.Items.Cast<ToolStripItem>());
        }

        [Fact]
        public void StickersAndStampsFromThePickers()
        {
            TrayApp app = NewApp();
            try
            {
                var img = new Bitmap(320, 200);
                img.SetResolution(96, 96);
                using (var g = Graphics.FromImage(img)) g.Clear(Color.White);
                app.OpenEditor(img, null, null);
                var ed = Open<EditorForm>();
                Application.DoEvents();
                var canvas = (Control)Get(ed, "canvas");
                float z = (float)Get(ed, "zoom");
                Action<int, int> click = (x, y) =>
                {
                    foreach (var what in new[] { "OnMouseDown", "OnMouseUp" })
                        Call(canvas, what, new MouseEventArgs(MouseButtons.Left, 1, (int)(x * z), (int)(y * z), 0));
                };
                var shapes = (List<Shape>)Get(ed, "shapes");

                ((ToolStripItem)Get(ed, "btnStamp")).PerformClick();
                ShownMenuItems().First(i => i.Text == "Star").PerformClick();
                click(60, 60);
                Assert.Equal("star", ((StampShape)shapes.Last()).Kind);

                ((ToolStripItem)Get(ed, "btnSticker")).PerformClick();
                var picker = Open<StickerPicker>();
                var cells = (List<KeyValuePair<Rectangle, string>>)Get(picker, "cells");
                var cell = cells[5];
                Call(picker, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, cell.Key.X + 4, cell.Key.Y + 4, 0));
                click(200, 100);
                Assert.Equal(cell.Value, ((StickerShape)shapes.Last()).Emoji);

                ((ToolStripItem)Get(ed, "btnSticker")).PerformClick();
                picker = Open<StickerPicker>();
                var tab = (Rectangle)Get(picker, "tabText");
                Call(picker, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, tab.X + 4, tab.Y + 4, 0));
                cell = ((List<KeyValuePair<Rectangle, string>>)Get(picker, "cells"))[0];
                Call(picker, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, cell.Key.X + 4, cell.Key.Y + 4, 0));
                Assert.Equal(cell.Value, ((TextShape)shapes.Last()).Text);
                Assert.Equal(3, shapes.Count);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void CaptureSound_PlaysThroughItsSoundPlayerFallback()
        {
            TrayApp app = NewApp(s => { s.PlaySound = true; s.SoundFile = ""; s.PresentationAuto = false; });
            try
            {
                var field = typeof(Sound).GetField("fallbackPlayer", Any);
                field.SetValue(null, null);
                int before = app.History.Items.Count;
                Menu(app, "Capture current monitor").PerformClick();
                Assert.True(Pump(() => app.History.Items.Count > before), "no capture");
                var player = (SoundPlayer)field.GetValue(null);
                Assert.Equal(SoundLibrary.Resolve(""), player.SoundLocation);
                Assert.True(File.Exists(player.SoundLocation));
            }
            finally { Exit(app); }
        }
    }
}
