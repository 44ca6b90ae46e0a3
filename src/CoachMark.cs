/*
 * The callout that CoachTour shows beside an editor control: a borderless card in the tour card's
 * style with a counter, a title, a body and Skip / Next (Done on the last tip). It sits below the
 * target when there is room, above it otherwise, kept on the editor's screen, and follows the
 * target through SetTarget.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>One tip of the editor walk, anchored to a control.</summary>
    internal class CoachMark : Form
    {
        public event Action NextClicked, SkipClicked;

        private readonly string counter, title, body;
        private readonly FluentButton skip, next;

        private int Pad { get { return Dpi.S(20); } }

        public CoachMark(EditorForm editor, Rectangle target, string counter, string title, string body, bool last)
        {
            this.counter = counter; this.title = title; this.body = body;
            Owner = editor;
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Flyout;
            Font = Theme.UI(10);
            DoubleBuffered = true;

            skip = new FluentButton("Skip", null, ButtonKind.Subtle) { Width = Dpi.S(80), Height = Dpi.S(32) };
            next = new FluentButton(last ? "Done" : "Next", null, ButtonKind.Accent) { Width = Dpi.S(96), Height = Dpi.S(32) };
            skip.Click += (a, b) => { if (SkipClicked != null) SkipClicked(); };
            next.Click += (a, b) => { if (NextClicked != null) NextClicked(); };
            Controls.AddRange(new Control[] { skip, next });

            int w = Dpi.S(340);
            int bodyH = TextRenderer.MeasureText(body, Theme.UI(10), new Size(w - Pad * 2, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            ClientSize = new Size(w, Dpi.S(70) + bodyH + Dpi.S(16) + Dpi.S(32) + Pad);
            next.Location = new Point(w - Pad - next.Width, ClientSize.Height - Pad - next.Height);
            skip.Location = new Point(next.Left - Dpi.S(6) - skip.Width, next.Top);
            SetTarget(target);
        }

        /// <summary>Moves the callout beside a target given in screen coordinates.</summary>
        public void SetTarget(Rectangle target)
        {
            Rectangle area = Screen.FromRectangle(target).WorkingArea;
            int gap = Dpi.S(10);
            int y = target.Bottom + gap + Height <= area.Bottom ? target.Bottom + gap : target.Top - gap - Height;
            int x = target.Left + target.Width / 2 - Width / 2;
            Location = new Point(Math.Max(area.Left, Math.Min(x, area.Right - Width)),
                                 Math.Max(area.Top, Math.Min(y, area.Bottom - Height)));
        }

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
            ScreenCapture.ExcludeFromCapture(Handle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int w = ClientSize.Width;
            if (!Theme.IsWin11)
                using (Pen border = new Pen(Theme.ControlStroke))
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(g, counter, Theme.Semibold(8.5f), new Point(Pad - 2, Dpi.S(16)),
                Theme.AccentText, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, title, Theme.Semibold(13f), new Rectangle(Pad - 2, Dpi.S(36), w - Pad * 2, Dpi.S(30)),
                Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, body, Theme.UI(10), new Rectangle(Pad - 2, Dpi.S(70), w - Pad * 2, next.Top - Dpi.S(70)),
                Theme.TextSecondary, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
}
