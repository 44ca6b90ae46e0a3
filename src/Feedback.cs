/*
 * Builds a support email from a three-tab form and hands it to the user's mail client. The file
 * also holds shared animation timing, a spring value and a self-drawn button. FeedbackForm.Open
 * keeps a single window, and Relayout rebuilds labels, box sizes and toggles for the current tab.
 * Send validates, saves the last image as a temp PNG, then passes subject, body and path to
 * Help.Compose. Compose tries Simple MAPI on a background STA thread; if that fails, it falls back
 * to a mailto URL plus the clipboard on the UI thread. One Anim timer drives every Tween, Intro
 * fade and Spring frame until each callback returns false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Windows.Storage;

namespace Valroria
{
    // Help & feedback. The report leaves through the mailbox the user already has,
    // as a message they can read and change before it goes anywhere.
    static class Help
    {
        // Where reports land. Sending goes through the mailbox the user already owns.
        public const string SupportEmail = "support@helpdesk.example";
        internal static string HelpCenter { get { return "https://helpdesk.example/help"; } }

        /// <summary>
        /// Launches the help page through the shell's default handler, and any failure is
        /// swallowed, so the click then does nothing.
        /// </summary>
        internal static void OpenHelpCenter()
        {
            SettingsForm.OpenUrl(HelpCenter);
        }

        // What the support team asks for every time: the build, the OS and the displays.
        // Gathered here instead of at every desk, and pasted into the report by default.
        internal static string SystemInfo()
        {
            // Stays as the bare platform name when the registry read fails, including when a
            // missing key leaves k null and the empty catch takes over.
            string os = "Windows";
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string product = k.GetValue("ProductName") as string ?? "Windows";
                    string build = k.GetValue("CurrentBuildNumber") as string ?? "";
                    // Only a build that parses as 22000 or higher is renamed; an empty or
                    // non-numeric build skips the rewrite and shows as empty inside the build
                    // parentheses.
                    int n; if (int.TryParse(build, out n) && n >= 22000)
                        product = product.Replace("Windows 10", "Windows 11");    // the key has not been corrected since
                    string display = k.GetValue("DisplayVersion") as string;
                    // For example, build 22000 with UBR 5 gives "Windows 11 Pro <display> (build
                    // 22000.5)"; a missing UBR drops the dot part, and a missing display version
                    // drops that word.
                    os = product + (display != null ? " " + display : "") + " (build " + build
                       + (k.GetValue("UBR") != null ? "." + k.GetValue("UBR") : "") + ")";
                }
            }
            catch { }
            // Lists each monitor's pixel bounds in enumeration order, so two screens give
            // "1920×1080, 2560×1440".
            string screens = string.Join(", ", Screen.AllScreens.Select(s => s.Bounds.Width + "×" + s.Bounds.Height));
            // The scale is Dpi.Factor rounded to a whole percent, so a factor of 1.25 prints 125%.
            // The result is one dot-separated line that the form shows and that bug reports
            // append.
            return "Valroria " + Updater.Current
                + " · " + os
                + " · screens " + screens + " at " + (int)Math.Round(Dpi.Factor * 100) + "% · "
                + CultureInfo.CurrentUICulture.Name + " · .NET " + Environment.Version;
        }

        /// <summary>
        /// Mirrors the Simple MAPI message layout field for field: the sequential order and ANSI
        /// strings must match the native struct, so fields can't be reordered or retyped.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        /// <summary>
        /// The recipient entry that MapiMessage.recips points to; only class, name and address are
        /// filled, and the entry ID stays empty.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        class MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eidSize;
            public IntPtr entryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        class MapiFileDesc
        {
            public int reserved;
            public int flags;
            /// <summary>
            /// -1 leaves placing the attachment to the mail client instead of tying it to a
            /// character offset in the body.
            /// </summary>
            public int position = -1;
            public string path;
            public string name;
            public IntPtr type;
        }

        /// <summary>
        /// Called with a null session, so Simple MAPI logs on by itself; Compose treats a return of
        /// 0 as sent and 1 as cancelled by the user.
        /// </summary>
        [DllImport("mapi32.dll", CharSet = CharSet.Ansi)]
        static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        // Prepares an email in the user's mail application. `attachment` may be null.
        internal static void Compose(TrayApp app, string subject, string body, string attachment)
        {
            // Runs on its own background thread because, with the dialog flag, MAPISendMail blocks
            // until the user closes the compose window, and the tray UI must keep running
            // meanwhile.
            var th = new System.Threading.Thread(delegate ()
            {
                // Stays -1 if any step throws, so an exception is handled like a missing mail
                // client and goes down the mailto route.
                int rc = -1;
                IntPtr recipBlock = IntPtr.Zero, fileBlock = IntPtr.Zero;
                try
                {
                    var recip = new MapiRecipDesc { recipClass = 1 /* MAPI_TO */, name = "Valroria", address = "SMTP:" + SupportEmail };
                    // The recipient is copied into unmanaged memory because MapiMessage holds only
                    // a pointer to it.
                    recipBlock = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiRecipDesc)));
                    Marshal.StructureToPtr(recip, recipBlock, false);
                    var msg = new MapiMessage { subject = subject, noteText = body, recipCount = 1, recips = recipBlock };
                    if (attachment != null)
                    {
                        // The client gets the full temp path to read from and the bare file name
                        // to display.
                        var file = new MapiFileDesc { path = attachment, name = Path.GetFileName(attachment) };
                        fileBlock = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiFileDesc)));
                        Marshal.StructureToPtr(file, fileBlock, false);
                        msg.fileCount = 1; msg.files = fileBlock;
                    }
                    // MAPI_DIALOG (8) shows the user's own new-message window, pre-filled; MAPI_LOGON_UI (1) lets it pick a profile.
                    rc = MAPISendMail(IntPtr.Zero, IntPtr.Zero, msg, 8 | 1, 0);
                }
                catch { }
                finally
                {
                    // Freed only after the blocking call returns, because the mail client reads
                    // these blocks for as long as its dialog is open.
                    if (recipBlock != IntPtr.Zero) Marshal.FreeHGlobal(recipBlock);
                    if (fileBlock != IntPtr.Zero) Marshal.FreeHGlobal(fileBlock);
                }
                // Any other code, including the -1 left by an exception, continues to the fallback
                // below.
                if (rc == 0 || rc == 1) return;       // sent / user cancelled — nothing to fall back to

                // No simple-MAPI client (common on newer Windows, where the handler is absent): hand the message to the URL protocol.
                app.Invoke(new Action(delegate ()
                {
                    // Runs on the UI thread through app.Invoke. The full text goes to the
                    // clipboard first, so nothing is lost when the URL body is shortened.
                    try { Clipboard.SetText(subject + "\r\n\r\n" + body); } catch { }
                    // Keeps the URL short: a 4000-character body becomes its first 1500 characters
                    // plus an ellipsis, and escaping lengthens that further.
                    string b = body.Length > 1500 ? body.Substring(0, 1500) + "…" : body;
                    // EscapeDataString encodes spaces, ampersands and line breaks, so subject and
                    // body each stay one query value.
                    SettingsForm.OpenUrl("mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(b));
                    // A mailto URL cannot carry files, so the user is told where the saved
                    // screenshot is only when there was one.
                    if (attachment != null)
                        MessageBox.Show("Your email app opened without the screenshot (it doesn't accept attachments from other apps).\n\n"
                                      + "Attach it from:\n" + attachment + "\n\n"
                                      + "The report text is also on your clipboard.", "Valroria",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            });
            // The apartment state must be set before Start; setting it on a running thread throws.
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            // A background thread, so a compose window left open does not keep the process alive
            // at exit.
            th.IsBackground = true; th.Start();
        }
    }

    // -------------------------------------------------------------------------
    //  The support window. One widget with three ways in — bug, idea, other —
    //  because they are the same conversation and people drift between them.
    // -------------------------------------------------------------------------
    class FeedbackForm : Form
    {
        /// <summary>
        /// Open reuses this instance until the window is closed and disposed.
        /// </summary>
        static FeedbackForm open;                                  // only one helpdesk at a time
        readonly TrayApp app;
        readonly SegmentedControl switcher;
        readonly FluentLabel heading, sub, error, infoLine;
        readonly FluentLabel[] labels;
        readonly FluentTextBox[] boxes;
        readonly ToggleSwitch attach, sysInfo;
        readonly FluentLabel attachLabel, sysInfoLabel;
        readonly FluentButton send, copy, cancel;
        /// <summary>
        /// Read once at construction, so the preview line and the sent text always match, even if
        /// the displays change while the window is open.
        /// </summary>
        readonly string info;

        /// <summary>
        /// One row per tab, indexed by switcher.SelectedIndex: bug, idea, contact. Column i labels
        /// boxes[i]. A null hides that box and makes Body skip it.
        /// </summary>
        static readonly string[][] Fields = {
            new[] { "Summary", "What happened?", "Steps to reproduce", "What did you expect instead?" },
            new[] { "Your idea in one line", "Describe it", "How would it help you?", null },
            new[] { "Subject", "Message", null, null } };
        /// <summary>
        /// The placeholder for the first box, one per tab in the same order as Fields.
        /// </summary>
        static readonly string[] Cues = {
            "Copy does nothing after cropping",               // phrased like a user, not a developer
            "Blur faces in screen recordings",
            "Question about Valroria Pro" };
        /// <summary>
        /// Visible line count per box column: 1 gives a single-line box, and more gives a multiline
        /// box whose height grows with the count.
        /// </summary>
        static readonly int[] BoxLines = { 1, 4, 4, 2 };

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wp, string lp);
        // 0x1501 = EM_SETCUEBANNER

        internal static void Open(TrayApp app, int tab)
        {
            // An existing window is moved to the requested tab and brought forward instead of a
            // second one opening.
            if (open != null && !open.IsDisposed) { open.switcher.SelectedIndex = tab; open.Activate(); return; }
            open = new FeedbackForm(app, tab); open.Show(); open.Activate();
        }

        FeedbackForm(TrayApp app, int tab)
        {
            // Hooked first, so the fade-in runs on the first Shown event.
            Anim.Intro(this);
            this.app = app;
            Text = "Help and feedback";
            Icon = app.AppIcon;
            Font = Theme.UI(10f);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Lets OnKeyDown see Escape and Ctrl+Enter even while a text box has focus.
            KeyPreview = true;
            HandleCreated += delegate { Theme.StyleWindow(this); };

            heading = new FluentLabel("How can we help?", Theme.Semibold(15f), TextRole.Primary, false);
            sub = new FluentLabel("This opens a ready-to-send email in your mail app. Nothing is uploaded on its own.", Theme.UI(9.5f), TextRole.Secondary, false);
            switcher = new SegmentedControl(new[] { "Report a bug", "Suggest a feature", "Contact us" },
                new[] { "\uEBE8",      // bug
                        "\uEA80",      // lightbulb
                        "\uE715" });   // contact
            // Set before the change handler is attached, so the start index can't reach a handler
            // that uses the error label, which does not exist yet.
            switcher.SelectedIndex = tab;
            switcher.SelectedIndexChanged += delegate { error.Text = ""; Relayout(); };
            Controls.AddRange(new Control[] { heading, sub, switcher });

            // All four label-and-box pairs always exist, and Relayout only hides the ones a tab
            // doesn't use, so text typed on one tab survives a switch.
            labels = new FluentLabel[4]; boxes = new FluentTextBox[4];
            for (int i = 0; i < 4; i++)
            {
                labels[i] = new FluentLabel("", Theme.Semibold(9.5f), TextRole.Primary, false);
                boxes[i] = new FluentTextBox();
                if (BoxLines[i] > 1) { boxes[i].Box.Multiline = true; boxes[i].Box.AcceptsReturn = true; boxes[i].Box.ScrollBars = ScrollBars.None; }
                Controls.Add(labels[i]); Controls.Add(boxes[i]);
            }
            // A cue banner needs a live handle, so it is applied once the first box's handle
            // exists and again in every Relayout.
            boxes[0].Box.HandleCreated += delegate { SetCue(); };

            // The toggle starts on, and can be used, only when there is a last image.
            attach = new ToggleSwitch(app.LastImage != null);
            attachLabel = new FluentLabel(app.LastImage != null ? "Attach my last screenshot" : "Attach my last screenshot (none yet)",
                                          Theme.UI(9.75f), TextRole.Primary, false);
            attach.Enabled = app.LastImage != null;
            sysInfo = new ToggleSwitch(true);
            sysInfoLabel = new FluentLabel("Include system info", Theme.UI(9.75f), TextRole.Primary, false);
            info = Help.SystemInfo();
            infoLine = new FluentLabel(info, Theme.UI(8.5f), TextRole.Tertiary, true);
            // The preview line follows the toggle, so users see exactly what will be appended.
            sysInfo.CheckedChanged += delegate { infoLine.Visible = sysInfo.Checked; };
            error = new FluentLabel("", Theme.UI(9.5f), TextRole.Primary, false); error.Tint = Color.FromArgb(232, 72, 85);
            Controls.AddRange(new Control[] { attach, attachLabel, sysInfo, sysInfoLabel, infoLine, error });

            cancel = new FluentButton("Cancel", null, ButtonKind.Standard) { Width = Dpi.S(96) };
            cancel.Click += delegate { Close(); };
            copy = new FluentButton("Copy text", "\uE8C8", ButtonKind.Standard) { Width = Dpi.S(130) };
            copy.Click += delegate
            {
                // Uses the same check as Send, so an empty summary or description shows the error
                // and focuses the empty box.
                if (!ValidateFields()) return;
                // Clipboard failures are swallowed. On success the button reads Copied until the
                // next Relayout resets it.
                try { Clipboard.SetText(Subject() + "\r\n\r\n" + Body()); error.Text = ""; copy.Text = "Copied"; }
                catch { }
            };
            send = new FluentButton("Send email", "\uE724", ButtonKind.Accent) { Width = Dpi.S(140) };
            send.Click += delegate { Send(); };
            Controls.AddRange(new Control[] { cancel, copy, send });
            // Cleared so that Enter inside multiline boxes inserts a line and Escape reaches only
            // OnKeyDown.
            AcceptButton = null; CancelButton = null;
            // Theme.Changed is static, so Dispose unsubscribes; otherwise a closed form would stay
            // referenced and keep being restyled.
            Theme.Changed += ApplyTheme;
            ApplyTheme(); Relayout();
        }

        void ApplyTheme()
        {
            BackColor = Theme.Bg;
            // Children take the page colour too, because the self-drawn controls clear to their
            // BackColor before painting.
            foreach (Control c in Controls) c.BackColor = Theme.Bg;
            Theme.StyleWindow(this);
            Invalidate(true);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Ctrl+Enter sends from anywhere, while plain Enter stays with the boxes as a new
            // line.
            if (e.KeyCode == Keys.Escape) { Close(); }
            else if (e.KeyCode == Keys.Return && e.Control) { Send(); }
            base.OnKeyDown(e);
        }

        void SetCue()
        {
            // A wParam of 1 keeps the cue shown while the box has focus; the cue text follows the
            // current tab.
            if (boxes[0].Box.IsHandleCreated) SendMessage(boxes[0].Box.Handle, 0x1501, (IntPtr)1, Cues[switcher.SelectedIndex]);
        }

        void Relayout()
        {
            // One top-down pass: y moves below each placed control, and every size goes through
            // Dpi.S. The content width is 560 minus 24 on each side, which is 512 before scaling.
            int tab = switcher.SelectedIndex; int p = Dpi.S(24); int w = Dpi.S(560) - p * 2, y = Dpi.S(20);
            heading.SetBounds(p, y, w, Dpi.S(30)); y += Dpi.S(32);
            sub.SetBounds(p, y, w, Dpi.S(22)); y += Dpi.S(34);
            switcher.SetBounds(p, y, w, Dpi.S(40)); y += Dpi.S(56);

            for (int i = 0; i < 4; i++)
            {
                string t = Fields[tab][i]; bool on = t != null;
                labels[i].Visible = boxes[i].Visible = on;
                if (!on) continue;
                labels[i].Text = t; labels[i].SetBounds(p, y, w, Dpi.S(22)); y += Dpi.S(26);
                // Single-line boxes are 34 high; multiline boxes are 14 plus 20 per line, so the
                // four-line boxes get 94 and the two-line box 54 before scaling.
                int h = BoxLines[i] == 1 ? Dpi.S(34) : Dpi.S(14) + BoxLines[i] * Dpi.S(20);
                if (i == 2 && tab == 1) h = Dpi.S(74);     // shorter on the idea tab
                boxes[i].SetBounds(p, y, w, h); y += h + Dpi.S(16);
            }

            // Numbered lists look organised and take almost no guidance text.
            if (tab == 0 && boxes[2].Text.Length == 0) boxes[2].Text = "1. \r\n2. \r\n3. ";
            // An empty third box on the bug tab is prefilled with the numbered template. Leaving
            // the bug tab removes the template only if it is still exactly as inserted, so edited
            // text is kept.
            if (tab != 0 && boxes[2].Text == "1. \r\n2. \r\n3. ") boxes[2].Text = "";
            // Reapplied because the first box's placeholder differs per tab.
            SetCue();

            bool hasShot = tab != 2;                        // “contact us” is text only
            attach.Visible = attachLabel.Visible = hasShot;
            sysInfo.Visible = sysInfoLabel.Visible = tab == 0;
            infoLine.Visible = tab == 0 && sysInfo.Checked;
            if (hasShot)
            {
                attach.SetBounds(p, y, Dpi.S(44), Dpi.S(32));
                attachLabel.SetBounds(p + Dpi.S(54), y, w - Dpi.S(54), Dpi.S(32));
                y += Dpi.S(38);
                // Arriving on the idea tab always turns the screenshot off, even if the user had
                // turned it on.
                if (tab == 1) attach.Checked = false;
            }
            if (tab == 0)
            {
                sysInfo.SetBounds(p, y, Dpi.S(44), Dpi.S(32));
                sysInfoLabel.SetBounds(p + Dpi.S(54), y, w - Dpi.S(54), Dpi.S(32));
                y += Dpi.S(34);
                // The info line wraps, so its height is measured at the width it gets beside the
                // toggle column.
                int h = infoLine.StackHeight(w - Dpi.S(54));
                infoLine.SetBounds(p + Dpi.S(54), y, w - Dpi.S(54), h); y += h + Dpi.S(6);
            }
            // The error row is always reserved, so showing a message never moves the buttons.
            error.SetBounds(p, y, w, Dpi.S(22)); y += Dpi.S(30);

            // Buttons are right-aligned, placed leftward from Send with 8-pixel gaps.
            send.Location = new Point(p + w - send.Width, y);
            copy.Location = new Point(send.Left - Dpi.S(8) - copy.Width, y);
            cancel.Location = new Point(copy.Left - Dpi.S(8) - cancel.Width, y);
            copy.Text = "Copy text";
            send.Text = switcher.SelectedIndex == 2 ? "Send email" : (switcher.SelectedIndex == 1 ? "Send idea" : "Send report");
            // The window height follows the last row, so each tab sizes the dialog to its own
            // fields.
            ClientSize = new Size(Dpi.S(560), y + send.Height + p);
        }

        bool ValidateFields()
        {
            // Only the first two boxes are required on every tab, and whitespace alone counts as
            // empty.
            if (boxes[0].Text.Trim().Length == 0 || boxes[1].Text.Trim().Length == 0)
            {
                error.Text = switcher.SelectedIndex == 2 ? "Add a subject and a message first." : "Add a summary and a description first.";
                (boxes[0].Text.Trim().Length == 0 ? boxes[0] : boxes[1]).Box.Focus();
                return false;
            }
            error.Text = "";
            return true;
        }

        string Subject()
        {
            string head = boxes[0].Text.Trim();
            // Bug and idea reports get a prefix and contact mails don't; a summary of " Crash "
            // becomes "Bug: Crash".
            return switcher.SelectedIndex == 0 ? "Bug: " + head : (switcher.SelectedIndex == 1 ? "Idea: " + head : head);
        }

        string Body()
        {
            int tab = switcher.SelectedIndex;
            var b = new StringBuilder();
            // Starts at 1 because box 0 is the subject. Each filled box becomes its label, then
            // its text, then a blank line.
            for (int i = 1; i < 4; i++)
            {
                if (Fields[tab][i] == null) continue;
                string v = boxes[i].Text.Trim();
                // Trim removes the template's trailing space, so the untouched numbered list is
                // matched without it and dropped.
                if (v.Length == 0 || v == "1. \r\n2. \r\n3.") continue;
                b.Append(Fields[tab][i]).Append("\r\n").Append(v).Append("\r\n\r\n");
            }
            // Bug reports carry the full info line only when the toggle is on; the other tabs
            // always get just the app name and version.
            if (tab == 0 && sysInfo.Checked) b.Append("— ").Append(info).Append("\r\n");
            else if (tab != 0) b.Append("— Valroria ").Append(Updater.Current).Append("\r\n");
            return b.ToString();
        }

        void Send()
        {
            if (!ValidateFields()) return;
            string path = null;
            // attach.Visible rules out the contact tab, and the LastImage check covers an image
            // that is gone since the form opened.
            if (attach.Visible && attach.Checked && app.LastImage != null)
            {
                // A timestamped name keeps each report from overwriting an earlier attachment in
                // the temp folder.
                path = Path.Combine(Path.GetTempPath(), "Valroria-feedback-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                // If saving fails, the report still goes out, just without the attachment.
                try { app.LastImage.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
                catch { path = null; }
            }
            // Compose returns as soon as its thread starts, so the form closes while the mail
            // window is opening.
            Help.Compose(app, Subject(), Body(), path);
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Theme.Changed -= ApplyTheme;
            base.Dispose(disposing);
        }
    }

    // -------------------------------------------------------------------------
    //  Motion. Everything shares one clock so components can never drift.
    // -------------------------------------------------------------------------
    static class Anim
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so frame callbacks can touch controls directly;
        /// 15 ms is about 66 ticks a second.
        /// </summary>
        static readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 15 };
        /// <summary>
        /// Each entry is called once per tick and stays as long as it returns true.
        /// </summary>
        static readonly List<Func<bool>> running = new List<Func<bool>>();
        static Anim() { timer.Tick += delegate { Step(); }; }

        /// <summary>
        /// Starts the timer when it is idle. The same delegate added twice runs twice per tick.
        /// </summary>
        public static void Run(Func<bool> frame) { running.Add(frame); if (!timer.Enabled) timer.Start(); }

        static void Step()
        {
            // Works on a snapshot, so callbacks that start or end animations don't disturb this
            // pass; a callback that throws counts as finished.
            foreach (var f in running.ToArray())
            {
                bool more; try { more = f(); } catch { more = false; }
                if (!more) running.Remove(f);
            }
            // The timer stops once nothing is left, so an idle app spends no ticks.
            if (running.Count == 0) timer.Stop();
        }

        // A timed tween with an easing curve.
        public static void Tween(int ms, Func<double, double> ease, Action<double> frame, Action done = null)
        {
            // Progress comes from wall-clock time, not tick counts, so slow ticks skip ahead
            // instead of stretching the animation: with 380 ms, a tick at 190 ms gives t = 0.5.
            DateTime start = DateTime.Now;
            Run(delegate
            {
                double t = Math.Min(1, (DateTime.Now - start).TotalMilliseconds / ms);
                frame(ease(t));
                // The frame at t = 1 is always drawn before done runs.
                if (t < 1) return true;
                if (done != null) done();
                return false;
            });
        }

        public static double OutCubic(double t) { return 1 - Math.Pow(1 - t, 3); }
        /// <summary>
        /// Starts at 0 and ends at 1 but overshoots on the way: t = 0.8 gives 1 − 0.0152 + 0.036 ≈
        /// 1.021.
        /// </summary>
        public static double OutBack(double t) { return 1 + 1.9 * Math.Pow(t - 1, 3) + 0.9 * Math.Pow(t - 1, 2); }

        // Clamp an animation t-value into [0,1].
        public static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        // Fades a window in and eases it up into place the moment it is shown.
        public static void Intro(Form f)
        {
            if (f == null) return;
            f.Shown += delegate
            {
                // Remote sessions skip the effect, and the window appears in place at once.
                if (SystemInformation.TerminalServerSession) return;
                // The shown location is the resting point; the window starts 10 scaled pixels
                // lower and fully transparent.
                Point home = f.Location;
                int rise = Dpi.S(10);
                f.Opacity = 0;
                f.Location = new Point(home.X, home.Y + rise);
                Anim.Tween(380, Anim.OutBack, delegate(double t)
                {
                    if (f.IsDisposed) return;
                    // Because OutBack passes 1, the offset briefly turns negative and the window
                    // rises a little above home before settling.
                    f.Location = new Point(home.X, home.Y + (int)Math.Round(rise * (1 - t)));
                    // Opacity reaches 1 once the eased t hits 0.625, well before the motion ends.
                    f.Opacity = Math.Min(1, Math.Max(0, t * 1.6));   // fade leads, settle trails behind it
                }, delegate { if (!f.IsDisposed) { f.Location = home; f.Opacity = 1; } });
            };
        }

        // Menus and popups get a quick fade instead of the OS's hard pop.
        public static void MenuIn(ToolStripDropDown m)
        {
            if (m == null) return;
            // Set before the first frame, so the menu starts invisible rather than fully opaque.
            m.Opacity = 0;
            Tween(150, Anim.OutCubic, delegate(double t)
            {
                if (!m.IsDisposed) m.Opacity = t;
            }, delegate { if (!m.IsDisposed) m.Opacity = 1; });
        }
    }

    // A value that chases a target with a little give. Used for anything that should
    // feel like it has weight — the sample-size pill, the zoom stepper.
    class Spring
    {
        public float Value, Target;
        float velocity;
        readonly float stiffness, damping;
        readonly Action redraw;
        /// <summary>
        /// True while Frame is registered with Anim, so To and Kick never add it twice.
        /// </summary>
        bool running;

        public Spring(float value, Action redraw, float stiffness = 0.2f, float damping = 0.7f)
        { Value = Target = value; this.redraw = redraw; this.stiffness = stiffness; this.damping = damping; }

        public void To(float target)
        {
            Target = target;
            // If the value is already at rest on the target, there is nothing to start. If the
            // spring is running, the next frame picks up the new target.
            if (running || (Math.Abs(Target - Value) < 0.001f && Math.Abs(velocity) < 0.001f)) return;
            running = true;
            Anim.Run(Frame);
        }

        /// <summary>
        /// Jumps without motion; a Frame that is still running then finds itself at rest and stops.
        /// </summary>
        public void Snap(float value) { Value = Target = value; velocity = 0; }
        /// <summary>
        /// Adds momentum even at the target, so the value wobbles and settles back.
        /// </summary>
        public void Kick(float v) { velocity += v; if (!running) { running = true; Anim.Run(Frame); } }

        bool Frame()
        {
            // Pulls velocity toward the target by stiffness and bleeds it by damping: going from 0
            // toward 10 with the defaults, the first frames give 1.4, then 3.584.
            velocity = (velocity + (Target - Value) * stiffness) * damping;
            Value += velocity;
            // Within 0.002 of the target and nearly still, it snaps exactly onto Target and ends;
            // the tighter 0.001 test in To only decides whether to start.
            if (Math.Abs(Target - Value) < 0.002f && Math.Abs(velocity) < 0.002f)
            { Value = Target; velocity = 0; running = false; }
            // Redraw also runs on the final frame, so the settled value gets painted.
            redraw();
            return running;
        }
    }

    // =========================================================================
    //  Controls that draw themselves with Theme instead of the stock WinForms look.
    // =========================================================================
    class FluentButton : FluentControl, IButtonControl
    {
        public ButtonKind Kind;
        public string Glyph;
        public int GlyphPx;
        /// <summary>
        /// The IButtonControl member; OnClick copies it onto the parent form unless it is None.
        /// </summary>
        public DialogResult DialogResult { get; set; }

        public FluentButton(string text, string glyph = null, ButtonKind kind = ButtonKind.Standard)
        {
            Text = text; Glyph = glyph; Kind = kind;
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
            TabStop = true;
            Size = GetPreferredSize(Size.Empty);
        }

        /// <summary>
        /// Glyph size in pixels: GlyphPx when set, otherwise 16 scaled.
        /// </summary>
        int GP { get { return GlyphPx > 0 ? GlyphPx : S(16); } }

        public override Size GetPreferredSize(Size proposedSize)
        {
            bool hasText = !string.IsNullOrEmpty(Text);
            // Buttons with only an icon are a fixed 36 by 32.
            if (!hasText) return new Size(S(36), S(32));
            // Width is 24 of padding plus the measured text, plus the glyph and an 8 gap when
            // there is one, never under 80: 50-pixel text with a 16 glyph gives 98.
            int w = S(24) + TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            if (!string.IsNullOrEmpty(Glyph)) w += GP + S(8);
            return new Size(Math.Max(w, S(80)), S(32));
        }

        public void NotifyDefault(bool value) { }
        /// <summary>
        /// Lets a form's AcceptButton or the Space key click the button, but never while it is
        /// disabled.
        /// </summary>
        public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (DialogResult != DialogResult.None) { Form f = FindForm(); if (f != null) f.DialogResult = DialogResult; }
        }

        /// <summary>
        /// Space clicks on release, like the stock button.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.Space) PerformClick(); base.OnKeyUp(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Cleared to BackColor first, so the rounded corners blend into the parent.
            g.Clear(BackColor);
            Color fill = Color.Empty, stroke = Color.Empty;
            Color glyphColor;
            bool en = Enabled;
            // H and PressT come from FluentControl; a disabled button draws both as zero.
            float h = en ? H : 0, pr = en ? Anim.Clamp01(PressT.Value) : 0;

            switch (Kind)
            {
                case ButtonKind.Accent:
                    // The base colour is blended toward the hover colour by h, then toward the
                    // pressed colour by pr, so half hover with no press gives the midpoint of
                    // Accent and AccentHover.
                    fill = !en ? Theme.ControlPressed : Theme.Blend(Theme.Blend(Theme.Accent, Theme.AccentHover, h), Theme.AccentPressed, pr);
                    glyphColor = en ? Theme.OnAccent : Theme.TextDisabled;
                    break;
                case ButtonKind.Subtle:
                    // Subtle buttons have no fill at rest, only once hover or press passes 0.01.
                    if (h > 0.01f || pr > 0.01f) fill = Theme.Blend(Theme.Blend(BackColor, Theme.Hover(BackColor), h), Theme.Pressed(BackColor), pr);
                    glyphColor = en ? Theme.Text : Theme.TextDisabled;
                    break;
                default:
                    fill = Theme.Blend(Theme.Blend(Theme.Control, Theme.ControlHover, h), Theme.ControlPressed, pr);
                    stroke = Theme.ControlStroke;
                    glyphColor = en ? Theme.Text : Theme.TextDisabled;
                    break;
            }

            // The 1.5-pixel inset keeps the anti-aliased outline inside the control bounds.
            RectangleF r = ScaleAbout(new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f), PressScale(0.03f));
            if (!fill.IsEmpty) Theme.FillRound(g, r, S(6), fill);
            if (!stroke.IsEmpty) Theme.DrawRound(g, r, S(6), stroke, 1f);
            DrawFocus(g);

            // With no icon font, the glyph is skipped and so is its gap, which keeps the text
            // centred.
            bool hasText = !string.IsNullOrEmpty(Text), hasGlyph = !string.IsNullOrEmpty(Glyph) && Theme.HasIcons;
            int gp = GP;
            int tw = hasText ? TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width : 0;
            int total = (hasGlyph ? gp : 0) + (hasGlyph && hasText ? S(8) : 0) + tw;
            // Glyph, gap and text are centred as one block: a width of 140 with 16 + 8 + 60 gives
            // 84, so drawing starts at 28.
            int x = (Width - total) / 2;

            if (hasGlyph)
            {
                Theme.DrawGlyph(g, Glyph, new RectangleF(x, (Height - gp) / 2f, gp, gp), glyphColor, gp);
                x += gp + (hasText ? S(8) : 0);
            }
            // The text rectangle is 2 pixels wider than the measured text.
            if (hasText)
                TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, tw + S(2), Height), glyphColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
