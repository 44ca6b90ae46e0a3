/*
 * Owner-drawn settings widgets that size and paint themselves. StackPanel stacks its children top
 * to bottom and asks each FluentControl for StackHeight at the available width, leaving no gap
 * between adjacent SettingCards. Each SettingCard then looks up its visible neighbours while
 * painting, so it can merge corners and draw a divider between joined cards. A card's height,
 * layout and text placement all come from one RowHeight calculation, based on the width its
 * right-hand controls leave. SegmentedControl and NavItem keep their real state in a field and
 * drive a Spring only for drawing, while ButtonGrid and SwatchPicker place children or discs on
 * computed grids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    // ============================================================
    //  SettingCard — Fluent-style card row (WinUI SettingsCard)
    // ------------------------------------------------------------
    //  A panel with a hairline border that spans its parent's width,
    //  with an optional glyph / title / description on the left and an
    //  essentially free area on the right into which any
    //  control (slider, toggle, button, combobox, colour swatches…)
    //  can be added via Add(params Control[]). The card computes its
    //  own height from its title + description + controls and triggers
    //  relayout in the parent StackPanel when the description text
    //  changes later via SetDescription(…).
    // ============================================================
    internal class SettingCard : FluentControl
    {
        public string Glyph, Title, Description;
        /// <summary>
        /// Radio replaces the glyph slot with a round indicator whose fill follows Checked;
        /// TextLeft indents the text for it just as it does for a glyph.
        /// </summary>
        public bool Radio;   // Radio style (draws a round checked indicator)
        public bool Clickable; // cursor + hover on the whole card
        public bool Pro;     // draws the PRO badge next to the title when locked
        /// <summary>
        /// Backing field for Checked; it only affects the radio indicator in OnPaint, so setting it
        /// has no effect on non-radio cards beyond a repaint.
        /// </summary>
        private bool isChecked;
        /// <summary>
        /// Controls docked to the right of the text, kept in the order they were added; OnLayout
        /// walks them backwards, so the first one added ends up leftmost.
        /// </summary>
        private readonly List<Control> right = new List<Control>();
        /// <summary>
        /// Optional full-width control drawn under the title row; OnLayout places it and
        /// StackHeight adds its height to the card.
        /// </summary>
        private Control bottom;

        public SettingCard(string glyph, string title, string desc = null)
        {
            Glyph = glyph; Title = title; Description = desc;
            BackColor = Theme.Layer;
            // Only a starting value: inside a StackPanel the height is replaced by StackHeight on
            // every layout.
            Height = S(68);   // tall enough to clear the glyph (2*Pad + 36 = 68)
        }

        public bool Checked
        {
            get { return isChecked; }
            set { isChecked = value; Invalidate(); }
        }

        /// <summary>
        /// Null entries are skipped so callers can pass optional controls inline. Only this card is
        /// relaid out here; a taller control changes the card's height only when the parent stack
        /// next lays out.
        /// </summary>
        public SettingCard Add(params Control[] cs)
        {
            foreach (var c in cs)
            {
                if (c == null) continue;
                right.Add(c);
                Controls.Add(c);
            }
            PerformLayout();
            return this;
        }

        /// <summary>
        /// Nothing is relaid out here; the control gets its bounds on the next OnLayout, and
        /// StackHeight counts it from then on.
        /// </summary>
        public SettingCard SetBottom(Control c)
        {
            bottom = c;
            Controls.Add(c);
            return this;
        }

        /// <summary>
        /// A longer or shorter description can change the wrapped text height and so RowHeight,
        /// which is why the parent stack is asked to relayout rather than just this card
        /// repainting.
        /// </summary>
        public void SetDescription(string d)
        {
            Description = d;
            Invalidate();
            if (Parent != null) Parent.PerformLayout();
        }

        public SettingCard MakeClickable()
        {
            Clickable = true;
            Cursor = Cursors.Hand;
            return this;
        }

        // ---- layout ----
        int Pad { get { return S(16); } }
        /// <summary>
        /// Text starts after a 36-unit slot whenever a radio indicator or glyph is drawn, and right
        /// after the padding otherwise.
        /// </summary>
        int TextLeft { get { return Pad + (Radio || !string.IsNullOrEmpty(Glyph) ? S(36) : 0); } }
        // room reserved at the right for the card's controls plus the gutter before them
        int RightWidth
        {
            get
            {
                int w = 0;
                // Hidden controls take no room, and each visible one reserves its width plus the
                // 8-unit gap that OnLayout leaves after it.
                foreach (var r in right) if (r.Visible) w += r.Width + S(8);
                return w;
            }
        }
        // width left for the wrapped title / description text block
        int TextWidth(int width) { return Math.Max(S(80), width - TextLeft - Pad - RightWidth - S(8)); }
        // height of the wrapped title block, which grows once the text reaches
        // the controls on the right instead of overlapping them
        int TextBlockHeight(int width, out int titleH)
        {
            // Measured with the same font, width and flags that OnPaint uses to draw, so the
            // measured height matches the painted wrap.
            titleH = TextRenderer.MeasureText(Title ?? "", Theme.UI(10f), new Size(TextWidth(width), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Height;
            // Without a description the block is just the title; otherwise the two are separated
            // by S(2), matching the description offset in OnPaint.
            if (string.IsNullOrEmpty(Description)) return titleH;
            int desc = TextRenderer.MeasureText(Description, Theme.UI(9f), new Size(TextWidth(width), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Height;
            return titleH + S(2) + desc;
        }

        int RowHeight(int width)
        {
            int titleH;
            int textH = TextBlockHeight(width, out titleH);
            // Cards with a description get a taller minimum row than title-only cards.
            int baseH = string.IsNullOrEmpty(Description) ? S(56) : S(68);
            int controlH = 0;
            foreach (var r in right) if (r.Visible) controlH = Math.Max(controlH, r.Height);
            // Content is the taller of the text block and the tallest control, plus 26 units of
            // vertical padding. For example, text 40 and a 32-tall control give max(68, 40 + 26) =
            // 68 with a description, while a 60-tall text block gives 86.
            return Math.Max(baseH, Math.Max(textH, controlH) + S(26));
        }

        public override int StackHeight(int width)
        {
            int h = RowHeight(width);
            // The bottom control sits at rowH - S(4) in OnLayout, so adding its height plus S(16)
            // leaves room beneath it before the card's edge.
            if (bottom != null) h += bottom.Height + S(16);
            return h;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Controls are centred on the row height rather than the full Height, so a bottom
            // control never pulls them downward.
            int rowH = RowHeight(Width);
            // place the right-hand controls, laid out right-to-left
            int cx = Width - Pad;
            for (int i = right.Count - 1; i >= 0; i--)
            {
                var r = right[i];
                if (!r.Visible) continue;
                cx -= r.Width;
                r.Location = new Point(cx, (rowH - r.Height) / 2);
                cx -= S(8);
            }
            if (bottom != null)
                bottom.SetBounds(TextLeft, rowH - S(4), Width - TextLeft - Pad, bottom.Height);
        }

        protected override void OnThemeChanged()
        {
            // Reapplies the hover tint if the pointer is still over a clickable card, since a
            // theme change would otherwise reset it to the plain layer colour.
            BackColor = Clickable && Hovered ? Theme.Hover(Theme.Layer) : Theme.Layer;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Only clickable cards tint on hover; others keep the layer colour.
            if (Clickable) BackColor = Theme.Hover(Theme.Layer);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (Clickable) BackColor = Theme.Layer;
        }

        bool JoinsPrevious { get { return Neighbour(-1) != null; } }
        bool JoinsNext { get { return Neighbour(1) != null; } }

        SettingCard Neighbour(int step)
        {
            if (Parent == null) return null;
            // Walks the parent's child order, the same order StackPanel stacks in, skipping hidden
            // siblings. It returns null at either end or when the nearest visible sibling is not a
            // SettingCard, so only runs of visible cards join.
            int i = Parent.Controls.GetChildIndex(this) + step;
            while (i >= 0 && i < Parent.Controls.Count && !Parent.Controls[i].Visible) i += step;
            return i < 0 || i >= Parent.Controls.Count ? null : Parent.Controls[i] as SettingCard;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the parent's colour makes the area outside the rounded corners blend
            // into the stack behind it.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            // Consecutive settings belong together. Join the radii at the
            // boundary and omit the inner hairline without changing the
            // StackPanel gap or each card's independent natural height.
            bool top = !JoinsPrevious, bottomEdge = !JoinsNext;
            // How far the body is pushed past a joined edge. It grows with Theme.RadiusScale
            // (never less than 1) plus S(6), so the rounded corner on that side falls outside the
            // clip and the edge looks square.
            float joinJut = S(10) * Math.Max(1f, Theme.RadiusScale) + S(6);
            // A joined top starts at -joinJut and a joined bottom extends joinJut past Height; the
            // clip below then cuts the shape off at the control's own bounds.
            var body = new RectangleF(0.5f, top ? 0.5f : -joinJut,
                Width - 1.5f, Height - 1.5f + (top ? 0f : joinJut) + (bottomEdge ? 0f : joinJut));
            var old = g.Clip;
            g.SetClip(new RectangleF(0, 0, Width, Height));
            Theme.FillRound(g, body, S(10), BackColor);
            Theme.DrawRound(g, body, S(10), Theme.Stroke, 1f);
            // The previous clip is restored so the indicator, glyph and text drawn below are not
            // limited to the card bounds.
            g.Clip = old;
            // A card joined to the one above draws an inset hairline at its top instead of the
            // outer border, since StackPanel leaves no gap between them.
            if (!top) using (var pen = new Pen(Theme.Divider))
                g.DrawLine(pen, Pad, 0, Width - Pad, 0);

            int rowH = RowHeight(Width);
            float cyRow = rowH / 2f;
            if (Radio)
            {
                var box = new RectangleF(Pad, cyRow - S(10), S(20), S(20));
                // Checked: accent disc with a centred dot in the on-accent colour; unchecked: an
                // outlined disc filled with the pressed tint of the card colour.
                if (isChecked)
                {
                    Theme.FillRound(g, box, S(10), Theme.Accent);
                    float dot = Hovered ? S(10) : S(8);          // hover swells the dot a touch
                    Theme.FillRound(g, new RectangleF(box.X + (box.Width - dot) / 2f, box.Y + (box.Height - dot) / 2f, dot, dot),
                        dot / 2f, Theme.OnAccent);
                }
                else
                {
                    Theme.FillRound(g, box, S(10), Theme.Pressed(BackColor));
                    Theme.DrawRound(g, box, S(10), Theme.TextSecondary, 1f);
                }
            }
            else if (!string.IsNullOrEmpty(Glyph))
            {
                Theme.DrawGlyph(g, Glyph, new RectangleF(Pad, cyRow - S(10), S(20), S(20)),
                    Theme.TextSecondary, S(18));
            }
            int titleH;
            int blockH = TextBlockHeight(Width, out titleH);
            int tx = TextLeft;
            // The title and description block is centred vertically in the row, using the same
            // measurement that sized the row.
            int ty = (rowH - blockH) / 2;
            int tw = TextWidth(Width);
            TextRenderer.DrawText(g, Title ?? "", Theme.UI(10f),
                new Rectangle(tx, ty, tw, titleH + S(2)),
                Enabled ? Theme.Text : Theme.TextDisabled,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            if (Pro && !Plan.IsPro)
            {
                // Width of the title on one line, capped at tw - S(40), so a long or wrapped title
                // still leaves room for the badge inside the text column.
                int titleW = Math.Min(tw - S(40), TextRenderer.MeasureText(Title ?? "", Theme.UI(10f), Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);
                ProBadge.Draw(g, tx + titleW + S(8), ty + titleH / 2f + 1);
            }
            // The description starts just below the measured title height; rowH is only a generous
            // clip height, because the text was already measured to fit.
            if (!string.IsNullOrEmpty(Description))
                TextRenderer.DrawText(g, Description, Theme.UI(9f),
                    new Rectangle(tx, ty + titleH + S(2), tw, rowH),
                    Theme.TextSecondary,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }

    // ============================================================
    //  StackPanel — vertical container that lets each custom
    //  root control ask for its preferred height.
    // ============================================================
    internal class StackPanel : Panel
    {
        /// <summary>
        /// Vertical gap between stacked children, except between two consecutive SettingCards,
        /// which are placed flush.
        /// </summary>
        public int Gap = Dpi.S(4);
        /// <summary>
        /// Re-entry guard: SetBounds on children and setting AutoScrollMinSize can raise layout
        /// again while this pass is running.
        /// </summary>
        private bool laying;
        public StackPanel()
        {
            AutoScroll = true;
            DoubleBuffered = true;
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.StyleScrollbars(this);   // theme-coloured scrollbars
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Nested layout requests during a pass are dropped; the finally below resets the flag
            // even on the early return for narrow widths.
            if (laying) return;
            laying = true;
            try
            {
                int w = ClientSize.Width - Padding.Horizontal;
                // Below 40 pixels of usable width nothing is repositioned, and children keep their
                // previous bounds.
                if (w < 40) return;
                int y = Padding.Top;
                Control prev = null;
                foreach (Control c in Controls)
                {
                    if (!c.Visible) continue;
                    // No gap between two SettingCards, which is what lets SettingCard.Neighbour
                    // treat them as joined and square off their shared edges.
                    if (prev != null) y += prev is SettingCard && c is SettingCard ? 0 : Gap;
                    y += c.Margin.Top;
                    // FluentControls report their height for the given width; other controls keep
                    // their current Height. Every child is forced to the full usable width.
                    int h = c is FluentControl f ? f.StackHeight(w) : c.Height;
                    // AutoScrollPosition is negative when scrolled, so adding it places children
                    // in the scrolled coordinate space.
                    c.SetBounds(Padding.Left + AutoScrollPosition.X, y + AutoScrollPosition.Y, w, h);
                    y += h + c.Margin.Bottom;
                    prev = c;
                }
                // The total stacked height becomes the scroll extent; width is left at 0, so only
                // vertical scrolling arises.
                AutoScrollMinSize = new Size(0, y + Padding.Bottom);
                base.OnLayout(e);
            }
            finally { laying = false; }
        }
    }

    // ============================================================
    //  SegmentedControl — two/three-way switch (e.g. Local | Global)
    // ============================================================
    internal class SegmentedControl : FluentControl
    {
        public event EventHandler SelectedIndexChanged;
        private readonly string[] items;
        private readonly string[] glyphs;
        /// <summary>
        /// The selection itself updates immediately; only the slide spring lags behind for drawing.
        /// </summary>
        private int selected;   // the effective value, set instantly
        private readonly Spring slide;   // the moving rail pill glides between segments
        public SegmentedControl(string[] items, string[] glyphs = null)
        {
            this.items = items;
            this.glyphs = glyphs;
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            Height = S(40);
            slide = new Spring(0, () => { if (!IsDisposed) Invalidate(); }, 0.2f, 0.55f);
        }
        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                // Out-of-range values are clamped, so arrow keys at either end land on the same
                // index and return early without raising the event.
                int v = Math.Max(0, Math.Min(items.Length - 1, value));
                if (v == selected) return;
                selected = v;
                // The spring is retargeted when the control is showing; otherwise Snap is used
                // instead, since there is nothing on screen to animate from.
                if (IsHandleCreated && Visible) slide.To(v);
                else slide.Snap(v);
                Invalidate();
                // The event fires for clicks, arrow keys and code assignments alike, but only when
                // the index really changes.
                var h = SelectedIndexChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }
        Rectangle Segment(int i)
        {
            int pad = S(4);
            // Segments split the inner width evenly, and the last one takes the remainder. With a
            // pad of 4, a width of 205 and three items, w = 197 / 3 = 65, so the last segment is
            // 197 - 130 = 67 wide.
            int w = (Width - pad * 2) / items.Length;
            return new Rectangle(pad + i * w, pad, i == items.Length - 1 ? Width - pad * 2 - i * w : w,
                Height - pad * 2);
        }
        int HitTest(Point p)
        {
            for (int i = 0; i < items.Length; i++) if (Segment(i).Contains(p)) return i;
            // Points in the outer padding belong to no segment, so clicks there change nothing.
            return -1;
        }
        /// <summary>
        /// Index of the segment under the pointer, or -1; used only to draw a hover fill.
        /// </summary>
        int hover = -1;
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1;
            base.OnMouseLeave(e);
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (h >= 0) { Focus(); SelectedIndex = h; }
            base.OnMouseClick(e);
        }
        protected override bool IsInputKey(Keys k)
        {
            // Left and Right are declared input keys so they reach OnKeyDown instead of being used
            // for focus navigation.
            switch (k)
            {
                case Keys.Left: case Keys.Right:
                    return true;
            }
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) SelectedIndex = selected - 1;
            else if (e.KeyCode == Keys.Right) SelectedIndex = selected + 1;
            base.OnKeyDown(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // the rail track
            var track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // The track colour differs in dark and light themes; in light themes it is the back
            // colour shifted 5% toward the text colour.
            Theme.FillRound(g, track, track.Height / 2,
                Theme.IsDark ? Theme.InputFocused : Theme.Blend(BackColor, Theme.Text, 0.05f));
            Theme.DrawRound(g, track, track.Height / 2, Theme.Stroke, 1f);
            // ONE pill that travels between segments, stretching over the
            // distance as it goes — the shared-element glide (HIG motion).
            float v = Math.Max(-0.12f, Math.Min(items.Length - 0.88f, slide.Value));
            // Floor picks the segment the pill is leaving; clamping it keeps an overshoot below 0
            // on segment 0.
            int from = Math.Max(0, Math.Min(items.Length - 1, (int)Math.Floor(v)));
            int to = Math.Min(items.Length - 1, from + 1);
            float frac = v - from;
            var a = Segment(from);
            var b = Segment(to);
            // The pill's position and width are interpolated between the two segments. At v = 0.5
            // it sits halfway across with their averaged width. At v = -0.1, frac is -0.1 and the
            // pill nudges left of segment 0. Past the last segment, from and to are equal, so it
            // stays put.
            var pill = new RectangleF(a.X + (b.X - a.X) * frac, a.Y, a.Width + (b.Width - a.Width) * frac, a.Height);
            Theme.FillRound(g, pill, pill.Height / 2,
                Theme.IsDark ? Theme.ControlHover : Color.White);
            Theme.DrawRound(g, new RectangleF(pill.X + 0.5f, pill.Y + 0.5f, pill.Width - 1, pill.Height - 1),
                pill.Height / 2, Theme.ControlStroke, 1f);
            for (int i = 0; i < items.Length; i++)
            {
                var seg = Segment(i);
                bool sel = i == selected;
                // The hover fill is skipped when the moving pill is within half a segment of this
                // one, so the two backgrounds do not stack.
                if (!sel && i == hover && Math.Abs(v - i) > 0.5f)
                    Theme.FillRound(g, seg, seg.Height / 2,
                        Theme.Hover(Theme.IsDark ? Theme.InputFocused : BackColor));
                Color c = sel ? Theme.Text : Theme.TextSecondary;
                var font = sel ? Theme.Semibold(9.75f) : Theme.UI(9.75f);
                int tw = TextRenderer.MeasureText(g, items[i], font, Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                // A glyph is drawn only when one is given for this index and the theme has icons;
                // otherwise the label alone is centred.
                bool ico = glyphs != null && i < glyphs.Length && !string.IsNullOrEmpty(glyphs[i]) && Theme.HasIcons;
                int iw = S(15);
                // The label and optional glyph are centred together as one block, with an 8-unit
                // gap between them.
                int total = tw + (ico ? iw + S(8) : 0);
                int tx = seg.X + (seg.Width - total) / 2;
                if (ico)
                {
                    Theme.DrawGlyph(g, glyphs[i], new RectangleF(tx, seg.Y + (seg.Height - iw) / 2f, iw, iw), sel ? Theme.AccentText : c, iw);
                    tx += iw + S(8);
                }
                TextRenderer.DrawText(g, items[i], font, new Rectangle(tx, seg.Y, tw + S(2), seg.Height),
                    c, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // The focus ring appears only when Windows says focus cues should show, for example
            // after keyboard navigation.
            if (Focused && ShowFocusCues)
                Theme.DrawRound(g, RectangleF.Inflate(track, -1, -1), track.Height / 2, Theme.Accent, 1.5f);
        }
    }

    // ============================================================
    //  ButtonGrid — container that fits its children into a balanced grid
    // ============================================================
    internal class ButtonGrid : FluentControl
    {
        /// <summary>
        /// Both are in unscaled units and are passed through S wherever they are used.
        /// </summary>
        public int MinButton = 74; public int Gap = 6;
        int PerRow(int width)
        {
            int n = Math.Max(1, Controls.Count);
            // Only exact divisors of the child count are tried, from the most per row down, so
            // rows are always full. Six children give 6, 3, 2 or 1 per row, never 4 or 5; a prime
            // count like 7 gives 7 or 1.
            for (int p = n; p > 1; p--)
                if (n % p == 0 && p * S(MinButton) + (p - 1) * S(Gap) <= width) return p;
            return 1;
        }
        public override int StackHeight(int width)
        {
            int per = PerRow(width);
            // Ceiling division; since per divides the count, this is an exact row count, and 7
            // children at one per row give 7 rows.
            int rows = (Controls.Count + per - 1) / Math.Max(1, per);
            return rows * S(32) + Math.Max(0, rows - 1) * S(Gap);
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int per = PerRow(Width);
            int g = S(Gap);
            // Column width after removing the gaps; the last column then takes whatever rounding
            // left over, so the grid ends exactly at the right edge.
            int bw = (Width - (per - 1) * g) / Math.Max(1, per);
            for (int i = 0; i < Controls.Count; i++)
            {
                int row = i / per; int col = i % per;
                int x = col * (bw + g);
                int wi = col == per - 1 ? Width - x : bw;
                Controls[i].SetBounds(x, row * (S(32) + g), wi, S(32));
            }
        }
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Adding a child changes the count and therefore the divisor chosen, so all children
            // are placed again.
            PerformLayout();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
        }
    }

    // ============================================================
    //  NavItem — owner-drawn navigation item
    // ============================================================
    internal class NavItem : FluentControl
    {
        public string Glyph;
        public NavItem(string glyph, string text)
        {
            Glyph = glyph;
            Text = text;
            Height = S(36);
            SetStyle(ControlStyles.StandardClick, true);
            // Springs between 0 and 1, giving the selection amount used to blend colours in
            // OnPaint.
            selT = new Spring(0, () => { if (!IsDisposed) Invalidate(); }, 0.25f, 0.5f);
        }

        private bool selected;
        private readonly Spring selT;   // selection is a spring, not a flag
        public bool Selected
        {
            get { return selected; }
            set
            {
                // The spring is retargeted and the item repainted even if the value is unchanged.
                selected = value;
                if (IsHandleCreated && Visible) selT.To(value ? 1 : 0);
                else selT.Snap(value ? 1 : 0);
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            var r = ScaleAbout(new RectangleF(0, S(2), Width, Height - S(4)), PressScale(0.02f));
            // The spring is clamped to 0..1 before blending, because it may overshoot.
            float s = Anim.Clamp01(selT.Value);
            float h = H;
            // Blends first toward the hover tint by H and then toward the selected tint by the
            // selection amount, so a selected item keeps its selection colour whatever the hover
            // state.
            Color bg = Theme.Blend(Theme.Blend(BackColor, Theme.Hover(BackColor), h), Theme.Selected(BackColor), s);
            // Nothing is filled when the blend comes out as the plain back colour, which is the
            // case when neither selected nor hovered.
            if (bg != BackColor) Theme.FillRound(g, r, S(6), bg);
            // Text brightens with whichever is stronger, hover or selection.
            Color fg = Theme.Blend(Theme.TextSecondary, Theme.Text, Math.Max(s, h));
            Theme.DrawGlyph(g, Glyph, new RectangleF(S(12), Height / 2f - S(8), S(16), S(16)),
                selected ? Theme.AccentText : fg, S(15));
            TextRenderer.DrawText(g, Text, selected ? Theme.Semibold(9.75f) : Theme.UI(9.75f),
                new Rectangle(S(40), 0, Width - S(44), Height), fg,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // ============================================================
    //  SwatchItem / SwatchPicker — a grid of real colour discs
    // ============================================================
    internal class SwatchItem
    {
        public readonly string Key;
        public readonly string Name;
        /// <summary>
        /// A function rather than a fixed array, so the colours are fetched again on every paint.
        /// The first colour also decides the glyph's contrast colour.
        /// </summary>
        public readonly Func<Color[]> Colors;   // one = solid disc, more = gradient
        public readonly string Glyph;
        /// <summary>
        /// Given the cell width, returns a bitmap the picker caches by Key and disposes itself.
        /// </summary>
        public Func<int, Bitmap> Preview;       // a mini-card of the real thing
        public SwatchItem(string key, string name, Func<Color[]> colors, string glyph = null)
        {
            Key = key; Name = name; Colors = colors; Glyph = glyph;
        }
    }
    internal class SwatchPicker : FluentControl
    {
        private List<SwatchItem[]> rows;
        /// <summary>
        /// Disc diameter: Cell makes every cell D wide and D high, and the chosen and hover rings
        /// are rounded by D / 2.
        /// </summary>
        int D { get { return S(30); } }
        /// <summary>
        /// Horizontal gap between discs in a row.
        /// </summary>
        int G { get { return S(12); } }
        /// <summary>
        /// Vertical gap between rows, also counted in the picker's height.
        /// </summary>
        int RG { get { return S(12); } }
        public void SetRows(List<SwatchItem[]> r)
        {
            rows = r;
            // Hover is reset because the old row and column may not exist in the new rows. Cached
            // thumbnails are kept and reused for any key that appears again.
            hr = hc = -1;
            // One D + RG band per row plus S(4); the width is not set here, as rows can differ in
            // length.
            Height = rows.Count * (D + RG) + S(4);
            Invalidate();
        }
        /// <summary>
        /// Key of the chosen item. Painting compares it case-insensitively, while a click stores
        /// the item's Key as it is.
        /// </summary>
        public string Value;
        public event EventHandler ValueChanged;
        /// <summary>
        /// Consulted only when painting, to add the lock badge; clicking a locked item still sets
        /// Value and raises ValueChanged.
        /// </summary>
        public Func<string, bool> Locked;    // locked items wear a lock

        // cached preview thumbnails, owned by the picker and released with it
        readonly Dictionary<string, Bitmap> thumbs = new Dictionary<string, Bitmap>();

        int hr = -1, hc = -1;
        readonly ToolTip tip = new ToolTip();

        public SwatchPicker(List<SwatchItem[]> rows, string value)
        {
            this.rows = rows; Value = value;
            Cursor = Cursors.Hand;
            Height = rows.Count * (D + RG) + S(4);
        }
        Rectangle Cell(int r, int c)
        {
            return new Rectangle(S(4) + c * (D + G), S(6) + r * (D + RG), D, D);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int r = -1, c = -1;
            for (int ri = 0; ri < rows.Count; ri++)
                for (int ci = 0; ci < rows[ri].Length; ci++)
                    if (Cell(ri, ci).Contains(e.Location)) { r = ri; c = ci; }
            if (r != hr || c != hc)
            {
                hr = r; hc = c;
                // Passing null when over no disc clears the tooltip text.
                tip.SetToolTip(this, hr >= 0 ? rows[hr][hc].Name : null);
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            hr = hc = -1;
            base.OnMouseLeave(e);
        }
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // A click uses the cell found by the last mouse move; a click outside every disc does
            // nothing.
            if (hr < 0) return;
            Value = rows[hr][hc].Key;
            Invalidate();
            var h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
        }
        // ---- the disc art, shared by every picker of discs ----
        public static void FillSwatch(Graphics g, RectangleF r, Color[] cs)
        {
            var smSave = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One colour gives a solid disc, six or more a colour wheel, and two to five a
            // diagonal gradient; at least one colour is expected.
            if (cs.Length == 1)
            {
                using (var brush = new SolidBrush(cs[0]))
                    g.FillEllipse(brush, r);
            }
            else if (cs.Length >= 6)
            {
                // a colour wheel: 36 slices, each blended continuously around it
                for (int i = 0; i < 36; i++)
                {
                    // Spreads the colours evenly around the circle and blends each slice between
                    // neighbours. With 6 colours, slice 9 has pos 1.5 and is halfway between
                    // colours 1 and 2. The last slices wrap back toward colour 0.
                    double pos = i / 36.0 * cs.Length;
                    int from = (int)pos % cs.Length, to = (from + 1) % cs.Length;
                    using (var b = new SolidBrush(Theme.Blend(cs[from], cs[to], (float)(pos - Math.Floor(pos)))))
                        g.FillPie(b, r.X, r.Y, r.Width, r.Height, i * 10 - 90, 10.5f);
                }
            }
            else
            {
                // The gradient rectangle is inflated by 1 so the disc's antialiased edge still
                // falls inside the gradient.
                using (var gb = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), cs[0], cs[cs.Length - 1], 45f))
                {
                    var cb = new ColorBlend(cs.Length);
                    for (int i = 0; i < cs.Length; i++)
                    {
                        cb.Colors[i] = cs[i];
                        // Evenly spaced stops from 0 to 1; three colours sit at 0, 0.5 and 1.
                        cb.Positions[i] = i / (float)(cs.Length - 1);
                    }
                    gb.InterpolationColors = cb;
                    g.FillEllipse(gb, r);
                }
            }
            // A thin edge keeps pale discs visible on light themes and dark discs on dark themes.
            using (var edge = new Pen(Theme.IsDark
                ? Color.FromArgb(70, 255, 255, 255)
                : Color.FromArgb(50, 0, 0, 0)))
                g.DrawEllipse(edge, r);
            // The caller's smoothing mode is restored, since the Graphics is shared with the rest
            // of the paint.
            g.SmoothingMode = smSave;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            for (int ri = 0; ri < rows.Count; ri++)
                for (int ci = 0; ci < rows[ri].Length; ci++)
                {
                    var it = rows[ri][ci];
                    var r = Cell(ri, ci);
                    // Fetched even for preview items, because the glyph colour below reads the
                    // first entry.
                    var cs = it.Colors();
                    if (it.Preview != null) DrawThumb(g, it, r);
                    else FillSwatch(g, r, cs);
                    if (it.Glyph != null)
                        Theme.DrawGlyph(g, it.Glyph, r,
                            cs[0].A < 128 ? Theme.Text
                                : (Theme.Luma(cs[0]) > 0.6 ? Color.Black : Color.White), S(13));
                    bool chosen = string.Equals(it.Key, Value, StringComparison.OrdinalIgnoreCase);
                    if (Locked != null && Locked(it.Key))
                        ProBadge.Lock(g, new PointF(r.Right - S(4), r.Bottom - S(4)), S(15));
                    if (chosen)
                        Theme.DrawRound(g, RectangleF.Inflate(r, S(4), S(4)), D / 2f + S(4), Theme.Text, 2f);
                    else if (ri == hr && ci == hc)
                        Theme.DrawRound(g, RectangleF.Inflate(r, S(3), S(3)), D / 2f + S(3), Theme.TextTertiary, 1f);
                }
            // When disabled, a translucent layer of the back colour washes out everything already
            // drawn.
            if (!Enabled)
                using (var v = new SolidBrush(Color.FromArgb(160, BackColor)))
                    g.FillRectangle(v, ClientRectangle);
        }
        void DrawThumb(Graphics g, SwatchItem it, Rectangle r)
        {
            Bitmap bmp;
            // The thumbnail is built once per Key, at the size of the first cell it is drawn in,
            // and reused after that.
            if (!thumbs.TryGetValue(it.Key, out bmp)) thumbs[it.Key] = bmp = it.Preview(r.Width);
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new TextureBrush(bmp) { WrapMode = WrapMode.Clamp })
            {
                // The texture is moved so the bitmap's origin lines up with the cell's corner;
                // Clamp stops it tiling past its edges.
                brush.TranslateTransform(r.X, r.Y);
                g.FillEllipse(brush, r);
            }
            using (var edge = new Pen(Theme.IsDark ? Color.FromArgb(70, 255, 255, 255) : Color.FromArgb(50, 0, 0, 0)))
                g.DrawEllipse(edge, r);
            g.SmoothingMode = sm;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) tip.Dispose();
            // The picker owns the cached bitmaps, so they are released along with the tooltip.
            if (disposing) foreach (var b in thumbs.Values) b.Dispose();
            base.Dispose(disposing);
        }
    }
}
