/*
 * One FluentRenderer instance is shared by every menu made here and by PillStrip. Create and
 * StyleSubmenu apply the same font, image size and padding and hook the fade-in. Item keeps each
 * glyph name in Tag so RefreshGlyphs can rebuild and recolour item images, recursing into
 * submenus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    // Flyout menus: shared themed renderer, rounded item rows, fade-in on open.
    static class Menus
    {
        // One shared renderer for all popup menus.
        static readonly FluentRenderer renderer = new FluentRenderer();
        public static FluentRenderer Renderer => renderer;

        public static ContextMenuStrip Create(bool images = false)
        {
            ContextMenuStrip m = new ContextMenuStrip
            {
                Renderer = renderer,
                Font = Theme.UI(10),
                ShowImageMargin = images,
                ShowCheckMargin = false,
                ImageScalingSize = new Size(Dpi.S(16), Dpi.S(16)),
                Padding = new Padding(Dpi.S(2), Dpi.S(4), Dpi.S(2), Dpi.S(4))
            };
            FadeIn(m);
            return m;
        }

        // Menus open fully transparent and are animated in once shown.
        static void FadeIn(ToolStripDropDown m)
        {
            // A cancelled opening leaves opacity alone; otherwise the menu shows invisible and
            // Anim.MenuIn runs after Opened.
            m.Opening += (s, e) => { if (!e.Cancel) m.Opacity = 0; };
            m.Opened += (s, e) => Anim.MenuIn(m);
        }

        // Widens every non-separator item to at least the given menu width.
        public static void Stretch(ToolStripDropDown m, int width)
        {
            int cw = width - m.Padding.Horizontal - Dpi.S(2);
            foreach (ToolStripItem i in m.Items)
            {
                if (i is ToolStripSeparator) continue;
                var s = i.GetPreferredSize(Size.Empty);
                // AutoSize is turned off so later layout keeps the assigned width; items keep
                // their preferred height and are never narrowed.
                i.AutoSize = false;
                i.Size = new Size(Math.Max(s.Width, cw), s.Height);
            }
        }

        // Plain action item; the glyph is kept in Tag and tinted by RefreshGlyphs.
        public static ToolStripMenuItem Item(ToolStripItemCollection items, string text, string glyph, System.Action a)
        {
            var it = new ToolStripMenuItem(text) { Tag = glyph, Padding = new Padding(Dpi.S(8), Dpi.S(5), Dpi.S(8), Dpi.S(5)) };
            // A null action leaves the item without a click handler.
            if (a != null) it.Click += (s, e) => a();
            items.Add(it);
            return it;
        }

        // Flyout chrome for a submenu (rounded, fade-in, themed) — the dropdown
        // is a separate native popup that doesn't inherit the parent's Renderer.
        public static void StyleSubmenu(ToolStripMenuItem parent)
        {
            if (!(parent.DropDown is ToolStripDropDownMenu d)) return;
            d.Renderer = renderer; d.Font = Theme.UI(10); d.ShowCheckMargin = false;
            d.ImageScalingSize = new Size(Dpi.S(16), Dpi.S(16));
            d.Padding = new Padding(Dpi.S(2), Dpi.S(4), Dpi.S(2), Dpi.S(4));
            FadeIn(d);
        }

        // Re-tints every glyph icon to the current theme (call on theme change).
        public static void RefreshGlyphs(ToolStripItemCollection items)
        {
            foreach (ToolStripItem raw in items)
            {
                if (!(raw is ToolStripMenuItem it)) continue;
                if (it.Tag is string glyph)
                {
                    var old = it.Image;
                    // Enabled is read now, so toggling it later keeps the old tint until the next
                    // call.
                    it.Image = Theme.GlyphBitmap(glyph, Dpi.S(16), it.Enabled ? Theme.Text : Theme.TextDisabled);
                    // The old bitmap is disposed only after the new one is assigned; items whose
                    // Tag is not a string keep their image.
                    old?.Dispose();
                }
                if (it.HasDropDownItems) RefreshGlyphs(it.DropDownItems);
            }
        }
    }
}
