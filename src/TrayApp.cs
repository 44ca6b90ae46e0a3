/*
 * Runs the tray application: it builds the tray icon and menu, registers global hotkeys, and
 * routes each request into one capture pipeline. StartCapture waits out a pause or countdown, then
 * Execute grabs pixels for the chosen mode. The result goes to HandleResult, which copies it,
 * saves it, adds it to history and then opens the editor, a preview or a balloon. A shared busy
 * flag and the recorder field keep a second capture or recording from starting while one is
 * running. The fields capApp and capTitle carry the source window's name into history entries and
 * the {app}/{title} filename tokens. All work is marshalled onto the UI thread through the hidden
 * invoker control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valroria
{
    /// <summary>The tray application: menu, hotkeys and the capture → edit → save flow.</summary>
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Loaded once in the constructor and shared with every form opened from here; in-memory
        /// edits persist only when something calls Save, and ExitApp always does.
        /// </summary>
        public AppSettings Settings;
        public readonly Icon AppIcon;
        public readonly HistoryStore History;

        /// <summary>
        /// A hidden control that is never shown. Its window handle is forced in the constructor so
        /// BeginInvoke can queue work from hotkey, recorder and system callbacks onto the UI
        /// thread.
        /// </summary>
        private readonly Control invoker = new Control();
        /// <summary>
        /// Owns every global hotkey registration. RegisterHotkeys rebuilds it from settings and
        /// ExitApp disposes it.
        /// </summary>
        private readonly HotkeyManager hotkeys = new HotkeyManager();
        private readonly NotifyIcon tray;
        /// <summary>
        /// Open capture previews, so a new capture can close them before reading the screen. Each
        /// form removes itself on FormClosed.
        /// </summary>
        private readonly List<PreviewForm> previews = new List<PreviewForm>();
        /// <summary>
        /// Open pinned-image windows. The menu reads the count for its label and uses the list for
        /// "close all" and "make all clickable".
        /// </summary>
        private readonly List<PinForm> pins = new List<PinForm>();
        public event System.Action<string> Activity;  // "captured" | "selecting" | "selected" | "text" | "panel"
        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        private void Notify(string what) { var a = Activity; if (a != null) a(what); }
        private SettingsForm settingsForm;
        private HistoryForm historyForm;
        // set only while recording
        private Recorder recorder;
        /// <summary>
        /// The recording toolbar and on-screen frame exist only between BeginRecording and
        /// RecordingDone, which closes and clears both.
        /// </summary>
        private RecordBar recordBar;
        private RecordFrame recordFrame;
        /// <summary>
        /// True while a capture is being set up, so a second hotkey or menu click is ignored. Every
        /// exit path of StartCapture, Execute and ToggleRecording must reset it, or all captures
        /// stay blocked.
        /// </summary>
        private bool busy;

        /// <summary>
        /// The most recent capture, reused by "edit last", "share last", balloon clicks and the
        /// tour. It is set by SetLast and stays in memory until the next capture replaces it.
        /// </summary>
        private Bitmap lastImage;
        private string lastPath;
        private string lastHistoryId;
        /// <summary>
        /// The owning app and window title of the current capture. They name files through
        /// {app}/{title} and label history entries. They start empty so FileNameBase falls back to
        /// "Screen" and "Untitled".
        /// </summary>
        private string capApp = "", capTitle = "";

        /// <summary>
        /// Sizes offered in the "Fixed-size region" submenu. Each one is passed to the region
        /// selector as fixedSize.
        /// </summary>
        public static readonly Size[] FixedSizes = new[]
        {
            new Size(640, 480), new Size(800, 600), new Size(1024, 768), new Size(1280, 720),
            new Size(1366, 768), new Size(1920, 1080), new Size(1080, 1080)
        };

        /// <summary>
        /// Index-matched with BounceSquash: entry i of both is passed to Fun.PetBitmap to render
        /// bounce frame i+1. Both tables must keep the same length, because UpdatePet and BouncePet
        /// index them together.
        /// </summary>
        static readonly float[] BounceLift = { 0, .55f, .9f, 1.0f, .8f, .4f, 0, 0, .3f, .45f, .3f, 0 };
        static readonly float[] BounceSquash = { .6f, -.2f, -.35f, -.3f, -.2f, 0, .7f, .3f, -.1f, -.15f, 0, .2f };

        public void ShowWelcome(bool whatsNew) { WelcomeForm.Open(this, whatsNew); }

        private ContextMenuStrip menu;
        private ToolStripMenuItem miRegion, miWindow, miMonitor, miAll, miDelayed, miLast, miText, miRepeat, miScroll;
        private ToolStripMenuItem miRecord, miHistory, miPins, miShare, miUpdate;
        private ToolStripSeparator sepUpdate;

        // Emoji pet in the tray: one still frame plus the bounce frames, rendered once per emoji.
        private Icon[] petFrames;
        /// <summary>
        /// Raw HICONs from GetHicon. Icon.FromHandle does not take ownership of them, so they are
        /// kept here and released with DestroyIcon in FreePetFrames.
        /// </summary>
        private IntPtr[] petHandles;
        /// <summary>
        /// The emoji the current frames were drawn for. Null means there are no frames, which is
        /// also what UpdatePet checks before restoring the app icon.
        /// </summary>
        private string petFramesFor;
        private Timer petTimer;
        /// <summary>
        /// Tick counter for the bounce animation, reset to 0 by each BouncePet call.
        /// </summary>
        private int petFrame;

        /// <summary>
        /// Startup order matters. Settings load first because theme, export scale, history and
        /// hotkeys all read them, and the invoker handle must exist before anything calls
        /// BeginInvoke on it.
        /// </summary>
        public TrayApp()
        {
            // Export scale only takes effect on the Pro plan; otherwise it is pinned to 1 here and
            // again whenever Plan.Changed fires.
            Settings = AppSettings.Load();
            ImageUtil.ExportScale = Plan.IsPro ? Settings.ExportScale : 1;
            Presentation.Settings = Settings;
            // Reading Handle forces the hidden control's window to be created. Without it,
            // BeginInvoke throws because the control has no handle yet.
            var _ = invoker.Handle;  // ensure handle for BeginInvoke
            ToolStripManager.Renderer = Menus.Renderer;
            Skins.ApplyTheme(Settings);
            // Gets the invoker so the background check can report back on the UI thread.
            License.CheckInBackground(invoker);
            Plan.Changed += () => { ImageUtil.ExportScale = Plan.IsPro ? Settings.ExportScale : 1; Skins.ApplyTheme(Settings); };

            // The large icon is at least 32 px, even when the system icon size is smaller.
            AppIcon = Icons.MakeAppIcon(Math.Max(32, SystemInformation.IconSize.Width));
            History = new HistoryStore(Settings);

            // The tray icon starts as the small app icon; UpdatePet may replace it with pet frames
            // a few lines later.
            tray = new NotifyIcon
            {
                Icon = Icons.MakeAppIcon(SystemInformation.SmallIconSize.Width),
                Text = "Valroria — screenshot tool",
                Visible = true,
                ContextMenuStrip = BuildMenu()
            };
            // A left click either starts a region capture at once or opens the quick panel,
            // depending on the TrayClick setting. Other buttons fall through to the context menu.
            tray.MouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                if (Settings.TrayClick == "Region") StartCapture(CaptureMode.Region, false, 250, Size.Empty);
                else ShowQuickPanel();
            };
            // The balloon shown after a capture says "Click to edit", so clicking it opens the
            // last image, path and history entry in the editor. With no capture yet, it does
            // nothing.
            tray.BalloonTipClicked += (s, e) =>
            {
                if (lastImage != null) OpenEditor(lastImage, lastPath, lastHistoryId);
            };

            // Pause hotkeys while the Hotkeys page is recording — otherwise a bound combo fires a
            // capture instead of landing in the box it was meant for.
            HotkeyBox.RecordingChanged += recording => { if (recording) hotkeys.UnregisterAll(); else RegisterHotkeys(false); };

            // Fun raises Changed when pet settings or progress change; UpdatePet then redraws the
            // icon and tooltip.
            Fun.App = this;
            Fun.Changed += UpdatePet;
            UpdatePet();

            // The palette reads SystemColors live, so Windows flipping dark/light while we're
            // running needs a re-apply — otherwise widgets stay the colours they were claimed in.
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

            // True whenever the stored version string differs from the one written below, so both
            // a fresh install and an upgrade get a welcome.
            bool shouldWelcome = Settings.LastVersion != Updater.Current;
            // The "is running" balloon is announced only when no welcome screen follows, so the
            // two don't appear together.
            RegisterHotkeys(!shouldWelcome);
            Updater.Start(this);
            // Newly detected cloud folders are switched on in settings and saved right away. A
            // failed save is ignored, and the change still applies for this session.
            if (CloudFolders.EnableNewlyFound(Settings)) { try { Settings.Save(); } catch { } }

            // The version is written and saved before the welcome shows, so it appears once per
            // version even if the app quits during it.
            if (shouldWelcome)
            {
                // An existing settings file means an upgrade, which gets "what's new". A fresh
                // install gets the guided tour instead.
                bool whatsNew = Settings.Existed;
                Settings.LastVersion = Updater.Current;
                try { Settings.Save(); } catch { }
                // Deferred by 600 ms through a UI-thread timer, so the constructor returns and the
                // message loop starts before a window opens.
                Later(600, () =>
                {
                    if (whatsNew) ShowWelcome(true);
                    else Tour.Start(this);
                });
            }
        }

        /// <summary>
        /// The early return for the skin check relies on &amp;&amp; binding tighter than ||. It
        /// skips a non-default skin, and it skips the default skin when neither ThemeMode nor
        /// AccentColor is "System". So one "System" setting is enough to follow the OS.
        /// </summary>
        void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // This fires for far more than theme — mouse, desktop, power — so only a
            // colour or metrics change is worth a re-apply.
            if (e.Category != UserPreferenceCategory.General
                && e.Category != UserPreferenceCategory.Color
                && e.Category != UserPreferenceCategory.VisualStyle) return;

            // Only the default skin follows the OS, and only when theme or accent is set to follow it.
            if (!Skins.IsDefault(Settings) || Settings.ThemeMode != "System" && Settings.AccentColor != "System") return;

            // The re-apply is queued onto the UI thread through the invoker rather than run inside
            // the system event handler.
            invoker.BeginInvoke(new Action(ApplyTheme));
        }

        /// <summary>Redraws every open window against the current theme. Cheap: nothing captures.</summary>
        public void ApplyTheme() { Skins.ApplyTheme(Settings); }

        /// <summary>
        /// Shows the chosen emoji in the tray, or the app icon when the pet is switched off.
        /// Frames are only rebuilt when the emoji changes.
        /// </summary>
        public void UpdatePet()
        {
            // With the pet switched off, the icon and tooltip fall back to the app's own, and the
            // tooltip still reflects a recording in progress.
            if (!Settings.TrayPet)
            {
                // Only when frames exist, so repeated calls with the pet off don't rebuild the app
                // icon each time.
                if (petFramesFor != null)
                {
                    // The tray gets a fresh app icon before FreePetFrames destroys the handles, so
                    // it never holds a destroyed icon.
                    tray.Icon = Icons.MakeAppIcon(SystemInformation.SmallIconSize.Width);
                    FreePetFrames();
                }
                tray.Text = recorder != null ? "Valroria — recording…" : "Valroria — screenshot tool";
                return;
            }

            // Frames are rebuilt only when the emoji differs from the one they were made for.
            // Toggling the pet off then on again rebuilds them, because FreePetFrames nulled
            // petFramesFor.
            var emoji = Fun.PetEmoji;
            if (petFramesFor != emoji)
            {
                FreePetFrames();
                int size = SystemInformation.SmallIconSize.Width;
                // One still frame plus one per BounceLift entry: 12 lift values give 13 frames,
                // index 0 being the still pose.
                petFrames = new Icon[BounceLift.Length + 1];
                petHandles = new IntPtr[petFrames.Length];
                for (int i = 0; i < petFrames.Length; i++)
                {
                    // Frame 0 is drawn with zero lift and squash. Frame i uses table entry i−1.
                    // The bitmap is disposed once its HICON exists, because the icon is built from
                    // the handle, not from the bitmap.
                    using (var bmp = i == 0 ? Fun.PetBitmap(emoji, size, 0f, 0f) : Fun.PetBitmap(emoji, size, BounceLift[i - 1], BounceSquash[i - 1]))
                    {
                        petHandles[i] = bmp.GetHicon();
                        petFrames[i] = System.Drawing.Icon.FromHandle(petHandles[i]);
                    }
                }
                petFramesFor = emoji;
                // A new emoji always starts on the still frame, even if a bounce is in progress;
                // the next tick moves on from there.
                tray.Icon = petFrames[0];
            }
            // While recording, the tooltip keeps its recording text instead of the pet status.
            if (recorder == null)
            {
                // The streak part appears only from a 2-day streak upward.
                var tip = "Valroria — " + Fun.PetName + " · Lv " + Fun.LevelNow + (Fun.Streak > 1 ? " · " + Fun.Streak + "-day streak" : "");
                // NotifyIcon.Text on .NET Framework throws for more than 63 characters, so a long
                // pet name or level text is cut to fit.
                tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            }
        }

        /// <summary>DestroyIcon every frame's handle and forget the frames.</summary>
        private void FreePetFrames()
        {
            // Destroys every handle from GetHicon. The Icon objects in petFrames wrap these
            // handles, so they are dropped along with them.
            if (petHandles != null) foreach (var h in petHandles) Native.DestroyIcon(h);
            petFrames = null;
            petHandles = null;
            petFramesFor = null;
        }

        /// <summary>Run the jump once. With the pet off or no frames it is a no-op.</summary>
        private void BouncePet()
        {
            // Does nothing when the pet is off or frames were never built, for example when a
            // capture finishes with the pet disabled.
            if (!Settings.TrayPet || petFrames == null) return;
            // The timer is created once and reused; later calls only rewind petFrame and restart
            // it.
            if (petTimer == null)
            {
                petTimer = new Timer { Interval = 45 };
                // Runs on the UI thread because it is a Windows Forms timer.
                petTimer.Tick += (s, e) =>
                {
                    petFrame++;
                    // After 24 ticks (twice the 12-entry table, about 1.1 s at 45 ms) the timer
                    // stops and the icon returns to the still frame. It also stops if the frames
                    // were freed mid-bounce.
                    if (petFrames == null || petFrame > BounceLift.Length * 2) { petTimer.Stop(); if (petFrames != null) tray.Icon = petFrames[0]; return; }
                    // Maps ticks 1–24 to frames 1–12 twice. Tick 13 gives 1 + 12 % 12 = 1, so the
                    // bounce plays two full loops.
                    tray.Icon = petFrames[1 + (petFrame - 1) % BounceLift.Length];
                };
            }
            // Rewinding restarts the animation from the first bounce frame when a new capture
            // lands mid-bounce.
            petFrame = 0;
            petTimer.Start();
        }

        // ----------------------------------------------------------------- quick panel

        QuickPanel quickPanel;

        /// <summary>
        /// Clicking the tray again while the panel is open closes it, so a second click works as a
        /// toggle.
        /// </summary>
        public void ShowQuickPanel()
        {
            // The "Fan" style is handed to FanMenu.Toggle, which owns its own open/closed state,
            // so the panel fields below are not touched.
            if (Settings.TrayClick == "Fan")
            {
                FanMenu.Toggle(this, QuickActions.Parse(Settings.QuickActions), HotkeyFor);
                Notify("panel");
                return;
            }
            // A disposed panel counts as closed, so a stale reference can't block a new one from
            // opening.
            if (quickPanel != null && !quickPanel.IsDisposed) { quickPanel.Close(); return; }
            // The panel gets the parsed action list and HotkeyFor, so it can show the bound
            // combination beside each action.
            quickPanel = new QuickPanel(this, QuickActions.Parse(Settings.QuickActions), HotkeyFor);
            // Clearing the field on close makes the next tray click open a new panel instead of
            // closing the old one.
            quickPanel.FormClosed += (s, e) => quickPanel = null;
            quickPanel.Show();
            Notify("panel");
        }

        /// <summary>Hotkey bound to a panel action, for the panel's tooltips.</summary>
        string HotkeyFor(string id)
        {
            // Maps a quick-panel action id to its hotkey setting. Ids with no hotkey, such as
            // "folder" or "editor", map to an empty string.
            string text;
            switch (id)
            {
                case "region": text = Settings.HkRegion; break;
                case "window": text = Settings.HkWindow; break;
                case "monitor": text = Settings.HkMonitor; break;
                case "all": text = Settings.HkAllScreens; break;
                case "delayed": text = Settings.HkDelayed; break;
                case "text": text = Settings.HkText; break;
                case "scroll": text = Settings.HkScroll; break;
                case "record": text = Settings.HkRecord; break;
                case "repeat": text = Settings.HkRepeat; break;
                case "history": text = Settings.HkHistory; break;
                default: text = ""; break;
            }
            // The raw setting is parsed so the tooltip shows the same formatted combination as the
            // menu. An empty parse yields "" and no tooltip text.
            var def = HotkeyDef.Parse(text);
            return def.IsEmpty ? "" : def.ToString();
        }

        /// <summary>Runs a quick-panel action by id after a short pause.</summary>
        public void RunActionLater(string id) { Later(180, () => RunAction(id)); }

        /// <summary>
        /// Panel actions pass a 10 ms settle time, while the tray menu uses 250 and hotkeys 30.
        /// Unknown ids are ignored.
        /// </summary>
        public void RunAction(string id)
        {
            switch (id)
            {
                case "region": StartCapture(CaptureMode.Region, false, 10, Size.Empty); break;
                case "window": StartCapture(CaptureMode.Window, false, 10, Size.Empty); break;
                case "monitor": StartCapture(CaptureMode.Monitor, false, 10, Size.Empty); break;
                case "all": StartCapture(CaptureMode.AllScreens, false, 10, Size.Empty); break;
                // "delayed" is a region capture with the countdown from Settings.DelaySeconds.
                case "delayed": StartCapture(CaptureMode.Region, true, 10, Size.Empty); break;
                case "text": StartCapture(CaptureMode.Text, false, 10, Size.Empty); break;
                case "scroll": StartCapture(CaptureMode.Scroll, false, 10, Size.Empty); break;
                case "record": ToggleRecording(); break;
                case "repeat": StartCapture(CaptureMode.Repeat, false, 10, Size.Empty); break;
                case "history": OpenHistory(); break;
                // With nothing captured yet this session, "edit last" opens history instead.
                case "editlast":
                    if (lastImage != null) OpenEditor(lastImage, lastPath, lastHistoryId);
                    else OpenHistory();
                    break;
                case "folder": OpenFolder(null); break;
                case "editor": OpenBlankEditor(); break;
                default: break;
            }
        }

        /// <summary>Shows the tray menu at a screen point.</summary>
        public void ShowTrayMenu(Point screen)
        {
            // The menu is shown after a 60 ms UI-thread delay and then made the foreground window,
            // so it closes normally when the user clicks elsewhere.
            Later(60, () => { menu.Show(screen); Native.SetForegroundWindow(menu.Handle); });
        }

        /// <summary>Runs an action on the UI thread.</summary>
        public void Invoke(Action a) { invoker.BeginInvoke(a); }

        /// <summary>
        /// Queued rather than run directly, so it is safe to call from any thread or from inside a
        /// form's own event handler.
        /// </summary>
        public void RequestExit() { invoker.BeginInvoke(new Action(ExitApp)); }

        /// <summary>
        /// Read-only access to the last capture for other forms; SetLast is the only setter.
        /// </summary>
        public Bitmap LastImage { get { return lastImage; } }

        // ----------------------------------------------------------------- menu

        private ContextMenuStrip BuildMenu()
        {
            // Every entry is built once here. The Opening handler near the end of this method
            // updates texts, states and visibility each time the menu opens.
            menu = Menus.Create(true);

            // Pinned to the top the moment an update is found; hidden otherwise.
            miUpdate = Menus.Item(menu.Items, "Update available", "\uE896", () => { if (Updater.Available != null) UpdateForm.ShowFor(this, Updater.Available); });
            // The update item and its separator are hidden together in Opening unless
            // Updater.Available is set.
            sepUpdate = new ToolStripSeparator();
            menu.Items.Add(sepUpdate);
            Menus.Item(menu.Items, "Open editor", "\uE70F", OpenBlankEditor);
            menu.Items.Add(new ToolStripSeparator());

            miRegion = Menus.Item(menu.Items, "Capture region", "\uE8B3", () => StartCapture(CaptureMode.Region, false, 250, Size.Empty));
            miWindow = Menus.Item(menu.Items, "Capture active window", "\uE8A7", () => StartCapture(CaptureMode.Window, false, 350, Size.Empty));
            miMonitor = Menus.Item(menu.Items, "Capture current monitor", "\uE7F4", () => StartCapture(CaptureMode.Monitor, false, 250, Size.Empty));
            miAll = Menus.Item(menu.Items, "Capture all screens", "\uE740", () => StartCapture(CaptureMode.AllScreens, false, 250, Size.Empty));

            // Null action: this item only hosts the submenu of sizes.
            var miFixed = Menus.Item(menu.Items, "Fixed-size region", "\uE9A6", null);
            Menus.StyleSubmenu(miFixed);
            // Each size becomes an item whose click starts a region capture with that fixed size,
            // captured in its own closure.
            foreach (var sz in FixedSizes)
            {
                var size = sz;
                // Padding goes through Dpi.S so the items scale with the display.
                var it = new ToolStripMenuItem(sz.Width + " × " + sz.Height) { Padding = new Padding(Dpi.S(4), Dpi.S(5), Dpi.S(4), Dpi.S(5)) };
                it.Click += (s, e) => StartCapture(CaptureMode.Region, false, 250, size);
                miFixed.DropDownItems.Add(it);
            }

            // Enabled only when a previous region has been stored; see Opening.
            miRepeat = Menus.Item(menu.Items, "Repeat last region", "\uE72C", () => StartCapture(CaptureMode.Repeat, false, 250, Size.Empty));

            // The label gains the current delay length in seconds each time the menu opens.
            miDelayed = Menus.Item(menu.Items, "Delayed capture", "\uE916", null);
            Menus.StyleSubmenu(miDelayed);
            Menus.Item(miDelayed.DropDownItems, "Region", "\uE8B3", () => StartCapture(CaptureMode.Region, true, 250, Size.Empty));
            Menus.Item(miDelayed.DropDownItems, "Active window", "\uE8A7", () => StartCapture(CaptureMode.Window, true, 250, Size.Empty));
            Menus.Item(miDelayed.DropDownItems, "Current monitor", "\uE7F4", () => StartCapture(CaptureMode.Monitor, true, 250, Size.Empty));
            Menus.Item(miDelayed.DropDownItems, "All screens", "\uE740", () => StartCapture(CaptureMode.AllScreens, true, 250, Size.Empty));

            menu.Items.Add(new ToolStripSeparator());
            miText = Menus.Item(menu.Items, "Capture text (OCR)", "\uE8D2", () => StartCapture(CaptureMode.Text, false, 250, Size.Empty));
            miScroll = Menus.Item(menu.Items, "Scrolling capture", "\uE70D", () => StartCapture(CaptureMode.Scroll, false, 250, Size.Empty));
            miRecord = Menus.Item(menu.Items, "Record screen", "\uE714", () => ToggleRecording());
            menu.Items.Add(new ToolStripSeparator());

            miHistory = Menus.Item(menu.Items, "History", "\uE823", OpenHistory);
            // Null action: the entries are built on demand by the DropDownOpening handler below.
            miShare = Menus.Item(menu.Items, "Share last screenshot", "\uE72D", null);
            Menus.StyleSubmenu(miShare);
            miShare.DropDownItems.Add(new ToolStripMenuItem("…"));   // placeholder

            // Built on open.
            miShare.DropDownOpening += (s, e) =>
            {
                // Rebuilt on every open, so the share targets always act on the current lastImage.
                // The lambda reads the field when a target is used, not when the menu is built.
                foreach (var old in miShare.DropDownItems.OfType<ToolStripItem>().ToArray()) old.Dispose();
                miShare.DropDownItems.Clear();
                Sharing.BuildMenu(miShare.DropDownItems, this, () => lastImage, null);
                Menus.RefreshGlyphs(miShare.DropDownItems);
            };

            // Disabled in Opening when there is no last image; the null check also covers clicks
            // that slip through.
            miLast = Menus.Item(menu.Items, "Edit last screenshot", "\uE70F", () => { if (lastImage != null) OpenEditor(lastImage, lastPath, lastHistoryId); });
            Menus.Item(menu.Items, "Open screenshots folder", "\uE838", () => OpenFolder(null));

            // The placeholder child gives the item a submenu until the first open replaces it.
            var quick = Menus.Item(menu.Items, "Quick folders", "\uE8B7", null);
            Menus.StyleSubmenu(quick);
            quick.DropDownItems.Add(new ToolStripMenuItem("…"));
            quick.DropDownOpening += (s, e) =>
            {
                // Folders come from QuickFolders.List each time. Each item's tooltip is the full
                // folder path, and a click opens that folder.
                quick.DropDownItems.Clear();   // built on open, so newly-shared folders show up
                foreach (var folder in QuickFolders.List(Settings))
                {
                    var f = folder;
                    quick.DropDownItems.Add(new ToolStripMenuItem(QuickFolders.Name(f), QuickFolders.Icon(f, Dpi.S(16)), (a, b) => QuickFolders.Open(f)) { ToolTipText = f });
                }
                // The separator is added only after real folders. Then Count is 0 exactly when
                // there are none, which selects the "Set up…" label, and otherwise "Manage…".
                if (quick.DropDownItems.Count > 0) quick.DropDownItems.Add(new ToolStripSeparator());
                // Both labels open the "After capture" settings page.
                Menus.Item(quick.DropDownItems, quick.DropDownItems.Count == 0 ? "Set up quick folders…" : "Manage quick folders…", "", () => OpenSettings("After capture"));
                Menus.RefreshGlyphs(quick.DropDownItems);
            };

            // Disabled in Opening when no pins are open; its label shows the pin count.
            miPins = Menus.Item(menu.Items, "Pinned images", "\uE718", null);
            Menus.StyleSubmenu(miPins);
            // Iterates over a snapshot (ToList), because closing or changing a pin can remove it
            // from the list through its FormClosed handler.
            Menus.Item(miPins.DropDownItems, "Make all clickable again", "\uE8A7", () => { foreach (var pin in pins.ToList()) if (pin.ClickThrough) pin.SetClickThrough(false); });
            // Same snapshot reason: each Close removes the pin from pins while the loop runs.
            Menus.Item(miPins.DropDownItems, "Close all", "\uE711", () => { foreach (var pin in pins.ToList()) pin.Close(); });

            menu.Items.Add(new ToolStripSeparator());
            Menus.Item(menu.Items, "Achievements & pet", "\uE76E", AchievementsForm.Open);
            // Toggles the manual presentation flag and saves at once. A failed save is ignored,
            // and the toggle still applies until exit.
            var miQuiet = Menus.Item(menu.Items, "Presentation mode", "\uE74F", () => { Settings.PresentationMode = !Settings.PresentationMode; try { Settings.Save(); } catch { } });
            // hidden once they've paid
            var miPro = Menus.Item(menu.Items, "Get Valroria Pro…", "\uE734", () => PaywallForm.Open("upgrade"));
            // Opens the settings window with no specific page, or brings it forward if already
            // open.
            Menus.Item(menu.Items, "Settings", "\uE713", () => OpenSettings());
            var help = Menus.Item(menu.Items, "Help & feedback", "\uE897", null);
            Menus.StyleSubmenu(help);
            Menus.Item(help.DropDownItems, "Help center", "\uE774", Help.OpenHelpCenter);
            Menus.Item(help.DropDownItems, "Keyboard shortcuts", "\uE765", () => OpenSettings("Hotkeys"));
            Menus.Item(help.DropDownItems, "Take the tour", "\uE768", () => Tour.Start(this));
            Menus.Item(help.DropDownItems, "Getting started", "\uE7BE", () => ShowWelcome(false));
            Menus.Item(help.DropDownItems, "What's new", "\uE789", () => ShowWelcome(true));
            help.DropDownItems.Add(new ToolStripSeparator());
            Menus.Item(help.DropDownItems, "Report a bug…", "\uEBE8", () => FeedbackForm.Open(this, 0));
            Menus.Item(help.DropDownItems, "Suggest a feature…", "\uEA80", () => FeedbackForm.Open(this, 1));
            Menus.Item(help.DropDownItems, "Contact us…", "\uE715", () => FeedbackForm.Open(this, 2));
            // Runs ExitApp directly from the menu click, which is already on the UI thread.
            Menus.Item(menu.Items, "Exit", "\uE711", ExitApp);

            // Runs each time the menu opens, so every label and enabled state reflects the live
            // state instead of being kept in sync elsewhere.
            menu.Opening += (s, e) =>
            {
                // The update item and its separator are shown or hidden together.
                miUpdate.Visible = sepUpdate.Visible = Updater.Available != null;
                if (Updater.Available != null) miUpdate.Text = "Update to Valroria " + Updater.Available.Version + "…";
                // Edit and share need a last image; pins need at least one open pin.
                miLast.Enabled = lastImage != null;
                miShare.Enabled = lastImage != null;
                miPins.Enabled = pins.Count > 0;
                // The upgrade item disappears as soon as the plan is Pro.
                miPro.Visible = !Plan.IsPro;
                miQuiet.Checked = Settings.PresentationMode;
                // Three label states: forced on; off when automatic mode is disabled; otherwise
                // "auto", with "(on now)" added while Presentation.Detected is true.
                miQuiet.Text = Settings.PresentationMode ? "Presentation mode: on"
                    : !Settings.PresentationAuto ? "Presentation mode: off"
                    : Presentation.Detected ? "Presentation mode: auto (on now)" : "Presentation mode: auto";
                miPins.Text = pins.Count > 0 ? "Pinned images (" + pins.Count + ")" : "Pinned images";
                // Repeat needs a stored region string; whether it parses is only checked when
                // Execute runs.
                miRepeat.Enabled = !string.IsNullOrEmpty(Settings.LastRegion);
                miDelayed.Text = "Delayed capture (" + Settings.DelaySeconds + "s)";
                // The same item starts or stops a recording, so its label and glyph flip with the
                // recorder field.
                miRecord.Text = recorder != null ? "Stop recording" : "Record screen (" + Settings.RecordFormat + ")";
                // The glyph is stored in Tag and redrawn by the RefreshGlyphs call below.
                miRecord.Tag = recorder != null ? "\uE71A" : "\uE714";  // Stop | Record
                // Redraws the glyphs after the Tag changes above.
                Menus.RefreshGlyphs(menu.Items);
            };
            // The created menu is also kept in the menu field, which ShowTrayMenu uses.
            return menu;
        }

        // ----------------------------------------------------------------- hotkeys

        private void RegisterHotkeys(bool announce)
        {
            // Clears every registration first, so calling this again after settings change doesn't
            // leave old bindings behind.
            hotkeys.UnregisterAll();
            // Collects "name: combo" lines for every binding that fails, so they can be reported
            // in one balloon.
            var failed = new List<string>();
            // Hotkeys pass a 30 ms settle time to StartCapture.
            Reg(Settings.HkRegion,    "Region",        miRegion,  () => StartCapture(CaptureMode.Region, false, 30, Size.Empty), failed);
            Reg(Settings.HkWindow,    "Active window", miWindow,  () => StartCapture(CaptureMode.Window, false, 30, Size.Empty), failed);
            Reg(Settings.HkMonitor,   "Current monitor", miMonitor, () => StartCapture(CaptureMode.Monitor, false, 30, Size.Empty), failed);
            Reg(Settings.HkAllScreens,"All screens",   miAll,     () => StartCapture(CaptureMode.AllScreens, false, 30, Size.Empty), failed);
            // The delayed hotkey has no menu item of its own, because its menu entry is a submenu.
            Reg(Settings.HkDelayed,   "Delayed region",null,       () => StartCapture(CaptureMode.Region, true, 30, Size.Empty), failed);
            Reg(Settings.HkText,      "Capture text",  miText,    () => StartCapture(CaptureMode.Text, false, 30, Size.Empty), failed);
            Reg(Settings.HkRepeat,    "Repeat last region", miRepeat, () => StartCapture(CaptureMode.Repeat, false, 30, Size.Empty), failed);
            Reg(Settings.HkScroll,    "Scrolling capture", miScroll, () => StartCapture(CaptureMode.Scroll, false, 30, Size.Empty), failed);
            Reg(Settings.HkRecord,    "Record screen", miRecord, () => ToggleRecording(), failed);
            Reg(Settings.HkHistory,   "History", miHistory, () => OpenHistory(), failed);

            // A conflict warning always shows, even when announce is false. The 3-second "running"
            // balloon shows only when every hotkey registered and announce is true.
            if (failed.Count > 0)
                tray.ShowBalloonTip(6000, "Some hotkeys are taken by another app",
                    string.Join("\n", failed) + "\nPick different ones in Settings.", ToolTipIcon.Warning);
            else if (announce)
                tray.ShowBalloonTip(3000, "Valroria is running", "Region capture: " + HotkeyDef.Parse(Settings.HkRegion) + "   •   Right-click the tray icon for more.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Each call shows the parsed combination on its menu item and registers it globally. A
        /// refused registration is recorded in failed.
        /// </summary>
        private void Reg(string text, string name, ToolStripMenuItem item, Action action, List<string> failed)
        {
            // The menu label and the registration both use this parsed value, so the menu shows
            // exactly what was requested, even when registration fails.
            var def = HotkeyDef.Parse(text);
            // An empty binding clears the shortcut text on the menu item.
            if (item != null) item.ShortcutKeyDisplayString = def.IsEmpty ? "" : def.ToString();
            // The hotkey callback only queues the action with BeginInvoke, so captures always
            // start on the UI thread.
            if (!hotkeys.Register(def, () => invoker.BeginInvoke(action))) failed.Add(name + ": " + def);
        }

        // ----------------------------------------------------------------- capture flow

        private void StartCapture(CaptureMode mode, bool delayed, int settleMs, Size fixedSize)
        {
            // Ignored while another capture is being set up or a recording runs; the request is
            // dropped, not queued.
            if (busy || recorder != null) return;
            // Set here and cleared by Execute's finally, by a cancelled countdown, or by the Text
            // and Scroll early returns.
            busy = true;
            // close previews first so they aren't captured into the shot
            foreach (var p in previews.ToArray()) p.Close();
            // A delay of 0 seconds skips the countdown even for a delayed request.
            if (delayed && Settings.DelaySeconds > 0)
            {
                // The countdown appears on the monitor under the cursor.
                var cd = new CountdownForm(Settings.DelaySeconds, Screen.FromPoint(Cursor.Position).Bounds);
                // On completion the capture runs after 220 ms. On cancel busy is released, because
                // Execute will never run to clear it.
                cd.Finished += ok =>
                {
                    // Same Later timer as the undelayed path, so Execute always starts from the UI
                    // thread's message loop.
                    if (ok) Later(220, () => Execute(mode, fixedSize));
                    else busy = false;
                };
                // Non-modal, so StartCapture returns and busy stays set until the countdown fires
                // Finished.
                cd.Show();
            }
            else
            {
                // The caller's settle time, for example 250 from the menu, runs before Execute
                // reads the screen.
                Later(settleMs, () => Execute(mode, fixedSize));
            }
        }

        /// <summary>Shows the fullscreen selector and maps the result back to real coordinates.</summary>
        private Rectangle SelectRegion(Size fixedSize, string purpose, out Bitmap frozen)
        {
            // The virtual screen spans all monitors and may start at negative coordinates when a
            // monitor sits left of or above the primary one.
            var vs = ScreenCapture.VirtualScreen;
            // Window rectangles are read before the selector opens, so the selector's own window
            // is not among them.
            var windows = ScreenCapture.GetWindowRects();
            // The cursor is drawn into the frozen image only for plain region captures, where
            // purpose is null; text, scroll and record selections leave it out. The caller owns
            // the returned bitmap and must dispose it.
            frozen = ScreenCapture.CaptureRect(vs, Settings.CaptureCursor && purpose == null);
            // "selecting" and "selected" always come in pairs because the second is raised in
            // finally, even if the selector throws.
            Notify("selecting");
            try
            {
                using (var sel = new RegionSelector(frozen, vs, windows, Settings, fixedSize, purpose))
                {
                    // A cancelled selector returns Rectangle.Empty, which every caller checks with
                    // IsEmpty.
                    if (sel.ShowDialog() != DialogResult.OK) return Rectangle.Empty;
                    // The selector's result is relative to the frozen bitmap, whose origin is the
                    // virtual screen's top-left corner.
                    var r = sel.Result;
                    // Shifts the result to desktop coordinates. Example: with the virtual screen
                    // at (-1920, 0), a selection at (100, 50) becomes (-1820, 50).
                    return new Rectangle(r.X + vs.X, r.Y + vs.Y, r.Width, r.Height);
                }
            }
            finally { Notify("selected"); }
        }

        /// <summary>
        /// Runs on the UI thread after the settle delay. It produces a bitmap and its screen area,
        /// then passes both to HandleResult outside the try. Text and Scroll finish their work
        /// themselves and return early.
        /// </summary>
        private void Execute(CaptureMode mode, Size fixedSize)
        {
            // bmp stays null when the user cancels or capture fails, and then nothing reaches
            // HandleResult.
            Bitmap bmp = null;
            Rectangle area = Rectangle.Empty;
            // The foreground window is read before any selector opens, so window capture and the
            // app/title info refer to what was active, not to the overlay.
            IntPtr fg = Native.GetForegroundWindow();
            // Sets the default app and title for naming. Region capture may later replace them
            // with the window under the selection.
            ScreenCapture.WindowInfo(fg, out capApp, out capTitle);

            try
            {
                // Each case leaves area in desktop coordinates. HandleResult uses it to place the
                // capture effect, and an empty area skips the effect.
                switch (mode)
                {
                    // Crops the same frozen frame the selector was drawn over, so what was
                    // selected is exactly what gets saved.
                    case CaptureMode.Region:
                        {
                            // Use the exact screenshot the selector was drawn over.
                            Bitmap frozen;
                            // frozen is disposed by the using block below whether or not a region
                            // was chosen.
                            area = SelectRegion(fixedSize, null, out frozen);
                            // The crop is taken from frozen before the using block disposes it.
                            using (frozen)
                            {
                                if (!area.IsEmpty)
                                {
                                    var vs = ScreenCapture.VirtualScreen;
                                    // Subtracts the virtual-screen origin again to turn desktop
                                    // coordinates back into bitmap pixels. This undoes the shift
                                    // done in SelectRegion.
                                    bmp = ImageUtil.Crop(frozen, new Rectangle(area.X - vs.X, area.Y - vs.Y, area.Width, area.Height));
                                    ScreenCapture.TagDpi(bmp, area);
                                    // The window at the selection's centre replaces the foreground
                                    // window as the app/title source, when one is found there.
                                    var win = ScreenCapture.WindowAt(new Point(area.X + area.Width / 2, area.Y + area.Height / 2));
                                    if (win != IntPtr.Zero) ScreenCapture.WindowInfo(win, out capApp, out capTitle);
                                    // Stored as "x,y,w,h" in desktop coordinates, in the form
                                    // ParseRegion expects. The string stays in memory until
                                    // settings are next saved.
                                    Settings.LastRegion = area.X + "," + area.Y + "," + area.Width + "," + area.Height;
                                }
                            }
                            break;
                        }
                    // Re-captures the stored rectangle live, with no selector.
                    case CaptureMode.Repeat:
                        // A missing or malformed stored region comes back empty from ParseRegion.
                        area = ParseRegion(Settings.LastRegion);
                        if (area.IsEmpty)
                        {
                            // With no usable region, the user is sent to a normal region selection
                            // instead, which keeps busy set until this Execute ends.
                            goto case CaptureMode.Region;
                        }
                        // A live grab: unlike Region, the screen is read now, and the cursor is
                        // included if enabled.
                        bmp = ScreenCapture.CaptureRect(area, Settings.CaptureCursor);
                        break;
                    // Uses the window that was in the foreground when Execute began.
                    case CaptureMode.Window:
                        // The bounds are kept as area even when the clean capture below succeeds,
                        // so the capture effect knows where to play.
                        area = ScreenCapture.GetWindowBounds(fg);
                        // clean per-window capture first when enabled,
                        // fall back to capturing the screen area
                        if (Settings.CleanWindowCapture) bmp = ScreenCapture.CaptureWindowClean(fg, Settings.CaptureCursor);
                        // Also the path taken when clean capture is disabled or returns null.
                        if (bmp == null) bmp = ScreenCapture.CaptureRect(area, Settings.CaptureCursor);
                        break;
                    // The monitor under the cursor at the moment of capture.
                    case CaptureMode.Monitor:
                        // Screen.Bounds includes the taskbar area.
                        area = Screen.FromPoint(Cursor.Position).Bounds;
                        bmp = ScreenCapture.CaptureRect(area, Settings.CaptureCursor);
                        break;
                    case CaptureMode.AllScreens:
                        area = ScreenCapture.VirtualScreen;
                        bmp = ScreenCapture.CaptureRect(area, Settings.CaptureCursor);
                        break;
                    // Text capture never reaches HandleResult. The crop goes to OCR, and the
                    // result is copied as text, not saved as an image.
                    case CaptureMode.Text:
                        {
                            Bitmap frozen;
                            // The purpose text makes SelectRegion leave the cursor out of the
                            // frozen image.
                            area = SelectRegion(Size.Empty, "Select the text to copy", out frozen);
                            var vs = ScreenCapture.VirtualScreen;
                            using (frozen)
                            {
                                if (!area.IsEmpty)
                                    RecognizeText(ImageUtil.Crop(frozen, new Rectangle(area.X - vs.X, area.Y - vs.Y, area.Width, area.Height)));
                            }
                            // OCR continues asynchronously, but busy is released now, so new
                            // captures can start while text is still being read.
                            busy = false;
                            return;
                        }
                    // Only the area is chosen here; ScrollCapture takes its own frames and later
                    // hands the stitched image back.
                    case CaptureMode.Scroll:
                        {
                            Bitmap frozen;
                            area = SelectRegion(Size.Empty, "Select the area to scroll through", out frozen);
                            // Scrolling capture reads the screen itself, so the frozen frame is
                            // not needed.
                            frozen.Dispose();
                            // Released before the scroll window opens, so the rest of the app
                            // stays usable while scrolling runs.
                            busy = false;
                            if (!area.IsEmpty)
                            {
                                // Copied to locals, because another capture can overwrite the
                                // shared fields before the scroll session finishes.
                                var appName = capApp; var appTitle = capTitle;
                                // The callback runs when the stitched image is ready and feeds it
                                // to the normal pipeline.
                                new ScrollCapture(area, img =>
                                {
                                    // Restored just before HandleResult, so file naming and the
                                    // history entry use the window that was scrolled.
                                    capApp = appName; capTitle = appTitle;  // so {app}/{title} name the file
                                    Fun.Record("scroll", img.Height);
                                    HandleResult(img, Rectangle.Empty);
                                }).Show();
                            }
                            return;
                        }
                }
            }
            catch (Exception ex)
            {
                // Any exception during capture is shown as a 4-second error balloon, and the
                // method then returns with bmp null.
                tray.ShowBalloonTip(4000, "Capture failed", ex.Message, ToolTipIcon.Error);
            }
            finally
            {
                // Runs for every mode, including the early returns from Text and Scroll, so busy
                // can never stay set.
                busy = false;
            }

            // Runs after busy is cleared, so a new capture can start while the editor or preview
            // for this one opens.
            if (bmp != null) HandleResult(bmp, area);
        }

        /// <summary>
        /// Parses "x,y,w,h" with the invariant culture. Example: "-1820,50,300,200" gives a 300×200
        /// rectangle at (-1820, 50). Null input, a wrong count, non-numbers or non-positive sizes
        /// all give Rectangle.Empty.
        /// </summary>
        private static Rectangle ParseRegion(string s)
        {
            try
            {
                // Null input becomes "", which has one element that fails int.Parse and lands in
                // the catch.
                var p = (s ?? "").Split(',').Select(x => int.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // Width and height must both be above zero; the position may be negative on
                // multi-monitor layouts.
                if (p.Length == 4 && p[2] > 0 && p[3] > 0) return new Rectangle(p[0], p[1], p[2], p[3]);
            }
            catch { }
            return Rectangle.Empty;
        }

        /// <summary>
        /// Takes ownership of crop and disposes it in the callback. The callback runs through
        /// invoker, so the clipboard and forms are touched on the UI thread.
        /// </summary>
        private void RecognizeText(Bitmap crop)
        {
            // The callback receives either a result r or an exception ex.
            TextRecognizer.Recognize(crop, invoker, (r, ex) =>
            {
                // Disposed first, so every branch below, including failures, releases the bitmap.
                crop.Dispose();
                // A failure shows a friendly message from TextRecognizer.FriendlyError in a
                // 5-second warning balloon and copies nothing.
                if (ex != null)
                {
                    tray.ShowBalloonTip(5000, "Couldn't read text", TextRecognizer.FriendlyError(ex), ToolTipIcon.Warning);
                    return;
                }
                // Whitespace-only output counts as no text found; nothing is copied and no pet
                // reaction happens.
                if (r.Text.Trim().Length == 0)
                {
                    tray.ShowBalloonTip(3000, "No text found", "Try selecting a larger or sharper area.", ToolTipIcon.Info);
                    return;
                }
                // A clipboard failure is ignored; the result window below still shows the text.
                try { Clipboard.SetText(r.Text); } catch { }
                Sound.Play(Settings);
                Fun.Record("text", 1);
                Notify("text");
                BouncePet();
                // The caption counts lines, using "line" for exactly one.
                new TextResultForm(r.Text, "Text copied — " + r.Lines.Count + (r.Lines.Count == 1 ? " line" : " lines")).Show();
            });
        }

        /// <summary>
        /// Shared end of every image capture, including scrolling capture. Feedback comes first,
        /// then clipboard and saves, then history and the last-capture fields, and finally the
        /// chosen after-capture view.
        /// </summary>
        private void HandleResult(Bitmap bmp, Rectangle area)
        {
            Sound.Play(Settings);
            // The effect plays only when the screen area is known; scrolling capture passes
            // Rectangle.Empty and skips it.
            if (!area.IsEmpty) CaptureFx.Play(CaptureFx.Resolve(Settings), area, bmp);
            Fun.Capture();
            BouncePet();

            var notes = new List<string>();
            string path = null;
            // "Copied" is noted only when copying is enabled and succeeds.
            if (Settings.CopyToClipboard && ImageUtil.CopyToClipboard(bmp)) notes.Add("Copied");

            // Computed before saving, for the "at N×" note below.
            int scale = ImageUtil.EffectiveScale(bmp.Width, bmp.Height);
            // NextSavePath and SaveImage are inside one try. Any failure leaves path null, so
            // history and the editor treat the shot as unsaved, and the error text goes into the
            // notes.
            if (Settings.AutoSave)
            {
                // The path is picked just before saving, so the numbering in NextSavePath sees
                // files written by earlier captures.
                try { path = NextSavePath(); SaveImage(bmp, path); notes.Add("Saved"); }
                catch (Exception ex) { path = null; notes.Add("Save failed: " + ex.Message); }
            }
            // Also straight to a cloud folder, when one is chosen and present.
            if (!string.IsNullOrEmpty(Settings.CloudAutoSave) && CloudFolders.Root(Settings.CloudAutoSave) != null)
            {
                // A cloud save runs in addition to the local save, only when the chosen folder's
                // root exists. Its failure is reported in the notes, not thrown.
                try { CloudFolders.Save(this, Settings.CloudAutoSave, bmp); notes.Add("Saved to " + CloudFolders.Name(Settings.CloudAutoSave)); }
                catch (Exception ex) { notes.Add(CloudFolders.Name(Settings.CloudAutoSave) + " failed: " + ex.Message); }
            }
            // The scale note is appended only if something was copied or saved. Example notes:
            // "Copied, Saved, at 2×".
            if (scale > 1 && notes.Count > 0) notes.Add("at " + scale + "×");   // so a sharp 2× PNG doesn't look like a fluke

            // The history entry is added before SetLast, and its id is kept so a later edit can
            // update that same entry.
            string hid = History.Add(bmp, path, capApp, capTitle, "image");
            SetLast(bmp, path);
            lastHistoryId = hid;

            // Any value other than "Editor" or "Preview" falls through to a 2.5-second balloon
            // whose click opens the editor.
            switch (Settings.AfterCapture)
            {
                case "Editor":
                    OpenEditor(bmp, path, hid);
                    break;
                case "Preview":
                    ShowPreview(bmp, path, string.Join("  •  ", notes), hid, false);
                    break;
                default:
                    tray.ShowBalloonTip(2500, "Screenshot taken  (" + bmp.Width + " × " + bmp.Height + ")",
                        (notes.Count > 0 ? string.Join(", ", notes) + ". " : "") + "Click to edit.", ToolTipIcon.None);
                    break;
            }
            Notify("captured");
        }

        /// <summary>
        /// Videos keep the preview up for at least 8 seconds whatever PreviewSeconds says. The
        /// preview is tracked so the next capture closes it first.
        /// </summary>
        private void ShowPreview(Bitmap bmp, string path, string status, string hid, bool video)
        {
            // Example: with PreviewSeconds 3, an image preview lasts 3 seconds and a video preview
            // 8.
            var p = new PreviewForm(this, bmp, path, status, video ? Math.Max(Settings.PreviewSeconds, 8) : Settings.PreviewSeconds, hid, video);
            // Removes itself on close, so previews only ever holds open forms.
            p.FormClosed += (s, e) => previews.Remove(p);
            previews.Add(p);
            p.Show();
        }

        // ----------------------------------------------------------------- recording

        private void ToggleRecording()
        {
            // The same entry point stops a running recording. Stop ends it asynchronously and
            // RecordingDone does the cleanup.
            if (recorder != null) { recorder.Stop(); return; }
            // Refused while a capture is being set up; also blocked during the recording
            // countdown.
            if (busy) return;
            // Held during region selection and released in the finally below, even if the selector
            // throws.
            busy = true;
            foreach (var p in previews.ToArray()) p.Close();
            // The 30 ms pause lets the closed previews leave the screen before the selector
            // freezes it.
            Later(30, () =>
            {
                Rectangle area;
                Bitmap frozen;
                // Only the rectangle is needed, so the frozen frame is disposed at once.
                try { area = SelectRegion(Size.Empty, "Select the area to record", out frozen); frozen.Dispose(); }
                finally { busy = false; }
                // Cancelling the selector ends the request with nothing started.
                if (area.IsEmpty) return;

                // Window under the region → its title + exe name, for the History entry and
                // for the {app}/{title} tokens.
                var under = ScreenCapture.WindowAt(new Point(area.X + area.Width / 2, area.Y + area.Height / 2));
                // Also needed for the recording's history entry, which reads capApp and capTitle
                // in RecordingDone.
                ScreenCapture.WindowInfo(under, out capApp, out capTitle);

                // The countdown always lasts 3 seconds, on the monitor containing the region.
                if (Settings.RecordCountdown)
                {
                    // Held again during the countdown, so a hotkey cannot start a capture or
                    // another recording in between.
                    busy = true;
                    var cd = new CountdownForm(3, Screen.FromRectangle(area).Bounds);
                    // busy is cleared on both outcomes. Recording starts 200 ms after a finished
                    // countdown and is dropped on cancel.
                    cd.Finished += ok => { busy = false; if (ok) Later(200, () => BeginRecording(area)); };
                    cd.Show();
                }
                else BeginRecording(area);
            });
        }

        /// <summary>
        /// The file path is fixed before recording starts; "GIF" records to .gif and any other
        /// format to .mp4.
        /// </summary>
        private void BeginRecording(Rectangle area)
        {
            string ext = Settings.RecordFormat == "GIF" ? ".gif" : ".mp4";
            // Recordings use their own filename pattern and ignore the screenshot pattern, but
            // share the folder and numbering.
            string path = NextSavePath(ext, "Recording_{yyyy-MM-dd_HH-mm-ss}");

            // The free plan caps the frame rate at 30 and passes a 1280×720 size limit; Pro passes
            // Size.Empty. Example: a free-plan request for 60 fps records at 30.
            recorder = new Recorder(area, path, Settings.RecordFormat, Plan.IsPro ? Settings.RecordFps : Math.Min(Settings.RecordFps, 30), Settings.RecordCursor,
                Plan.IsPro ? Size.Empty : new Size(1280, 720));  // free: downscale to 720p max
            // The frame is built from recorder.Rect, not from area, so it outlines the rectangle
            // the recorder actually uses.
            recordFrame = new RecordFrame(recorder.Rect);
            recordBar = new RecordBar(recorder);
            // The toolbar handlers check recorder for null because a click can arrive after
            // RecordingDone cleared it.
            recordBar.StopClicked += () => { if (recorder != null) recorder.Stop(); };
            recordBar.CancelClicked += () => { if (recorder != null) recorder.Cancel(); };
            // Completed is queued through BeginInvoke, so RecordingDone runs on the UI thread
            // whatever thread raises the event.
            recorder.Completed += (r, ex) => invoker.BeginInvoke(new Action(() => RecordingDone(r, ex)));
            recordFrame.Show();
            recordBar.Show();
            tray.Text = "Valroria — recording…";
            // Started last, after the frame, toolbar and Completed handler are in place.
            recorder.Start();
        }

        /// <summary>
        /// Clears all recording state first, so a failed or cancelled recording still unblocks
        /// captures and removes the frame and toolbar.
        /// </summary>
        private void RecordingDone(Recorder r, Exception ex)
        {
            // Setting recorder to null re-enables StartCapture and restores the "Record screen"
            // menu label.
            recorder = null;
            if (recordBar != null) { recordBar.Close(); recordBar = null; }
            if (recordFrame != null) { recordFrame.Close(); recordFrame = null; }
            tray.Text = "Valroria — screenshot tool";

            // A cancelled recording adds nothing to history and shows no preview or error.
            if (r.Cancelled) return;
            if (ex != null)
            {
                // The MP4 failure message adds a hint to switch to GIF; GIF failures get none.
                string hint = r.Format == "MP4" ? "\nTip: switch the recording format to GIF in Settings › Recording." : "";
                MessageBox.Show("The recording couldn't be saved:\n" + ex.Message + hint, "Valroria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Fun.Record("record", 1);
            BouncePet();

            Sound.Play(Settings);
            // Without a first frame, a blank bitmap of the recorded size stands in as the history
            // thumbnail.
            var thumb = r.FirstFrame ?? new Bitmap(r.Rect.Width, r.Rect.Height);
            // The history kind is the lower-cased format name, for example "gif" or "mp4".
            string hid = History.Add(thumb, r.Path, capApp, capTitle, r.Format.ToLowerInvariant());
            // An unreadable file size shows as 0.0 MB instead of failing.
            long size = 0; try { size = new FileInfo(r.Path).Length; } catch { }
            var len = r.Elapsed;
            // Example: 75 seconds of MP4 at 3,145,728 bytes gives "MP4  •  01:15  •  3.0 MB";
            // megabytes are 1,048,576 bytes.
            string info = r.Format + "  •  " + ((int)len.TotalMinutes).ToString("00") + ":" + len.Seconds.ToString("00") + "  •  " + (size / 1048576.0).ToString("0.0") + " MB";
            ShowPreview(thumb, r.Path, info, hid, true);
        }

        /// <summary>
        /// Builds the same info line as RecordingDone for a recording opened from elsewhere, given
        /// its thumbnail, history id and length.
        /// </summary>
        public void ShowRecording(Bitmap thumb, string path, string historyId, TimeSpan length)
        {
            long size = 0; try { size = new FileInfo(path).Length; } catch { }
            // The format comes from the extension: ".gif" becomes "GIF". A path with no extension
            // gives an empty format.
            string fmt = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            // Minutes are total minutes, so a 65-minute clip shows "65:00", not an hour field.
            string info = fmt + "  •  " + ((int)length.TotalMinutes).ToString("00") + ":" + length.Seconds.ToString("00") + "  •  " + (size / 1048576.0).ToString("0.0") + " MB";
            ShowPreview(thumb, path, info, historyId, true);
        }

        public void OpenClip(string path) { ClipEditorForm.Open(this, path); }

        /// <summary>
        /// A one-shot delay on the UI thread. Each call makes its own timer, which stops and
        /// disposes itself on its first tick before running the action.
        /// </summary>
        private void Later(int ms, Action a)
        {
            // Clamped to 1 because a Windows Forms Timer rejects intervals below 1.
            var t = new Timer { Interval = Math.Max(1, ms) };
            // Stop and Dispose come before a(), so an exception in the action cannot make the
            // timer fire again.
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }

        // ----------------------------------------------------------------- editor & history

        public void SetLast(Bitmap bmp, string path) { lastImage = bmp; lastPath = path; }

        /// <summary>
        /// Opens a new editor window on every call, with no single-instance check. The history id
        /// lets the editor update that entry.
        /// </summary>
        public void OpenEditor(Bitmap bmp, string path, string historyId)
        {
            var ed = new EditorForm(this, bmp, path, historyId);
            ed.Show();
            ed.Activate();
        }

        public void Pin(Bitmap bmp)
        {
            // The pin gets its own copy of the image, so closing or disposing the pin cannot
            // affect the original bitmap or lastImage.
            var p = new PinForm(this, ImageUtil.Copy(bmp));
            // Removes itself from pins on close, which keeps the menu count and the bulk actions
            // accurate.
            p.FormClosed += (s, e) => pins.Remove(p);
            pins.Add(p);
            p.Show();
        }

        public void OpenHistory()
        {
            // Single instance: a second request brings the open window forward.
            if (historyForm != null) { historyForm.Activate(); return; }
            historyForm = new HistoryForm(this);
            // Clearing the field on close lets the next request create a fresh window.
            historyForm.FormClosed += (s, e) => historyForm = null;
            historyForm.Show();
            historyForm.Activate();
        }

        // ----------------------------------------------------------------- saving

        public string Folder
        {
            // Falls back to the default folder when the setting is null, empty or whitespace.
            get
            {
                // The folder is not created here; callers such as AskSavePath and OpenFolder
                // create it themselves.
                return !string.IsNullOrWhiteSpace(Settings.SaveFolder)
                    ? Settings.SaveFolder : AppSettings.DefaultFolder;
            }
        }

        /// <summary>
        /// Case-insensitive: "jpeg" and "JPG" both give ".jpg". Null and any unknown value give
        /// ".png".
        /// </summary>
        private string Extension
        {
            get
            {
                // A null format is treated as "" and so falls to the PNG default.
                switch ((Settings.ImageFormat ?? "").ToUpperInvariant())
                {
                    case "JPG": case "JPEG": return ".jpg";
                    case "BMP": return ".bmp";
                    default: return ".png";
                }
            }
        }

        // ----------------------------------------------------------------- pattern tokens

        /// <summary>The pattern with the tokens filled in, before any number is added.</summary>
        private string FileNameBase(string pattern)
        {
            // Read once, so every date token in one name uses the same moment.
            var now = DateTime.Now;
            // An empty or whitespace pattern gets the default timestamped name.
            if (string.IsNullOrWhiteSpace(pattern)) pattern = "Screenshot_{yyyy-MM-dd_HH-mm-ss}";
            // Every {…} token is replaced: app and title by the capture source, anything else as a
            // DateTime format string.
            string name = Regex.Replace(pattern, @"\{([^}]+)\}", m =>
            {
                // The key is the text between the braces; for example {HH-mm} gives "HH-mm".
                string key = m.Groups[1].Value;
                // {app}/{title} hold whole process or window names; a huge one blows past
                // MAX_PATH even though the leaf alone looks short.
                if (key.Equals("app", StringComparison.OrdinalIgnoreCase)) return Shorten(capApp.Length > 0 ? capApp : "Screen", 32);
                // Titles keep up to 48 characters and app names up to 32, trimmed after cutting.
                if (key.Equals("title", StringComparison.OrdinalIgnoreCase)) return Shorten(capTitle.Length > 0 ? capTitle : "Untitled", 48);
                // Token bodies are date formats; if one is malformed leave the raw token rather than throw.
                try { return now.ToString(key); } catch { return m.Value; }
            });
            // Characters Windows forbids in file names, including those from titles or the path
            // separator in a date format, become underscores.
            foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
            // empty token results and stripped characters shouldn't leave doubled or dangling separators
            name = Regex.Replace(name, @"_{2,}", "_").Trim(' ', '.', '_');
            // A name that ends up empty becomes "Screenshot", so a file always has a base name.
            return name.Length > 0 ? name : "Screenshot";
        }

        /// <summary>An example of the next filename for the current pattern.</summary>
        public string ExampleFileName() { return FileNameBase(Settings.FileNamePattern) + Extension; }

        /// <summary>The next free filename in the screenshots folder, numbered if needed.</summary>
        public string NextSavePath() { return NextSavePath(Extension, Settings.FileNamePattern); }

        /// <summary>
        /// Builds the base name once, then numbers it until a free name is found. Example: if
        /// "Shot.png" and "Shot (2).png" exist, the result is "Shot (3).png".
        /// </summary>
        private string NextSavePath(string ext, string pattern)
        {
            // Because the base is computed once, every numbered candidate shares the same
            // timestamp.
            string b = FileNameBase(pattern);
            // Only existence is checked; the folder itself is not created here.
            string path = Path.Combine(Folder, b + ext);
            // Numbering starts at 2, so the first duplicate is "(2)".
            int n = 2;
            while (File.Exists(path)) path = Path.Combine(Folder, b + " (" + n++ + ")" + ext);
            return path;
        }

        /// <summary>
        /// Format follows ImageUtil.Save; the JPEG quality setting is passed in for every format.
        /// </summary>
        public void SaveImage(Bitmap bmp, string path)
        {
            ImageUtil.Save(bmp, path, Settings.JpegQuality);
        }

        /// <summary>
        /// Returns the chosen path, or null on cancel. The dialog is disposed either way.
        /// </summary>
        public string AskSavePath(IWin32Window owner)
        {
            using (var sfd = new SaveFileDialog())
            {
                // The order here fixes the FilterIndex values: 1 PNG, 2 JPEG, 3 Bitmap.
                sfd.Filter = "PNG image|*.png|JPEG image|*.jpg|Bitmap|*.bmp";
                // FilterIndex is 1-based, so the configured format pre-selects its own entry.
                sfd.FilterIndex = Extension == ".jpg" ? 2 : (Extension == ".bmp" ? 3 : 1);
                // Suggests the pattern-based name without the " (n)" numbering NextSavePath would
                // add.
                sfd.FileName = FileNameBase(Settings.FileNamePattern);
                // If the folder cannot be created, the dialog opens at its default location
                // instead.
                try { Directory.CreateDirectory(Folder); sfd.InitialDirectory = Folder; } catch { }
                // Modal on owner.
                return sfd.ShowDialog(owner) == DialogResult.OK ? sfd.FileName : null;
            }
        }

        /// <summary>Clamps a token value so a huge window title can't push the full path past MAX_PATH.</summary>
        private static string Shorten(string s, int max)
        {
            // Null becomes empty, and surrounding spaces are removed before measuring.
            s = (s ?? "").Trim();
            // Trimmed again after cutting, so the cut never leaves a trailing space. Example: "My
            // Window Title" with max 3 gives "My".
            return s.Length <= max ? s : s.Substring(0, max).Trim();
        }

        /// <summary>
        /// With an existing file, Explorer opens with that file selected; otherwise it opens the
        /// screenshots folder, creating it first. Any failure is ignored.
        /// </summary>
        public void OpenFolder(string selectFile)
        {
            try
            {
                // Paths are quoted so spaces survive the command line.
                if (!string.IsNullOrEmpty(selectFile) && File.Exists(selectFile))
                    Process.Start("explorer.exe", "/select,\"" + selectFile + "\"");
                else
                {
                    // Created first, so Explorer never opens a missing folder.
                    Directory.CreateDirectory(Folder);
                    Process.Start("explorer.exe", "\"" + Folder + "\"");
                }
            }
            catch { }
        }

        /// <summary>Editor with no image, for doodling or annotating a file you copied.</summary>
        public void OpenBlankEditor() { OpenEditorForTour(true); }

        /// <summary>The editor as the tour needs it: the last shot if there is one, otherwise blank. Returns the editor.</summary>
        public EditorForm OpenEditorForTour() { return OpenEditorForTour(lastImage == null); }
        /// <summary>
        /// blank opens an editor with no image; otherwise it opens the last capture with its path
        /// and history entry.
        /// </summary>
        EditorForm OpenEditorForTour(bool blank)
        {
            // With blank false and no last image, the editor still receives a null image;
            // OpenEditorForTour() avoids this by passing blank when lastImage is null.
            var ed = blank ? new EditorForm(this, null, null, null) : new EditorForm(this, lastImage, lastPath, lastHistoryId);
            ed.Show();
            ed.Activate();
            return ed;
        }

        /// <summary>
        /// Queued through the invoker, so it can be called from any thread.
        /// </summary>
        public void RequestOpen() { invoker.BeginInvoke(new Action(OpenSettings)); }

        public void OpenSettings() { OpenSettings(null); }
        /// <summary>
        /// Single instance: an open window is restored if minimized, switched to the requested page
        /// and brought forward, instead of a second one being created.
        /// </summary>
        public void OpenSettings(string page)
        {
            // page may be null, which keeps the window on whatever page it already shows.
            if (settingsForm != null)
            {
                // Activate alone does not restore a minimized window, so the state is reset first.
                if (settingsForm.WindowState == FormWindowState.Minimized) settingsForm.WindowState = FormWindowState.Normal;
                if (page != null) settingsForm.ShowPage(page);
                settingsForm.Activate();
                return;
            }
            settingsForm = new SettingsForm(this);
            // Hotkeys are re-registered when settings close, so edited bindings take effect, and
            // any conflicts are reported then, without the "running" balloon.
            settingsForm.FormClosed += (s, e) => { settingsForm = null; RegisterHotkeys(false); };
            if (page != null) settingsForm.ShowPage(page);
            settingsForm.Show();
            settingsForm.Activate();
        }

        // ----------------------------------------------------------------- exit

        private void ExitApp()
        {
            // Stop is requested but not awaited; the Completed callback is queued to the UI thread
            // and may not get to run before exit.
            if (recorder != null) recorder.Stop();
            // SystemEvents is static, so the handler is removed explicitly; otherwise the event
            // would keep a reference to this instance.
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            if (settingsForm != null) settingsForm.Close();
            // Saves in-memory changes such as the last region or a presentation toggle. A failed
            // save does not block exit.
            try { Settings.Save(); } catch { }   // preserve any unsaved settings
            // Hidden before disposal, so the icon is removed from the notification area instead of
            // lingering until the mouse passes over it.
            tray.Visible = false;
            // Releases every global hotkey before the message loop ends.
            hotkeys.Dispose();
            tray.Dispose();
            // ExitThread ends this ApplicationContext's message loop; Application.Exit then closes
            // any forms still open.
            ExitThread();
            Application.Exit();
        }
    }
}
