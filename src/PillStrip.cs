/*
 * Docks a fixed-height toolbar at the top or bottom and draws a rounded pill behind each run of
 * visible items, plus an optional title pill in the free middle space. The renderer's background
 * hook calls PaintPills, so the pills follow item bounds from the last layout and sit under the
 * items. When CenterItems is set, OnLayout turns spare width into left padding, which raises
 * another layout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    // Top/bottom bar. The strip itself has no chrome; every group of items
    // (items with identical Alignment, contiguous) gets its own centered pill.
    class PillStrip : ToolStrip
    {
        public bool CenterItems;
        /// <summary>
        /// Set only while OnLayout assigns Padding, because that assignment raises layout again;
        /// without it the nested pass would recompute padding recursively.
        /// </summary>
        bool centering;

        string title = "";
        /// <summary>
        /// Null is stored as an empty string, which skips the title pill; a repaint happens only on
        /// a real change.
        /// </summary>
        public string Title { get => title; set { if (title != value) { title = value ?? ""; Invalidate(); } } }

        public PillStrip(bool bottom)
        {
            GripStyle = ToolStripGripStyle.Hidden;
            Renderer = Menus.Renderer; Font = Theme.UI(9.75f);
            AutoSize = false; Height = Dpi.S(58); CanOverflow = true;
            Dock = bottom ? DockStyle.Bottom : DockStyle.Top;
            Padding = new Padding(Dpi.S(16), 0, Dpi.S(16), 0);
            ShowItemToolTips = true;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (!CenterItems || centering) return;

            int itemsWidth = 0;
            foreach (ToolStripItem i in Items) if (i.Available) itemsWidth += i.Width + i.Margin.Horizontal;
            // Splits spare width evenly: Width 800 with items totalling 300 gives 250. It is never
            // less than Dpi.S(16), so overflowing items fall back to that minimum.
            var pad = Math.Max(Dpi.S(16), (Width - itemsWidth) / 2);
            // Changes under two pixels are ignored, so rounding cannot keep successive layouts
            // nudging the padding.
            if (Math.Abs(Padding.Left - pad) < 2) return;
            centering = true;
            try { Padding = new Padding(pad, 0, Dpi.S(16), 0); } finally { centering = false; }
        }

        static float PillH { get => Dpi.S(42); }

        // Drawn by the renderer before items, so pills sit behind everything.
        internal void PaintPills(Graphics g)
        {
            var groups = new System.Collections.Generic.List<RectangleF>();
            RectangleF cur = RectangleF.Empty;
            var align = ToolStripItemAlignment.Left;
            // Ends the current run. It is called at separators, accent buttons and alignment
            // changes, and after the loop so the last run is kept.
            Action flush = () => { if (!cur.IsEmpty) groups.Add(cur); cur = RectangleF.Empty; };
            foreach (ToolStripItem i in Items)
            {
                if (!i.Available || i.Placement != ToolStripItemPlacement.Main) continue;
                if (i is ToolStripSeparator) { flush(); continue; }
                // Accent buttons fill their own pill, so they end a run and get no shared pill.
                if (i is FluentToolButton b && b.Accent) { flush(); continue; }
                if (!cur.IsEmpty && i.Alignment != align) flush();
                align = i.Alignment;
                cur = cur.IsEmpty ? i.Bounds : RectangleF.Union(cur, i.Bounds);
            }
            flush();

            foreach (var w in groups)
            {
                // Pill sits on the item, slightly larger and centered.
                RectangleF r = new RectangleF(w.X - Dpi.S(5), w.Y + w.Height / 2 - PillH / 2,
                    w.Width + Dpi.S(10), PillH);
                Theme.FillRound(g, r, PillH / 2, Theme.Flyout);
                Theme.DrawRound(g, r, PillH / 2, Theme.Stroke, 1);
            }

            // Title pill, placed in the room the other pills leave in the middle.
            if (title.Length > 0)
            {
                float lo = 0, hi = Width;
                // Groups ending left of centre raise the left limit and all others lower the right
                // one, leaving the gap between the innermost pills.
                foreach (var r in groups)
                    if (r.Right < Width / 2f) lo = Math.Max(lo, r.Right + Dpi.S(5));
                    else hi = Math.Min(hi, r.X - Dpi.S(5));
                // Reserves the two Dpi.S(16) text insets and Dpi.S(12) clearance per side; too
                // little room means no title.
                int room = (int)(hi - lo) - Dpi.S(32) - Dpi.S(24);
                if (room > Dpi.S(60))
                {
                    var f = Theme.UI(9);
                    int tw = Math.Min(room, TextRenderer.MeasureText(title, f, Size.Empty,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width);
                    float h = Dpi.S(34);
                    // Prefers the strip centre, clamped clear of both neighbours; if the limits
                    // cross, the left one wins.
                    float cx = Math.Max(lo + Dpi.S(12) + tw / 2f + Dpi.S(16),
                                Math.Min(hi - Dpi.S(12) - tw / 2f - Dpi.S(16), Width / 2f));
                    var r = new RectangleF(cx - tw / 2f - Dpi.S(16), (Height - h) / 2, tw + Dpi.S(32), h);
                    Theme.FillRound(g, r, h / 2, Theme.Flyout);
                    Theme.DrawRound(g, r, h / 2, Theme.Stroke, 1);
                    TextRenderer.DrawText(g, title, f, Rectangle.Round(new RectangleF(
                        r.X + Dpi.S(16), r.Y, tw, h)), Theme.TextSecondary,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                        TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }
    }
}
