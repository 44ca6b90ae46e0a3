/*
 * Tray jobs through TrayApp as the program joins them: global hotkeys, recording a chord in
 * Settings, a taken chord, the tray's left click (fan, panel, region) and its tiles, presentation
 * mode, and the history window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    /// <summary>
    /// Sends window messages and clicks through the running TrayApp, then checks history, open
    /// forms and saved settings for the results.
    /// </summary>
    public class TrayTests
    {
        /// <summary>Posts a message through Mono's queue, as the system would.</summary>
        static void Post(IntPtr hwnd, int msg, int wParam)
        {
            // Msg and XplatUI are internal types of Mono's System.Windows.Forms and can only be
            // reached by reflection. Enum.ToObject turns the plain number into the Msg enum that
            // PostMessage expects.
            Assembly swf = typeof(Form).Assembly;
            Type msgType = swf.GetType("System.Windows.Forms.Msg");
            swf.GetType("System.Windows.Forms.XplatUI")
                .GetMethod("PostMessage", Any, null, new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null)
                .Invoke(null, new object[] { hwnd, Enum.ToObject(msgType, msg), (IntPtr)wParam, IntPtr.Zero });
        }

        /// <summary>WM_HOTKEY to the hotkey window; ids follow RegisterHotkeys' order from 1 (region).</summary>
        static void Hotkey(TrayApp app, int id) { Post(((Control)Get(Get(app, "hotkeys"), "sink")).Handle, 0x0312, id); }

        [Fact]
        public void CaptureHotkey_RunsItsCapture()
        {
            TrayApp app = NewApp();
            try
            {
                // The history count before the hotkey is the baseline, so any new entry shows that
                // the monitor capture ran.
                int before = app.History.Items.Count;
                Hotkey(app, 3);   // Ctrl+Shift+3: current monitor
                Assert.True(Pump(() => app.History.Items.Count > before), "no monitor capture from the hotkey");
            }
            finally { Exit(app); }
        }

        [Fact]
        public void SettingsHotkeys_RecordsSavesAndReregisters()
        {
            TrayApp app = NewApp();
            try
            {
                app.OpenSettings("Hotkeys");
                var form = Open<SettingsForm>();
                // DoEvents lets the settings form create its controls before the search for the
                // hotkey box.
                Application.DoEvents();
                HotkeyBox box = All(form).OfType<HotkeyBox>().First();   // Capture region
                box.Focus();
                // Recording starts only once the box has focus, so the key and the free-chord
                // check below must wait for it.
                Assert.True(Pump(() => box.Focused, 2000));
                // While the box records, the app's chords are free.
                using (var other = new HotkeyManager()) Assert.True(other.Register(HotkeyDef.Parse("Ctrl+Shift+2"), () => { }));
                // The key press is delivered straight to OnKeyDown with Ctrl+Alt+R, and the box is
                // expected to show the chord as text.
                Call(box, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Alt | Keys.R));
                Assert.Equal("Ctrl+Alt+R", box.Text);
                form.Close();
                Application.DoEvents();
                // AppSettings.Load reads the settings again, so this checks that closing the form
                // saved the chord to disk and not only in memory.
                Assert.Equal("Ctrl+Alt+R", AppSettings.Load().HkRegion);
                // The new chord is the app's now.
                using (var other = new HotkeyManager()) Assert.False(other.Register(HotkeyDef.Parse("Ctrl+Alt+R"), () => { }));
            }
            finally { Exit(app); }
        }

        [Fact]
        public void TakenChord_ShowsBalloon()
        {
            // Another owner holds Ctrl+Shift+1 first, as another app would.
            using (var other = new HotkeyManager())
            {
                // The chord is registered before the app starts, so the app's own registration of
                // the region hotkey fails and it must tell the user.
                Assert.True(other.Register(HotkeyDef.Parse("Ctrl+Shift+1"), () => { }));
                TrayApp app = NewApp();
                try
                {
                    // The notice is found among the open forms by its text, which names the action
                    // and the chord that could not be registered.
                    Assert.True(Pump(() => Application.OpenForms.Cast<Form>().Any(f => f.Text.Contains("Region: Ctrl+Shift+1")), 2000));
                }
                finally { Exit(app); }
            }
        }

        [Theory]
        [InlineData("Panel")]
        [InlineData("Fan")]
        public void TrayClick_OpensQuickActions_AndATileRunsIt(string style)
        {
            // "bogus" is not a known action id. It is included so the Parse check below shows that
            // unknown ids are dropped.
            TrayApp app = NewApp(s => { s.TrayClick = style; s.QuickActions = "history,region,bogus"; });
            try
            {
                // An id the panel doesn't know is dropped, or its tile would index past the catalogue.
                Assert.Equal(new[] { "history", "region" }, QuickActions.Parse(app.Settings.QuickActions));
                var tray = (NotifyIcon)Get(app, "tray");
                Call(tray, "OnMouseClick", M(0, 0));
                // The click opens a different form type for each style, so the test looks for the
                // type that matches the style.
                Form quick = style == "Fan" ? (Form)Open<FanMenu>() : Open<QuickPanel>();
                Assert.NotNull(quick);
                Assert.True(Pump(() => quick.Visible, 2000));
                // 0x100 is WM_KEYDOWN. The digit 1 picks the first tile, which is history because
                // the parsed list starts with it.
                Post(quick.Handle, 0x100, (int)Keys.D1);   // first tile: history
                Assert.True(Pump(() => Open<HistoryForm>() != null), "the first tile did not open history");
            }
            finally { Exit(app); }
        }

        [Fact]
        public void TrayClick_Region_StartsRegionCapture()
        {
            TrayApp app = NewApp(s => s.TrayClick = "Region");
            try
            {
                bool selecting = false;
                // When the selector starts, the handler records it and closes every modal form on
                // the UI thread so the test is not left waiting on the selector. ToList copies
                // OpenForms first, because closing forms changes that collection while it is being
                // looped over.
                app.Activity += a =>
                {
                    if (a != "selecting") return;
                    selecting = true;
                    app.Invoke(() => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) if (f.Modal) f.Close(); });
                };
                var tray = (NotifyIcon)Get(app, "tray");
                Call(tray, "OnMouseClick", M(0, 0));
                Assert.True(Pump(() => selecting), "no region selector");
            }
            finally { Exit(app); }
        }

        [Fact]
        public void PresentationMode_MutesCaptureEffects()
        {
            // Turning automatic presentation mode off means only the menu clicks change the mode.
            // Turning the flash on means a flash would normally open a form.
            TrayApp app = NewApp(s => { s.PresentationAuto = false; s.CaptureFlash = true; });
            try
            {
                ToolStripItem quiet = Menu(app, "Presentation mode");
                using (var img = new Bitmap(64, 64))
                {
                    quiet.PerformClick();   // on
                    Assert.True(app.Settings.PresentationMode);
                    // The count of open forms is the baseline. The flash played in presentation
                    // mode must add no form, and the one played after switching it off must add
                    // one.
                    int forms = Application.OpenForms.Count;
                    CaptureFx.Play("flash", new Rectangle(10, 10, 64, 64), img);
                    Assert.Equal(forms, Application.OpenForms.Count);
                    quiet.PerformClick();   // off: the flash shows again
                    CaptureFx.Play("flash", new Rectangle(10, 10, 64, 64), img);
                    Assert.True(Application.OpenForms.Count > forms);
                }
            }
            finally { Exit(app); }
        }

        [Fact]
        public void History_ListsSearchesOpensAndRemoves()
        {
            TrayApp app = NewApp();
            try
            {
                // The tick count makes the titles unique, so entries from earlier runs can't match
                // the search.
                string tag = "zebra" + Environment.TickCount;
                using (var a = new Bitmap(40, 30)) app.History.Add(a, null, "Paint", tag + " stripes");
                using (var b = new Bitmap(40, 30)) app.History.Add(b, null, "Paint", tag + " spots");
                app.OpenHistory();
                var form = Open<HistoryForm>();
                var list = All(form).OfType<ListView>().First();
                Assert.Equal(app.History.Items.Count, list.Items.Count);
                // Typing "SPOTS" in upper case still leaves the "spots" entry as the only match,
                // so the search ignores case.
                All(form).OfType<FluentTextBox>().First().Box.Text = tag + " SPOTS";
                Assert.Single(list.Items.Cast<ListViewItem>());
                list.Items[0].Selected = true;
                var open = list.ContextMenuStrip.Items.Cast<ToolStripItem>();
                open.First(i => i.Text == "Open").PerformClick();
                Assert.True(Pump(() => Open<EditorForm>() != null, 3000), "the entry did not open in the editor");
                // Removing the entry must clear it from the filtered list and from the history
                // itself, which the last two checks show.
                open.First(i => i.Text == "Remove from history").PerformClick();
                Assert.Empty(list.Items);
                Assert.DoesNotContain(app.History.Items, e => e.Title == tag + " spots");
            }
            finally { Exit(app); }
        }
    }
}
