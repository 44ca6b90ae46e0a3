/*
 * The popup after a capture or recording: a card in the bottom-right corner of the screen under
 * the cursor with the thumbnail, a status line and the next steps (edit, pin, open folder, close).
 * It slides in without taking focus and closes itself after the chosen seconds, waiting while the
 * cursor is over it (0 keeps it open). While it is up the chosen preview effect runs around the
 * thumbnail. The image belongs to the app (it is also the last capture), so the card never
 * disposes it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Thumbnail card with edit / pin / open-folder actions that closes itself.</summary>
    internal class PreviewForm : Form
    {
        readonly TrayApp app;
        /// <summary>The image scaled into the thumbnail once, so the effect's 30 ms repaints only copy it.</summary>
        readonly Bitmap small;
        readonly string status;
        readonly Rectangle thumb;
        readonly EffectFrame frame;
        readonly Timer timer = new Timer { Interval = 30 };
        readonly DateTime start = DateTime.Now;
        /// <summary>Milliseconds left before closing; counts down only while the cursor is away. Below 0 = never.</summary>
        int remaining;

        public PreviewForm(TrayApp app, Bitmap image, string path, string status, int seconds, string historyId, bool video)
        {
            Anim.Intro(this);
            this.app = app;
            this.status = video ? status : image.Width + " × " + image.Height + (string.IsNullOrEmpty(status) ? "" : "  •  " + status);
            remaining = seconds > 0 ? seconds * 1000 : -1;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Flyout;
            Font = Theme.UI(9.5f);
            DoubleBuffered = true;

            int w = Dpi.S(340), m = Dpi.S(12), tw = w - 2 * m;
            // The thumbnail keeps the image's shape, between 80 and 200 scaled px tall.
            int th = Math.Max(Dpi.S(80), Math.Min(Dpi.S(200), tw * image.Height / image.Width));
            thumb = new Rectangle(m, m, tw, th);
            // Fitted inside the thumbnail and centred, never enlarged.
            float f = Math.Min(1f, Math.Min((float)tw / image.Width, (float)th / image.Height));
            small = new Bitmap(Math.Max(1, (int)(image.Width * f)), Math.Max(1, (int)(image.Height * f)));
            using (var g = Graphics.FromImage(small))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, small.Width, small.Height);
            }
            frame = new EffectFrame(thumb, Dpi.S(6));

            Action edit = () => { if (video) { if (path != null) app.OpenClip(path); } else app.OpenEditor(image, path, historyId); };
            int y = thumb.Bottom + Dpi.S(36), x = m;
            var buttons = new[]
            {
                Button(new FluentButton("Edit", "\uE70F", ButtonKind.Accent), edit),
                video ? null : Button(new FluentButton("Pin", "\uE718"), () => app.Pin(image)),
                Button(new FluentButton("Folder", "\uE838"), () => app.OpenFolder(path)),
            };
            foreach (var b in buttons)
            {
                if (b == null) continue;
                b.Location = new Point(x, y);
                x += b.Width + Dpi.S(8);
            }
            // Without an icon font (off Windows) the glyph cannot show, so a plain × stands in.
            var close = new FluentButton(Theme.HasIcons ? "" : "×", "\uE8BB", ButtonKind.Subtle) { GlyphPx = Dpi.S(10), Size = new Size(Dpi.S(36), Dpi.S(32)) };
            close.Location = new Point(w - m - close.Width, y);
            close.Click += (s, e) => Close();
            Controls.Add(close);
            ClientSize = new Size(w, y + close.Height + m);

            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(wa.Right - Width - Dpi.S(14), wa.Bottom - Height - Dpi.S(14));
            // A click on the thumbnail edits, like the Edit button.
            MouseClick += (s, e) => { if (thumb.Contains(e.Location) && e.Button == MouseButtons.Left) { edit(); Close(); } };
            timer.Tick += (s, e) =>
            {
                if (remaining > 0 && !Bounds.Contains(Cursor.Position) && (remaining -= timer.Interval) <= 0) { Close(); return; }
                if (app.Settings.PreviewEffectEnabled) Invalidate();
            };
        }

        /// <summary>Adds an action button that runs its action and then closes the card.</summary>
        FluentButton Button(FluentButton b, Action a)
        {
            b.Click += (s, e) => { a(); Close(); };
            Controls.Add(b);
            return b;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        // tool window, topmost
        protected override CreateParams CreateParams
        { get { var p = base.CreateParams; p.ExStyle |= 0x80 | 0x08; return p; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.RoundCorners(Handle, false);
            ScreenCapture.ExcludeFromCapture(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            if (!Theme.IsWin11)
                using (var bp = new Pen(Theme.ControlStroke)) g.DrawRectangle(bp, 0, 0, Width - 1, Height - 1);
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var clip = frame.Path())
            {
                g.SetClip(clip);
                using (var b = new SolidBrush(Theme.Canvas)) g.FillRectangle(b, thumb);
                g.DrawImage(small, thumb.X + (thumb.Width - small.Width) / 2, thumb.Y + (thumb.Height - small.Height) / 2, small.Width, small.Height);
            }
            g.Restore(state);
            Theme.DrawRound(g, thumb, Dpi.S(6), Theme.ControlStroke, 1);
            var s = app.Settings;
            if (s.PreviewEffectEnabled)
                PreviewEffects.Draw(g, frame, s.PreviewEffect, PreviewEffects.ColorsFor(s.PreviewEffectColors),
                    (DateTime.Now - start).TotalSeconds * PreviewEffects.SpeedFactor(s.PreviewEffectSpeed));
            TextRenderer.DrawText(g, status, Font, new Rectangle(thumb.X, thumb.Bottom + Dpi.S(8), thumb.Width, Dpi.S(20)), Theme.TextSecondary,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            // image stays with the app: it is the last capture too.
            if (disposing) { timer.Dispose(); small.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
