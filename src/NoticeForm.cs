/*
 * Shows a borderless, topmost notice card in the bottom-right corner of the screen under the
 * cursor. The card holds an icon, a bold title, a wrapped message, a close button and an optional
 * action button. Notify builds and shows the card, and the constructor sizes it from the measured
 * message. A 100 ms timer started on first show counts down 8 seconds and pauses while the cursor
 * is over the card. OnPaint draws the icon and text directly, and Dispose releases the timer and
 * the icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>
    /// A small floating card for events that need a visible record (watch-folder finds, install
    /// success): present, named, with the one obvious next step. Auto-closes after 8 s, hover
    /// holds it. No-activate: it never steals focus.
    /// </summary>
    internal class NoticeForm : Form
    {
        readonly Bitmap icon;
        readonly string title, message;

        public static NoticeForm Notify(ShareTarget t, string title, string message, string actionText = null, Action action = null)
        {
            var f = new NoticeForm(t, title, message, actionText, action);
            f.Show();
            return f;
        }

        /// <summary>
        /// Each tick takes one Interval off remaining, so 8000 ms at 100 ms per tick is 80 ticks
        /// with the cursor away from the card.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        int remaining = 8000;

        NoticeForm(ShareTarget t, string title, string message, string actionText, Action action)
        {
            Anim.Intro(this);
            this.title = title;
            this.message = message;
            icon = Sharing.Icon(t, Dpi.S(32));
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Flyout;
            Font = Theme.UI(10f);
            DoubleBuffered = true;

            int w = Dpi.S(360);
            // This is the height of the message wrapped to w minus 110 scaled px. At 100% that
            // width is 250 px, the same width OnPaint gives the message (360 − 64 − 46).
            int textH = TextRenderer.MeasureText(message, Theme.UI(9.5f), new Size(w - Dpi.S(110), 0), TextFormatFlags.WordBreak).Height;
            // The card is at least 76 scaled px tall, otherwise 44 for the title band plus the
            // text plus 14 of padding. For example, 34 px of text gives 92.
            int h = Math.Max(Dpi.S(76), Dpi.S(44) + textH + Dpi.S(14));
            if (actionText != null)
            {
                var a = new FluentButton(actionText, null, ButtonKind.Accent) { Width = Dpi.S(90) };
                // The button sits at the current h, below the text, and h then grows to make room
                // for it.
                a.Location = new Point(w - Dpi.S(16) - a.Width, h);
                // The action runs and then the card closes, so the action can fire only once per
                // card.
                a.Click += delegate { action(); Close(); };
                Controls.Add(a);
                h += a.Height + Dpi.S(14);
            }
            var close = new FluentButton("", "\uE8BB", ButtonKind.Subtle)
            {
                GlyphPx = Dpi.S(10),
                Bounds = new Rectangle(w - Dpi.S(44), Dpi.S(8), Dpi.S(36), Dpi.S(30))
            };
            close.Click += delegate { Close(); };
            Controls.Add(close);
            ClientSize = new Size(w, h);

            // The card is anchored 14 scaled px in from the bottom-right of the working area of
            // the screen holding the cursor. This runs after ClientSize is final, so Width and
            // Height are known.
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(wa.Right - Width - Dpi.S(14), wa.Bottom - Height - Dpi.S(14));
            timer.Tick += delegate
            {
                // Bounds and Cursor.Position are both in screen coordinates. Hovering freezes the
                // count without resetting it, so time already spent is kept.
                if (Bounds.Contains(Cursor.Position)) return;
                remaining -= timer.Interval;
                if (remaining <= 0) Close();
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00000080 | 0x00000008; return p; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.RoundCorners(Handle, false);
            ScreenCapture.ExcludeFromCapture(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting the timer here rather than in the constructor means the countdown covers
            // only time the card is on screen.
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // Off Windows 11, a one-pixel stroke edges the card.
            if (!Theme.IsWin11)
                using (Pen bp = new Pen(Theme.ControlStroke))
                    g.DrawRectangle(bp, 0, 0, Width - 1, Height - 1);

            g.DrawImage(icon, Dpi.S(18), Dpi.S(20));
            int tx = Dpi.S(64);
            TextRenderer.DrawText(g, title, Theme.Semibold(10.5f), new Point(tx, Dpi.S(16)), Theme.Text,
                TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, message, Theme.UI(9.5f), new Rectangle(tx, Dpi.S(42), Width - tx - Dpi.S(46), Height),
                Theme.TextSecondary, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            // The card owns the timer and the icon it created, so both are released with it.
            if (disposing) { timer.Dispose(); icon.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
