/*
 * Asks the user for one line of text in a small modal dialog: a heading, a text box holding the
 * initial text (selected, so typing replaces it) and OK and Cancel buttons. Enter accepts and
 * Escape cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>A modal one-line text prompt.</summary>
    internal static class TextPrompt
    {
        /// <summary>Returns the text entered, possibly empty, or null when cancelled. owner may be null.</summary>
        public static string Ask(IWin32Window owner, string title, string initial)
        {
            using (Form f = new Form())
            {
                int pad = Dpi.S(20), w = Dpi.S(420);
                f.Text = "Valroria";
                f.Font = Theme.UI(10f);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                f.BackColor = Theme.Bg;
                f.HandleCreated += delegate { Theme.StyleWindow(f); };

                FluentLabel head = new FluentLabel(title, Theme.Semibold(11f), TextRole.Primary, true);
                head.Bounds = new Rectangle(pad, pad, w - pad * 2, head.StackHeight(w - pad * 2));
                FluentTextBox box = new FluentTextBox { Bounds = new Rectangle(pad, head.Bottom + Dpi.S(10), w - pad * 2, Dpi.S(34)) };
                box.Box.Text = initial ?? "";
                box.Box.SelectAll();
                FluentButton cancel = new FluentButton("Cancel") { DialogResult = DialogResult.Cancel, Width = Dpi.S(96) };
                FluentButton ok = new FluentButton("OK", null, ButtonKind.Accent) { DialogResult = DialogResult.OK, Width = Dpi.S(96) };
                cancel.Location = new Point(w - pad - cancel.Width, box.Bottom + Dpi.S(18));
                ok.Location = new Point(cancel.Left - Dpi.S(8) - ok.Width, cancel.Top);
                f.Controls.AddRange(new Control[] { head, box, ok, cancel });
                foreach (Control c in f.Controls) c.BackColor = Theme.Bg;
                f.ClientSize = new Size(w, cancel.Bottom + pad);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.ActiveControl = box.Box;
                return f.ShowDialog(owner) == DialogResult.OK ? box.Box.Text : null;
            }
        }
    }
}
