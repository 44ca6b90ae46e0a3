/*
 * Settings pages through TrayApp.OpenSettings as the program joins them: each control is changed
 * through its own event path, and the change is checked where the code reads it (region selector,
 * saved file, sound fallback, theme, tray pet, share menu, registry, paywall, help windows).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    /// <summary>
    /// Each test opens one page with Open and changes controls by setting their properties, so
    /// their own change events run. It then checks app.Settings, the disk or the code that reads
    /// them, and calls Exit in finally.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// DoEvents lets the form show and lay out its cards. Single fails if no settings form is
        /// open, or more than one.
        /// </summary>
        static SettingsForm Open(TrayApp app, string page)
        {
            app.OpenSettings(page);
            Application.DoEvents();
            return Application.OpenForms.OfType<SettingsForm>().Single();
        }

        /// <summary>
        /// In returns the first control of type T anywhere inside the card found by title, so a
        /// card holding two such controls yields the first.
        /// </summary>
        static SettingCard Card(Form f, string title) { return All(f).OfType<SettingCard>().First(c => c.Title == title); }
        static T In<T>(Form f, string title) where T : Control { return All(Card(f, title)).OfType<T>().First(); }

        /// <summary>Moves the mouse over a point of a picker and clicks there.</summary>
        static void ClickAt(Control c, Rectangle r)
        {
            // OnClick's EventArgs carry no position, so the pointer is first moved to the centre
            // of r, and the picker takes the point under it.
            Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
            Call(c, "OnClick", EventArgs.Empty);
        }

        [Fact]
        public void Capture_OptionsReachTheSelectorAndTheAnimation()
        {
            TrayApp app = NewApp();
            try
            {
                var form = Open(app, "Capture");
                // Index 4 is the 10-second delay checked below.
                In<FluentComboBox>(form, "Delay timer").SelectedIndex = 4;
                In<ToggleSwitch>(form, "Include mouse pointer").Checked = true;
                In<ToggleSwitch>(form, "Crosshair guides").Checked = false;
                In<FluentSlider>(form, "Screen dimming").Value = 90;
                // The index comes from CaptureFx.Ids, so it follows the list's order rather than a
                // fixed number.
                In<FluentComboBox>(form, "Capture animation").SelectedIndex = Array.IndexOf(CaptureFx.Ids, "confetti");
                Assert.Equal(10, app.Settings.DelaySeconds);
                Assert.True(app.Settings.CaptureCursor);
                Assert.Equal("confetti", CaptureFx.Resolve(app.Settings));
                // Index 0 turns the capture animation off, which clears CaptureFlash.
                In<FluentComboBox>(form, "Capture animation").SelectedIndex = 0;
                Assert.False(app.Settings.CaptureFlash);

                // The region selector dims the frozen screen by the chosen 90 %.
                float frozen = -1, dimmed = -1;
                // The handler reads the pixel at the settings form's centre in both the frozen and
                // the dimmed bitmaps, then cancels the selection.
                Answer<RegionSelector>(sel =>
                {
                    Point p = form.PointToScreen(new Point(form.ClientSize.Width / 2, form.ClientSize.Height / 2));
                    frozen = Get<Bitmap>(sel, "frozen").GetPixel(p.X, p.Y).GetBrightness();
                    dimmed = Get<Bitmap>(sel, "dimmed").GetPixel(p.X, p.Y).GetBrightness();
                    sel.DialogResult = DialogResult.Cancel;
                });
                app.RunAction("region");
                Assert.True(Pump(() => dimmed >= 0), "no selector");
                // At 90 % dimming, the dimmed brightness must fall below a fifth of the frozen
                // one. For example, 0.9 frozen must drop below 0.18.
                Assert.True(frozen > 0.5f && dimmed < frozen * 0.2f, frozen + " → " + dimmed);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void AfterCapture_PatternFormatAndActionShapeTheSavedShot()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run saves into a new
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "vset-" + Guid.NewGuid().ToString("N"));
            TrayApp app = NewApp(s => { s.SaveFolder = dir; s.PlaySound = false; s.CaptureFlash = false; });
            try
            {
                var form = Open(app, "After capture");
                In<FluentComboBox>(form, "After capturing").SelectedIndex = 2;   // Do nothing
                In<ToggleSwitch>(form, "Copy to clipboard").Checked = false;
                In<FluentComboBox>(form, "Format").SelectedIndex = 1;            // JPG
                // {yyyy} expands to the current year, which the expected name below rebuilds.
                In<FluentTextBox>(form, "File name").Box.Text = "Shot_{yyyy}";
                In<FluentSlider>(form, "JPEG quality").Value = 30;
                string name = "Shot_" + DateTime.Now.Year + ".jpg";
                // The File name card previews the name that the pattern and format produce.
                Assert.EndsWith(name, Card(form, "File name").Description);
                Assert.Equal(dir, Card(form, "Folder").Description);
                // A Free user asking for 3× meets the paywall and stays at 1×.
                var paywall = Answer(DialogResult.Cancel);
                In<FluentSlider>(form, "Export size").Value = 3;
                Assert.IsType<PaywallForm>(paywall());
                Assert.Equal(1, app.Settings.ExportScale);

                // Calling HandleResult directly sends a 120×80 bitmap down the after-capture path
                // with no real capture.
                using (var bmp = new Bitmap(120, 80)) Call(app, "HandleResult", bmp, Rectangle.Empty);
                Application.DoEvents();
                // The saved file opens as JPEG, the format chosen above, under the pattern's name.
                using (var img = Image.FromFile(Path.Combine(dir, name))) Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
                // Do nothing opens no preview window.
                Assert.Empty(Application.OpenForms.OfType<PreviewForm>());
            }
            finally { Exit(app); }
        }

        [Fact]
        public void PreviewEffect_ControlsDriveTheSettingsAndTheDemo()
        {
            TrayApp app = NewApp(s => { s.PreviewEffectEnabled = true; s.PreviewEffectColors = "accent"; });
            try
            {
                var form = Open(app, "Preview effect");
                var demo = All(form).OfType<EffectDemo>().Single();
                In<FluentComboBox>(form, "Effect").SelectedIndex = Array.IndexOf(PreviewEffects.Ids, "Pulse");
                In<FluentComboBox>(form, "Speed").SelectedIndex = 2;   // Fast
                var picker = In<SwatchPicker>(form, "Colours");
                // Cell(1,0) is the rectangle of the first gradient swatch.
                ClickAt(picker, (Rectangle)Call(picker, "Cell", 1, 0));   // first gradient
                // The Fast entry at index 2 is stored as speed 3. The demo receives SpeedFactor(3)
                // rather than the raw 3.
                Assert.Equal(new object[] { "Pulse", 3, picker.Value }, new object[] { app.Settings.PreviewEffect, app.Settings.PreviewEffectSpeed, app.Settings.PreviewEffectColors });
                Assert.Equal(new object[] { "Pulse", PreviewEffects.SpeedFactor(3), picker.Value }, new object[] { demo.Effect, demo.Speed, demo.ColorKey });
                In<ToggleSwitch>(form, "Animated preview effect").Checked = false;
                // The one toggle turns off the setting and the demo, and greys out the Effect
                // card.
                Assert.False(app.Settings.PreviewEffectEnabled || demo.On || Card(form, "Effect").Enabled);
                // Turned off with no other call, the next tick still repaints to clear the effect.
                ((ScrollableControl)Get(form, "stack")).ScrollControlIntoView(demo);
                demo.On = true;
                // 500 ms of message pumping lets the demo's timer tick with the effect drawn.
                Pump(() => false, 500);
                int repaints = 0;
                demo.Update();   // no paint left pending to clear it instead
                // The handler is attached only after Update, so any count comes from what follows
                // turning the demo off.
                demo.Invalidated += delegate { repaints++; };
                demo.On = false;
                // Within a second, something must invalidate the demo to clear the effect.
                Assert.True(Pump(() => repaints > 0, 1000));
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Recording_FormatAndTheFreeFrameRateCap()
        {
            TrayApp app = NewApp(s => { s.RecordFormat = "MP4"; s.RecordFps = 30; });
            try
            {
                var form = Open(app, "Recording");
                // Index 1 is GIF, checked below.
                In<FluentComboBox>(form, "Format").SelectedIndex = 1;
                In<ToggleSwitch>(form, "3-second countdown").Checked = false;
                Assert.Equal("GIF", app.Settings.RecordFormat);
                Assert.False(app.Settings.RecordCountdown);
                // 60 fps is Pro: the paywall shows and the page comes back at 30.
                var paywall = Answer(DialogResult.Cancel);
                // Index 4 is 60 fps. Declining the paywall leaves the stored 30.
                In<FluentComboBox>(form, "Frame rate").SelectedIndex = 4;
                Assert.IsType<PaywallForm>(paywall());
                Assert.Equal(30, app.Settings.RecordFps);
                var fps = In<FluentComboBox>(form, "Frame rate");
                // The combo itself is set back to the 30 fps entry, not just the setting.
                Assert.Equal("30 fps", fps.Items[fps.SelectedIndex]);
                // Index 1 is a free rate and stores 15 with no paywall.
                fps.SelectedIndex = 1;
                Assert.Equal(15, app.Settings.RecordFps);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Sound_PickedPresetIsTheCaptureSoundThroughTheFallback()
        {
            TrayApp app = NewApp(s => { s.PresentationAuto = false; s.SoundFile = ""; });
            // fallbackPlayer is a private static field of Sound, read by reflection.
            FieldInfo player = typeof(Sound).GetField("fallbackPlayer", Any);
            // played returns the player's file and clears the field. Each call therefore sees only
            // a sound started since the previous call, or null if none was.
            Func<string> played = () => { var p = (SoundPlayer)player.GetValue(null); player.SetValue(null, null); return p == null ? null : p.SoundLocation; };
            try
            {
                var form = Open(app, "Sound");
                // With SoundFile empty, the Camera shutter card is the one checked.
                Assert.True(Card(form, "Camera shutter").Checked);
                In<FluentSlider>(form, "Volume").Value = 40;
                Call(Card(form, "Soft click"), "OnClick", EventArgs.Empty);
                Assert.Equal("builtin:soft", app.Settings.SoundFile);
                Assert.True(Card(form, "Soft click").Checked && !Card(form, "Camera shutter").Checked);
                // Picking a card plays its sound at once.
                Assert.Equal(SoundLibrary.BuiltinPath("soft"), played());
                // The capture sound follows at the new volume.
                Sound.Play(app.Settings);
                Assert.Equal(SoundLibrary.BuiltinPath("soft"), played());
                // The volume slider's value is stored as given, 40.
                Assert.Equal(40, app.Settings.SoundVolume);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Appearance_ThemeAccentAndSkinsRestyleTheApp()
        {
            TrayApp app = NewApp(s => { s.Skin = "Default"; s.ThemeMode = "Light"; s.AccentColor = "System"; s.UiCorners = ""; });
            try
            {
                var form = Open(app, "Appearance");
                var content = Get<Panel>(form, "content");
                // Index 2 is Dark. The content panel takes the new background at once.
                In<FluentComboBox>(form, "App theme").SelectedIndex = 2;   // Dark
                Assert.True(Theme.IsDark);
                Assert.Equal(Theme.Bg, content.BackColor);
                var accents = In<SwatchPicker>(form, "Accent colour");
                // Cell(0,3) picks a fixed accent swatch. The stored value is its hex, and
                // Theme.Accent converts back to the same text.
                ClickAt(accents, (Rectangle)Call(accents, "Cell", 0, 3));
                Assert.StartsWith("#", app.Settings.AccentColor);
                Assert.Equal(app.Settings.AccentColor, Theme.ToHex(Theme.Accent));

                // A Pro skin or look meets the paywall; a free skin restyles everything.
                Func<string, Rectangle> tile = id => (Rectangle)Call(In<SkinPicker>(form, "Theme"), "Tile", Array.FindIndex(Skins.All, k => k.Id == id));
                var paywall = Answer(DialogResult.Cancel);
                ClickAt(In<SkinPicker>(form, "Theme"), tile("Kawaii"));
                Assert.IsType<PaywallForm>(paywall());
                paywall = Answer(DialogResult.Cancel);
                In<FluentComboBox>(form, "Corners").SelectedIndex = 1;
                Assert.IsType<PaywallForm>(paywall());
                // Both paywalls were declined, so neither the skin nor the corners changed.
                Assert.Equal("Default", app.Settings.Skin);
                Assert.Equal("", app.Settings.UiCorners);
                ClickAt(In<SkinPicker>(form, "Theme"), tile("Matcha"));
                // The free Matcha skin also sets the preview effect and the capture sound.
                Assert.Equal(new[] { "Matcha", "Shine", "builtin:soft" }, new[] { app.Settings.Skin, app.Settings.PreviewEffect, app.Settings.SoundFile });
                Assert.Equal("#5E9C4C", Theme.ToHex(Theme.Accent));
                // Matcha switches the theme back to light, and the panel follows Theme.Bg again.
                Assert.False(Theme.IsDark);
                Assert.Equal(Theme.Bg, content.BackColor);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Fun_PetToggleNameAndReactionsReachTrayAndToasts()
        {
            // No achievement or level toasts, which the pet's progress so far would decide.
            TrayApp app = NewApp(s => { s.TrayPet = false; s.PresentationAuto = false; s.AchievementToasts = false; });
            var tray = Get<NotifyIcon>(app, "tray");
            // Each toast is an open NoticeForm, so counting them before and after Fun.Capture
            // shows whether one appeared.
            Func<int> toasts = () => Application.OpenForms.OfType<NoticeForm>().Count();
            try
            {
                var form = Open(app, "Fun");
                In<ToggleSwitch>(form, "Pet in the tray").Checked = true;
                // The spaces around the name are trimmed. The saved fun.json holds exactly "Bytes"
                // in quotes.
                In<FluentTextBox>(form, "Pet name").Box.Text = " Bytes ";
                Assert.Contains("Bytes", tray.Text);
                Assert.Contains("\"Bytes\"", File.ReadAllText(Path.Combine(AppSettings.Dir, "fun.json")));
                In<ToggleSwitch>(form, "Pet in the tray").Checked = false;
                // Turning the pet off removes its name from the tray tooltip.
                Assert.DoesNotContain("Bytes", tray.Text);

                In<ToggleSwitch>(form, "Reactions in the preview").Checked = false;
                int before = toasts();
                Fun.Capture();
                // With reactions off, a capture adds no toast.
                Assert.Equal(before, toasts());
                In<ToggleSwitch>(form, "Reactions in the preview").Checked = true;
                Fun.Capture();
                Assert.True(toasts() > before);

                In<FluentButton>(form, "Skins").PerformClick();
                // The Skins button switches the same settings window to its Appearance page.
                Assert.Equal("Appearance", Get<FluentLabel>(form, "pageTitle").Text);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void Integrations_TogglesFieldsAndTokensShapeTheShareMenu()
        {
            string box = Path.Combine(Path.GetTempPath(), "vbox-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(box);
            // VALRORIA_CLOUD_TEST points the Box cloud folder at a fresh temporary directory.
            // finally clears it and refreshes CloudFolders.
            Environment.SetEnvironmentVariable("VALRORIA_CLOUD_TEST", "box=" + box);
            TrayApp app = NewApp(s => { s.ShareTargets = "figma"; s.GitHubRepo = ""; s.GitHubToken = ""; });
            // Each call builds the Share menu from scratch into a throwaway strip and returns the
            // item texts, so it reflects the settings at that moment.
            Func<string[]> menu = () =>
            {
                using (var m = new ContextMenuStrip())
                {
                    Sharing.BuildMenu(m.Items, app, () => null, null);
                    return m.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
                }
            };
            try
            {
                var form = Open(app, "Integrations");
                In<ToggleSwitch>(form, "Figma").Checked = false;
                In<ToggleSwitch>(form, "Show in the Share menu").Checked = true;   // GitHub upload
                // The repository is stored trimmed.
                In<FluentTextBox>(form, "Repository").Box.Text = " me/shots ";
                In<FluentTextBox>(form, "Access token").Box.Text = "tok123";
                Assert.Equal("me/shots", app.Settings.GitHubRepo);
                Assert.DoesNotContain("tok123", app.Settings.GitHubToken);
                // The token is stored in protected form, never as typed, and Unprotect gives back
                // the original.
                Assert.Equal("tok123", Secrets.Unprotect(app.Settings.GitHubToken));
                In<ToggleSwitch>(form, "Box").Checked = true;
                string[] items = menu();
                Assert.DoesNotContain("Figma", items);
                Assert.Contains(Sharing.UploadTargets[0].Name, items);
                // The Box entry appears once its toggle is on and the test folder exists.
                Assert.Contains(items, i => i.Contains("Box"));
            }
            finally { Environment.SetEnvironmentVariable("VALRORIA_CLOUD_TEST", null); CloudFolders.Refresh(); Exit(app); }
        }

        [Fact]
        public void General_StartupTrayClickQuickActionsHistoryAndReset()
        {
            TrayApp app = NewApp(s => { s.TrayClick = "Fan"; s.QuickActions = "region,window,text"; s.ImageFormat = "JPG"; s.ThemeMode = "Dark"; });
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // startup returns null when either the Run key or the program's value is missing.
            Func<object> startup = () => { using (var k = Registry.CurrentUser.OpenSubKey(run)) return k == null ? null : k.GetValue("Valroria"); };
            try
            {
                var form = Open(app, "General");
                In<ToggleSwitch>(form, "Start with Windows").Checked = true;
                // The Run value is the executable path in double quotes.
                Assert.Equal("\"" + Application.ExecutablePath + "\"", startup());
                In<ToggleSwitch>(form, "Start with Windows").Checked = false;
                Assert.Null(startup());
                In<FluentComboBox>(form, "Left-click the tray icon").SelectedIndex = 1;
                In<FluentComboBox>(form, "Quick action 2").SelectedIndex = 0;   // (empty)
                In<FluentComboBox>(form, "History size").SelectedIndex = 0;
                // Tray click index 1 stores "Panel". Emptying quick action 2 drops "window" from
                // the list. History size index 0 is 50.
                Assert.Equal(new object[] { "Panel", "region,text", 50 }, new object[] { app.Settings.TrayClick, app.Settings.QuickActions, app.Settings.HistoryMax });

                using (var b = new Bitmap(20, 20)) app.History.Add(b, null, "Paint", "x");
                // The Yes answer confirms the clear dialog that the Clear button raises.
                Answer(DialogResult.Yes);
                All(Card(form, "Browse history")).OfType<FluentButton>().Single(b => b.Text == "Clear").PerformClick();
                Assert.Empty(app.History.Items);
                // The card's description updates to the new count.
                Assert.Equal("0 items", Card(form, "Browse history").Description);

                // Nothing is expected to answer on loopback port 1, so the update check should
                // fail and say so on its card.
                app.Settings.UpdateFeed = "http://127.0.0.1:1/update.json";
                In<FluentButton>(form, "Check now").PerformClick();
                Assert.True(Pump(() => Card(form, "Check now").Description.StartsWith("Couldn't check for updates")), Card(form, "Check now").Description);

                Assert.True(Theme.IsDark);
                Answer(DialogResult.Yes);
                In<FluentButton>(form, "Reset settings").PerformClick();
                // Reset brings back the defaults: PNG, Fan, and the System theme.
                Assert.Equal(new object[] { "PNG", "Fan", "System" }, new object[] { app.Settings.ImageFormat, app.Settings.TrayClick, app.Settings.ThemeMode });
                // On the System theme the app is not dark here.
                Assert.False(Theme.IsDark);
                In<FluentComboBox>(form, "Left-click the tray icon").SelectedIndex = 1;
                // Closing the form saves the settings. The change made after the reset survives on
                // disk with the reset values.
                form.Close();
                var saved = AppSettings.Load();
                Assert.Equal(new object[] { "PNG", "Panel" }, new object[] { saved.ImageFormat, saved.TrayClick });
            }
            finally { Exit(app); }
        }

        [Fact]
        public void FirstSession_ChoicesSurviveTheSecondStart()
        {
            // With no settings.ini, the new TrayApp starts as a first session; it is built
            // directly rather than through NewApp's settings.
            Clean();
            File.Delete(Path.Combine(AppSettings.Dir, "settings.ini"));
            var app = new TrayApp();
            try
            {
                var form = Open(app, "General");
                In<FluentComboBox>(form, "Left-click the tray icon").SelectedIndex = 1;
                form.ShowPage("Fun");
                In<ToggleSwitch>(form, "Pet in the tray").Checked = true;
                // Exit saves the choices, which the next Load reads like a second start.
                Menu(app, "Exit").PerformClick();
                var next = AppSettings.Load();
                // The saved file records UiVersion 4 together with both choices.
                Assert.Equal(new object[] { 4, "Panel", true }, new object[] { next.UiVersion, next.TrayClick, next.TrayPet });
            }
            finally { Exit(app); }
        }

        [Fact]
        public void PlanAndHelp_ButtonsReachPaywallPricingFeedbackShortcutsAndTour()
        {
            TrayApp app = NewApp();
            try
            {
                var form = Open(app, "Plan");
                var paywall = Answer(DialogResult.Cancel);
                In<FluentButton>(form, "Have a license key?").PerformClick();
                Assert.IsType<PaywallForm>(paywall());
                // The pricing page reaches the browser through xdg-open.
                string log = Record("xdg-open");
                In<FluentButton>(form, "Compare plans").PerformClick();
                // The test waits until the logged argument, trimmed, is exactly Plan.PricingUrl.
                Assert.True(Pump(() => File.Exists(log) && File.ReadAllText(log).Trim() == Plan.PricingUrl), "pricing never reached xdg-open");

                form.ShowPage("Help");
                In<FluentButton>(form, "System info").PerformClick();
                // System info copies the same text that Help.SystemInfo returns.
                Assert.Equal(Help.SystemInfo(), Clipboard.GetText());
                In<FluentButton>(form, "Suggest a feature").PerformClick();
                var feedback = Application.OpenForms.OfType<FeedbackForm>().Single();
                // Suggest a feature opens the feedback form on its second tab, index 1.
                Assert.Equal(1, Get<SegmentedControl>(feedback, "switcher").SelectedIndex);
                In<FluentButton>(form, "Keyboard shortcuts").PerformClick();
                // The shortcuts page shows 10 hotkey boxes.
                Assert.Equal(10, All(form).OfType<HotkeyBox>().Count());
                form.ShowPage("Help");
                In<FluentButton>(form, "Take the tour").PerformClick();
                // Taking the tour disposes the settings window and then shows a visible tour card.
                Assert.True(form.IsDisposed);
                Assert.True(Pump(() => Application.OpenForms.OfType<TourCard>().Any(t => t.Visible)), "no tour");
            }
            finally { Exit(app); }
        }
    }
}
