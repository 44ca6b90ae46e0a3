/*
 * Paints toolbars, pill strips, status strips and flyout menus with flat backgrounds, rounded
 * highlights, accent marks for checked entries and themed text. PaintItemBackground is shared: the
 * button, drop-down, overflow and non-menu item hooks call it, and the tool buttons call it from
 * their own OnPaint, so states look alike everywhere. On pill strips it reads spring amounts from
 * FluentToolButton; elsewhere it uses the plain Selected, Pressed and Checked flags.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    // Shared renderer for toolbars, pill strips and flyout menus.
    class FluentRenderer : ToolStripProfessionalRenderer
    {
        public FluentRenderer() : base(new ProfessionalColorTable { UseSystemColors = false })
        {
            RoundedEdges = false;
        }

        static bool IsMenu(ToolStrip ts) => ts is ToolStripDropDown;

        /// <summary>
        /// Colour an item sits on, used to derive hover and press shades: the flyout colour in
        /// menus, the owner's BackColor otherwise, and the general background for an unowned item.
        /// </summary>
        static Color Surface(ToolStripItem item)
        {
            var owner = item.Owner;
            if (owner == null) return Theme.Bg;
            return IsMenu(owner) ? Theme.Flyout : owner.BackColor;
        }

        protected override void Initialize(ToolStrip ts)
        {
            base.Initialize(ts);
            if (!(ts is ToolStripDropDown dd)) return;
            if (Theme.IsWin11) dd.DropShadowEnabled = false;
            // Rounding needs a native handle, so a popup without one gets its corners once the
            // handle is created.
            if (dd.IsHandleCreated) Theme.RoundCorners(dd.Handle, false);
            else dd.HandleCreated += (s, e) => Theme.RoundCorners(dd.Handle, false);
        }

        public static bool IsPill(ToolStrip ts) => ts is PillStrip;

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // Fills first, then pills, so pills sit above the strip colour and below every item
            // painted afterwards.
            using (var b = new SolidBrush(IsMenu(e.ToolStrip) ? Theme.Flyout : e.ToolStrip.BackColor))
                e.Graphics.FillRectangle(b, e.AffectedBounds);
            (e.ToolStrip as PillStrip)?.PaintPills(e.Graphics);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            var ts = e.ToolStrip;
            if (IsMenu(ts))
            {
                // Windows 11 draws its own border around rounded popups.
                if (!Theme.IsWin11)
                    using (var p = new Pen(Theme.ControlStroke)) e.Graphics.DrawRectangle(p, 0, 0, ts.Width - 1, ts.Height - 1);
                return;
            }
            using (var p = new Pen(Theme.Stroke))
            {
                // Status strips get a top divider and strips tagged "bottomline" a bottom one;
                // other strips get no border.
                if (ts is StatusStrip) e.Graphics.DrawLine(p, 0, 0, ts.Width, 0);
                else if ("bottomline".Equals(ts.Tag)) e.Graphics.DrawLine(p, 0, ts.Height - 1, ts.Width, ts.Height - 1);
            }
        }

        // Hover/checked/pressed background; animated pill on pill strips, rounded
        // rectangle with a checked underline elsewhere.
        public static void PaintItemBackground(Graphics g, ToolStripItem item, bool isChecked)
        {
            if (IsPill(item.Owner))
            {
                var fb = item as FluentToolButton;
                float hover = fb != null ? fb.HoverAmount : (item.Selected && item.Enabled ? 1 : 0);
                float check = fb != null ? fb.CheckAmount : (isChecked ? 1 : 0);
                float press = fb != null ? fb.PressAmount : (item.Pressed ? 1 : 0);
                // A disabled item shows no hover, even while the hover spring is still moving.
                if (!item.Enabled) hover = 0;
                // Nothing is drawn when all amounts are near zero, so resting buttons show only
                // the pill behind them.
                if (hover < 0.01f && check < 0.01f && Math.Abs(press) < 0.01f) return;
                var bg = Theme.Flyout;
                var hov = Theme.Blend(bg, Theme.Hover(bg), hover);
                // Blends hover first, then the checked shade on top of it, then the pressed shade
                // by the clamped press amount.
                var fill = Theme.Blend(Theme.Blend(hov, Theme.Selected(hov), check), Theme.Pressed(bg), Anim.Clamp01(press));
                // Press 1 gives scale 0.94, so a 32-high pill becomes about 30. The raw value is
                // used, so a negative press slightly enlarges it.
                float scale = 1f - 0.06f * press;
                float h = Math.Min(item.Height, Dpi.S(32)) * scale;
                float w = (item.Width - 2) * scale;
                Theme.FillRound(g, new RectangleF((item.Width - w) / 2f, (item.Height - h) / 2f, w, h), h / 2f, fill);
                return;
            }

            var surface = Surface(item);
            var c = Color.Empty;
            // Pressed beats checked and checked beats hover; a hovered checked item gets the
            // checked shade of its hover colour.
            if (item.Pressed) c = Theme.Pressed(surface);
            else if (isChecked) c = item.Selected ? Theme.Selected(Theme.Hover(surface)) : Theme.Selected(surface);
            else if (item.Selected && item.Enabled) c = Theme.Hover(surface);
            if (c.IsEmpty) return;
            Theme.FillRound(g, new RectangleF(1, Dpi.S(2), item.Width - 2, item.Height - Dpi.S(4)), Dpi.S(4), c);
            if (isChecked)
            {
                float w = Dpi.S(14), h = Dpi.S(3);
                // Accent underline Dpi.S(14) wide, centred, just above the highlight's bottom
                // edge.
                Theme.FillRound(g, new RectangleF((item.Width - w) / 2f, item.Height - Dpi.S(2) - h - Dpi.S(1), w, h), h / 2f, Theme.Accent);
            }
        }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            PaintItemBackground(e.Graphics, e.Item, e.Item is ToolStripButton b && b.Checked);
        }

        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
        {
            PaintItemBackground(e.Graphics, e.Item, false);
        }

        protected override void OnRenderOverflowButtonBackground(ToolStripItemRenderEventArgs e)
        {
            PaintItemBackground(e.Graphics, e.Item, false);
            Theme.DrawGlyph(e.Graphics, "\uE712", new RectangleF(0, 0, e.Item.Width, e.Item.Height), Theme.Text, Dpi.S(14));
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var item = e.Item;
            // Menu items hosted on ordinary strips are painted like buttons.
            if (!IsMenu(item.Owner)) { PaintItemBackground(e.Graphics, item, false); return; }
            bool check = item is ToolStripMenuItem mi && mi.Checked;
            bool hot = item.Selected && item.Enabled;
            if (!hot && !check) return;
            // Row spans the whole menu width, not just the item.
            float x = Dpi.S(4) - item.Bounds.X;
            // Bounds.X is subtracted because drawing uses item coordinates, so the row starts
            // Dpi.S(4) from the menu edge and ends Dpi.S(4) short of the other.
            float full = item.Owner.Width - Dpi.S(8);
            var r = new RectangleF(x, 1, Math.Max(item.Width - Dpi.S(8), full), item.Height - 2);
            Theme.FillRound(e.Graphics, r, Dpi.S(5), hot ? Theme.Hover(Theme.Flyout) : Theme.Selected(Theme.Flyout));
            if (check)
            {
                float h = Math.Min(Dpi.S(16), r.Height - Dpi.S(10));
                // Checked rows get a narrow accent bar at their left edge, at most Dpi.S(16) tall
                // and at least Dpi.S(10) shorter than the row.
                Theme.FillRound(e.Graphics, new RectangleF(r.X + Dpi.S(1), r.Y + (r.Height - h) / 2f, Dpi.S(3), h), Dpi.S(2), Theme.Accent);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var item = e.Item;
            var color = item.Enabled ? Theme.Text : Theme.TextDisabled;
            var mi = item as ToolStripMenuItem;
            // Text equal to the item's shortcut display string is treated as the shortcut column
            // and drawn dimmer and right-aligned.
            bool shortcut = mi != null && !string.IsNullOrEmpty(mi.ShortcutKeyDisplayString) && e.Text == mi.ShortcutKeyDisplayString;
            if (shortcut) color = Theme.TextTertiary;
            if (item.Owner is StatusStrip) color = Theme.TextSecondary;
            if (mi != null && IsMenu(item.Owner))
            {
                // Labels start at least Dpi.S(16) from the menu's left edge, converted to item
                // coordinates as for the row.
                int x = shortcut ? e.TextRectangle.X : Math.Max(e.TextRectangle.X, Dpi.S(16) - item.Bounds.X);
                var r = new Rectangle(x, 0, Math.Max(e.TextRectangle.Width, item.Width - x - Dpi.S(8)), item.Height);
                // When a shortcut or submenu arrow shares the row, the label is limited to its
                // measured width so it cannot cover them; otherwise it takes the row and ends with
                // an ellipsis.
                if (shortcut || !string.IsNullOrEmpty(mi.ShortcutKeyDisplayString) || mi.HasDropDownItems)
                    r = new Rectangle(x, 0, e.TextRectangle.Width + Dpi.S(2), item.Height);
                var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                            TextFormatFlags.NoPadding | (shortcut ? TextFormatFlags.Right : TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, r, color, flags);
                return;
            }
            e.TextColor = color;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Pill strips draw no separator line; PaintPills already splits the pills there.
            if (IsPill(e.ToolStrip)) return;
            var item = e.Item;
            using (var p = new Pen(Theme.Divider))
            {
                if (e.Vertical) { int x = item.Width / 2; e.Graphics.DrawLine(p, x, Dpi.S(10), x, item.Height - Dpi.S(10)); }
                else { int y = item.Height / 2; e.Graphics.DrawLine(p, 0, y, item.Width, y); }
            }
        }

        /// <summary>
        /// Left empty so menus paint no image-margin band.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // An item's own image is shown in the check slot; otherwise a glyph in the accent text
            // colour.
            if (e.Item is ToolStripMenuItem mi && mi.Image != null) { e.Graphics.DrawImage(mi.Image, e.ImageRectangle); return; }
            Theme.DrawGlyph(e.Graphics, "\uE73E", e.ImageRectangle, Theme.AccentText, Dpi.S(12));
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.TextSecondary;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderStatusStripSizingGrip(ToolStripRenderEventArgs e) { }

        protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e) { }
    }
}
