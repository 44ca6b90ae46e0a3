/*
 * A pinned image: a borderless topmost window showing a bitmap it owns, framed by a border in the
 * accent colour (PinStyle "Accent") or a neutral stroke. Drag it to move it; double-click or Esc
 * closes it, and the right-click menu copies it, makes it click-through or closes it. Click-through
 * pins turn half transparent and let the mouse pass (the window is recreated with
 * WS_EX_TRANSPARENT); the tray's "Make all clickable again" turns that off.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>An always-on-top, movable, closable image window.</summary>
    internal class PinForm : Form
    {
        readonly Bitmap bmp;
        Point grab;

        /// <summary>True while mouse clicks pass through the pin to the windows below.</summary>
        public bool ClickThrough { get; private set; }

        /// <summary>Takes ownership of bmp and disposes it with the form.</summary>
        public PinForm(TrayApp app, Bitmap bmp)
        {
            this.bmp = bmp;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            BackColor = app.Settings.PinStyle == "Accent" ? Theme.Accent : Theme.ControlStroke;
            Padding = new Padding(Dpi.S(2));
            // The image keeps its pixel size, shrunk to fit 80% of the working area if larger.
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            float f = Math.Min(1f, Math.Min(wa.Width * .8f / bmp.Width, wa.Height * .8f / bmp.Height));
            ClientSize = new Size((int)(bmp.Width * f) + Padding.Horizontal, (int)(bmp.Height * f) + Padding.Vertical);
            Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);

            var menu = Menus.Create(true);
            Menus.Item(menu.Items, "Copy", "\uE8C8", () => ImageUtil.CopyToClipboard(bmp));
            Menus.Item(menu.Items, "Click-through (undo from the tray menu)", "\uE8A7", () => SetClickThrough(true));
            menu.Items.Add(new ToolStripSeparator());
            Menus.Item(menu.Items, "Close", "\uE711", Close);
            Menus.RefreshGlyphs(menu.Items);
            ContextMenuStrip = menu;
        }

        /// <summary>Turns click-through on or off by recreating the window with the new style.</summary>
        public void SetClickThrough(bool on)
        {
            if (on == ClickThrough) return;
            ClickThrough = on;
            // Opacity below 1 also makes the window layered, which click-through needs.
            Opacity = on ? 0.6 : 1;
            if (IsHandleCreated) RecreateHandle();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= 0x80;                      // tool window: no taskbar button or Alt+Tab entry
                if (ClickThrough) p.ExStyle |= 0x20 | 0x80000;   // transparent + layered
                return p;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, new Rectangle(Padding.Left, Padding.Top, ClientSize.Width - Padding.Horizontal, ClientSize.Height - Padding.Vertical));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) grab = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button == MouseButtons.Left) Location = new Point(Left + e.X - grab.X, Top + e.Y - grab.Y);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); Close(); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { bmp.Dispose(); ContextMenuStrip.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
