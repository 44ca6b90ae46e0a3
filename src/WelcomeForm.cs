/*
 * The welcome window with two tabs. "Getting started" lists the user's own shortcuts, read from
 * the Hk* settings through HotkeyDef, and where things are: the tray click, the tray menu and the
 * editor. "What's new" lists what changed in this version, the same changes that AppSettings.Load
 * migrates older settings files to.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Getting started and what's new.</summary>
    internal static class WelcomeForm
    {
        private static Form open;

        private static readonly string[] WhatsNew = {
            "Valroria green is the new default accent|A colour you picked yourself stays. Change it in Settings › Appearance.",
            "Quick actions fan out from the tray|Left-click the tray icon for a fan of quick actions, or pick the panel or a region capture in Settings.",
            "The tray pet is off by default|Turn it on in Settings › Fun to see your level and streak on the tray icon.",
        };

        /// <summary>Opens the window on "What's new" or "Getting started"; one window at a time.</summary>
        public static void Open(TrayApp app, bool whatsNew)
        {
            if (open != null && !open.IsDisposed) open.Close();
            var f = open = new Form
            {
                Text = "Welcome to Valroria", Icon = app.AppIcon, Font = Theme.UI(10f), BackColor = Theme.Bg,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(Dpi.S(520), Dpi.S(560))
            };
            f.HandleCreated += delegate { Theme.StyleWindow(f); };
            int p = Dpi.S(24), w = f.ClientSize.Width - p * 2;
            var heading = new FluentLabel("Welcome to Valroria " + Updater.Current, Theme.Semibold(15f));
            heading.SetBounds(p, Dpi.S(20), w, Dpi.S(30));
            var tabs = new SegmentedControl(new[] { "Getting started", "What's new" }) { SelectedIndex = whatsNew ? 1 : 0 };
            tabs.SetBounds(p, Dpi.S(60), w, Dpi.S(40));
            var list = new Panel { AutoScroll = true, BackColor = Theme.Bg };
            list.SetBounds(p, Dpi.S(112), w, f.ClientSize.Height - Dpi.S(112) - p - Dpi.S(46));
            var close = new FluentButton("Close", null, ButtonKind.Accent) { Width = Dpi.S(96) };
            close.SetBounds(p + w - close.Width, f.ClientSize.Height - p - Dpi.S(34), close.Width, Dpi.S(34));
            close.Click += delegate { f.Close(); };
            Action fill = () =>
            {
                list.Controls.Clear();
                int y = 0, rw = w - Dpi.S(20);
                foreach (string row in tabs.SelectedIndex == 1 ? WhatsNew : GettingStarted(app.Settings))
                {
                    string[] parts = row.Split('|');
                    var title = new FluentLabel(parts[0], Theme.Semibold(10.5f)) { BackColor = Theme.Bg };
                    title.SetBounds(0, y, rw, Dpi.S(24));
                    var desc = new FluentLabel(parts[1], Theme.UI(9.5f), TextRole.Secondary, true) { BackColor = Theme.Bg };
                    desc.SetBounds(0, y + Dpi.S(24), rw, desc.StackHeight(rw));
                    list.Controls.Add(title); list.Controls.Add(desc);
                    y = desc.Bottom + Dpi.S(12);
                }
            };
            tabs.SelectedIndexChanged += delegate { fill(); };
            fill();
            f.Controls.AddRange(new Control[] { heading, tabs, list, close });
            foreach (Control c in f.Controls) c.BackColor = Theme.Bg;
            f.Show(); f.Activate();
        }

        /// <summary>The user's shortcuts, then where things are; each row is "title|text".</summary>
        private static string[] GettingStarted(AppSettings s)
        {
            Func<string, string, string> key = (name, chord) =>
            {
                HotkeyDef def = HotkeyDef.Parse(chord);
                return name + "|" + (def.IsEmpty ? "No hotkey set — add one in Settings › Hotkeys." : def.ToString());
            };
            string click = s.TrayClick == "Region" ? "starts a region capture"
                : s.TrayClick == "Panel" ? "opens the quick panel" : "fans out the quick actions";
            return new[] {
                key("Capture a region", s.HkRegion), key("Capture the active window", s.HkWindow),
                key("Capture the current monitor", s.HkMonitor), key("Capture all screens", s.HkAllScreens),
                key("Delayed capture", s.HkDelayed), key("Copy text from the screen", s.HkText),
                key("Repeat the last region", s.HkRepeat), key("Record the screen", s.HkRecord),
                key("Scrolling capture", s.HkScroll), key("Open history", s.HkHistory),
                "The tray icon|A left-click " + click + "; a right-click opens the menu with history, settings and help.",
                "The editor|Draw arrows, boxes, text and steps, blur or redact, then copy, save, share or make a mockup.",
            };
        }
    }
}
