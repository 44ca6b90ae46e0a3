/*
 * Builds the settings window: a sidebar of page buttons beside a content panel whose scrolling
 * stack is emptied and refilled each time a page is chosen. ShowPage disposes the current cards
 * and then calls one page-building method for the chosen sidebar entry. That method adds cards
 * through the Card, Section and Intro helpers, and their toggles, combos, sliders and fields write
 * straight into the shared AppSettings object as the user changes them. Many handlers call
 * ShowPage(page) again so the rebuilt page shows the stored state, plan limits and any reverted
 * choice. Settings are saved when the window closes, and the sound page keeps its own card list so
 * that one radio-style choice spans built-in, Windows and custom sounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valroria
{
    /// <summary>Settings window: a flat Fluent sidebar, scrolling setting cards, toggle
    /// switches, and buttons that carry their own icon.</summary>
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Declared with a string lParam and Unicode marshalling, so a .NET string can be handed to
        /// the native edit box; Field uses it to set the grey cue text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// The per-user Run key read and written by IsStartupEnabled and SetStartup; both work
        /// under HKEY_CURRENT_USER only.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Index i here, the glyph at the same index in PageGlyphs, the sidebar item at index i and
        /// the case i in ShowPage's switch all refer to the same page, so reordering one array
        /// means reordering all four. ShowPage(string) also finds pages by these exact titles, for
        /// example "Appearance" and "Hotkeys".
        /// </summary>
        private static readonly string[] PageNames =
            { "Hotkeys", "Capture", "After capture", "Preview effect", "Recording", "Integrations", "Sound", "Appearance", "Fun", "General", "Plan", "Help" };
        /// <summary>
        /// Must keep the same length and order as PageNames, because the constructor reads both
        /// arrays with the same index.
        /// </summary>
        private static readonly string[] PageGlyphs =
            { "\uE765", "\uE722", "\uE8B9", "\uE945", "\uE714", "\uE72D", "\uE767", "\uE771", "\uE76E", "\uE713", "\uE734", "\uE897" };

        private readonly TrayApp app;
        /// <summary>
        /// Reads app.Settings on every access, so all pages and handlers share the one settings
        /// object the app owns and never hold a copy of their own.
        /// </summary>
        private AppSettings S { get { return app.Settings; } }

        private readonly Panel nav, content;
        private readonly FluentLabel pageTitle;
        private readonly StackPanel stack;
        /// <summary>
        /// Filled in PageNames order by the constructor; ShowPage marks the entry at the page index
        /// as selected.
        /// </summary>
        private readonly List<NavItem> navItems = new List<NavItem>();
        private readonly Bitmap appBitmap;
        /// <summary>
        /// Stays -1 until the constructor's first ShowPage(0). Afterwards it holds the open page,
        /// which handlers pass back to ShowPage to rebuild that same page.
        /// </summary>
        private int page = -1;

        // Sound picker state
        private readonly List<KeyValuePair<SettingCard, string>> soundCards = new List<KeyValuePair<SettingCard, string>>();
        private SettingCard windowsCard, customCard;
        private FluentComboBox windowsCombo;
        private string[] windowsSounds;

        /// <summary>
        /// Builds the sidebar and the content area once. Only the cards inside the stack are
        /// replaced later, when pages change.
        /// </summary>
        public SettingsForm(TrayApp app)
        {
            Anim.Intro(this);
            this.app = app;
            Text = "Valroria Settings";
            Icon = app.AppIcon;
            Font = Theme.UI(10);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Dpi.S(980), Dpi.S(680));
            MinimumSize = new Size(Dpi.S(760), Dpi.S(500));

            // Owned by the form and drawn by the sidebar header's Paint handler; Dispose releases
            // it.
            appBitmap = Icons.AppBitmap(Dpi.S(28));

            // ---- Sidebar ----------------------------------------------------
            nav = new Panel { Dock = DockStyle.Left, Width = Dpi.S(236), Padding = new Padding(Dpi.S(10), 0, Dpi.S(10), 0) };
            Panel navHeader = new Panel { Dock = DockStyle.Top, Height = Dpi.S(84) };
            // The header is painted by hand rather than built from child controls: the app bitmap
            // on the left, with the name and subtitle beside it.
            navHeader.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.DrawImage(appBitmap, Dpi.S(8), Dpi.S(24));
                TextRenderer.DrawText(g, "Valroria", Theme.Semibold(12), new Point(Dpi.S(46), Dpi.S(18)), Theme.Text);
                TextRenderer.DrawText(g, "Screenshot tool", Theme.UI(9), new Point(Dpi.S(47), Dpi.S(44)), Theme.TextSecondary);
            };
            Panel navList = new Panel { Dock = DockStyle.Fill };
            for (int i = 0; i < PageNames.Length; i++)
            {
                // The for-loop variable i is a single variable shared by every pass, so each click
                // handler needs its own copy; without it, every item would open the page at
                // PageNames.Length and fail.
                int idx = i;
                NavItem ni = new NavItem(PageGlyphs[i], PageNames[i]);
                ni.Click += delegate { ShowPage(idx); };
                navItems.Add(ni);
                navList.Controls.Add(ni);
            }
            // Lays the items out by hand from the top, each one the list's full width and a small
            // gap below the previous one. The layout reruns whenever the list resizes.
            navList.Layout += delegate
            {
                int y = 0;
                foreach (NavItem ni in navItems) { ni.SetBounds(0, y, navList.ClientSize.Width, ni.Height); y += ni.Height + Dpi.S(2); }
            };
            nav.Controls.Add(navList);
            // Added after the Fill list, so it is docked first and takes its strip at the top
            // before the list fills the rest.
            nav.Controls.Add(navHeader);

            // ---- Content ----------------------------------------------------
            content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.S(24), Dpi.S(14), 0, 0) };
            // Rounded top-left corner against the sidebar.
            content.Paint += delegate(object s, PaintEventArgs e)
            {
                // Draws a rounded corner: the square in the sidebar colour, then a circle of twice
                // its side in the page colour. With a side of 12, the circle is centred at (12,12)
                // with radius 12, so only the bit of the square farther than 12 pixels from that
                // centre, near (0,0), keeps the sidebar colour.
                int square = Dpi.S(12);
                Graphics g = e.Graphics;
                using (SolidBrush sb = new SolidBrush(Theme.Sidebar)) g.FillRectangle(sb, 0, 0, square, square);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush sb = new SolidBrush(Theme.Bg)) g.FillEllipse(sb, 0, 0, square * 2, square * 2);
            };
            // Shows the name of the open page; ShowPage sets its text from PageNames.
            pageTitle = new FluentLabel("", Theme.Semibold(17), TextRole.Primary, false) { Dock = DockStyle.Top, Height = Dpi.S(60) };
            // One stack is reused for every page; ShowPage empties it and the page builders add
            // cards to it through Card, Section and Intro.
            stack = new StackPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, Dpi.S(28), Dpi.S(28)) };
            content.Controls.Add(stack);
            content.Controls.Add(pageTitle);

            Controls.Add(content);
            Controls.Add(nav);   // Left-docked last so Fill takes the rest.

            // Theme.Changed is static, so this subscription would keep calling into the form after
            // it closes; OnFormClosed removes it.
            Theme.Changed += ApplyTheme;
            ApplyTheme();
            ShowPage(0);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Styling the native window needs a handle, so it runs here once the handle exists,
            // and again from ApplyTheme on every theme change.
            Theme.StyleWindow(this, Theme.Sidebar);
        }

        /// <summary>
        /// Runs once at construction and again on every Theme.Changed. It recolours the fixed
        /// panels and the window frame, then invalidates the form and all its children so the cards
        /// repaint with the new colours.
        /// </summary>
        private void ApplyTheme()
        {
            content.BackColor = stack.BackColor = Theme.Bg;
            BackColor = nav.BackColor = Theme.Sidebar;
            // The content panel's rounded corner is painted from Theme colours, so it has to be
            // redrawn when they change.
            content.Invalidate();
            ForeColor = Theme.Text;
            Theme.StyleWindow(this, Theme.Sidebar);
            Theme.StyleScrollbars(stack);
            Invalidate(true);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Theme.Changed -= ApplyTheme;
            // Changes were written into the settings object as they happened; this persists them.
            // A failed save is reported, and closing the window never throws.
            try { S.Save(); }
            catch (Exception ex) { MessageBox.Show(this, "Your settings couldn't be saved:\n" + ex.Message, "Valroria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                appBitmap.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---- Page plumbing --------------------------------------------------

        /// <summary>Opens the settings window on a named page.</summary>
        public void ShowPage(string name)
        {
            // A name that is not in PageNames is ignored, and the current page stays open.
            int i = Array.IndexOf(PageNames, name);
            if (i >= 0) ShowPage(i);
        }

        /// <summary>
        /// Expects a valid index from 0 to 11: PageNames[i] is read without a check, and any index
        /// from 11 upward falls to the default case and builds the Help page.
        /// </summary>
        private void ShowPage(int i)
        {
            page = i;
            // Exactly one sidebar item ends up selected.
            for (int n = 0; n < navItems.Count; n++) navItems[n].Selected = (n == i);
            pageTitle.Text = PageNames[i];

            // Layout stays suspended while the old cards are removed and the new ones added, so
            // the stack is arranged once, by ResumeLayout(true), instead of once per control.
            stack.SuspendLayout();
            // Reuse the stack: it stays in the form's control tree, so not rebuilding it
            // avoids re-triggering the form's first paint and layout.
            while (stack.Controls.Count > 0) stack.Controls[0].Dispose();
            // A rebuilt page always starts scrolled to the top, even when the same page is
            // rebuilt.
            stack.AutoScrollPosition = Point.Empty;

            switch (i)
            {
                case 0: PageHotkeys(); break;
                case 1: PageCapture(); break;
                case 2: PageAfterCapture(); break;
                case 3: PageEffect(); break;
                case 4: PageRecording(); break;
                case 5: PageIntegrations(); break;
                case 6: PageSound(); break;
                case 7: PageAppearance(); break;
                case 8: PageFun(); break;
                case 9: PageGeneral(); break;
                case 10: PagePlan(); break;
                default: PageHelp(); break;
            }
            stack.ResumeLayout(true);
        }

        /// <summary>
        /// Adds one card to the stack with the given controls on its right and returns it, so
        /// callers can chain SetBottom or set .Pro, or keep the card to change its description
        /// later.
        /// </summary>
        private SettingCard Card(string glyph, string title, string desc, params Control[] right)
        {
            SettingCard c = new SettingCard(glyph, title, desc);
            c.Add(right);
            stack.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// A small secondary heading with extra space above it, used to split a page into groups.
        /// </summary>
        private void Section(string text)
        {
            FluentLabel l = new FluentLabel(text, Theme.Semibold(9), TextRole.Secondary, false);
            l.Margin = new Padding(Dpi.S(4), Dpi.S(22), 0, Dpi.S(6));
            l.Height = Dpi.S(24);
            stack.Controls.Add(l);
        }

        /// <summary>
        /// A wrapping secondary paragraph, normally the first control on a page.
        /// </summary>
        private void Intro(string text)
        {
            FluentLabel l = new FluentLabel(text, Theme.UI(9.5f), TextRole.Secondary, true);
            l.Margin = new Padding(0, 0, 0, Dpi.S(8));
            stack.Controls.Add(l);
        }

        /// <summary>A switch wired to a setter.</summary>
        private static ToggleSwitch Toggle(bool value, Action<bool> changed)
        {
            ToggleSwitch t = new ToggleSwitch(value);
            // The setter gets the new state on every change, including changes made in code after
            // creation.
            t.CheckedChanged += delegate { changed(t.Checked); };
            return t;
        }

        /// <summary>A combo wired to a setter; the handler is added after selection so creating
        /// the combo doesn't fire it.</summary>
        private static FluentComboBox Combo(string[] items, int selected, Action<int> changed, int width)
        {
            FluentComboBox c = new FluentComboBox(Dpi.S(width));
            c.Items.AddRange(items);
            c.SetIndexSilently(selected);
            c.SelectedIndexChanged += delegate { changed(c.SelectedIndex); };
            return c;
        }

        /// <summary>Export size slider 1x-4x; larger sizes need Pro.</summary>
        internal static FluentSlider ExportSlider(Action<int> changed)
        {
            // Starts at ImageUtil.ExportScale, the value currently in use, and offers steps from 1
            // to 4.
            FluentSlider sl = new FluentSlider(1, 4, ImageUtil.ExportScale) { Width = Dpi.S(200), Ticks = new[] { "1×", "2×", "3×", "4×" } };
            sl.ValueChanged += delegate
            {
                // A value above 1 without Pro snaps back to 1, asks for the export-size upgrade,
                // and skips the setter, so a Free user cannot store a larger scale.
                if (sl.Value > 1 && !Plan.IsPro) { sl.Value = 1; Plan.Require("export-size"); return; }
                changed(sl.Value);
            };
            return sl;
        }

        /// <summary>A combo of numeric options that always includes the current value.</summary>
        private static FluentComboBox IntCombo(int[] options, int current, Func<int, string> label, Action<int> changed, int width)
        {
            // Works on a copy of the options, with the current value added if it is missing and
            // the list kept in order. For example, options {1, 2, 3, 5, …} with a current value of
            // 4 become {1, 2, 3, 4, 5, …}, 4 is selected at index 3, and choosing index i stores
            // list[i].
            List<int> list = options.ToList();
            if (!list.Contains(current)) { list.Add(current); list.Sort(); }
            return Combo(list.Select(label).ToArray(), list.IndexOf(current), delegate(int i) { changed(list[i]); }, width);
        }

        private static FluentButton Button(string text, string glyph, Action click, ButtonKind kind = ButtonKind.Standard)
        {
            FluentButton b = new FluentButton(text, glyph, kind);
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// A text-less subtle button that shows its tip on hover; each one gets its own ToolTip
        /// component, disposed with the button.
        /// </summary>
        private static FluentButton IconButton(string glyph, string tip, Action click)
        {
            FluentButton b = new FluentButton("", glyph, ButtonKind.Subtle);
            b.Click += delegate { click(); };
            ToolTip t = new ToolTip();
            t.SetToolTip(b, tip);
            b.Disposed += delegate { t.Dispose(); };
            return b;
        }

        // ---- Hotkeys ----

        private void PageHotkeys()
        {
            // Each card below reads its hotkey through a getter and saves it through a setter on
            // the settings object, so all of them share the HotkeyCard code.
            Intro("These shortcuts work everywhere in Windows, even while Valroria sits in the tray. Click a box and press the keys you want; Backspace clears it.");
            HotkeyCard("\uE8B3", "Capture region", "Drag to select an area, or click a window", () => S.HkRegion, v => S.HkRegion = v);
            HotkeyCard("\uE8A7", "Capture active window", "The window you're working in, without its shadow", () => S.HkWindow, v => S.HkWindow = v);
            HotkeyCard("\uE7F4", "Capture current monitor", "The whole screen under the mouse pointer", () => S.HkMonitor, v => S.HkMonitor = v);
            HotkeyCard("\uE740", "Capture all screens", "Every monitor as one image", () => S.HkAllScreens, v => S.HkAllScreens = v);
            HotkeyCard("\uE916", "Delayed region capture", "Shows a countdown first, so menus and tooltips can be captured", () => S.HkDelayed, v => S.HkDelayed = v);
            HotkeyCard("\uE72C", "Repeat last region", "Capture exactly the same area again, no selecting", () => S.HkRepeat, v => S.HkRepeat = v);
            Section("More");
            HotkeyCard("\uE8D2", "Capture text (OCR)", "Select an area and copy the text in it", () => S.HkText, v => S.HkText = v);
            HotkeyCard("\uE70D", "Scrolling capture", "Scrolls a page or chat for you and stitches one long image", () => S.HkScroll, v => S.HkScroll = v);
            HotkeyCard("\uE714", "Start / stop recording", "Record a region of the screen to MP4 or GIF", () => S.HkRecord, v => S.HkRecord = v);
            HotkeyCard("\uE823", "Open history", "Browse everything you've captured", () => S.HkHistory, v => S.HkHistory = v);
            Section("Tip");
            Card("\uE946", "Using the Print Screen key",
                "Windows reserves Print Screen for its own Snipping Tool. Turn off “Use the Print screen key to open screen capture” in Windows Settings › Accessibility › Keyboard, then assign it here.");
        }

        private void HotkeyCard(string glyph, string title, string desc, Func<string> get, Action<string> set)
        {
            // The hotkey box sits inside a FluentTextBox for the common look; HotkeyCard works
            // only with the inner box's value.
            HotkeyBox hb = new HotkeyBox();
            FluentTextBox tb = new FluentTextBox(hb) { Width = Dpi.S(210) };
            // The stored text is parsed into the box's value, and on every change the value is
            // written back in its string form, so the setting always holds the form ToString
            // produces.
            hb.Value = HotkeyDef.Parse(get());
            hb.TextChanged += delegate { set(hb.Value.ToString()); };
            Card(glyph, title, desc, tb);
        }

        // ---- Capture ----

        private void PageCapture()
        {
            // Example: a stored delay of 4 is not in the list, so IntCombo adds it between 3 and
            // 5. The labels are "1 second" and "N seconds" otherwise.
            Card("\uE916", "Delay timer", "How long the countdown runs before a delayed capture",
                 IntCombo(new[] { 1, 2, 3, 5, 10, 15, 30, 60 }, S.DelaySeconds, v => v + (v == 1 ? " second" : " seconds"), v => S.DelaySeconds = v, 170));
            Card("\uE8B0", "Include mouse pointer", "Draw the cursor into screenshots", Toggle(S.CaptureCursor, v => S.CaptureCursor = v));
            Card("\uE71E", "Magnifier while selecting", "Shows a zoomed pixel view with coordinates and the colour under the cursor", Toggle(S.ShowMagnifier, v => S.ShowMagnifier = v));
            Card("\uE8B3", "Crosshair guides", "Full-screen lines that follow the pointer for precise selections", Toggle(S.OverlayCrosshair, v => S.OverlayCrosshair = v));
            // Dimming runs from 0 to 90 percent. The label beside the slider is updated by the
            // same handler that stores the value.
            FluentSlider dim = new FluentSlider(0, 90, S.OverlayDim) { Width = Dpi.S(180) };
            FluentLabel dimL = new FluentLabel(S.OverlayDim + "%", Theme.UI(10), TextRole.Secondary, false) { Width = Dpi.S(44) };
            dim.ValueChanged += delegate { S.OverlayDim = dim.Value; dimL.Text = dim.Value + "%"; };
            Card("\uE706", "Screen dimming", "How dark the screen gets while you select", dim, dimL);
            Card("\uE8A7", "Clean window capture", "Captures windows even when covered, with transparent rounded corners instead of the desktop behind",
                Toggle(S.CleanWindowCapture, v => S.CleanWindowCapture = v));
            // The same card appears on the Fun page; both write the same settings.
            AnimationCard();

            Section("Quality");
            Card("\uE7F4", "Full native resolution", "Screenshots always use the real pixels of every monitor, whatever the Windows display scaling (125%, 150%, 200%…).",
                 new FluentLabel("Always on", Theme.UI(10), TextRole.Secondary, false) { Width = Dpi.S(80) });
        }

        // ---- After capture ----

        private void PageAfterCapture()
        {
            string[] modes = { "Preview", "Editor", "None" };
            // Positions match the combo's labels. A stored value not in this list shows "Show
            // preview" at index 0, and is replaced only when the user picks something.
            Card("\uE70F", "After capturing", "What happens right after a screenshot is taken",
                 Combo(new[] { "Show preview", "Open the editor", "Do nothing" },
                       Math.Max(0, Array.IndexOf(modes, S.AfterCapture)),
                       delegate(int i) { S.AfterCapture = modes[i]; }, 200));
            // 0 is stored for "Never"; any other value is shown as seconds.
            Card("\uE823", "Close preview after", "The preview waits while you hover over it",
                 IntCombo(new[] { 0, 3, 5, 6, 8, 10, 15, 30 }, S.PreviewSeconds, v => v == 0 ? "Never" : v + " seconds", v => S.PreviewSeconds = v, 200));
            Card("\uE8C8", "Copy to clipboard", "Paste the screenshot anywhere straight away", Toggle(S.CopyToClipboard, v => S.CopyToClipboard = v));
            Card("\uE740", "Export size", "Copies, saves and shares are enlarged pixel-for-pixel, so apps that zoom them (Slack, Jira, phones) keep text sharp. 2× is the sweet spot.",
                 ExportSlider(v => { S.ExportScale = v; ImageUtil.ExportScale = v; })).Pro = true;

            Section("Saving");
            Card("\uE74E", "Save automatically", "Save every screenshot to the folder below", Toggle(S.AutoSave, v => S.AutoSave = v));
            // Declared before the cards are built so the button handlers below can change the
            // card's description after it exists.
            SettingCard folderCard = null, nameCard;
            folderCard = Card("\uE838", "Folder", app.Folder,
                Button("Change", null, delegate
                {
                    // The dialog opens on the current folder. After OK, the card shows app.Folder
                    // again, read after SaveFolder is changed, so it displays the folder the app
                    // now uses.
                    using (FolderBrowserDialog fd = new FolderBrowserDialog { SelectedPath = app.Folder, ShowNewFolderButton = true })
                    {
                        if (fd.ShowDialog(this) == DialogResult.OK) { S.SaveFolder = fd.SelectedPath; folderCard.SetDescription(app.Folder); }
                    }
                }),
                IconButton("\uE8A7", "Open folder", delegate { OpenInExplorer(app.Folder); }));

            // Every synced cloud drive that is installed on this PC.
            List<ShareTarget> clouds = CloudFolders.Available.ToList();
            // Position 0 is "Off" and position i is clouds[i - 1], one ahead of the list index.
            string[] destNames = new[] { "Off" }.Concat(clouds.Select(delegate(ShareTarget c) { return c.Name; })).ToArray();
            // FindIndex gives -1 when the saved id belongs to no installed drive, so the +1 turns
            // it into 0 and "Off" is shown. A match at list index 2 shows at position 3.
            int destIndex = Math.Max(0, clouds.FindIndex(delegate(ShareTarget c) { return c.Id == S.CloudAutoSave; }) + 1);
            Card("\uE753", "Also save to cloud",
                 clouds.Count > 0 ? "Keeps a copy in the Valroria folder of your cloud drive, which syncs it everywhere"
                                  : "No OneDrive, Google Drive, Dropbox, iCloud or Box folder found on this PC",
                 Combo(destNames, destIndex, delegate(int i) { S.CloudAutoSave = i == 0 ? "" : clouds[i - 1].Id; }, 200));

            FluentTextBox pattern = new FluentTextBox { Width = Dpi.S(280), Text = S.FileNamePattern };
            nameCard = Card("\uE8AC", "File name", "Example: " + app.ExampleFileName(), pattern);
            // Each keystroke stores the pattern and rebuilds the example line from
            // app.ExampleFileName, so the preview follows the pattern as it is typed.
            pattern.Box.TextChanged += delegate { S.FileNamePattern = pattern.Text; nameCard.SetDescription("{app}, {title} or a date format in { }.  Example: " + app.ExampleFileName()); };
            // Replaces the plain example given at creation with the full hint, so the card reads
            // the same before and after the first edit.
            nameCard.Description = "{app}, {title} or a date format in { }.  Example: " + app.ExampleFileName();

            string[] formats = { "PNG", "JPG", "BMP" };
            Card("\uE8B9", "Format", "PNG is lossless; JPG files are smaller",
                 Combo(formats, Math.Max(0, Array.IndexOf(formats, (S.ImageFormat ?? "PNG").ToUpperInvariant())), delegate(int i) { S.ImageFormat = formats[i]; }, 120));
            // JPEG quality runs from 10 to 100, with the number shown to the right of the slider.
            FluentSlider q = new FluentSlider(10, 100, S.JpegQuality) { Width = Dpi.S(200) };
            FluentLabel qv = new FluentLabel(S.JpegQuality.ToString(), Theme.UI(10), TextRole.Secondary, false) { Width = Dpi.S(36) };
            q.ValueChanged += delegate { S.JpegQuality = q.Value; qv.Text = q.Value.ToString(); };
            Card("\uE9E9", "JPEG quality", "Higher looks sharper but makes bigger files", q, qv);

            Section("Quick folders");
            Intro("Folders you drop screenshots into often — on this PC or in your cloud drive. They appear as a dock while you drag a screenshot, under Share as “Save to …”, and in the tray menu.");
            // One card per saved quick folder. A folder that no longer exists is still listed,
            // with "not found" added to its description.
            foreach (string folder in QuickFolders.List(S))
            {
                // Each card's handlers capture this copy of the folder path.
                string f = folder;
                PictureBox pb = new PictureBox { Image = QuickFolders.Icon(f, Dpi.S(24)), SizeMode = PictureBoxSizeMode.CenterImage, Size = new Size(Dpi.S(30), Dpi.S(30)) };
                SettingCard c = new SettingCard(null, QuickFolders.Name(f), Directory.Exists(f) ? f : f + " — not found");
                c.Add(Button("Open", null, delegate { QuickFolders.Open(f); }),
                      IconButton("\uE74D", "Remove", delegate { QuickFolders.Remove(S, f); ShowPage(page); }),
                      pb);
                stack.Controls.Add(c);
            }
            // While there is room below QuickFolders.Max, the add card is shown. At the limit,
            // Free users get an upgrade card instead and Pro users get nothing.
            if (QuickFolders.List(S).Count < QuickFolders.Max)
            {
                // "Cloud folder…" lists every synced drive (OneDrive, Google Drive, Dropbox,
                // iCloud, Box) and adds it by name, so it's unambiguous which one you picked.
                FluentButton cloudBtn = null;
                cloudBtn = Button("Cloud folder", "\uE753", delegate
                {
                    ContextMenuStrip m = Menus.Create(false);
                    foreach (ShareTarget c in CloudFolders.Available)
                    {
                        string id = c.Id;
                        // Picking a drive adds that drive's folder as a quick folder and rebuilds
                        // the page.
                        Menus.Item(m.Items, c.Name + " › Valroria", null, delegate
                        {
                            QuickFolders.Add(S, CloudFolders.Folder(id));
                            ShowPage(page);
                        });
                    }
                    // With no cloud drives, the menu still opens with a single disabled entry that
                    // says so.
                    if (m.Items.Count == 0) m.Items.Add(new ToolStripMenuItem("No cloud drive found on this PC") { Enabled = false });
                    // Disposal is posted to run later, so the menu is not disposed while its own
                    // Closed event is still running.
                    m.Closed += delegate { BeginInvoke(new Action(m.Dispose)); };
                    m.Show(cloudBtn, new Point(0, cloudBtn.Height + Dpi.S(2)));
                });
                // The title changes for the first folder, and the description depends on the plan.
                Card("\uE710", QuickFolders.List(S).Count == 0 ? "Add your first quick folder" : "Add a folder",
                    (Plan.IsPro ? "Up to " + QuickFolders.Max + " — a folder" : "Free has one — a folder") + " on this PC, or the Valroria folder in your cloud drive",
                    Button("Folder…", "\uE8B7", delegate
                    {
                        using (FolderBrowserDialog fd = new FolderBrowserDialog { ShowNewFolderButton = true, Description = "Choose a quick folder" })
                        {
                            if (fd.ShowDialog(this) == DialogResult.OK) { QuickFolders.Add(S, fd.SelectedPath); ShowPage(page); }
                        }
                    }),
                    cloudBtn);
            }
            else if (!Plan.IsPro)
                Card("\uE8B7", "More quick folders", "Free has one quick folder. Pro docks up to " + 8 + ", on this PC or in the cloud", Button("Upgrade", null, delegate { Plan.Require("quick-folders"); ShowPage(page); })).Pro = true;
        }

        // ---- Sound ----

        private void PageSound()
        {
            // The previous page's cards have already been disposed by ShowPage, so the list
            // restarts empty before new cards are registered.
            soundCards.Clear();
            Card("\uE74F", "Presentation mode", "Capture silently: no sounds, capture animations, preview effects or toasts. Also in the tray menu.",
                 Toggle(S.PresentationMode, v => S.PresentationMode = v));
            Card("\uE7F4", "Turn on while presenting", "Go quiet on its own during a slideshow, a screen share with do-not-disturb, or any full-screen app",
                 Toggle(S.PresentationAuto, v => S.PresentationAuto = v));
            Card("\uE8D6", "Screenshot sound", "Play a sound when a screenshot is taken", Toggle(S.PlaySound, v => S.PlaySound = v));
            // Volume runs from 0 to 100. Dragging only stores the value; releasing the mouse plays
            // the current sound at the new volume.
            FluentSlider vol = new FluentSlider(0, 100, S.SoundVolume) { Width = Dpi.S(200) };
            FluentLabel vl = new FluentLabel(S.SoundVolume + "%", Theme.UI(10), TextRole.Secondary, false) { Width = Dpi.S(44) };
            vol.ValueChanged += delegate { S.SoundVolume = vol.Value; vl.Text = vol.Value + "%"; };
            vol.MouseUp += delegate { Sound.PlayFile(SoundLibrary.Resolve(S.SoundFile), S.SoundVolume); };
            Card("\uE767", "Volume", "Drag and release to hear it", vol, vl);

            Section("Built-in sounds");
            foreach (SoundPreset p in SoundLibrary.Presets)
            {
                // The value stored in SoundFile for this preset; RefreshSoundChecks compares it
                // directly with the setting.
                string key = "builtin:" + p.Id;
                SettingCard c = SoundCard(p.Name, p.Description, key);
                c.Add(PlayButton(() => SoundLibrary.BuiltinPath(p.Id)));
            }

            Section("More sounds");
            // Every .wav that ships with Windows, sorted by name.
            windowsSounds = SoundLibrary.WindowsSounds();
            windowsCombo = new FluentComboBox(Dpi.S(240));
            // The combo lists bare file names, while windowsSounds keeps the full paths at the
            // same indexes, so a combo index maps straight to a path.
            windowsCombo.Items.AddRange(windowsSounds.Select(f => Path.GetFileNameWithoutExtension(f)).ToArray());
            // When the current sound is not one of these files, IndexOf gives -1 and the combo
            // starts with nothing selected.
            windowsCombo.SetIndexSilently(Array.IndexOf(windowsSounds, S.SoundFile));

            windowsCard = SoundCard("Windows sound", windowsSounds.Length + " sounds that come with Windows", null);
            // The play button does nothing until a Windows sound is selected, because the provider
            // returns null.
            windowsCard.Add(windowsCombo, PlayButton(() => windowsCombo.SelectedIndex >= 0 ? windowsSounds[windowsCombo.SelectedIndex] : null));
            // Choosing a sound in the combo also makes it the current sound, moves the check to
            // this card and plays it.
            windowsCombo.SelectedIndexChanged += delegate
            {
                if (windowsCombo.SelectedIndex < 0) return;
                S.SoundFile = windowsSounds[windowsCombo.SelectedIndex];
                RefreshSoundChecks();
                Sound.PlayFile(S.SoundFile, S.SoundVolume);
            };

            // The description is the chosen file's name, or a prompt when no custom file exists.
            customCard = SoundCard("Your own sound", CustomDescription(), null);
            customCard.Add(Button("Browse", "\uE8E5", BrowseSound), PlayButton(() => File.Exists(S.CustomSoundFile) ? S.CustomSoundFile : null));

            RefreshSoundChecks();
        }

        /// <summary>
        /// Depends only on whether the saved custom file exists on disk, so a deleted file shows
        /// the prompt again.
        /// </summary>
        private string CustomDescription()
        {
            return File.Exists(S.CustomSoundFile) ? Path.GetFileName(S.CustomSoundFile) : "Pick any WAV, MP3 or WMA file";
        }

        /// <summary>
        /// Adds a radio-style card that selects a sound when clicked anywhere, and registers it in
        /// soundCards so RefreshSoundChecks can check or clear it.
        /// </summary>
        private SettingCard SoundCard(string title, string desc, string key)
        {
            SettingCard c = Card(null, title, desc);
            c.Radio = true;               // The circle indicator, not a tick
            c.MakeClickable();            // Whole-card selection
            soundCards.Add(new KeyValuePair<SettingCard, string>(c, key));
            c.Click += delegate { SelectSound(c, key); };
            return c;
        }

        /// <summary>
        /// Works out the sound a clicked card stands for, stores it, moves the check and plays it
        /// at the saved volume. Built-in cards store their key; the Windows and custom cards take
        /// their value from the combo or the custom file.
        /// </summary>
        private void SelectSound(SettingCard c, string key)
        {
            if (key != null) S.SoundFile = key;
            else if (c == windowsCard)
            {
                // With no Windows sounds there is nothing to pick, so the click changes nothing.
                if (windowsSounds.Length == 0) return;
                // A card clicked with nothing selected in the combo picks the first sound, without
                // raising the combo's handler a second time.
                if (windowsCombo.SelectedIndex < 0) windowsCombo.SetIndexSilently(0);
                S.SoundFile = windowsSounds[windowsCombo.SelectedIndex];
            }
            else if (c == customCard)
            {
                // Nothing saved yet: open the browser instead of leaving a dead selection.
                if (!File.Exists(S.CustomSoundFile)) { BrowseSound(); return; }
                S.SoundFile = S.CustomSoundFile;
            }
            RefreshSoundChecks();
            // Resolve is used because SoundFile may hold a "builtin:" key rather than a file path.
            Sound.PlayFile(SoundLibrary.Resolve(S.SoundFile), S.SoundVolume);
        }

        private void BrowseSound()
        {
            // The chosen file becomes both the remembered custom sound and the current sound, and
            // is played at once.
            using (OpenFileDialog o = new OpenFileDialog { Filter = "Audio files|*.wav;*.mp3;*.wma;*.m4a|All files|*.*" })
            {
                if (o.ShowDialog(this) != DialogResult.OK) return;
                S.CustomSoundFile = o.FileName;
                S.SoundFile = o.FileName;
                customCard.SetDescription(CustomDescription());
                RefreshSoundChecks();
                Sound.PlayFile(S.SoundFile, S.SoundVolume);
            }
        }

        private void RefreshSoundChecks()
        {
            // An empty SoundFile counts as the built-in "shutter" preset, so that preset's card is
            // checked.
            string current = string.IsNullOrEmpty(S.SoundFile) ? "builtin:shutter" : S.SoundFile;
            foreach (KeyValuePair<SettingCard, string> kv in soundCards)
            {
                bool on;
                // The check follows the stored value. The Windows card is on for any Windows
                // sound, the custom card for anything that is neither a "builtin:" key nor a
                // Windows sound, and each preset card only for its own key; at most one card is
                // on.
                if (kv.Key == windowsCard) on = SoundLibrary.IsWindowsSound(current);
                else if (kv.Key == customCard) on = current.StartsWith("builtin:") == false && !SoundLibrary.IsWindowsSound(current);
                else on = (kv.Value == current);
                kv.Key.Checked = on;
            }
        }

        /// <summary>
        /// The provider is called at click time, so the button plays whatever the card currently
        /// points to. A null result plays nothing.
        /// </summary>
        private FluentButton PlayButton(Func<string> file)
        {
            return IconButton("\uE768", "Preview", delegate
            {
                string f = file();
                if (f != null) Sound.PlayFile(f, S.SoundVolume);
            });
        }

        // ---- Capture animation (lives under Capture, but is also reachable from Fun) ----

        private void AnimationCard()
        {
            // Selects the effect CaptureFx.Resolve gives for the current settings; an id not in
            // CaptureFx.Ids shows the first entry.
            string current = CaptureFx.Resolve(S);
            Card("\uE945", "Capture animation", "Plays over the area when the shutter fires",
                 Combo(CaptureFx.Names, Math.Max(0, Array.IndexOf(CaptureFx.Ids, current)), delegate(int i) { S.CaptureAnimation = CaptureFx.Ids[i]; S.CaptureFlash = CaptureFx.Ids[i] != "none"; }, 180),
                 Button("Try it", null, TryAnimation));
        }

        private void TryAnimation()
        {
            // The demo rectangle is a fixed size, centred in the working area of the screen that
            // shows this window. If Dpi.S returned 260, 160, 520 and 320 unchanged, a 1920×1040
            // working area at the origin would give a 520×320 rectangle at (700, 360).
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            Rectangle r = new Rectangle(wa.Left + wa.Width / 2 - Dpi.S(260), wa.Top + wa.Height / 2 - Dpi.S(160), Dpi.S(520), Dpi.S(320));
            // The demo image is a diagonal accent gradient with the pet emoji in its centre; it is
            // played with the current sound and the resolved capture effect.
            using (Bitmap bmp = new Bitmap(r.Width, r.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (LinearGradientBrush lb = new LinearGradientBrush(new Rectangle(0, 0, bmp.Width, bmp.Height), Theme.Accent, Theme.Blend(Theme.Accent, Color.White, 0.6f), 45f))
                {
                    g.FillRectangle(lb, 0, 0, bmp.Width, bmp.Height);
                    EmojiRenderer.Draw(g, Fun.PetEmoji, new RectangleF(bmp.Width / 2f - Dpi.S(48), bmp.Height / 2f - Dpi.S(48), Dpi.S(96), Dpi.S(96)));
                }
                Sound.Play(S);
                CaptureFx.Play(CaptureFx.Resolve(S), r, bmp);
            }
        }

        // ---- Preview effect ----

        private void PageEffect()
        {
            Intro("An animated border around the screenshot in the preview popup, so a fresh capture is easy to spot. Turn it off for a calmer look.");
            // The demo shows the last screenshot when there is one; the card text below says which
            // image is shown.
            EffectDemo demo = new EffectDemo(app.LastImage);
            // The three sub-options step aside while the effect is off.
            SettingCard styleCard = null, colourCard = null, speedCard = null;
            // Copies the effect settings into the demo, enables or disables the three option cards
            // to follow the main toggle, and repaints the demo. Every option handler calls it
            // after storing its value.
            Action sync = delegate
            {
                demo.Effect = S.PreviewEffect; demo.ColorKey = S.PreviewEffectColors; demo.Speed = PreviewEffects.SpeedFactor(S.PreviewEffectSpeed); demo.On = S.PreviewEffectEnabled;
                // The three cards are built in order after the toggle, with styleCard first; all
                // three exist by the final sync call at the end of the page.
                if (styleCard != null) styleCard.Enabled = colourCard.Enabled = speedCard.Enabled = S.PreviewEffectEnabled;
                demo.Invalidate();
            };
            Card("\uE945", "Animated preview effect", "Plays while the preview popup is on screen", Toggle(S.PreviewEffectEnabled, delegate(bool v) { S.PreviewEffectEnabled = v; sync(); }));

            // An unknown stored effect falls back to index 0, both for the combo and for the first
            // description shown.
            int cur = Math.Max(0, Array.IndexOf(PreviewEffects.Ids, S.PreviewEffect));
            styleCard = Card("\uE771", "Effect", PreviewEffects.Descriptions[cur], Combo(PreviewEffects.Names, cur, delegate(int i) { S.PreviewEffect = PreviewEffects.Ids[i]; styleCard.SetDescription(PreviewEffects.Descriptions[i]); sync(); }, 200));
            SwatchPicker picker = new SwatchPicker(PreviewEffects.SwatchRows(), S.PreviewEffectColors);
            picker.ValueChanged += delegate { S.PreviewEffectColors = picker.Value; sync(); };
            colourCard = Card("\uE790", "Colours", "Solid colours on the top row, gradients below").SetBottom(picker);
            // Speed is stored as 1 to 3 and shown at index 0 to 2. Stored values are clamped: 0
            // shows Slow, and 5 gives min(2, 4), which shows Fast.
            speedCard = Card("\uE916", "Speed", "How fast the effect moves", Combo(new[] { "Slow", "Normal", "Fast" }, Math.Max(0, Math.Min(2, S.PreviewEffectSpeed - 1)), delegate(int i) { S.PreviewEffectSpeed = i + 1; sync(); }, 160));

            Section("Live preview");
            Card(null, "How the preview popup will look", app.LastImage != null ? "Showing your last screenshot" : "Take a screenshot to see it here instead of the sample").SetBottom(demo);
            sync();
        }

        // ---- Integrations ----

        /// <summary>A text box that reports every change, with an optional grey cue.</summary>
        private static FluentTextBox Field(string value, int width, Action<string> changed, string cue)
        {
            FluentTextBox tb = new FluentTextBox { Width = Dpi.S(width), Text = value ?? "" };
            // The cue can only be sent to a native control, so it is set when the inner box's
            // handle is created.
            if (cue != null) tb.Box.HandleCreated += delegate { SendMessage(tb.Box.Handle, 0x1501, (IntPtr)1, cue); };
            // Values are stored trimmed, so leading and trailing spaces never reach the settings.
            tb.Box.TextChanged += delegate { changed(tb.Text.Trim()); };
            return tb;
        }

        /// <summary>A masked field holding an encrypted token — nothing is shown back, only
        /// whether one is saved.</summary>
        private static FluentTextBox SecretField(string stored, int width, Action<string> store)
        {
            // The stored value is never put into the box. Only whether it decrypts to something
            // non-empty decides which cue the empty field shows.
            bool saved = Secrets.Unprotect(stored).Length > 0;
            FluentTextBox tb = Field("", width,
                delegate(string v) { if (v.Length > 0) store(Secrets.Protect(v)); },
                saved ? "Saved — paste a new one to replace" : "Paste token");
            // Typed or pasted text is masked while it is in the box.
            tb.Box.UseSystemPasswordChar = true;
            return tb;
        }

        internal static void OpenUrl(string url)
        {
            // Failure to open the browser is silently ignored. Mono 6.8 never hands a URL on to
            // xdg-open itself, so that is tried second.
            try { System.Diagnostics.Process.Start(url); } catch { try { System.Diagnostics.Process.Start("xdg-open", "\"" + url + "\""); } catch { } }
        }

        private void PageIntegrations()
        {
            Intro("Send screenshots straight to the apps you use. “Open & paste” targets copy the image and open the app — just press Ctrl+V. Cloud folders save into OneDrive, Google Drive, Dropbox, iCloud or Box and their app syncs it. Direct uploads send the file for you. Find them under Share in the preview, the editor, History and the tray menu.");
            Section("Open & paste");
            // Read once for the whole page. The toggles write changes through Sharing.SetEnabled
            // and do not update this set.
            HashSet<string> on = Sharing.Enabled(S);
            foreach (ShareTarget t0 in Sharing.OpenTargets)
            {
                // Captured by the toggle handler, giving each card its own target.
                ShareTarget target = t0;
                SettingCard c = new SettingCard(null, t0.Name, t0.Description);
                PictureBox icon = new PictureBox { Image = Sharing.Icon(t0, Dpi.S(24)), SizeMode = PictureBoxSizeMode.CenterImage, Size = new Size(Dpi.S(30), Dpi.S(30)) };
                // These targets also get their site or repository field here. They edit the same
                // settings as the upload sections further down the page, which show the new value
                // only after the page is rebuilt.
                if (t0.Id == "jira" || t0.Id == "confluence")
                    c.Add(Field(S.JiraSite, 220, delegate(string v) { S.JiraSite = v; }, "yourteam.atlassian.net"));
                if (t0.Id == "github")
                    c.Add(Field(S.GitHubRepo, 220, delegate(string v) { S.GitHubRepo = v; }, "owner/repository"));
                c.Add(Toggle(on.Contains(t0.Id), delegate(bool v) { Sharing.SetEnabled(S, target.Id, v); }), icon);
                stack.Controls.Add(c);
            }

            Section("Cloud folders");
            // Looks for cloud drives again each time the page is built, so a drive installed since
            // the last look appears after Settings is reopened.
            CloudFolders.Refresh();
            foreach (ShareTarget t0 in CloudFolders.Targets)
            {
                ShareTarget target = t0;
                string folder = CloudFolders.Folder(t0.Id);
                PictureBox icon = new PictureBox { Image = Sharing.Icon(t0, Dpi.S(24)), SizeMode = PictureBoxSizeMode.CenterImage, Size = new Size(Dpi.S(30), Dpi.S(30)) };
                // A null folder means the drive was not found, so the card offers the download
                // link and no toggle.
                if (folder != null)
                {
                    string warn = CloudFolders.SyncWarning(t0.Id);
                    // A sync warning, when there is one, replaces the usual "syncs it" text.
                    SettingCard c = new SettingCard(null, t0.Name, "Saves to " + folder + " — " + (warn ?? t0.Name + " syncs it"));
                    c.Add(Button("Open", "", delegate { CloudFolders.OpenFolder(target.Id); }),
                        Toggle(on.Contains(t0.Id), delegate(bool v) { Sharing.SetEnabled(S, target.Id, v); }),
                        icon);
                    stack.Controls.Add(c);
                }
                else
                {
                    SettingCard c = new SettingCard(null, t0.Name, "Not found on this PC — install the " + t0.Name + " app and sign in, then reopen Settings");
                    // Looks up the download link by the target's id at click time.
                    c.Add(Button("Get app", "", delegate { OpenUrl(CloudFolders.DownloadUrls[target.Id]); }), icon);
                    stack.Controls.Add(c);
                }
            }

            Section("Upload to GitHub");
            // Taken by position in Sharing.UploadTargets; this section uses entry 0, and the Jira
            // and custom sections use entries 1 and 2.
            ShareTarget gh = Sharing.UploadTargets[0];
            Card("\uE72D", "Show in the Share menu", gh.Description,
                 Toggle(on.Contains(gh.Id), delegate(bool v) { Sharing.SetEnabled(S, gh.Id, v); }));
            Card(null, "Repository", "owner/repository — public repos give links anyone can open", Field(S.GitHubRepo, 260, delegate(string v) { S.GitHubRepo = v; }, "owner/repository"));
            Card(null, "Branch and folder", null,
                 Field(S.GitHubBranch, 120, delegate(string v) { S.GitHubBranch = v; }, "main"),
                 Field(S.GitHubFolder, 150, delegate(string v) { S.GitHubFolder = v; }, "screenshots"));
            // Declared before assignment so the Test handler can update the card that contains it.
            SettingCard ghTest = null;
            Card(null, "Access token", "Fine-grained token with “Contents: Read and write” on this repository",
                 SecretField(S.GitHubToken, 220, delegate(string v) { S.GitHubToken = v; }),
                 Button("Create", null, delegate { OpenUrl("https://github.com/settings/personal-access-tokens/new"); }));
            ghTest = Card(null, "Check connection", "Tests the repository and token without uploading anything",
                Button("Test", null, delegate
                {
                    ghTest.SetDescription("Checking…");
                    // The result may arrive after the page was rebuilt and this card disposed, so
                    // the callback checks that first.
                    Sharing.Test(app, "up:github", m => { if (!ghTest.IsDisposed) ghTest.SetDescription(m); });
                }));

            Section("Attach to Jira issues");
            ShareTarget jr = Sharing.UploadTargets[1];
            Card("\uE72D", "Show in the Share menu", jr.Description,
                 Toggle(on.Contains(jr.Id), delegate(bool v) { Sharing.SetEnabled(S, jr.Id, v); }));
            Card(null, "Site", "Your Atlassian site, e.g. yourteam.atlassian.net", Field(S.JiraSite, 260, delegate(string v) { S.JiraSite = v; }, "yourteam.atlassian.net"));
            Card(null, "Email", "The email you sign in to Atlassian with", Field(S.JiraEmail, 260, delegate(string v) { S.JiraEmail = v; }, "you@company.com"));
            Card(null, "API token", "Created in your Atlassian account settings",
                 SecretField(S.JiraToken, 220, delegate(string v) { S.JiraToken = v; }),
                 Button("Create", null, delegate { OpenUrl("https://id.atlassian.com/manage-profile/security/api-tokens"); }));
            SettingCard jrTest = null;
            // Same pattern as the GitHub check: shows "Checking…" and ignores a late result once
            // the card is disposed.
            jrTest = Card(null, "Check connection", "Signs in to your site without uploading anything",
                Button("Test", null, delegate
                {
                    jrTest.SetDescription("Checking…");
                    Sharing.Test(app, "up:jira", m => { if (!jrTest.IsDisposed) jrTest.SetDescription(m); });
                }));

            Section("Custom upload");
            ShareTarget cu = Sharing.UploadTargets[2];
            Card("\uE72D", "Show in the Share menu", "For your own server or an image host: Valroria posts the PNG as a form upload",
                 Toggle(on.Contains(cu.Id), delegate(bool v) { Sharing.SetEnabled(S, cu.Id, v); }));
            Card(null, "Upload URL", null, Field(S.CustomUploadUrl, 320, delegate(string v) { S.CustomUploadUrl = v; }, "https://example.com/upload"));
            Card(null, "Form field and link key", "Field name for the file, and where the link is in a JSON reply (e.g. data.link)",
                 Field(S.CustomUploadField, 110, delegate(string v) { S.CustomUploadField = v; }, "file"),
                 Field(S.CustomUploadResponseKey, 150, delegate(string v) { S.CustomUploadResponseKey = v; }, "url"));
            Card(null, "Auth header", "Optional, e.g. Authorization with a Bearer or Client-ID value",
                 Field(S.CustomUploadHeader, 140, delegate(string v) { S.CustomUploadHeader = v; }, "Authorization"),
                 SecretField(S.CustomUploadHeaderValue, 180, delegate(string v) { S.CustomUploadHeaderValue = v; }));
        }

        // ---- Recording ----

        private void PageRecording()
        {
            string[] formats = { "MP4", "GIF" };
            Card("\uE714", "Format", "MP4 is small and smooth; GIF plays anywhere, even in chats and docs",
                 Combo(formats, Math.Max(0, Array.IndexOf(formats, S.RecordFormat)), delegate(int i) { S.RecordFormat = formats[i]; }, 140));
            Card("\uE916", "Frame rate", Plan.IsPro ? "GIF recordings are limited to 20 fps" : "Free records up to 720p at " + 30 + " fps. GIF recordings are limited to 20 fps",
                 IntCombo(new[] { 10, 15, 24, 30, 60 }, Plan.IsPro ? S.RecordFps : Math.Min(S.RecordFps, 30), v => v + " fps", delegate(int v) { if (v > 30 && !Plan.Require("video-hd")) { ShowPage(page); return; } S.RecordFps = v; }, 140)).Pro = true;
            Card("\uE8B0", "Show mouse pointer", "Include the cursor in recordings", Toggle(S.RecordCursor, v => S.RecordCursor = v));
            Card("\uE823", "3-second countdown", "Gives you time to get ready before recording starts", Toggle(S.RecordCountdown, v => S.RecordCountdown = v));
        }

        // ---- Appearance ----

        private void PageAppearance()
        {
            // Skins sit in their own card at the top; picking one re-themes the app immediately.
            SkinPicker skins = new SkinPicker(S.Skin);
            // A Pro skin without Pro rebuilds the page, reverting the picker. An allowed skin is
            // applied across the app, updates the tray pet, plays its sound and rebuilds the page
            // so the other cards show the new values.
            skins.ValueChanged += delegate
            {
                if (!Plan.FreeSkin(skins.Value) && !Plan.Require("themes")) { ShowPage(page); return; }
                Skins.Use(S, skins.Value);
                app.ApplyTheme();
                app.UpdatePet();
                Sound.Play(S);
                ShowPage(page);
            };
            // The description depends on whether the default skin is in use.
            Card("\uE790", "Theme", Skins.IsDefault(S) ? "A whole look in one click: colours, corners, font, preview effect, capture sound and animation" : "Your skin sets the colours. Pick Windows to use the theme and accent below.").SetBottom(skins);

            Section("Look and feel");
            Card("\uE91F", "Corners", "Square, softly rounded or extra round — buttons, cards, menus and windows",
                 Combo(Skins.CornerNames, Math.Max(0, Array.IndexOf(Skins.CornerIds, S.UiCorners ?? "")),
                       delegate(int i) { if (!Plan.Require("themes")) { ShowPage(page); return; } S.UiCorners = Skins.CornerIds[i]; app.ApplyTheme(); ShowPage(page); }, 200)).Pro = true;
            Card("\uE8D2", "Font", "Funnel Sans, Segoe UI, a monospace or a serif across the app",
                 Combo(Skins.FontNames, Math.Max(0, Array.IndexOf(Skins.FontIds, S.UiFont ?? "")),
                       delegate(int i) { if (!Plan.Require("themes")) { ShowPage(page); return; } S.UiFont = Skins.FontIds[i]; app.ApplyTheme(); ShowPage(page); }, 200)).Pro = true;
            Card("\uE81E", "Borders", "Hairline outlines or bold, high-contrast ones",
                 Combo(Skins.BorderNames, Math.Max(0, Array.IndexOf(Skins.BorderIds, S.UiBorders ?? "")),
                       delegate(int i) { if (!Plan.Require("themes")) { ShowPage(page); return; } S.UiBorders = Skins.BorderIds[i]; app.ApplyTheme(); ShowPage(page); }, 200)).Pro = true;

            Section("Windows look");
            string[] modes = { "System", "Light", "Dark" };
            Card("\uE706", "App theme", "Light, dark, or follow your Windows setting",
                 Combo(new[] { "Use system setting", "Light", "Dark" }, Math.Max(0, Array.IndexOf(modes, S.ThemeMode)), delegate(int i) { S.ThemeMode = modes[i]; app.ApplyTheme(); }, 200));
            // One row of accents: Windows' own first, then the presets.
            List<SwatchItem> items = new List<SwatchItem>
            {
                new SwatchItem("System", Theme.AccentNames[0], delegate { return new[] { Theme.SystemAccentBase() }; }, "\uE770")
            };
            for (int i = 1; i < Theme.AccentPresets.Length; i++)
            {
                // Declared inside the loop, so each swatch's delegate keeps its own colour.
                Color c = Theme.AccentPresets[i];
                items.Add(new SwatchItem(Theme.ToHex(c), Theme.AccentNames[i], delegate { return new[] { c }; }, null));
            }
            // All accents sit in a single row. A choice is stored and applied to the app
            // immediately.
            SwatchPicker picker = new SwatchPicker(new List<SwatchItem[]> { items.ToArray() }, S.AccentColor);
            picker.ValueChanged += delegate { S.AccentColor = picker.Value; app.ApplyTheme(); };
            Card("\uE790", "Accent colour", "Used for buttons, selections and highlights. The first swatch follows Windows.").SetBottom(picker);

            Section("Preview");
            ToggleSwitch preview = new ToggleSwitch(true);
            Card("\uE7B3", "This is how controls look", "Buttons, switches and selections update instantly",
                 new FluentButton("Standard", null, ButtonKind.Standard), new FluentButton("Accent", null, ButtonKind.Accent), preview);
        }

        // ---- Fun ----

        private void PageFun()
        {
            Intro("Little extras that make screenshots more fun. Your progress is stored on this PC only.");
            // The streak appears only once it is longer than one day.
            Card("\uE76E", "Achievements & pet", Fun.PetName + " · level " + Fun.LevelNow + " " + Fun.StageName + " · " + Fun.Stats.Unlocked.Count + " of " + Fun.All.Length + " achievements" + (Fun.Streak > 1 ? " · " + Fun.Streak + "-day streak" : ""),
                 Button("Open", null, AchievementsForm.Open, ButtonKind.Accent));

            Section("Tray pet");
            Card("\uE80F", "Pet in the tray", "Show your pet instead of the Valroria logo — it hops when you capture and evolves as you level up",
                 Toggle(S.TrayPet, v => { S.TrayPet = v; app.UpdatePet(); }));
            // Blank names are ignored, so the field can be cleared while typing without wiping the
            // pet's name. Other names are trimmed, saved to the progress store and shown on the
            // tray pet.
            Card("\uE8AC", "Pet name", null, Field(Fun.PetName, 200, delegate(string v) { if (string.IsNullOrWhiteSpace(v)) return; Fun.Stats.PetName = v.Trim(); Fun.Save(); app.UpdatePet(); }, "Snappy"));
            Card("\uE899", "Reactions in the preview", "Shows the XP you earned and a line from your pet after each capture", Toggle(S.PetReactions, v => S.PetReactions = v));
            Card("\uE7E7", "Achievement pop-ups", "Celebrate unlocks and level-ups with a confetti toast", Toggle(S.AchievementToasts, v => S.AchievementToasts = v));

            Section("Capture");
            AnimationCard();
            // Opens the skin picker by page name rather than by index.
            Card("\uE790", "Skins", "Kawaii Pastel, Cyber Neon, Matcha, Midnight, Sunset, Y2K…", Button("Choose", null, delegate { ShowPage("Appearance"); }));

            Section("Progress");
            Card("\uE72C", "Reset progress", "Start over with a fresh egg: clears XP, streaks, stats and achievements", Button("Reset", null, delegate
            {
                // Nothing is reset unless the user answers Yes.
                if (MessageBox.Show(this, "Reset all achievements, streaks and your pet's level?", "Valroria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                string name = Fun.PetName;               // keep the name the user chose
                Fun.Reset(name);
                // The tray pet and this page are refreshed to show the reset progress.
                app.UpdatePet();
                ShowPage(page);
            }));
        }

        // ---- Plan & licence ----

        private void PagePlan()
        {
            PlanTier tier = Plan.Tier;
            // Null when no licence is stored; every use below checks for that.
            License.State lic = License.Current;
            Intro(tier == PlanTier.Free
                ? "You're on Valroria Free: every capture and markup tool, for good. Pro is a one-time purchase that adds bigger exports, full video and every look."
                : "Thank you for supporting Valroria! Your license is for life, with no subscription.");
            Card("\uE734", "Valroria " + Plan.Name(tier),
                tier == PlanTier.Free ? VideoQuota.Summary : ((lic != null ? lic.Product : null) ?? "Lifetime license") + (lic != null && lic.Email != null ? "  ·  " + lic.Email : ""),
                tier == PlanTier.Free ? Button("Upgrade", null, delegate { PaywallForm.Open("upgrade"); ShowPage(page); }, ButtonKind.Accent) : null);
            if (lic != null)
            {
                // A notice is added while the licence needs an online check.
                Card("\uE8D7", "License key", License.Masked(lic.Key) + (License.NeedsCheck ? "  ·  not confirmed for 30 days: connect to the internet to keep Pro" : ""));
                // A device count of 0 or less is shown as 1 device.
                Card("\uE7F4", "This device", License.DeviceName + "  ·  the key works on " + Math.Max(1, lic.Devices) + (lic.Devices > 1 ? " devices" : " device"),
                     Button("Deactivate", null, DeactivateLicense));
            }
            else
            {
                // The same paywall window handles both upgrading and entering a key; the page is
                // rebuilt afterwards in case the plan changed.
                Card("\uE8D7", "Have a license key?", "It's in your receipt email. Activate it on this PC", Button("Enter key", null, delegate { PaywallForm.Open("upgrade"); ShowPage(page); }));
            }
            Card("\uE774", "Compare plans", "Free, Pro ($22, " + 1 + " device) and Pro Max ($72, " + 5 + " devices), both lifetime", Button("Pricing", null, delegate { OpenUrl(Plan.PricingUrl); }));
        }

        private void DeactivateLicense()
        {
            // Only proceeds when the user confirms with OK.
            if (MessageBox.Show(this, "Deactivate Valroria Pro on this PC? The key's seat is freed so you can use it on another device. This PC goes back to Free.",
                "Valroria", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            Cursor = Cursors.WaitCursor;
            // Deactivation runs on a worker thread so the window stays responsive, with the wait
            // cursor shown until the result is posted back.
            System.Threading.Thread t = new System.Threading.Thread(delegate()
            {
                // Returns an error message, or null when it succeeds; the result handling runs
                // back on the UI thread.
                string err = License.Deactivate();
                try
                {
                    // BeginInvoke throws when the window's handle is already gone, for example
                    // after it was closed; the catch keeps the worker thread from failing in that
                    // case.
                    BeginInvoke(new Action(delegate()
                    {
                        Cursor = Cursors.Default;
                        if (err != null) MessageBox.Show(this, err, "Valroria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Plan listeners are told about the change whether or not an error was
                        // shown, and the page is rebuilt to show the current tier.
                        Plan.RaiseChanged();
                        ShowPage(page);
                    }));
                }
                catch { }
            });
            // A background thread does not keep the process running if the app exits before the
            // call returns.
            t.IsBackground = true;
            t.Start();
        }

        // ---- Help ----

        private void PageHelp()
        {
            Intro("Questions, bugs or ideas? Reports open as a ready-to-send email in your mail app, so you can see exactly what's sent.");
            Card("\uE774", "Help center", "Guides and answers on screenshot-tool.example/help", Button("Open", "\uE8A7", Help.OpenHelpCenter));
            Card("\uE765", "Keyboard shortcuts", "See and change every hotkey", Button("Show", null, delegate { ShowPage("Hotkeys"); }));
            Card("\uE768", "Take the tour", "A one-minute guided walkthrough: your first capture, the editor and the tray",
                Button("Start", null, delegate { Close(); Tour.Start(app); }));
            Card("\uE7BE", "Getting started", "The quick guide: your shortcuts and where everything is", Button("Show", null, delegate { app.ShowWelcome(false); }));
            Card("\uE789", "What's new", "Everything added in Valroria 3.2", Button("Show", null, delegate { app.ShowWelcome(true); }));

            Section("Feedback");
            Card("\uEBE8", "Report a bug", "Something broken or confusing? Your last screenshot and system info can be attached.",
                Button("Report", null, delegate { FeedbackForm.Open(app, 0); }, ButtonKind.Accent));
            Card("\uEA80", "Suggest a feature", "Tell us what would make Valroria better for you", Button("Suggest", null, delegate { FeedbackForm.Open(app, 1); }));
            Card("\uE715", "Contact us", "support@screenshot-tool.example", Button("Write", null, delegate { FeedbackForm.Open(app, 2); }));

            Section("About");
            // Collected once when the page is built; Copy puts this same text on the clipboard.
            string info = Help.SystemInfo();
            SettingCard sys = null;
            sys = Card("\uE946", "System info", info, Button("Copy", "\uE8C8", delegate
            {
                // Setting the clipboard can fail while another process holds it. In that case
                // nothing happens and the description is left as it was.
                try { Clipboard.SetText(info); sys.SetDescription("Copied — " + info); } catch { }
            }));
        }

        // ---- General ----

        private void PageGeneral()
        {
            // The switch starts from the registry, not from the settings file, so it shows whether
            // the Run value really exists.
            Card("\uE7E8", "Start with Windows", "Launch Valroria in the tray when you sign in", Toggle(IsStartupEnabled(), SetStartup));
            Card("\uE838", "Screenshots folder", app.Folder, IconButton("\uE8A7", "Open folder", delegate { OpenInExplorer(app.Folder); }));
            Card("\uE713", "Settings file", Path.Combine(AppSettings.Dir, "settings.ini"), IconButton("\uE8A7", "Open folder", delegate { OpenInExplorer(AppSettings.Dir); }));
            Card("\uE72C", "Reset settings", "Restore every option, hotkey and sound to its default", Button("Reset", null, delegate
            {
                if (MessageBox.Show(this, "Reset all Valroria settings to their defaults?", "Valroria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Copies fresh defaults into the existing settings object instead of replacing it,
                // so everything that reads app.Settings sees the reset. The schema version stays, so
                // the next start runs no migration on the reset file. The theme is reapplied and
                // the page rebuilt.
                S.CopyFrom(new AppSettings { UiVersion = S.UiVersion });
                app.ApplyTheme();
                ShowPage(page);
            }));

            Section("Tray icon");
            Card("\uE8B3", "Left-click the tray icon", "Quick actions fan out from the tray icon as cards, or open as a compact panel",
                 Combo(new[] { "Quick actions fan", "Quick actions panel", "Capture region" },
                       S.TrayClick == "Region" ? 2 : (S.TrayClick == "Panel" ? 1 : 0),
                       delegate(int i) { S.TrayClick = (i == 2 ? "Region" : (i == 1 ? "Panel" : "Fan")); }, 200));
            // Slot labels come from the stored list. Position 0 of choices is "(empty)", so every
            // id's index is shifted by one.
            List<string> slots = QuickActions.Parse(S.QuickActions).ToList();
            string[] choices = new[] { "(empty)" }.Concat(QuickActions.Names).ToArray();
            for (int slot = 0; slot < 4; slot++)
            {
                // Each combo's handler captures its own slot number.
                int s = slot;
                // An id missing from QuickActions.Ids gives -1 + 1 = 0, so it is shown as
                // "(empty)", and so is any slot past the end of the stored list.
                int cur = s < slots.Count ? Array.IndexOf(QuickActions.Ids, slots[s]) + 1 : 0;
                Card(slot == 0 ? "\uE945" : null, "Quick action " + (slot + 1), slot == 0 ? "Shown highlighted, first in the panel" : null,
                     Combo(choices, cur, delegate(int i)
                     {
                         // Starts from the stored setting rather than the slots read at page
                         // build, so changes made since then are kept.
                         List<string> ids = QuickActions.Parse(S.QuickActions).ToList();
                         while (ids.Count <= s) ids.Add("");
                         ids[s] = (i == 0 ? "" : QuickActions.Ids[i - 1]);
                         // Empty entries and repeated ids are dropped before joining, so later
                         // actions move forward. With "a,b,c", emptying slot 2 stores "a,c", and
                         // setting slot 4 while only two are stored pads the list to [a, b, "", d]
                         // and stores "a,b,d".
                         S.QuickActions = string.Join(",", ids.Where(x => x.Length > 0).Distinct());
                     }, 180));
            }

            Section("History");
            Card("\uE823", "Keep a history", "Remember recent captures and recordings so you can find them again", Toggle(S.HistoryEnabled, v => S.HistoryEnabled = v));
            // A stored size not in the list is added by IntCombo, so the current limit is always
            // shown.
            Card("\uE81C", "History size", "Older items drop off; files you saved yourself are never deleted", IntCombo(new[] { 50, 100, 200, 500, 1000 }, S.HistoryMax, v => v + " items", v => S.HistoryMax = v, 140));
            // The count is read when the page is built and refreshed by the rebuild after Clear.
            Card("\uE838", "Browse history", app.History.Items.Count + " items", Button("Open", null, app.OpenHistory), Button("Clear", null, delegate
            {
                if (MessageBox.Show(this, "Remove everything from the history?\n\nFiles you saved yourself are kept.", "Valroria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { app.History.Clear(); ShowPage(page); }
            }));

            Section("Updates");
            Card("\uE895", "Check for updates automatically", "Looks for a new version on screenshot-tool.example once a day. Nothing installs until you click Update.", Toggle(S.AutoUpdate, v => S.AutoUpdate = v));
            SettingCard upd = null;
            // Declared before the card so the check's callback can update the card. A late result
            // is ignored once the page has been rebuilt and the card disposed.
            upd = Card("\uE896", "Check now", UpdateStatus(), Button("Check", null, delegate
            {
                upd.SetDescription("Checking…");
                Updater.Check(true, m => { if (!upd.IsDisposed) upd.SetDescription(m); });
            }));

            Section("About");
            Card("\uE946", "Getting started guide", "Your shortcuts, and what's new in this version", Button("Show", null, delegate { app.ShowWelcome(false); }));
            Card("\uE946", "Valroria 3.2", "Screenshot tool for Windows — global hotkeys, native resolution, quick editor, timers and sounds.",
                Button("screenshot-tool.example", "\uE774", delegate { OpenUrl("https://screenshot-tool.example"); }));
        }

        /// <summary>
        /// A known newer version takes priority. Otherwise the line shows the last check time when
        /// it parses, or only the installed version.
        /// </summary>
        private string UpdateStatus()
        {
            if (Updater.Available != null) return "Valroria " + Updater.Available.Version + " is available.";
            DateTime last;
            // Parsed with the invariant culture and round-trip style, so the stored text is read
            // the same way whatever the user's locale.
            if (DateTime.TryParse(S.LastUpdateCheck, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out last))
                return "You have 3.2  ·  last checked " + last.ToString("d MMM, HH:mm");
            return "You have 3.2";
        }

        // ---- Registry / filesystem helpers ----

        private static bool IsStartupEnabled()
        {
            // Startup counts as on only when the Run key exists and holds the app's value; any
            // registry error counts as off.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("Valroria") != null; } catch { return false; }
        }

        private static void SetStartup(bool on)
        {
            try
            {
                // CreateSubKey opens the key, or creates it when it is missing, with write access.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The executable path is quoted so a path with spaces is started as one
                    // program. Turning startup off deletes the value only when it exists; any
                    // registry error is ignored and the switch is left as it is.
                    if (on) k.SetValue("Valroria", "\"" + Application.ExecutablePath + "\"");
                    else if (k.GetValue("Valroria") != null) k.DeleteValue("Valroria");
                }
            }
            catch { }
        }

        /// <summary>
        /// A file path opens Explorer with that file selected. Any other path is created as a
        /// folder first, which does nothing if it already exists, and then opened. Failures are
        /// ignored.
        /// </summary>
        private static void OpenInExplorer(string path)
        {
            try
            {
                if (File.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else { Directory.CreateDirectory(path); System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\""); }
            }
            catch { }
        }
    }
}
