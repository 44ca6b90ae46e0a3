/*
 * The start panel of an empty editor: a card in the middle inviting the user to drop an image,
 * with buttons to open a file, paste from the clipboard or start a blank canvas. The owner handles
 * the buttons through the events and sets Hot while an image is dragged over the panel, which
 * turns the card's dashed border to the accent colour.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>The empty editor's start panel: open, paste or blank canvas, or drop an image.</summary>
    internal class EditorStart : Control
    {
        public event Action OpenClicked;
        public event Action PasteClicked;
        /// <summary>Raised with the Blank button, under which the owner shows its sizes menu.</summary>
        public event Action<Control> BlankClicked;

        private readonly FluentButton open, paste, blank;
        private bool hot;

        /// <summary>True while an acceptable image is dragged over the panel.</summary>
        public bool Hot
        {
            get { return hot; }
            set { if (hot != value) { hot = value; Invalidate(); } }
        }

        public EditorStart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            open = new FluentButton("Open image", "\uE8E5", ButtonKind.Accent);
            paste = new FluentButton("Paste", "\uE77F", ButtonKind.Standard);
            blank = new FluentButton("Blank canvas", "\uE710", ButtonKind.Standard);
            open.Click += (s, e) => { if (OpenClicked != null) OpenClicked(); };
            paste.Click += (s, e) => { if (PasteClicked != null) PasteClicked(); };
            blank.Click += (s, e) => { if (BlankClicked != null) BlankClicked(blank); };
            Controls.AddRange(new Control[] { open, paste, blank });
            Theme.Changed += OnTheme;
            OnTheme();
        }

        private void OnTheme()
        {
            foreach (Control c in Controls) c.BackColor = Theme.Layer;
            Invalidate(true);
        }

        /// <summary>The card, centred in the panel.</summary>
        private Rectangle Card
        {
            get
            {
                int w = Math.Max(Dpi.S(300), Math.Min(Width - Dpi.S(32), Dpi.S(520))), h = Dpi.S(250);
                return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The three buttons sit side by side, centred near the bottom of the card.
            Rectangle card = Card;
            int gap = Dpi.S(8), total = open.Width + paste.Width + blank.Width + gap * 2;
            int x = card.X + (card.Width - total) / 2, y = card.Bottom - Dpi.S(32) - open.Height;
            foreach (Control c in new Control[] { open, paste, blank }) { c.Location = new Point(x, y); x += c.Width + gap; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Canvas);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle card = Card;
            Theme.FillRound(g, card, Dpi.S(12), hot ? Theme.Blend(Theme.Layer, Theme.Accent, 0.12f) : Theme.Layer);
            using (GraphicsPath p = Theme.RoundRect(card, Dpi.S(12)))
            using (Pen border = new Pen(hot ? Theme.Accent : Theme.Stroke, hot ? 2f : 1.2f) { DashStyle = DashStyle.Dash })
                g.DrawPath(border, p);
            Theme.DrawGlyph(g, "\uEB9F", new RectangleF(card.X, card.Y + Dpi.S(28), card.Width, Dpi.S(44)), hot ? Theme.Accent : Theme.TextSecondary, Dpi.S(36));
            TextFormatFlags f = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            // Theme's fonts are shared, so they are not disposed here.
            TextRenderer.DrawText(g, "Drop an image here", Theme.Semibold(15f), new Rectangle(card.X, card.Y + Dpi.S(84), card.Width, Dpi.S(32)), Theme.Text, f);
            TextRenderer.DrawText(g, "or open a file, paste a screenshot, or start from a blank canvas", Theme.UI(10f),
                new Rectangle(card.X, card.Y + Dpi.S(120), card.Width, Dpi.S(24)), Theme.TextSecondary, f);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Theme.Changed -= OnTheme;
            base.Dispose(disposing);
        }
    }
}
