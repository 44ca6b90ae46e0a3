/*
 * Shows the text read from a screen area: a caption line, the text itself in a read-only box
 * where any part can be selected and copied, and Copy all / Close buttons. It opens centred on
 * the screen under the cursor, above other windows, and disposes itself when closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Recognised text, selectable and copyable.</summary>
    internal class TextResultForm : Form
    {
        public TextResultForm(string text, string caption)
        {
            Text = "Valroria — recognised text";
            TopMost = true;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Bg;
            Font = Theme.UI(10);
            ClientSize = new Size(Dpi.S(460), Dpi.S(320));
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);

            var head = new Label { Text = caption, AutoSize = false, Dock = DockStyle.Top, Height = Dpi.S(36), ForeColor = Theme.Text,
                                   Font = Theme.Semibold(10.5f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Dpi.S(12), 0, 0, 0) };
            var box = new TextBox { Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                                    Dock = DockStyle.Fill, BackColor = Theme.Layer, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = Theme.UI(10.5f) };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Dpi.S(52) };
            var close = new FluentButton("Close") { Location = new Point(ClientSize.Width - Dpi.S(12) - Dpi.S(80), Dpi.S(10)), Width = Dpi.S(80) };
            var copy = new FluentButton("Copy all", "\uE8C8", ButtonKind.Accent);
            copy.Location = new Point(close.Left - Dpi.S(8) - copy.Width, Dpi.S(10));
            copy.Click += (s, e) => { try { Clipboard.SetText(text); } catch { } };
            close.Click += (s, e) => Close();
            bottom.Controls.Add(copy);
            bottom.Controls.Add(close);
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.S(12), 0, Dpi.S(12), 0) };
            body.Controls.Add(box);
            Controls.Add(body);
            Controls.Add(bottom);
            Controls.Add(head);
            CancelButton = close;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.StyleWindow(this);
        }
    }
}
