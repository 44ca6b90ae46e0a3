/*
 * Shows a modal upgrade window with a headline chosen by feature key, three plan cards side by
 * side and a licence-key row beneath them. Open keeps at most one window: a second call brings the
 * open one to the front instead of stacking another dialog. Activating sends the key to
 * License.Activate on a worker thread and hands the result back to the UI thread with BeginInvoke.
 * On success it notifies Plan listeners, thanks the user and closes. Each PlanCard paints its own
 * text and owns a buy button that opens Plan.BuyUrl for its tier.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Valroria
{
    /// <summary>Upgrade card and activation window.</summary>
    class PaywallForm : Form
    {
        /// <summary>
        /// Holds the window while its ShowDialog call is running and is cleared once that call
        /// returns, so Open can tell whether a dialog is already up.
        /// </summary>
        static PaywallForm open;
        FluentTextBox keyBox;
        FluentButton activate;
        FluentLabel status;
        string headline, line;
        /// <summary>
        /// Blocks until the window closes, because ShowDialog is modal.
        /// </summary>
        public static void Open(string feature)
        {
            if (open != null && !open.IsDisposed) { open.Activate(); return; }
            open = new PaywallForm(feature);
            // Only a visible active form becomes the owner, so CenterParent centres the dialog
            // over it; otherwise the dialog is shown without an owner.
            var owner = ActiveForm;
            if (owner != null && owner.Visible) open.ShowDialog(owner); else open.ShowDialog();
            open = null;
        }
        /// <summary>
        /// Maps a feature key to its headline and supporting line. The counts are joined into the
        /// strings once, when the class is first used, so Mockup.Count and Skins.All.Length are
        /// read at that moment.
        /// </summary>
        static readonly Dictionary<string, string[]> Features = new Dictionary<string, string[]>
        {
            { "export-size",  new[] { "Export at 2×, 3× and 4× with Pro", "Crisp, enlarged copies for retina screens, docs and slides." } },
            { "video-hd",     new[] { "Record and export in full HD and 4K with Pro", "Free covers 720p. Pro keeps every pixel, at up to 60 fps." } },
            { "video-quota",  new[] { "You've used this month's " + 5 + " free video exports", "Pro exports as many videos as you like, in any quality." } },
            { "video-edit",   new[] { "Crop, speed up and convert recordings with Pro", "Trimming stays free. Pro adds crop, speed, GIF ↔ MP4 and more." } },
            { "backgrounds",  new[] { "Unlock all " + Mockup.Count + " mockup backgrounds", "Gradients, meshes, glows, patterns, your blurred screenshot and your own images." } },
            { "themes",       new[] { "Make Valroria yours with Pro themes", "All " + Skins.All.Length + " themes, plus corner, font and border styles." } },
            { "quick-folders",new[] { "More quick folders with Pro", "Free has one. Pro docks up to " + 8 + " folders, local or in the cloud." } },
            { "history",      new[] { "Keep your whole history with Pro", "Free shows your last " + 25 + " captures. Pro shows them all." } },
            { "upgrade",      new[] { "Valroria Pro", "Everything in Free, plus bigger exports, full video and every look." } },
        };
        private PaywallForm(string feature)
        {
            // A null feature becomes the empty string, which is not a key, so null and unknown
            // keys both fall back to the general "upgrade" text.
            string[] info; if (!Features.TryGetValue(feature ?? "", out info)) info = Features["upgrade"];
            headline = info[0]; line = info[1];
            Text = "Valroria Pro"; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Bg;
            Font = Theme.UI(10); ClientSize = new Size(Dpi.S(820), Dpi.S(632)); DoubleBuffered = true;
            KeyPreview = true; HandleCreated += delegate { Theme.StyleWindow(this); };
            Anim.Intro(this);
            int pad = Dpi.S(28), gap = Dpi.S(14);
            int cardTop = Dpi.S(112);
            // The width left after two outer pads and two gaps is split three ways. With Dpi.S(n)
            // equal to n, (820 - 56 - 28) / 3 = 245, so the cards start at x = 28, 287 and 546,
            // and the last ends at 791, one pixel short of the right pad.
            int cardW = (ClientSize.Width - pad * 2 - gap * 2) / 3, cardH = Dpi.S(372);
            PlanCard[] cards = {
                new PlanCard(PlanTier.Free, "Free", "$0", "forever", null,
                    new[] { "Every capture mode", "Full editor and markup", "Copy, drag, share, pin",
                            "1× export size", "Videos up to 720p", 5 + " video exports a month", "Plain-colour mockups" }),
                new PlanCard(PlanTier.Pro, "Pro", "$22", "one-time · " + 1 + " device", "Most popular",
                    new[] { "Everything in Free", "Export at 2×, 3×, 4×", "Full HD and 4K video, 60 fps", "Unlimited video exports",
                            "Video crop, speed and GIF", "All " + Mockup.Count + " backgrounds", "All themes and styles", "All quick folders, full history" }),
                new PlanCard(PlanTier.ProMax, "Pro Max", "$72", "one-time · " + 5 + " devices", "For teams",
                    new[] { "Everything in Pro", "Use it on " + 5 + " PCs and Macs", "Priority email support", "Early access to new features" }),
            };
            for (int i = 0; i < cards.Length; i++)
            {
                cards[i].Bounds = new Rectangle(pad + i * (cardW + gap), cardTop, cardW, cardH);
                Controls.Add(cards[i]);
            }
            // At that same scale the key row starts at 112 + 372 + 30 = 514.
            int ky = cardTop + cardH + Dpi.S(30);
            var keyLabel = new FluentLabel("Already bought? Enter your license key", Theme.Semibold(10), TextRole.Primary, false) { Bounds = new Rectangle(pad, ky, Dpi.S(330), Dpi.S(22)) };
            keyBox = new FluentTextBox { Bounds = new Rectangle(pad, ky + Dpi.S(28), Dpi.S(420), Dpi.S(34)) };
            activate = new FluentButton("Activate", "\uE8D7", ButtonKind.Standard) { Bounds = new Rectangle(keyBox.Right + Dpi.S(8), ky + Dpi.S(28), Dpi.S(120), Dpi.S(34)) };
            activate.Click += delegate { Activate(keyBox.Box.Text); };
            // Enter in the box activates just as the button does, and SuppressKeyPress stops the
            // keystroke from being passed on to the text box.
            keyBox.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Activate(keyBox.Box.Text); } };
            status = new FluentLabel("Your key is in the receipt email. One payment, yours for life: no subscription.", Theme.UI(9), TextRole.Secondary, false)
            { Bounds = new Rectangle(pad, ky + Dpi.S(70), ClientSize.Width - pad * 2, Dpi.S(20)) };
            var later = new FluentButton("Maybe later", null, ButtonKind.Standard) { Width = Dpi.S(120), Height = Dpi.S(34) };
            // Width is set in the initializer first, so the button can be right-aligned to the pad
            // from its own width.
            later.Location = new Point(ClientSize.Width - pad - later.Width, ky + Dpi.S(28));
            later.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { keyLabel, keyBox, activate, status, later });
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees keys before the focused control does, so Escape closes the window
            // even while the key box has focus.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        void Activate(string key)
        {
            // The button stays disabled until the result comes back, so a second press cannot
            // start another activation in parallel, and any red tint from an earlier error is
            // cleared.
            activate.Enabled = false; status.Tint = System.Drawing.Color.Empty; status.Text = "Activating…";
            // Running the activation off the UI thread keeps the window responsive, and
            // IsBackground means the thread won't keep the process alive on exit.
            new System.Threading.Thread(delegate()
            {
                string err = License.Activate(key);
                try
                {
                    // If the window is closed before activation returns, BeginInvoke throws on the
                    // destroyed form and the empty catch drops the result.
                    BeginInvoke((Action)delegate
                    {
                        activate.Enabled = true;
                        // A non-null err is a failure message shown in red, and the method returns
                        // there with the window still open. Null means success.
                        if (err != null) { status.Tint = System.Drawing.Color.FromArgb(229, 72, 77); status.Text = err; return; }
                        Plan.RaiseChanged();
                        MessageBox.Show(this, "Thank you! Valroria " + Plan.Name(License.Tier) + " is unlocked on this PC.", "Valroria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Close();
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(BackColor);
            int pad = Dpi.S(28);
            // The headline and line are drawn here rather than as labels. EndEllipsis trims text
            // that is too long, and NoPrefix keeps an ampersand literal.
            TextRenderer.DrawText(g, headline, Theme.Semibold(16), new Rectangle(pad, Dpi.S(26), ClientSize.Width - pad * 2, Dpi.S(36)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, line, Theme.UI(10.5f), new Rectangle(pad, Dpi.S(66), ClientSize.Width - pad * 2, Dpi.S(24)), Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        /// <summary>A plan's name, price, terms and features, with its buy button.</summary>
        class PlanCard : FluentControl
        {
            PlanTier tier; string name, price, terms, tag; string[] items; FluentButton buy;
            public PlanCard(PlanTier tier, string name, string price, string terms, string tag, string[] items)
            {
                this.tier = tier; this.name = name; this.price = price; this.terms = terms; this.tag = tag; this.items = items;
                // The card for the user's current tier reads "Your plan". The Free button is never
                // enabled, and only a Pro card that isn't the current plan gets the accent style.
                bool current = Plan.Tier == tier;
                buy = new FluentButton(current ? "Your plan" : tier == PlanTier.Free ? "Free" : "Get " + name,
                    null, tier == PlanTier.Pro && !current ? ButtonKind.Accent : ButtonKind.Standard) { Height = S(36) };
                buy.Enabled = tier != PlanTier.Free && !current;
                // Any failure to open the purchase page is swallowed, so a click that opens
                // nothing shows no error.
                buy.Click += delegate { SettingsForm.OpenUrl(Plan.BuyUrl(tier)); };
                Controls.Add(buy);
                // Called once here so the card has its colours before the first paint. The same
                // method runs again whenever the theme changes.
                OnThemeChanged();
            }
            protected override void OnThemeChanged() { BackColor = Theme.Bg; foreach (Control c in Controls) c.BackColor = Theme.Layer; Invalidate(); }
            /// <summary>
            /// buy is null until the constructor assigns it, so any layout before that skips it.
            /// The button spans the card with a 16 inset, and its top sits 52 above the bottom,
            /// leaving 16 below its 36 height.
            /// </summary>
            protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); if (buy != null) buy.SetBounds(S(16), Height - S(52), Width - S(32), S(36)); }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = SmoothingMode.AntiAlias;
                // The outline is inset by one pixel so the stroke is not clipped at the control's
                // edges.
                RectangleF r = new RectangleF(1, 1, Width - 2, Height - 2);
                bool pro = tier == PlanTier.Pro;
                Theme.FillRound(g, r, S(14), Theme.Layer);
                Theme.DrawRound(g, r, S(14), pro ? Theme.Accent : Theme.Stroke, pro ? S(2) : 1);
                int x = S(18), y = S(18);
                TextRenderer.DrawText(g, name, Theme.Semibold(12), new Point(x, y), Theme.Text, TextFormatFlags.NoPrefix);
                if (tag != null)
                {
                    Font f = Theme.Semibold(8); Size tsz = TextRenderer.MeasureText(tag, f);
                    // The tag pill is right-aligned 18 from the edge and sized to its text plus 6
                    // across and 4 down, and a radius of half its height rounds the ends fully.
                    RectangleF pill = new RectangleF(Width - S(18) - tsz.Width - S(6), y + S(2), tsz.Width + S(6), tsz.Height + S(4));
                    Theme.FillRound(g, pill, pill.Height / 2, pro ? Theme.Accent : Theme.Blend(Theme.Layer, Theme.Text, .12f));
                    TextRenderer.DrawText(g, tag, f, Rectangle.Round(pill), pro ? Theme.OnAccent : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
                // With S(n) equal to n, the name sits at 18, the price at 52 and the terms at 94,
                // and items start at 124 with 24 each. The eight Pro items end at 316, just above
                // the buy button's top at 372 - 52 = 320.
                y += S(34);
                TextRenderer.DrawText(g, price, Theme.Semibold(24), new Point(x - S(2), y), Theme.Text, TextFormatFlags.NoPrefix);
                y += S(42);
                TextRenderer.DrawText(g, terms, Theme.UI(9), new Point(x, y), Theme.TextSecondary, TextFormatFlags.NoPrefix);
                y += S(30);
                foreach (string it in items)
                {
                    // Paid tiers draw the glyph in the accent colour, and Free draws it in the
                    // secondary text colour.
                    Theme.DrawGlyph(g, "\uE73E", new RectangleF(x, y + S(1), S(16), S(16)), pro || tier == PlanTier.ProMax ? Theme.AccentText : Theme.TextSecondary, S(12));
                    TextRenderer.DrawText(g, it, Theme.UI(9.5f), new Rectangle(x + S(22), y, Width - x - S(36), S(20)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    y += S(24);
                }
            }
        }
    }
}
