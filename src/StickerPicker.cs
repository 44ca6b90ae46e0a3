/*
 * Holds the sticker content (emoji, short phrases, face-cover emoji, pill colours) and a
 * borderless topmost popup showing either an emoji grid or wrapping text pills. Open builds the
 * popup, places it below the anchor point or above it when it would run off the working area, and
 * shows it. LayoutCells rebuilds the hit rectangles for the active tab, and mouse move, click and
 * paint all index into that one list, so hover is only meaningful for the current layout. Picking
 * a cell closes the popup and then calls the matching callback; losing focus or pressing Escape
 * closes it with no pick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    internal static class StickerSets
    {
        /// <summary>
        /// One generator shared by Next and Tilt.
        /// </summary>
        static readonly Random rnd = new Random();
        public static readonly string[] Emoji =
        {
            "💀","😭","😂","🔥","✨","🫶","👀","💯","🤡","👑","💅","🥺","😎","🤯","😤","🙏","🤌","❤\uFE0F","💔","🎉","🗿","🐐","🧢","📸","⭐","👍","👎","✅","❌","⚠\uFE0F","🤔","😍","😬","🫠","🥲","🙃","😈","🤝","🫡","🍿"
        };
        public static readonly string[] Text =
        {
            "slay","no cap","W","L","fr fr","it's giving","POV:","main character","rent free","ate","lowkey","bestie","NPC","vibe check","say less","bet"
        };
        public static readonly string[] FaceCovers = { "😎", "🫥", "😂", "🤡", "💀", "🙈", "🐸", "🗿" };
        /// <summary>
        /// Text pills cycle through these colours by cell index.
        /// </summary>
        public static readonly Color[] Vivid =
        {
            Color.FromArgb(255,45,85), Color.FromArgb(255,149,0), Color.FromArgb(255,214,10), Color.FromArgb(48,209,88),
            Color.FromArgb(10,132,255), Color.FromArgb(191,90,242), Color.FromArgb(255,55,95), Color.FromArgb(100,210,255)
        };
        public static int Next(int max) { return rnd.Next(max); }
        /// <summary>
        /// Returns a value in [-10, 10).
        /// </summary>
        public static float Tilt() { return (float)(rnd.NextDouble() * 20 - 10); }
    }

    /// Emoji or text stickers; picking one closes the panel and applies it.
    internal class StickerPicker : Form
    {
        public static void Open(Point screen, Action<string> pickEmoji, Action<string> pickText, int anchorHeight = 0)
        {
            var p = new StickerPicker(pickEmoji, pickText);
            var wa = Screen.FromPoint(screen).WorkingArea;
            // Sits 4 scaled pixels below the anchor. If the bottom would pass the working area, it
            // moves above the anchor by anchorHeight plus the gap, but never above the area's top;
            // for example, with anchor y = 1000, a 300-pixel popup, area bottom 1040 and
            // anchorHeight 0, y becomes 696.
            int y = screen.Y + Dpi.S(4);
            if (y + p.Height > wa.Bottom) y = Math.Max(wa.Top, screen.Y - anchorHeight - p.Height - Dpi.S(4));
            // X is clamped to the working area; Min runs first, so a popup wider than the area
            // aligns to its left edge.
            p.Location = new Point(Math.Max(wa.Left, Math.Min(wa.Right - p.Width, screen.X)), y);
            p.Show();
            p.Activate();
        }

        readonly Action<string> pickEmoji, pickText;
        readonly List<KeyValuePair<Rectangle, string>> cells = new List<KeyValuePair<Rectangle, string>>();
        /// <summary>
        /// -1 means the mouse is over no cell.
        /// </summary>
        int hover = -1;
        /// <summary>
        /// false shows the emoji grid, and the constructor lays that out first.
        /// </summary>
        bool textTab;
        Rectangle tabEmoji, tabText;

        StickerPicker(Action<string> pickEmoji, Action<string> pickText)
        {
            this.pickEmoji = pickEmoji; this.pickText = pickText;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Flyout;
            DoubleBuffered = true; KeyPreview = true;
            ClientSize = new Size(Dpi.S(392), Dpi.S(300));
            tabEmoji = new Rectangle(Dpi.S(12), Dpi.S(10), Dpi.S(80), Dpi.S(30));
            tabText = new Rectangle(Dpi.S(96), Dpi.S(10), Dpi.S(80), Dpi.S(30));
            LayoutCells();
        }

        protected override CreateParams CreateParams
        {
            get { var c = base.CreateParams; c.ExStyle |= 0x80; return c; }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.RoundCorners(Handle, false);
        }
        /// <summary>
        /// Clicking anywhere outside closes the popup; Close is queued through BeginInvoke instead
        /// of being called inside the deactivate handler.
        /// </summary>
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); BeginInvoke(new Action(Close)); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
        }

        void LayoutCells()
        {
            cells.Clear();
            int top = Dpi.S(52), pad = Dpi.S(12);
            if (!textTab)
            {
                // 8 columns of square cells; at unit scale the 40 emoji fill 5 rows, ending at 282
                // of the 300-pixel height and 380 of the 392-pixel width.
                int cs = Dpi.S(46);
                for (int i = 0; i < StickerSets.Emoji.Length; i++)
                    cells.Add(new KeyValuePair<Rectangle, string>(
                        new Rectangle(pad + (i % 8) * cs, top + (i / 8) * cs, cs, cs), StickerSets.Emoji[i]));
            }
            else
            {
                // Flow layout: each pill is its text width plus 22, and a pill that would cross
                // the right padding wraps to a new row 8 below.
                int x = pad, y = top, h = Dpi.S(34);
                using (var g = CreateGraphics())
                {
                    foreach (var t in StickerSets.Text)
                    {
                        int w = System.Windows.Forms.TextRenderer.MeasureText(g, t, Theme.Semibold(10.5f)).Width + Dpi.S(22);
                        if (x + w > ClientSize.Width - pad) { x = pad; y += h + Dpi.S(8); }
                        cells.Add(new KeyValuePair<Rectangle, string>(new Rectangle(x, y, w, h), t));
                        x += w + Dpi.S(8);
                    }
                }
            }
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int i = cells.FindIndex(c => c.Key.Contains(e.Location));
            // The cursor follows every move, since the tabs are not cells; repaints happen only
            // when the hovered cell changes.
            Cursor = (i >= 0 || tabEmoji.Contains(e.Location) || tabText.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
            if (i != hover)
            {
                hover = i;
                Invalidate();
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Tab clicks only switch the layout and never pick a sticker.
            if (tabEmoji.Contains(e.Location)) { textTab = false; LayoutCells(); return; }
            if (tabText.Contains(e.Location)) { textTab = true; LayoutCells(); return; }
            int i = cells.FindIndex(c => c.Key.Contains(e.Location));
            if (i < 0) return;
            string s = cells[i].Value;
            // The popup closes before the callback runs; textTab decides which callback receives
            // the string.
            Close();
            if (textTab) pickText(s); else pickEmoji(s);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // The outline is drawn only when Theme.IsWin11 is false.
            if (!Theme.IsWin11) using (var outline = new Pen(Theme.ControlStroke)) g.DrawRectangle(outline, 0, 0, Width - 1, Height - 1);

            // category tabs
            foreach (var tc in new[] { new KeyValuePair<Rectangle, bool>(tabEmoji, !textTab), new KeyValuePair<Rectangle, bool>(tabText, textTab) })
            {
                // The active tab gets a filled background and, further down, an accent bar.
                if (tc.Value) Theme.FillRound(g, tc.Key, Dpi.S(6), Theme.Selected(BackColor));
                System.Windows.Forms.TextRenderer.DrawText(g, tc.Key == tabEmoji ? "Emoji" : "Text", Theme.Semibold(10f), tc.Key,
                    Theme.Text, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                // A 16×3 accent bar centred under the active tab's label.
                if (tc.Value) Theme.FillRound(g, new RectangleF(tc.Key.X + tc.Key.Width / 2f - Dpi.S(8), tc.Key.Bottom - Dpi.S(3), Dpi.S(16), Dpi.S(3)), Dpi.S(2), Theme.Accent);
            }

            for (int i = 0; i < cells.Count; i++)
            {
                var r = cells[i].Key;
                if (!textTab)
                {
                    if (i == hover) Theme.FillRound(g, RectangleF.Inflate(r, -2, -2), Dpi.S(8), Theme.Hover(BackColor));
                    // The hovered emoji grows from 32 to 36 scaled pixels and stays centred in its
                    // cell.
                    float es = (i == hover) ? Dpi.S(36) : Dpi.S(32);
                    EmojiRenderer.Draw(g, cells[i].Value, new RectangleF(r.X + (r.Width - es) / 2, r.Y + (r.Height - es) / 2, es, es));
                }
                else
                {
                    // The colour repeats every 8 pills, so the ninth phrase reuses the first
                    // colour.
                    var tint = StickerSets.Vivid[i % StickerSets.Vivid.Length];
                    // Hover lightens the fill 15% toward white.
                    if (i == hover) tint = Theme.Blend(tint, Color.White, 0.15f);
                    Theme.FillRound(g, r, r.Height / 2f, tint);
                    // Black text on light fills (luma above 0.6), white text otherwise.
                    System.Windows.Forms.TextRenderer.DrawText(g, cells[i].Value, Theme.Semibold(10.5f), r,
                        Theme.Luma(tint) > 0.6 ? Color.Black : Color.White,
                        System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                }
            }
        }
    }
}
