/*
 * Draws a sequence of positions held in a shared MockupTimeline and lets the user edit it. Toolbar
 * buttons and mouse gestures change line.Keys and then call Fire, which refits the timeline,
 * refreshes the labels, repaints and raises Changed. Every selection change goes through Select,
 * which clamps the index, may move the playhead Time to that position's start, and raises
 * SelectedChanged. All geometry is worked out again from Strip on each use, and XOf and TimeOf
 * convert between seconds and pixels, so painting, hit testing and dragging use the same layout.
 * Hover and drag state is set on mouse move or press and cleared on release or leave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Valroria
{
    // The timeline strip under the preview. A tool row sits on top. The middle holds one block
    // per position, whose width is its share of the timeline. A time ruler with the playhead
    // sits below it. The bottom row holds the transport buttons, the output quality, the frame
    // rate and REC.
    internal class SequenceBar : FluentControl
    {
        /// <summary>
        /// Index into line.Keys. Handlers read line.Keys[Selected] directly, so it must stay in
        /// range whenever the timeline has positions, and Select keeps it there.
        /// </summary>
        public int Selected;
        /// <summary>
        /// Index 1 gives 60; any other index, including -1 for no selection, gives 30.
        /// </summary>
        public int Fps { get { return fps.SelectedIndex == 1 ? 60 : 30; } }
        /// <summary>
        /// Math.Max maps a combo with no selection (-1) to 720. Heights and Qualities must stay the
        /// same length and in the same order, because the combo is filled from Qualities and its
        /// index is read into Heights.
        /// </summary>
        public int OutputHeight { get { return Heights[Math.Max(0, quality.SelectedIndex)]; } }
        public static readonly int[] Heights = { 720, 1080, 2160 };
        public static readonly string[] Qualities = { "720p", "1080p", "4K" };
        public event Action<int> SelectedChanged;
        public event Action<double> Scrubbed;
        public event Action Changed;
        public event Action PlayClicked;
        public event Action RecordClicked;

        readonly MockupTimeline line;
        readonly Func<int, Bitmap> thumb;
        readonly FluentButton play, prev, next, ease, add, remove, reset, rec, shorter, longer;
        readonly FluentComboBox quality, fps;
        /// <summary>
        /// Playhead in seconds, set by Select and Scrub and drawn through XOf.
        /// </summary>
        public double Time;
        public bool Playing;
        /// <summary>
        /// dragEdge is the position whose right edge is being dragged. hot is the hovered block, or
        /// 1000 for the add box. Both are -1 when unused.
        /// </summary>
        int dragEdge = -1, hot = -1;
        bool scrubbing;

        public SequenceBar(MockupTimeline line, Func<int, Bitmap> thumb)
        {
            this.line = line; this.thumb = thumb;
            // Setting Height here can run OnLayout before any child exists, which is why OnLayout
            // checks rec for null.
            Height = S(196);
            Cursor = Cursors.Default;
            ease = Tool("Easing: Smooth", "\uE9E9"); add = Tool("Add position", "\uE710");
            remove = Tool("Remove position", "\uE738"); reset = Tool("Reset to position 1", "\uE72C");
            shorter = Tool("", "\uE738"); shorter.Width = S(32);
            longer = Tool("", "\uE710"); longer.Width = S(32);
            prev = Tool("", "\uE892"); prev.Width = S(36);
            play = new FluentButton("", "\uE768", ButtonKind.Accent) { Width = S(44), Height = S(36) };
            next = Tool("", "\uE893"); next.Width = S(36);
            rec = new RecButton { Width = S(96), Height = S(36) };
            quality = new FluentComboBox(S(96));
            quality.Items.AddRange(Qualities);
            // Pro starts at 1080p (index 1) and everyone else starts at 720p (index 0).
            quality.SetIndexSilently(Plan.IsPro ? 1 : 0);
            //  Anything above 720p needs the plan's HD video feature; otherwise it falls back to 720p.
            quality.SelectedIndexChanged += delegate { if (quality.SelectedIndex > 0 && !Plan.Require("video-hd")) quality.SetIndexSilently(0); };
            fps = new FluentComboBox(S(90));
            fps.Items.AddRange(new[] { "30 fps", "60 fps" });
            fps.SetIndexSilently(0);
            Controls.AddRange(new Control[] { ease, add, remove, reset, shorter, longer, prev, play, next, rec, quality, fps });
            ease.Click += delegate { EaseMenu(); };
            add.Click += delegate
            {
                // The new position starts as a copy of the selected one and is inserted right
                // after it. With three keys and Selected 1, the copy lands at index 2 and becomes
                // selected.
                var k = line.Keys[Selected].Clone();
                line.Keys.Insert(Selected + 1, k);
                Select(Selected + 1); Fire();
            };
            // At least one position always remains. After the last of three is removed, Min pulls
            // the selection from 2 back to 1.
            remove.Click += delegate { if (line.Keys.Count > 1) { line.Keys.RemoveAt(Selected); Select(Math.Min(Selected, line.Keys.Count - 1)); Fire(); } };
            reset.Click += delegate
            {
                //  The selected position becomes a copy of position 1 and keeps its own duration and easing.
                if (line.Keys.Count == 0) return;
                var k = line.Keys[0].Clone(); k.Seconds = line.Keys[Selected].Seconds; k.Ease = line.Keys[Selected].Ease;
                line.Keys[Selected] = k; Select(Selected); Fire();
            };
            // Steps of 0.25 s are rounded to two decimals so repeated clicks land on exact
            // quarters: 1.0, then 0.75, then 0.5. Any limit is left to line.Resize.
            shorter.Click += delegate { line.Resize(Selected, Math.Round(line.Keys[Selected].Seconds - .25, 2)); Fire(); };
            longer.Click += delegate { line.Resize(Selected, Math.Round(line.Keys[Selected].Seconds + .25, 2)); Fire(); };
            //  Back first returns to the start of the current position. Once the playhead is
            //  already there, it steps to the previous position.
            prev.Click += delegate { Select(Math.Max(0, Time > line.StartOf(Selected) + .05 ? Selected : Selected - 1), seek: true); };
            // Stops at the last position. seek moves the playhead even while playing.
            next.Click += delegate { Select(Math.Min(line.Keys.Count - 1, Selected + 1), seek: true); };
            play.Click += delegate { if (PlayClicked != null) PlayClicked(); };
            rec.Click += delegate { if (RecordClicked != null) RecordClicked(); };
            OnThemeChanged();
        }

        /// <summary>
        /// Builds a subtle button of fixed height whose width fits its text and glyph. Icon-only
        /// callers then set their own width.
        /// </summary>
        FluentButton Tool(string text, string glyph)
        {
            var b = new FluentButton(text, glyph, ButtonKind.Subtle) { Height = S(32) };
            b.Width = b.GetPreferredSize(Size.Empty).Width;
            return b;
        }

        /// <summary>
        /// Every child gets the canvas color, and Invalidate(true) repaints the children as well as
        /// the strip.
        /// </summary>
        protected override void OnThemeChanged()
        {
            BackColor = Theme.Canvas;
            foreach (Control c in Controls) c.BackColor = Theme.Canvas;
            Invalidate(true);
        }

        /// <summary>
        /// Fit runs first so that the labels, the repaint and Changed subscribers all see the
        /// refitted timeline.
        /// </summary>
        void Fire() { line.Fit(); UpdateLabels(); Invalidate(); if (Changed != null) Changed(); }

        /// <summary>
        /// Clamps i to the range 0 to Count-1, and an empty list clamps to 0. While playing without
        /// seek, Time is left alone so playback keeps its place. SelectedChanged fires even when
        /// the index did not change.
        /// </summary>
        public void Select(int i, bool seek = false)
        {
            Selected = Math.Max(0, Math.Min(line.Keys.Count - 1, i));
            if (seek || !Playing) Time = line.StartOf(Selected);
            UpdateLabels(); Invalidate();
            if (SelectedChanged != null) SelectedChanged(Selected);
        }

        /// <summary>
        /// Only sets the flag and swaps the play/pause glyph. Starting or stopping playback is left
        /// to whoever handles PlayClicked.
        /// </summary>
        public void SetPlaying(bool on)
        {
            Playing = on;
            play.Glyph = on ? "\uE769" : "\uE768"; play.Invalidate();
        }

        /// <summary>
        /// Returns early on an empty list because it reads Keys[Selected]. PerformLayout reflows
        /// the tool row, since the easing button's width follows its text.
        /// </summary>
        void UpdateLabels()
        {
            if (line.Keys.Count == 0) return;
            ease.Text = "Easing: " + line.Keys[Selected].Ease;
            ease.Width = ease.GetPreferredSize(Size.Empty).Width;
            remove.Enabled = line.Keys.Count > 1;
            PerformLayout();
        }

        /// <summary>
        /// Builds one item per name in MockupKey.Eases and checks the current one. n gives each
        /// lambda its own name to capture. Dispose is posted with BeginInvoke so the menu is not
        /// disposed inside its own Closed handler.
        /// </summary>
        void EaseMenu()
        {
            var m = Menus.Create();
            foreach (string name in MockupKey.Eases)
            {
                string n = name;
                // Writes the easing to whichever position is selected when the item is clicked.
                var item = Menus.Item(m.Items, n, null, () => { line.Keys[Selected].Ease = n; Fire(); });
                item.Checked = line.Keys[Selected].Ease == n;
            }
            m.Closed += (s, e) => BeginInvoke(new Action(m.Dispose));
            m.Show(ease, new Point(0, ease.Height + S(4)));
        }

        // ---- geometry: tool row on top, the sequence strip, then the real time ruler ----

        int Pad { get { return S(20); } }
        /// <summary>
        /// Leaves Pad plus S(52) on the left for the number badge, and S(76) on the right for the
        /// add box (a 12 gap and 64 wide). The width never drops below S(120).
        /// </summary>
        Rectangle Strip
        {
            get { return new Rectangle(Pad + S(52), S(52), Math.Max(S(120), Width - Pad * 2 - S(52) - S(76)), S(66)); }
        }
        Rectangle AddBox { get { var r = Strip; return new Rectangle(r.Right + S(12), r.Y, S(64), r.Height); } }
        Rectangle Ruler { get { var r = Strip; return new Rectangle(r.X, r.Bottom + S(8), r.Width, S(26)); } }

        /// <summary>
        /// Maps seconds to pixels with an S(10) inset on each side, and the Length floor of .001
        /// avoids dividing by zero. With Strip.X 72, width 520 and Length 5, t = 2.5 gives 72 + 10
        /// + 0.5 × 500 = 332, taking S as unscaled.
        /// </summary>
        float XOf(double t) { var r = Strip; double len = Math.Max(.001, line.Length); return r.X + S(10) + (float)(t / len * (r.Width - S(20))); }
        /// <summary>
        /// Inverse of XOf, clamped to the range 0 to Length. x = 332 with the same numbers gives
        /// back 2.5.
        /// </summary>
        double TimeOf(int x) { var r = Strip; return Math.Max(0, Math.Min(line.Length, (x - r.X - S(10)) / (double)Math.Max(1, r.Width - S(20)) * line.Length)); }
        /// <summary>
        /// Spans from the start of i to the start of i + 1, so the last block calls StartOf with
        /// Keys.Count.
        /// </summary>
        RectangleF Block(int i)
        {
            var r = Strip;
            float x0 = XOf(line.StartOf(i)), x1 = XOf(line.StartOf(i + 1));
            return new RectangleF(x0, r.Y + S(6), x1 - x0, r.Height - S(12));
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (rec == null) return;
            int x = Pad, y = S(10);
            foreach (Control c in new Control[] { ease, add, remove, reset }) { c.Location = new Point(x, y); x += c.Width + S(4); }
            // The duration buttons are right-aligned with an S(56) gap between them, where OnPaint
            // draws the selected duration.
            longer.Location = new Point(Width - Pad - longer.Width, y);
            shorter.Location = new Point(longer.Left - S(56) - shorter.Width, y);
            int y2 = Height - S(46);
            prev.Location = new Point(Pad, y2);
            play.Location = new Point(prev.Right + S(4), y2);
            next.Location = new Point(play.Right + S(4), y2);
            rec.Location = new Point(Width - Pad - rec.Width, y2);
            fps.Location = new Point(rec.Left - S(10) - fps.Width, y2 + S(2));
            quality.Location = new Point(fps.Left - S(8) - quality.Width, y2 + S(2));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Theme.Divider)) g.DrawLine(pen, 0, 0, Width, 0);
            if (line.Keys.Count == 0) return;

            // The "0.##" format shows 1.5 as "1.5 s" and 2 as "2 s".
            TextRenderer.DrawText(g, line.Keys[Selected].Seconds.ToString("0.##") + " s", Theme.Semibold(9.5f),
                new Rectangle(shorter.Right, shorter.Top, longer.Left - shorter.Right, shorter.Height), Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            var r = Strip;
            // The badge left of the strip shows the selected position numbered from 1.
            var badge = new RectangleF(Pad, r.Y + r.Height / 2f - S(14), S(36), S(28));
            Theme.FillRound(g, badge, S(8), Theme.Text);
            TextRenderer.DrawText(g, (Selected + 1).ToString(), Theme.Semibold(10f), Rectangle.Round(badge), Theme.Canvas,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            Theme.FillRound(g, r, S(14), Theme.Layer);
            Theme.DrawRound(g, r, S(14), Theme.Stroke, 1f);
            for (int i = 0; i < line.Keys.Count; i++)
            {
                var b = Block(i);
                bool selected = i == Selected;
                // The selected fill is an 18% blend toward the accent color. The hover fill only
                // shows on blocks that are not selected.
                if (selected) Theme.FillRound(g, b, S(8), Theme.Blend(Theme.Layer, Theme.Accent, .18f));
                else if (i == hot) Theme.FillRound(g, b, S(8), Theme.Hover(Theme.Layer));
                var bmp = thumb(i);
                if (bmp != null)
                {
                    float th = b.Height - S(12), tw = Math.Min(b.Width - S(12), th * bmp.Width / bmp.Height);
                    // The thumbnail is drawn only when its fitted width is over S(16), so tiny
                    // blocks stay blank.
                    if (tw > S(16)) g.DrawImage(bmp, b.X + (b.Width - tw) / 2f, b.Y + (b.Height - th) / 2f, tw, th);
                }
                // A divider on the left edge of every block except the first separates neighbors.
                if (i > 0)
                    using (var pen = new Pen(Theme.Stroke)) g.DrawLine(pen, b.X, b.Y + S(4), b.X, b.Bottom - S(4));
            }
            //  Past the plan's duration the last position just holds - say so, so it does not
            //  read as dead space or a bug.
            if (line.Length > line.Duration + .05)
            {
                // The label area spans from Duration to Length, inset S(6) on each side. The text
                // appears only if that area is wider than S(90).
                var hold = new RectangleF(XOf(line.Duration) + S(6), r.Y + S(10), XOf(line.Length) - XOf(line.Duration) - S(12), r.Height - S(20));
                if (hold.Width > S(90))
                    TextRenderer.DrawText(g, "Holds the last position", Theme.UI(9f), Rectangle.Round(hold), Theme.TextTertiary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
            var sel = Block(Selected);
            // The selection outline is drawn after all blocks so no neighbor covers it.
            Theme.DrawRound(g, RectangleF.Inflate(sel, 1, 1), S(9), Theme.Accent, 2f);
            using (var pen = new Pen(Theme.TextTertiary, S(2)))
            {
                g.DrawLine(pen, r.X + S(5), r.Y + r.Height / 2f - S(9), r.X + S(5), r.Y + r.Height / 2f + S(9));
                g.DrawLine(pen, r.Right - S(5), r.Y + r.Height / 2f - S(9), r.Right - S(5), r.Y + r.Height / 2f + S(9));
            }
            var ab = AddBox;
            // hot == 1000 means the pointer is over the add box.
            using (var pen = new Pen(hot == 1000 ? Theme.Accent : Theme.ControlStroke, 1.5f) { DashStyle = DashStyle.Dash })
                using (var path = Theme.RoundRect(new RectangleF(ab.X + .5f, ab.Y + .5f, ab.Width - 1, ab.Height - 1), S(12))) g.DrawPath(pen, path);
            Theme.DrawGlyph(g, "\uE710", ab, hot == 1000 ? Theme.AccentText : Theme.TextSecondary, S(16));

            //  The time ruler: a tick every 0.1 s, longer ticks every half and full second, and
            //  the playhead with a small pill showing the time under it.
            var ru = Ruler;
            double len = line.Length;
            using (var pen = new Pen(Theme.TextTertiary))
                for (int t = 0; t <= (int)(len * 10 + .001); t++)
                {
                    float x = XOf(t / 10.0);
                    int tall = t % 10 == 0 ? S(12) : (t % 5 == 0 ? S(8) : S(5));
                    g.DrawLine(pen, x, ru.Y, x, ru.Y + tall);
                }
            float cx = XOf(Time);
            // The playhead runs from just above the strip down into the ruler.
            using (var pen = new Pen(Theme.Text, S(2))) g.DrawLine(pen, cx, r.Y - S(4), cx, ru.Y + S(6));
            string lab = Time.ToString("0.0");
            var pill = new RectangleF(cx - S(18), ru.Y + S(6), S(36), S(20));
            Theme.FillRound(g, pill, S(10), Theme.Text);
            TextRenderer.DrawText(g, lab, Theme.Semibold(8.5f), Rectangle.Round(pill), Theme.Canvas, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            //  Plan summary under the ruler - position count, total length, and plan state in Free.
            TextRenderer.DrawText(g, line.Keys.Count + (line.Keys.Count == 1 ? " position" : " positions") + " · " + len.ToString("0.0") + " s" +
                (Plan.IsPro ? "" : "  ·  " + VideoQuota.Left + " of " + 5 + " free exports left"),
                Theme.UI(9f), new Point(next.Right + S(14), next.Top + S(9)), Theme.TextSecondary, TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// The hit zone is S(5) either side of a block's right edge, within the block's height. The
        /// first match wins.
        /// </summary>
        int EdgeAt(Point p)
        {
            //  The right edge of each position is draggable. When the timeline is fitted, the
            //  last edge is not.
            for (int i = 0; i < line.Keys.Count - (line.Fitted ? 1 : 0); i++)
            {
                var b = Block(i);
                if (Math.Abs(p.X - b.Right) <= S(5) && p.Y >= b.Y && p.Y <= b.Bottom) return i;
            }
            return -1;
        }
        int BlockAtPoint(Point p)
        {
            for (int i = 0; i < line.Keys.Count; i++) if (Block(i).Contains(p)) return i;
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragEdge >= 0)
            {
                // len here is seconds per pixel. With 5 s over 500 px that is 0.01, so a cursor
                // 130 px right of the position's start gives 1.3 s after rounding to 0.1 s.
                double t0 = line.StartOf(dragEdge), len = line.Length / Math.Max(1, Strip.Width - S(20));
                line.Resize(dragEdge, Math.Round((e.X - XOf(t0)) * len * 10) / 10);
                // Fire may refit the timeline after each resize, and the next move then uses the
                // new Length for the scale.
                Fire(); return;
            }
            if (scrubbing) { Scrub(e.X); return; }
            var addBox = AddBox;
            // The add box is checked before the blocks. The cursor priority is edge, then block or
            // add box, then ruler, then default. The control repaints only when hot changes.
            int h = addBox.Contains(e.Location) ? 1000 : BlockAtPoint(e.Location);
            Cursor = EdgeAt(e.Location) >= 0 ? Cursors.SizeWE : (h >= 0 ? Cursors.Hand : (Ruler.Contains(e.Location) ? Cursors.IBeam : Cursors.Default));
            if (h != hot) { hot = h; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { if (hot != -1) { hot = -1; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button acts, and nothing happens on an empty timeline.
            base.OnMouseDown(e); if (e.Button != MouseButtons.Left || line.Keys.Count == 0) return;
            int edge = EdgeAt(e.Location);
            // Edges are tested before blocks, so a press near a boundary starts a resize instead
            // of a selection.
            if (edge >= 0) { dragEdge = edge; return; }
            var addBox = AddBox;
            // Appends a copy of the last position, then selects it and seeks to it.
            if (addBox.Contains(e.Location)) { line.Keys.Add(line.Keys[line.Keys.Count - 1].Clone()); Select(line.Keys.Count - 1, true); Fire(); return; }
            int tap = BlockAtPoint(e.Location);
            // Select first moves Time to the block's start, then Scrub puts it at the pressed x.
            // scrubbing stays false, so dragging afterwards does not scrub.
            if (tap >= 0) { Select(tap); Scrub(e.X); return; }
            var ru = Ruler;
            // A press on empty strip or on the ruler starts a scrub that follows the mouse until
            // release.
            if (ru.Contains(e.Location) || Strip.Contains(e.Location)) { scrubbing = true; Scrub(e.X); }
        }
        /// <summary>
        /// Release ends both edge dragging and scrubbing.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { dragEdge = -1; scrubbing = false; base.OnMouseUp(e); }
        /// <summary>
        /// TimeOf clamps the position, and Scrubbed receives the new time in seconds.
        /// </summary>
        void Scrub(int x) { Time = TimeOf(x); Invalidate(); if (Scrubbed != null) Scrubbed(Time); }
    }

    // The record button: a red pill with a white dot and the label. It shrinks slightly
    // while pressed.
    internal class RecButton : FluentButton
    {
        public RecButton() : base("REC", null, ButtonKind.Accent) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The scale drops to 0.96 when PressT reaches 1, and Clamp01 caps its effect at that.
            float sc = 1f - .04f * Anim.Clamp01(PressT.Value);
            var pill = new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f);
            // The pill shrinks around its center. A 96-wide button gives an inner width of 92.5,
            // which becomes 88.8 at full press, with 1.85 added on each side.
            pill = new RectangleF(pill.X + pill.Width * (1 - sc) / 2, pill.Y + pill.Height * (1 - sc) / 2, pill.Width * sc, pill.Height * sc);
            Theme.FillRound(g, pill, pill.Height / 2, Theme.Blend(Color.FromArgb(229, 62, 62), Color.FromArgb(240, 90, 90), H));
            // The dot sits 18 in from the pill's left edge, and the label starts 6 past the dot.
            float d = Dpi.S(8), x0 = pill.X + Dpi.S(18);
            g.FillEllipse(Brushes.White, x0, pill.Y + (pill.Height - d) / 2, d, d);
            TextRenderer.DrawText(g, Text, Theme.Semibold(10f), Rectangle.Round(new RectangleF(x0 + d + Dpi.S(6), pill.Y, pill.Right - x0 - d - Dpi.S(6), pill.Height)), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
