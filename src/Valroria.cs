/*
 * Runs a first-run walkthrough as a borderless card that is shown without taking focus and steps
 * through a fixed list of steps. Each step can show a hotkey and offer an action button that
 * triggers the real feature. The card listens to the app's Activity event to tick off steps as the
 * matching feature is used, and hides itself while a capture is in progress, coming back
 * afterwards. The editor step hands control to CoachTour, which shows CoachMark callouts anchored
 * to editor controls and calls back into the card when it ends. Both classes unsubscribe their
 * event handlers when they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valroria
{
    // ======================================================================
    //  GUIDED TOUR — the first-run walkthrough shown after the welcome card.
    //  A floating Fluent card walks the user through capturing, copying text,
    //  the tray and the editor. Steps can DO things for real (take a region,
    //  open the editor), and capture steps hide the card and reveal it again
    //  the instant the shot is saved — so the tour never blocks the tutorial.
    //  The card is excluded from screen capture and is shown without taking
    //  focus, so the thing being demonstrated is always the thing being captured.
    // ======================================================================
    internal class TourCard : Form
    {
        /// <summary>
        /// Plain data for one card: a null Keys hides the keycap row, a null Action hides the
        /// action button, and a null Done means completing the step shows no tip.
        /// </summary>
        private class Step
        {
            public string Title, Body;
            public string Keys, KeysNote;        // hotkey chord the step teaches
            public string Action, Done;          // interactive button + completion tip (null = none)
            public Action Run;                   // what the action button does
        }

        private readonly TrayApp app;
        private readonly List<Step> steps = new List<Step>();
        /// <summary>
        /// One flag per step, set only by Complete and never cleared, so a ticked step stays ticked
        /// while the user navigates back and forth.
        /// </summary>
        private readonly bool[] done;
        private readonly FluentButton back, action, next;
        /// <summary>
        /// Current step, always kept within 0..steps.Count-1, because Next and Back close the card
        /// rather than move past either end.
        /// </summary>
        private int index;
        /// <summary>
        /// Both rest at 1, so the first paint shows the card fully in place; Slide and Complete
        /// reset one of them to 0 and tween it back to 1.
        /// </summary>
        private float enter = 1f, pop = 1f;      // slide-in / completion-tick progress
        /// <summary>
        /// Sign of the slide offset in OnPaint: +1 after Next starts the content to the right, -1
        /// after Back starts it to the left.
        /// </summary>
        private int enterDir = 1;
        private Rectangle closeRect;
        /// <summary>
        /// hiddenForCapture marks that the card hid itself and should come back; selecting is true
        /// while the selection overlay is up, which holds off the reveal; moved makes later resizes
        /// keep the card's bottom edge.
        /// </summary>
        private bool closeHot, hiddenForCapture, selecting, moved;
        /// <summary>
        /// Non-null exactly while the editor walk runs, and Reveal refuses to show the card during
        /// that time.
        /// </summary>
        private CoachTour coach;                 // editor callouts, between the tour's steps

        public TourCard(TrayApp app)
        {
            Anim.Intro(this);
            this.app = app;
            AppSettings s = app.Settings;
            // Order matters: Complete is called with fixed indices 1, 2, 3 and 4 for region
            // capture, editor, text and tray panel, so inserting or reordering steps means
            // updating those numbers.
            steps.Add(new Step
            {
                Title = "Welcome to Valroria",
                Body = "Let's take your first screenshot in under a minute. Six quick steps — you can skip anytime.",
            });
            steps.Add(new Step
            {
                Title = "Capture anything",
                Body = "Press your region hotkey, then drag over any part of the screen. The shot is copied and saved for you — paste it straight into Jira, Slack or a doc.",
                Keys = s.HkRegion, KeysNote = "or left-click the tray icon",
                Action = "Try it now", Done = "Nice — that's your first snap!",
                Run = () => Try("region"),
            });
            steps.Add(new Step
            {
                Title = "Mark it up",
                Body = "Open a screenshot in the editor and we'll point out the tools, colours, Mockup and Export — four quick tips.",
                Action = "Open the editor", Done = "You know your way around the editor.",
                Run = OpenEditor,
            });
            steps.Add(new Step
            {
                Title = "Copy text from anything",
                Body = "Select text anywhere — in images, videos or error dialogs — and it lands on your clipboard as real text.",
                Keys = s.HkText,
                Action = "Try it now", Done = "Text copied — paste it anywhere.",
                Run = () => Try("text"),
            });
            steps.Add(new Step
            {
                Title = "Your tray is home base",
                Body = "Left-click the Valroria icon in the corner of the taskbar for quick actions — the pencil opens the editor to upload any image. Right-click it for history, settings and help.",
                Action = "Show quick actions", Done = "Tip: keep the icon pinned outside the ˄ overflow.",
                Run = app.ShowQuickPanel,
            });
            steps.Add(new Step
            {
                Title = "Make it yours",
                Body = "Change hotkeys, choose what happens after a capture, or pick a skin. Replay this tour anytime from Help & feedback › Take the tour.",
                Action = "Open settings",
                Run = () => app.OpenSettings("Hotkeys"),
            });
            // Allocated after the list is filled, so there is exactly one slot per step.
            done = new bool[steps.Count];

            Text = "Valroria tour";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Flyout;
            Font = Theme.UI(10);
            DoubleBuffered = true;
            // KeyPreview lets OnKeyDown see arrow, Enter and Escape presses even while one of the
            // buttons has focus.
            KeyPreview = true;
            // The height is provisional; Relayout resizes the card to fit the current step's
            // content.
            ClientSize = new Size(Dpi.S(440), Dpi.S(260));

            back = new FluentButton("Back", null, ButtonKind.Subtle) { Width = Dpi.S(80) };
            action = new FluentButton("", null, ButtonKind.Accent) { Width = Dpi.S(150) };
            next = new FluentButton("Next", null, ButtonKind.Standard) { Width = Dpi.S(96) };
            back.Click += (a, b) => Back();
            next.Click += (a, b) => Next();
            // Runs the Run of whichever step is current at click time.
            action.Click += (a, b) => { if (steps[index].Run != null) steps[index].Run(); };
            Controls.AddRange(new Control[] { back, action, next });

            // Both subscriptions are removed in OnFormClosed, so app-wide events stop reaching a
            // closed card.
            app.Activity += OnActivity;
            Theme.Changed += OnTheme;
            // UpdateStep runs before positioning, so Height already fits the first step when the
            // card is centred below.
            UpdateStep();

            Rectangle a = Screen.PrimaryScreen.WorkingArea;
            // Centred horizontally on the primary screen's working area, with its bottom 24 scaled
            // pixels above the bottom of the working area.
            Location = new Point(a.X + (a.Width - Width) / 2, a.Bottom - Height - Dpi.S(24));
        }

        // ---- Form plumbing -------------------------------------------------
        public int Index { get { return index; } }
        public bool IsDone(int i) { return done[i]; }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080;                // tool window
                cp.ClassStyle |= 0x00020000;             // system drop shadow
                return cp;
            }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.RoundCorners(Handle, false);
            // Both calls need the native window handle, so they run here, and they run again if
            // the handle is ever recreated.
            ScreenCapture.ExcludeFromCapture(Handle);
        }
        /// <summary>
        /// Recolours the form and its direct child controls; text and shapes drawn in OnPaint pick
        /// up the new theme colours on the repaint that Invalidate(true) requests.
        /// </summary>
        private void OnTheme()
        {
            BackColor = Theme.Flyout;
            foreach (Control c in Controls) c.BackColor = Theme.Flyout;
            Invalidate(true);
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            app.Activity -= OnActivity;
            Theme.Changed -= OnTheme;
            // Ends an editor walk that is still running, so its callout and its editor event
            // handlers go away together with the card. The walk is let go first, so its callback
            // does not reveal the closing card.
            if (coach != null) { var c = coach; coach = null; c.Close(); }
            base.OnFormClosed(e);
        }

        // bring the card back to the front (after an editor or modal reveal)
        public void Reveal()
        {
            if (IsDisposed) return;
            // The flag is cleared even when the method returns early below, which turns any
            // pending delayed reveal into a no-op.
            hiddenForCapture = false;
            if (coach != null) return;               // editor is covering us on purpose right now
            if (!Visible) Show();
            BringToFront();
        }

        // ---- Navigation ----------------------------------------------------
        private void Next()
        {
            // On the last step Next closes the tour as completed; otherwise Slide(+1) lays out the
            // new step and starts its entrance.
            if (index == steps.Count - 1) Finish(true);
            else { index++; Slide(+1); }
        }
        private void Back()
        {
            // On the first step this button reads "Skip tour", so it closes the tour without the
            // completion effects.
            if (index == 0) Finish(false);
            else { index--; Slide(-1); }
        }
        private void Finish(bool completed)
        {
            // BOTH exits are completion — once you get past the first card you've
            // met every part of the app, so "Skip tour" saves the same marker.
            app.Settings.TourDone = true;
            // A failed save is swallowed so the card still closes; the in-memory flag stays set
            // either way.
            try { app.Settings.Save(); } catch { }
            if (completed)
            {
                Sound.PlayPreset("sparkle", app.Settings);
                // confetti on "Done with tour" / "Finish" too — so every
                // completion path feels the same
                CaptureFx.Play("confetti", Bounds, null);
            }
            Close();
        }
        private void Complete(int i)
        {
            // Repeated activity events for a step that is already ticked do nothing, so the sound
            // and the pop play only once.
            if (done[i]) return;
            done[i] = true;
            Invalidate();
            if (i == index)                 // ding + a little pop on the card you actioned
            {
                Sound.PlayPreset("coin", app.Settings);
                // The layout is refreshed first so the card grows to fit the completion tip and
                // the action button loses its accent emphasis. A step completed while another step
                // is showing only changes its flag and its dot colour.
                UpdateStep();
                // pop eases from 0 back to 1 over 420 ms while OnPaint grows the tip from 92% to
                // full size.
                pop = 0;
                Anim.Tween(420, Anim.OutBack, p => { pop = (float)p; if (!IsDisposed) Invalidate(); });
            }
        }
        private void Slide(int dir)
        {
            UpdateStep();
            // With enter at 0, OnPaint draws the title, body, keys and dots offset by 28 scaled
            // pixels in dir, with the title and body blended into the background; the tween brings
            // enter back to 1.
            enterDir = dir; enter = 0;
            Anim.Tween(300, Anim.OutCubic, p => { enter = (float)p; if (!IsDisposed) Invalidate(); });
        }
        private void UpdateStep()
        {
            Step st = steps[index];
            bool first = index == 0, last = index == steps.Count - 1;
            back.Text = first ? "Skip tour" : "Back";
            back.Width = Dpi.S(first ? 96 : 80);
            next.Text = first ? "Start the tour" : (last ? "Finish" : "Next");
            next.Width = Dpi.S(first ? 140 : 96);

            action.Visible = st.Action != null;
            if (st.Action != null) action.Text = st.Action;
            // The action button gets the accent style only while its step is untried and not the
            // last one; otherwise Next takes the accent. Example: on the capture step before any
            // shot, "Try it now" is the accent button; after "captured", Next takes the accent
            // instead.
            bool emphasise = st.Action != null && !done[index] && !last;
            action.Kind = emphasise ? ButtonKind.Accent : ButtonKind.Standard;
            next.Kind = emphasise ? ButtonKind.Standard : ButtonKind.Accent;
            action.Invalidate(); next.Invalidate();

            Relayout();
            Invalidate();
        }

        private int Pad { get { return Dpi.S(24); } }
        private int BodyHeight(Step st)
        {
            // Uses the same font, width (client width minus both paddings) and word-break flags as
            // the body drawing in OnPaint, so the reserved height matches the painted text.
            return TextRenderer.MeasureText(st.Body, Theme.UI(10), new Size(ClientSize.Width - Pad * 2, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
        }
        private void Relayout()
        {
            Step st = steps[index];
            // Adds up heights in the order OnPaint draws: 84 for the counter and title, then the
            // body, a gap of 16, 46 for keycaps, 34 for the tip, then the button row and padding.
            // Example, with Dpi.S returning its argument, a 40-pixel body, a hotkey and no tip:
            // 84+40+16+46+36+24 = 246.
            int height = Dpi.S(84) + BodyHeight(st) + Dpi.S(16);
            if (st.Keys != null) height += Dpi.S(46);
            if (done[index] && st.Done != null) height += Dpi.S(34);
            height += Dpi.S(36) + Pad;                       // nav row

            // The old bottom is read before resizing so that a card once shown or dragged grows
            // upward with its bottom edge fixed, also while hidden; before the first show, the
            // constructor positions the card instead.
            int bottom = Bottom;
            if (ClientSize.Height != height)
            {
                ClientSize = new Size(ClientSize.Width, height);
                if (IsHandleCreated || moved) Top = bottom - Height;
            }
            // Buttons are laid out right to left starting from Next, with gaps of 8 and 6; Back
            // moves into the action button's slot when the step has no action.
            int row = ClientSize.Height - Pad - Dpi.S(34);
            foreach (FluentButton b in new[] { back, action, next }) b.Height = Dpi.S(34);
            next.Location = new Point(ClientSize.Width - Pad - next.Width, row);
            action.Location = new Point(next.Left - Dpi.S(8) - action.Width, row);
            back.Location = new Point((st.Action != null ? action.Left : next.Left) - Dpi.S(6) - back.Width, row);
            closeRect = new Rectangle(ClientSize.Width - Dpi.S(46), Dpi.S(12), Dpi.S(32), Dpi.S(30));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Step st = steps[index];
            // x0 starts 28 scaled pixels off the padding in the slide direction and reaches the
            // padding when enter is 1; for example, enter=0.5 after Next gives Pad+14.
            int w = ClientSize.Width, x0 = Pad + (int)Math.Round((1f - enter) * Dpi.S(28) * enterDir);
            // At enter=0 the text colour equals the background; it reaches the full theme colour
            // at 1.
            Func<Color, Color> mix = c => Theme.Blend(BackColor, c, enter);   // fade-in

            if (!Theme.IsWin11)
                using (Pen border = new Pen(Theme.ControlStroke))
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

            // The welcome card is not counted, so indices 1 to 5 read "STEP n OF 5".
            string counter = index == 0 ? "GUIDED TOUR" : "STEP " + index + " OF " + (steps.Count - 1);
            TextRenderer.DrawText(g, counter, Theme.Semibold(8.5f), new Point(Pad - 2, Dpi.S(20)),
                Theme.AccentText, TextFormatFlags.NoPrefix);
            if (closeHot) Theme.FillRound(g, closeRect, Dpi.S(4), Theme.Hover(BackColor));
            Theme.DrawGlyph(g, "\uE711", closeRect, Theme.TextSecondary, Dpi.S(12));

            TextRenderer.DrawText(g, st.Title, Theme.Semibold(15f),
                new Rectangle(x0 - 2, Dpi.S(42), w - Pad * 2, Dpi.S(34)), mix(Theme.Text),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            int bh = BodyHeight(st);
            TextRenderer.DrawText(g, st.Body, Theme.UI(10),
                new Rectangle(x0 - 2, Dpi.S(84), w - Pad * 2, bh), mix(Theme.TextSecondary),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // y follows the same offsets that Relayout adds, so the drawn content and the resized
            // card stay in step.
            int y = Dpi.S(84) + bh + Dpi.S(16);

            if (st.Keys != null)                                       // hotkey chord keycaps
            {
                // The chord is parsed and formatted again, then split on '+' so that each key gets
                // its own keycap with a '+' between them; an empty parse shows a placeholder
                // instead.
                HotkeyDef def = HotkeyDef.Parse(st.Keys);
                int x = x0;
                if (def.IsEmpty)
                    TextRenderer.DrawText(g, "No hotkey set", Theme.Semibold(10), new Point(x, y + Dpi.S(6)),
                        Theme.Text, TextFormatFlags.NoPrefix);
                else
                {
                    string[] parts = def.ToString().Split('+');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (i > 0)
                        {
                            TextRenderer.DrawText(g, "+", Theme.UI(10), new Rectangle(x, y, Dpi.S(18), Dpi.S(32)),
                                Theme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                            x += Dpi.S(18);
                        }
                        x += DrawKey(g, parts[i], x, y);
                    }
                }
                // The note starts 12 pixels after the last keycap, so the room it gets shrinks as
                // the chord gets longer.
                if (st.KeysNote != null)
                    TextRenderer.DrawText(g, st.KeysNote, Theme.UI(9.5f),
                        new Rectangle(x + Dpi.S(12), y, w - x - Pad, Dpi.S(32)),
                        Theme.TextSecondary, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                y += Dpi.S(46);
            }
            if (done[index] && st.Done != null)                        // completion tip
            {
                RectangleF tip = new RectangleF(Pad, y, w - Pad * 2, Dpi.S(26));
                float k = 0.92f + 0.08f * pop;                         // pops as it's earned
                // The rectangle shrinks around its centre: k=0.92 at pop=0 trims 4% from each
                // side, and k=1 gives the full size.
                tip = new RectangleF(tip.X + tip.Width * (1 - k) / 2, tip.Y + tip.Height * (1 - k) / 2,
                    tip.Width * k, tip.Height * k);
                Theme.FillRound(g, tip, Dpi.S(6), Theme.Blend(BackColor, Theme.Accent, 0.14f));
                Theme.DrawGlyph(g, "\uE73E", new RectangleF(tip.X + Dpi.S(6), tip.Y, Dpi.S(20), tip.Height),
                    Theme.AccentText, Dpi.S(12));
                TextRenderer.DrawText(g, st.Done, Theme.Semibold(9.5f),
                    Rectangle.Round(new RectangleF(tip.X + Dpi.S(30), tip.Y, tip.Width - Dpi.S(36), tip.Height)),
                    Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }

            // progress dots
            float dy = next.Top + next.Height / 2f, dx = x0;
            // There is one dot per step, including the welcome step, and they start at x0, so they
            // slide with the content. They are centred vertically on the Next button; the current
            // step is a wider accent pill and ticked steps use a paler accent.
            for (int i = 0; i < steps.Count; i++)
            {
                float ww = i == index ? Dpi.S(18) : Dpi.S(7);
                Color dc = i == index ? Theme.Accent
                    : (done[i] ? Theme.Blend(BackColor, Theme.Accent, 0.55f) : Theme.ControlStroke);
                Theme.FillRound(g, new RectangleF(dx, dy - Dpi.S(7) / 2f, ww, Dpi.S(7)), Dpi.S(7) / 2f, dc);
                dx += ww + Dpi.S(6);
            }
        }

        // one keycap; returns its width
        private int DrawKey(Graphics g, string key, int x, int y)
        {
            Font fk = Theme.Semibold(9.5f);
            // A keycap is at least 32 scaled pixels wide and otherwise the text width plus 16, so
            // single letters stay square.
            int kw = Math.Max(Dpi.S(32), TextRenderer.MeasureText(key, fk).Width + Dpi.S(16));
            int kh = Dpi.S(32);
            RectangleF cap = new RectangleF(x, y, kw, kh);
            Theme.FillRound(g, cap, Dpi.S(6), Theme.Blend(BackColor, Theme.ControlStroke, 0.9f));      // lip
            // The face is 3 pixels shorter than the lip drawn under it, leaving a darker strip at
            // the bottom that gives the key its depth.
            Theme.FillRound(g, new RectangleF(x, y, kw, kh - Dpi.S(3)), Dpi.S(6), Theme.Layer);          // top face
            Theme.DrawRound(g, new RectangleF(x + .5f, y + .5f, kw - 1, kh - Dpi.S(3) - 1), Dpi.S(6),
                Theme.ControlStroke, 1);
            TextRenderer.DrawText(g, key, fk, new Rectangle(x, y, kw, kh - Dpi.S(3)), Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            return kw;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The card repaints only when the hover state changes, and then only the close
            // button's area.
            bool hot = closeRect.Contains(e.Location);
            if (hot != closeHot)
            {
                closeHot = hot;
                Cursor = hot ? Cursors.Hand : Cursors.Default;
                Invalidate(closeRect);
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (closeHot) { closeHot = false; Invalidate(closeRect); }
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // The close glyph counts as skipping, so no sparkle or confetti plays.
            if (closeRect.Contains(e.Location)) { Finish(false); return; }
            // Releasing the mouse capture and sending this message hands the press to the system,
            // which then drags the card.
            ReleaseCapture();                                  // drag the card by empty space
            SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
            // Set on any left press outside the close button, even if the card doesn't actually
            // move.
            moved = true;
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Left on the first step is ignored rather than treated as a skip. Other keys go to
            // the base handler and are not marked handled.
            if (e.KeyCode == Keys.Escape) Finish(false);
            else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Return) Next();
            else if (e.KeyCode == Keys.Left && index > 0) Back();
            else { base.OnKeyDown(e); return; }
            e.Handled = true;
        }

        // ---- Guided actions + activity hooks ---------------------------------
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp);

        // hide the card, run a real capture, and bring the card back once it lands
        private void Try(string id)
        {
            // The flags are set before hiding, so the Activity events the capture raises find a
            // card that expects to come back.
            hiddenForCapture = true;
            selecting = false;
            Hide();
            app.RunActionLater(id);
            // If after 1500 ms the card is still hidden and no overlay has reported "selecting",
            // the capture never started, so the card comes back; once an overlay is up, the reveal
            // is left to the "selected" event.
            Tour.Later(1500, () => { if (hiddenForCapture && !selecting) Reveal(); });   // cancelled without a move
        }
        private void OpenEditor()
        {
            EditorForm ed = app.OpenEditorForTour();
            // The card stays hidden for the whole editor walk, because Reveal refuses while coach
            // is set.
            Hide();                                            // the editor now covers the screen
            // The callback clears coach first, since Reveal returns early while it is set; only
            // ok=true, for a walk that was finished or skipped, ticks the editor step.
            coach = new CoachTour(ed, ok =>
            {
                if (coach == null) return;                     // the card let go of the walk
                coach = null;
                if (ok) Complete(2);
                Reveal();                                      // back to the card either way
            });
        }
        private void OnActivity(string what)
        {
            if (IsDisposed) return;
            switch (what)
            {
                // This also hides the card when a capture starts from a hotkey rather than from
                // the tour's button.
                case "selecting":                              // overlay up — stay out of the way
                    selecting = true;
                    if (Visible) { hiddenForCapture = true; Hide(); }
                    break;
                case "selected":                               // crosshair/grid showed, then nothing
                    selecting = false;
                    // Checks again after 350 ms, so the card reveals only if nothing hid it again
                    // in the meantime. Activity strings not listed here are ignored.
                    if (hiddenForCapture) Tour.Later(350, () => { if (hiddenForCapture) Reveal(); });
                    break;
                case "captured":
                    Complete(1);                               // usually arrives before "selected"
                    break;
                case "text":
                    Complete(3);
                    break;
                case "panel":
                    Complete(4);
                    break;
            }
        }
    }

    // ======================================================================
    //  COACH TOUR — after "Open the editor", the tour walks its tools:
    //  a callout spotlights each control in turn and follows the editor
    //  as it moves or resizes; closing the editor ends the walk early.
    // ======================================================================
    internal class CoachTour
    {
        /// <summary>
        /// Each row holds a target id, a title and a body; the id goes to the editor's TourTarget
        /// to find the control to spotlight.
        /// </summary>
        public static readonly string[][] Tips = {
            new[] { "tools", "Draw on it",
                "Arrows, boxes, text, numbered steps, blur and redact. Every tool has a one-key shortcut — hover a tool to see it." },
            new[] { "style", "Colour and size",
                "Pick the colour, line thickness and text size. Stamps, stickers and text styles live here too." },
            new[] { "mockup", "Make it presentable",
                "Mockup adds gradients, browser frames, shadows and 3D tilt — great for docs, tickets and posts." },
            new[] { "copy", "Export or copy",
                "Copy puts it on your clipboard. Export saves a PNG or JPG — and can make it up to 4× sharper." },
        };

        private readonly EditorForm ed;
        private readonly Action<bool> finished;          // true = walked through or skipped, not abandoned
        private CoachMark mark;
        /// <summary>
        /// Starts at -1, so the first Advance moves to tip 0; it reaches Tips.Length when the walk
        /// finishes.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// Latches once End runs, which turns later Advance, Place and End calls into no-ops, so
        /// finished fires exactly once.
        /// </summary>
        private bool over;

        public CoachTour(EditorForm ed, Action<bool> finished)
        {
            this.ed = ed;
            this.finished = finished;
            // These handlers are removed in End, so the callout follows the editor only while the
            // walk is live.
            ed.FormClosed += OnEditorClosed;
            ed.Move += Place;
            ed.Resize += Place;
            Tour.Later(600, Advance);                    // a beat before the first callout
        }

        public CoachMark Mark { get { return mark; } }   // null between callouts
        public int TipIndex { get { return index; } }

        private void OnEditorClosed(object s, FormClosedEventArgs e) { End(false); }

        public void Advance()
        {
            if (over) return;
            index++;
            // The previous callout is closed before the next one is created, so at most one exists
            // at a time.
            if (mark != null) { mark.Close(); mark = null; }
            if (index >= Tips.Length) { End(true); return; }
            string[] tip = Tips[index];
            Rectangle target = ed.TourTarget(tip[0]);
            // Skipping recurses, so several missing targets in a row are passed over, and if the
            // last ones are missing the walk ends with ok=true.
            if (target.IsEmpty) { Advance(); return; }   // a tool is missing in this build — skip it
            mark = new CoachMark(ed, target, "TIP " + (index + 1) + " OF " + Tips.Length, tip[1], tip[2],
                index == Tips.Length - 1);
            mark.NextClicked += Advance;
            mark.SkipClicked += () => End(true);         // skipping still counts as completed
            mark.Show();
        }

        // re-point the callout when the editor moves, resizes or maximises
        private void Place(object s, EventArgs e)
        {
            if (over || mark == null) return;
            // A minimised editor hides the callout; the next Move or Resize after the editor is
            // restored shows it again through the delayed callback.
            if (ed.WindowState == FormWindowState.Minimized) { mark.Hide(); return; }
            Tour.Later(30, () =>                         // let the editor finish reflowing first
            {
                if (over || mark == null || mark.IsDisposed) return;
                // The target is looked up again rather than reused, because the control's position
                // changes with the editor's layout.
                mark.SetTarget(ed.TourTarget(Tips[index][0]));
                if (!mark.Visible) mark.Show();
            });
        }

        /// <summary>
        /// Closing from outside counts as abandoned, so the card's callback doesn't tick the editor
        /// step.
        /// </summary>
        public void Close() { End(false); }

        private void End(bool ok)
        {
            if (over) return;
            over = true;
            // Handlers are removed and the flag is latched before the mark closes and finished
            // runs, so events raised during that teardown cannot re-enter the walk.
            ed.FormClosed -= OnEditorClosed;
            ed.Move -= Place;
            ed.Resize -= Place;
            if (mark != null) { mark.Close(); mark = null; }
            finished(ok);
        }
    }
}
