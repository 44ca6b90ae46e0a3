/*
 * Offers a newer version: Update opens its download page, Skip this version stores it in
 * SkipVersion so the background check passes over it, and Later just closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>The "update available" window.</summary>
    internal static class UpdateForm
    {
        /// <summary>Shows the offer for one version.</summary>
        public static void ShowFor(TrayApp app, UpdateInfo info)
        {
            var f = new Form
            {
                Text = "Update available", Icon = app.AppIcon, Font = Theme.UI(10f), BackColor = Theme.Bg,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(Dpi.S(440), Dpi.S(170))
            };
            f.HandleCreated += delegate { Theme.StyleWindow(f); };
            int p = Dpi.S(24), w = f.ClientSize.Width - p * 2;
            var heading = new FluentLabel("Valroria " + info.Version + " is available", Theme.Semibold(15f));
            heading.SetBounds(p, Dpi.S(20), w, Dpi.S(30));
            var sub = new FluentLabel("You have " + Updater.Current + ". Nothing installs until you click Update.", Theme.UI(9.5f), TextRole.Secondary);
            sub.SetBounds(p, Dpi.S(54), w, Dpi.S(22));
            var update = new FluentButton("Update", "\uE896", ButtonKind.Accent) { Width = Dpi.S(120) };
            var skip = new FluentButton("Skip this version", null, ButtonKind.Standard) { Width = Dpi.S(150) };
            var later = new FluentButton("Later", null, ButtonKind.Subtle) { Width = Dpi.S(80) };
            int y = f.ClientSize.Height - p - Dpi.S(34);
            later.SetBounds(p + w - later.Width, y, later.Width, Dpi.S(34));
            skip.SetBounds(later.Left - Dpi.S(8) - skip.Width, y, skip.Width, Dpi.S(34));
            update.SetBounds(skip.Left - Dpi.S(8) - update.Width, y, update.Width, Dpi.S(34));
            update.Click += delegate
            {
                // A browser that can't start is ignored; the offer closes either way.
                SettingsForm.OpenUrl(info.Url ?? "https://screenshot-tool.example");
                f.Close();
            };
            skip.Click += delegate
            {
                app.Settings.SkipVersion = info.Version;
                try { app.Settings.Save(); } catch { }
                Updater.Available = null;
                f.Close();
            };
            later.Click += delegate { f.Close(); };
            f.Controls.AddRange(new Control[] { heading, sub, update, skip, later });
            foreach (Control c in f.Controls) c.BackColor = Theme.Bg;
            f.Show(); f.Activate();
        }
    }
}
