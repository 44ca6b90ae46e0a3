/*
 * Window jobs through the program's own code on the X server, where the Win32 calls reach the
 * stand-ins of stubs/win32: capturing the active window (an xterm) saves that window's pixels
 * named from its title, the window list and window info see a window the test opens, and a
 * global hotkey pressed with xdotool captures the monitor.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    public class NativeTests
    {
        readonly string folder = TempDir();

        TrayApp Start()
        {
            return NewApp(s => { s.PlaySound = false; s.SaveFolder = folder; s.AfterCapture = "None"; s.FileNamePattern = "{app}-{title}"; });
        }

        [Fact]
        public void ActiveWindow_SavesTheXtermsPixels_NamedFromItsTitle()
        {
            TrayApp app = Start();
            Process xterm = Process.Start("xterm", "-T NativeTerm -bg red -geometry 40x10+300+200");
            try
            {
                string title = null, name;
                Assert.True(Pump(() => { ScreenCapture.WindowInfo(ScreenCapture.WindowAt(new Point(320, 220)), out name, out title); return title == "NativeTerm"; }));
                var item = Menu(app, "Capture active window");
                int before = app.History.Items.Count;
                item.PerformClick();
                HistoryEntry e = Captured(app, before);
                Assert.Equal("xterm", e.App);
                Assert.Equal("xterm-NativeTerm.png", Path.GetFileName(e.Path));
                using (var bmp = new Bitmap(e.Path))
                    Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bmp.GetPixel(bmp.Width - 3, bmp.Height - 3).ToArgb());
            }
            finally { xterm.Kill(); Exit(app); }
        }

        [Fact]
        public void WindowList_AndWindowInfo_SeeAnOpenedForm()
        {
            using (var f = new Form { Text = "Native probe", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(150, 120, 300, 200) })
            {
                f.Show();
                Pump(() => false, 300);
                Point inside = new Point(200, 160);
                Rectangle bounds = ScreenCapture.GetWindowBounds(f.Handle);
                Assert.True(bounds.Contains(inside));
                // Front to back: the first listed window under the point is the form.
                Assert.Equal(bounds, ScreenCapture.GetWindowRects().First(r => r.Contains(inside)));
                string app, title;
                ScreenCapture.WindowInfo(ScreenCapture.WindowAt(inside), out app, out title);
                Assert.Equal("Native probe", title);
            }
        }

        [Fact]
        public void GlobalHotkey_CapturesTheMonitor()
        {
            TrayApp app = Start();
            try
            {
                int before = app.History.Items.Count;
                Process.Start("xdotool", "key ctrl+shift+3").WaitForExit();
                HistoryEntry e = Captured(app, before);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, new Size(e.W, e.H));
            }
            finally { Exit(app); }
        }
    }
}
