/*
 * FluentToolButton drives three springs from mouse and check events; each spring's callback
 * invalidates the button, and OnPaint reads the current amounts to draw the background, then lays
 * out icon, text and chevron as one centred block. SwatchToolButton reuses the shared background
 * and draws a colour disc or a hue wheel, ringed when checked.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    // Toolbar button with a glyph or icon, optional text and chevron, and
    // spring-animated hover/press/check states.
    class FluentToolButton : ToolStripButton
    {
        public string Glyph, IconName;
        public bool ShowText, Accent, Chevron;

        readonly Spring hoverT, pressT, checkT;

        public float HoverAmount => Anim.Clamp01(hoverT.Value);
        public float CheckAmount => Anim.Clamp01(checkT.Value);
        /// <summary>
        /// Unlike the other two amounts this is not clamped, so a negative value reaches the
        /// painters, which scale by it.
        /// </summary>
        public float PressAmount => pressT.Value;

        public FluentToolButton(string text, string glyph, string iconName, bool showText) : base(text)
        {
            // Does nothing once the button has no owner or the owner is disposed.
            Action repaint = () => { if (Owner != null && !Owner.IsDisposed) Invalidate(); };
            hoverT = new Spring(0f, repaint, 0.3f, 0.55f);
            pressT = new Spring(0f, repaint, 0.3f, 0.5f);
            checkT = new Spring(0f, repaint, 0.24f, 0.5f);
            Glyph = glyph; IconName = iconName; ShowText = showText;
            ToolTipText = text; AutoToolTip = false;
            Margin = new Padding(Dpi.S(1), 0, Dpi.S(1), 0);
        }

        bool HasIcon => Glyph != null || IconName != null;

        protected override void OnMouseEnter(EventArgs e) { hoverT.To(1f); base.OnMouseEnter(e); }

        /// <summary>
        /// Leaving also releases the press, so dragging off a held button does not leave it shrunk.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hoverT.To(0f); pressT.To(0f); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) pressT.To(1f);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressT.To(0f);
            // Nudges the press spring by -0.08 right after retargeting it to zero.
            pressT.Kick(-0.08f);
            base.OnMouseUp(e);
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            // Before the owner has a handle the state snaps, so a button checked during setup
            // shows it at once instead of animating in.
            if (Owner != null && Owner.IsHandleCreated) checkT.To(Checked ? 1 : 0);
            else checkT.Snap(Checked ? 1 : 0);
            base.OnCheckedChanged(e);
        }

        public override Size GetPreferredSize(Size constrainingSize)
        {
            int h = Dpi.S(36);
            if (!ShowText) return new Size(Dpi.S(38), h);
            int w = Dpi.S(24) + TextRenderer.MeasureText(Text, Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            // Where Dpi.S returns its argument, text 40 wide with icon and chevron gives 24 + 40 +
            // 16 + 8 + 14 = 102 by 36, matching the block OnPaint lays out.
            if (HasIcon) w += Dpi.S(16) + Dpi.S(8);
            if (Chevron) w += Dpi.S(14);
            return new Size(w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (Accent)
            {
                var fill = Theme.Blend(Theme.Blend(Theme.Accent, Theme.AccentHover, HoverAmount), Theme.AccentPressed, Anim.Clamp01(PressAmount));
                if (FluentRenderer.IsPill(Owner))
                {
                    // Shrinks at most 4 percent at full press, less than the 6 percent of ordinary
                    // pills.
                    float scale = 1f - 0.04f * PressAmount;
                    float h = Math.Min(Height, Dpi.S(40)) * scale, w = (Width - 2) * scale;
                    Theme.FillRound(g, new RectangleF((Width - w) / 2f, (Height - h) / 2f, w, h), h / 2f, fill);
                }
                else Theme.FillRound(g, new RectangleF(1, Dpi.S(2), Width - 2, Height - Dpi.S(4)), Dpi.S(6), fill);
            }
            else FluentRenderer.PaintItemBackground(g, this, Checked);

            var textColor = !Enabled ? Theme.TextDisabled : Accent ? Theme.OnAccent : Theme.Text;
            // Checked buttons tint the icon toward the accent text colour in step with the check
            // spring; accent buttons keep the text colour.
            var iconColor = Accent ? textColor : Theme.Blend(textColor, Theme.AccentText, CheckAmount);
            // At full press the icon shrinks 8 percent, from 16 units to about 15.
            int icon = (int)Math.Round(Dpi.S(16) * (1f - 0.08f * PressAmount));
            int tw = ShowText ? TextRenderer.MeasureText(g, Text, Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width : 0;
            // Width of icon, gap, text and chevron; starting at half the leftover width centres
            // them, and x advances across them while drawing.
            int total = (HasIcon ? icon : 0) + (HasIcon && ShowText ? Dpi.S(8) : 0) + tw + (Chevron ? Dpi.S(14) : 0);
            int x = (Width - total) / 2;

            if (HasIcon)
            {
                var r = new RectangleF(x, (Height - icon) / 2f, icon, icon);
                // A named icon takes precedence over a glyph when both are set.
                if (IconName != null) Icons.Draw(g, IconName, r, iconColor);
                else Theme.DrawGlyph(g, Glyph, r, iconColor, icon);
                x += icon + (ShowText ? Dpi.S(8) : 0);
            }
            if (ShowText)
            {
                TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, tw + Dpi.S(2), Height), textColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += tw;
            }
            if (Chevron)
                Theme.DrawGlyph(g, "\uE70D", new RectangleF(x + Dpi.S(4), 0, Dpi.S(10), Height), Theme.TextSecondary, Dpi.S(10));
        }
    }

    // Round colour swatch; Rainbow draws a hue wheel instead of a solid colour.
    class SwatchToolButton : ToolStripButton
    {
        public Color Swatch { get; set; }
        public bool Rainbow { get; set; }

        public SwatchToolButton(Color c, string tip) : base(tip)
        {
            Swatch = c;
            ToolTipText = tip; AutoToolTip = false;
            Margin = Padding.Empty;
        }

        public override Size GetPreferredSize(Size constrainingSize) => new Size(Dpi.S(30), Dpi.S(36));

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            FluentRenderer.PaintItemBackground(g, this, false);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float d = Dpi.S(20);
            var r = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            if (Rainbow)
            {
                // Twelve 30-degree slices, the first starting at the top; each sweeps 31 degrees
                // so neighbours overlap without gaps.
                for (int i = 0; i < 12; i++)
                    using (var b = new SolidBrush(Theme.FromHsv(i * 30, 0.85, 1)))
                        g.FillPie(b, r.X, r.Y, r.Width, r.Height, i * 30 - 90, 31);
            }
            else
            {
                using (var b = new SolidBrush(Swatch)) g.FillEllipse(b, r);
            }
            // Translucent outline, light on dark themes and dark on light ones, so the disc stays
            // visible.
            using (var p = new Pen(Theme.IsDark ? Color.FromArgb(90, 255, 255, 255) : Color.FromArgb(70, 0, 0, 0)))
                g.DrawEllipse(p, r);
            // A checked swatch gets a ring Dpi.S(3) outside the disc.
            if (Checked)
                using (var p = new Pen(Theme.Text, 1.6f))
                    g.DrawEllipse(p, RectangleF.Inflate(r, Dpi.S(3), Dpi.S(3)));
        }
    }
}
