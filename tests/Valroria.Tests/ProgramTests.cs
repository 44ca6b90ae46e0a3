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
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    /// <summary>
    /// Each test starts its own TrayApp through Start and ends it with Exit in finally, so a failed
    /// assertion still shuts the app down before the next test.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Sound is off and nothing happens after a capture unless set overrides it. set runs after
        /// the defaults, which lets the sound test turn PlaySound back on.
        /// </summary>
        static TrayApp Start(Action<AppSettings> set = null)
        {
            return NewApp(s => { s.PlaySound = false; s.AfterCapture = "None"; if (set != null) set(s); });
        }

        [Fact]
        public void Start_AnnouncesItIsRunning_AndExitSavesAndEnds()
        {
            TrayApp app = Start();
            try
            {
                // Get reads the private field by reflection, here the tray icon.
                var tray = (NotifyIcon)Get(app, "tray");
                Assert.True(tray.Visible);
                Assert.StartsWith("Valroria", tray.Text);
                // The running balloon is found as an open form whose text names the region hotkey,
                // awaited for up to 3 s.
                Assert.True(Pump(() => Application.OpenForms.Cast<Form>().Any(f => f.Text.Contains("Region capture: Ctrl+Shift+1")), 3000), "no running balloon");
                bool ended = false;
                app.ThreadExit += (s, e) => ended = true;
                // LastRegion is changed just before Exit and read back from disk through
                // AppSettings.Load, which shows that Exit saves the settings.
                app.Settings.LastRegion = "5,6,70,80";
                Menu(app, "Exit").PerformClick();
                Application.DoEvents();   // takes the loop's quit message, as Application.Run would
                Assert.True(ended);
                Assert.False(tray.Visible);
                Assert.Equal("5,6,70,80", AppSettings.Load().LastRegion);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void ReportABug_CopiesTheReport_AndMailsItThroughXdgOpen()
        {
            // Record yields a log path that appears once the program launches xdg-open. The test
            // waits for that file and reads the passed argument from it.
            string log = Record("xdg-open");
            TrayApp app = Start();
            try
            {
                Menu(app, "Help & feedback", "Report a bug").PerformClick();
                var form = Open<FeedbackForm>();
                var boxes = (FluentTextBox[])Get(form, "boxes");
                boxes[0].Box.Text = "Copy fails";
                boxes[1].Box.Text = "Nothing copied";
                ((FluentButton)Get(form, "copy")).PerformClick();
                // The copied report starts with "Bug: " and the title, followed by the "What
                // happened?" section, with CRLF line breaks.
                Assert.StartsWith("Bug: Copy fails\r\n\r\nWhat happened?\r\nNothing copied", Clipboard.GetText());
                ((FluentButton)Get(form, "send")).PerformClick();
                Assert.True(Pump(() => File.Exists(log)), "the mail link never reached xdg-open");
                // Subject and body are percent-encoded in the link: ":" becomes %3A, a space %20
                // and "?" %3F.
                Assert.StartsWith("mailto:support@helpdesk.example?subject=Bug%3A%20Copy%20fails&body=What%20happened%3F", File.ReadAllText(log));
                // Sending also closes and disposes the feedback form.
                Assert.True(form.IsDisposed);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void GetPro_ShowsThePaywall_AndAKeyIsRefusedWithoutTheLicenceServer()
        {
            TrayApp app = Start();
            try
            {
                string said = null;
                // Answer handles the next PaywallForm when it appears. It types a key, presses
                // Activate and pumps until the status leaves "Activating…", for up to 20 s, then
                // keeps the final status text.
                Answer<PaywallForm>(p =>
                {
                    ((FluentTextBox)Get(p, "keyBox")).Box.Text = "ABCD-EFGH-IJKL-MNOP";
                    ((FluentButton)Get(p, "activate")).PerformClick();
                    var status = (FluentLabel)Get(p, "status");
                    Pump(() => status.Text != "Activating…", 20000);
                    said = status.Text;
                });
                // The paywall opens from this click, so the handler has already filled said by the
                // time PerformClick returns.
                Menu(app, "Get Valroria Pro").PerformClick();
                Assert.StartsWith("Couldn't", said);
                Assert.False(Plan.IsPro);
                // Activation failed, so the plan stays free and the Get Pro item stays in the
                // menu.
                Assert.True(Menu(app, "Get Valroria Pro").Available);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void QuickFoldersAndPins_FromTheTrayMenu()
        {
            string log = Record("explorer.exe");
            string dir = TempDir();
            // Quick folders start empty, so the only entry is the folder added next, listed under
            // its last path part.
            TrayApp app = Start(s => s.QuickFolders = "");
            try
            {
                QuickFolders.Add(app.Settings, dir);
                Menu(app, "Quick folders", Path.GetFileName(dir)).PerformClick();
                Assert.True(Pump(() => File.Exists(log)), "the folder was not opened");
                // explorer.exe receives the folder path as its only argument.
                Assert.Equal(dir, File.ReadAllText(log).Trim());
                Menu(app, "Quick folders", "Manage quick folders").PerformClick();
                Assert.NotNull(Open<SettingsForm>());

                using (var b = new Bitmap(40, 30)) { app.Pin(b); app.Pin(b); }
                // Pinning the same bitmap twice makes two pins, and the menu title counts them.
                Assert.Equal("Pinned images (2)", Menu(app, "Pinned images").Text);
                Menu(app, "Pinned images", "Close all").PerformClick();
                Application.DoEvents();
                Assert.Empty(Application.OpenForms.OfType<PinForm>());
                // With no pins left, the Pinned images item is disabled.
                Assert.False(Menu(app, "Pinned images").Enabled);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void FreeClipEditor_PaywallsProEdits_AndCountsExportsAgainstTheQuota()
        {
            string clip = Path.Combine(TempDir(), "clip.gif");
            Gif(clip, 32, 24, .5, null, Color.Red, Color.Blue);
            TrayApp app = Start();
            try
            {
                // The factory opens the clip, then waits up to 10 s for the private loaded flag.
                // It is used again after the first editor has closed.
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
                // On the free plan, picking speed index 3 opens the paywall, whose headline names
                // the blocked feature.
                Assert.Contains("Crop, speed up", feature);
                // The speed in the edit stays at 1.0 because the paywall was declined.
                Assert.Equal(1.0, ((ClipEdit)Get(form, "edit")).Speed);

                Call(form, "Save", false);
                // The export ends by disposing the editor, awaited for up to 20 s.
                Assert.True(Pump(() => form.IsDisposed, 20000));
                // The single export counted leaves 4.
                Assert.Equal(4, VideoQuota.Left);
                // Four more counts use up what is left, so the next Save meets the quota paywall
                // instead of exporting.
                for (int i = 0; i < 4; i++) VideoQuota.Count();
                form = editor();
                feature = null;
                Answer<PaywallForm>(p => feature = (string)Get(p, "headline"));
                Call(form, "Save", false);
                Assert.Contains("free video exports", feature);
                // A blocked save leaves the editor open.
                Assert.False(form.IsDisposed);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void ScrollingCapture_OfALongXterm_IsTallerThanTheWindow()
        {
            // The xterm prints 400 lines and then sleeps 60 s, so the window stays up with a
            // scrollback much longer than its 30 rows.
            var xterm = Process.Start("xterm", "-geometry 80x30+300+100 -e sh -c 'seq 1 400; sleep 60'");
            TrayApp app = Start();
            try
            {
                // This gives the xterm time to map and print before the pointer is moved over it.
                Thread.Sleep(1500);
                Cursor.Position = new Point(500, 250);
                // 40 wheel events of 600 each, a positive delta meaning the wheel rolls forward,
                // move the view toward the top of the output.
                for (int i = 0; i < 40; i++) Native.mouse_event(Native.MOUSEEVENTF_WHEEL, 0, 0, 120 * 5, IntPtr.Zero);
                Thread.Sleep(300);
                // The selection drag runs inside the selector: down at (296,104), then move and up
                // at (420,490), about 386 pixels tall.
                Answer<RegionSelector>(sel =>
                {
                    // Just left of the xterm, so the sampled columns cross its line numbers.
                    Call(sel, "OnMouseDown", M(296, 104));
                    Call(sel, "OnMouseMove", M(420, 490));
                    Call(sel, "OnMouseUp", M(420, 490));
                });
                int before = app.History.Items.Count;
                Menu(app, "Scrolling capture").PerformClick();
                Assert.True(Pump(() => app.History.Items.Count > before, 60000), "no stitched capture");
                // The stitched image must be far taller than the dragged region, more than 1000
                // pixels.
                Assert.True(app.LastImage.Height > 1000, "stitched height " + app.LastImage.Height);
            }
            finally { xterm.Kill(); Exit(app); }
        }

        /// <summary>
        /// The stamp button opens a drop-down menu rather than a form. This reads
        /// ToolStripManager's private static list of weak references, keeps the visible drop-downs
        /// and flattens their items.
        /// </summary>
        static IEnumerable<ToolStripItem> ShownMenuItems()
        {
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", Any).GetValue(null);
            return strips.Select(w => w.Target as ToolStripDropDown).Where(d => d != null && d.Visible).SelectMany(d => d.Items.Cast<ToolStripItem>());
        }

        [Fact]
        public void StickersAndStampsFromThePickers()
        {
            TrayApp app = Start();
            try
            {
                var img = new Bitmap(320, 200);
                img.SetResolution(96, 96);
                using (var g = Graphics.FromImage(img)) g.Clear(Color.White);
                app.OpenEditor(img, null, null);
                var ed = Open<EditorForm>();
                Application.DoEvents();
                var canvas = (Control)Get(ed, "canvas");
                // Canvas coordinates are image coordinates times zoom. At zoom 0.5, image point
                // (60,60) is clicked at (30,30).
                float z = (float)Get(ed, "zoom");
                Action<int, int> click = (x, y) =>
                {
                    // A press and release on the same spot places the current stamp or sticker.
                    foreach (var what in new[] { "OnMouseDown", "OnMouseUp" })
                        Call(canvas, what, M((int)(x * z), (int)(y * z)));
                };
                // The list is the editor's live shape list, so Last is always the newest shape.
                var shapes = (List<Shape>)Get(ed, "shapes");

                ((ToolStripItem)Get(ed, "btnStamp")).PerformClick();
                ShownMenuItems().First(i => i.Text == "Star").PerformClick();
                click(60, 60);
                Assert.Equal("star", ((StampShape)shapes.Last()).Kind);

                ((ToolStripItem)Get(ed, "btnSticker")).PerformClick();
                var picker = Open<StickerPicker>();
                var cells = (List<KeyValuePair<Rectangle, string>>)Get(picker, "cells");
                // The click lands 4 pixels inside the cell's rectangle, so it hits that cell and
                // not a border.
                var cell = cells[5];
                Call(picker, "OnMouseClick", M(cell.Key.X + 4, cell.Key.Y + 4));
                // The sticker chosen in the picker is placed by the next canvas click.
                click(200, 100);
                Assert.Equal(cell.Value, ((StickerShape)shapes.Last()).Emoji);

                ((ToolStripItem)Get(ed, "btnSticker")).PerformClick();
                picker = Open<StickerPicker>();
                var tab = (Rectangle)Get(picker, "tabText");
                // This switches the picker to its text tab; cells is read again because the tab
                // has its own cells.
                Call(picker, "OnMouseClick", M(tab.X + 4, tab.Y + 4));
                cell = ((List<KeyValuePair<Rectangle, string>>)Get(picker, "cells"))[0];
                Call(picker, "OnMouseClick", M(cell.Key.X + 4, cell.Key.Y + 4));
                // The text entry is added without a canvas click.
                Assert.Equal(cell.Value, ((TextShape)shapes.Last()).Text);
                // The three shapes are the star stamp, the sticker and the text.
                Assert.Equal(3, shapes.Count);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void CaptureSound_PlaysThroughItsSoundPlayerFallback()
        {
            // An empty SoundFile makes the capture use the default sound, resolved from "".
            TrayApp app = Start(s => { s.PlaySound = true; s.SoundFile = ""; s.PresentationAuto = false; });
            try
            {
                var field = typeof(Sound).GetField("fallbackPlayer", Any);
                // Clearing the static player first means any player found afterwards was created
                // by this capture.
                field.SetValue(null, null);
                int before = app.History.Items.Count;
                Menu(app, "Capture current monitor").PerformClick();
                Assert.True(Pump(() => app.History.Items.Count > before), "no capture");
                var player = (SoundPlayer)field.GetValue(null);
                // The player points at the path SoundLibrary resolves for an empty setting, and
                // that file exists.
                Assert.Equal(SoundLibrary.Resolve(""), player.SoundLocation);
                Assert.True(File.Exists(player.SoundLocation));
            }
            finally { Exit(app); }
        }
    }
}
