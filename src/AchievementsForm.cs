/*
 * Shows a single, scrollable achievements window that is entirely painted by hand onto one
 * double-buffered panel. PaintView draws the pet header, the stats row and the achievement cards
 * using the current Fun and Theme values. While painting, it also records the hit rectangles for
 * the pet and its name. ViewClick and the mouse-move handler later test against those rectangles,
 * so the hit areas only exist after the first paint. The form redraws whenever Fun or Theme raise
 * their Changed events, and Dispose unhooks both handlers again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace Valroria
{
    /// Achievements & pet: the mascot grows with your level and streak, you can poke it and name it,
    /// and every achievement shows its progress on a card.
    internal class AchievementsForm : Form
    {
        /// <summary>
        /// Holds the single live instance; Open reuses it until it is disposed, then builds a new
        /// one.
        /// </summary>
        private static AchievementsForm open;
        public static void Open()
        {
            if (open != null && !open.IsDisposed) { open.Activate(); return; }
            open = new AchievementsForm();
            open.Show(); open.Activate();
        }

        // ---- layout (DIPs; painted at scroll offset) ---------------------------------------------
        private const int Cols = 3;
        /// <summary>
        /// Sizes are given in DIPs and go through Dpi.S on every read, so the layout follows the
        /// current scale factor.
        /// </summary>
        private int CardH { get { return Dpi.S(98); } }
        private int HeaderH { get { return Dpi.S(196); } }
        private int StatsH { get { return Dpi.S(78); } }

        private readonly Panel view;
        /// <summary>
        /// These are stored in content coordinates, meaning before the scroll offset is applied,
        /// because PaintView draws under a translate by AutoScrollPosition. They stay empty until
        /// the first paint.
        /// </summary>
        private Rectangle petRect, nameRect;
        /// <summary>
        /// Holds the time of the last click on the pet. MinValue keeps the bounce math at rest
        /// until the first poke.
        /// </summary>
        private DateTime poked = DateTime.MinValue;
        private string bubble;
        /// <summary>
        /// Ticks at about 60 frames per second, only while a poke bounce is playing.
        /// </summary>
        private readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 16 };
        /// <summary>
        /// Maps red, green and blue each to one weighted gray value (0.30, 0.59, 0.11) and scales
        /// alpha by 0.35. Locked achievement icons are drawn through it, so they appear faded and
        /// gray.
        /// </summary>
        private static readonly ColorMatrix GrayMatrix = new ColorMatrix(new[]
        {
            new[] { 0.30f, 0.30f, 0.30f, 0f, 0f },
            new[] { 0.59f, 0.59f, 0.59f, 0f, 0f },
            new[] { 0.11f, 0.11f, 0.11f, 0f, 0f },
            new[] { 0f, 0f, 0f, 0.35f, 0f },
            new[] { 0f, 0f, 0f, 0f, 1f }
        });

        private AchievementsForm()
        {
            Anim.Intro(this);
            Text = "Achievements & pet";
            Icon = Fun.App != null ? Fun.App.AppIcon : null;
            BackColor = Theme.Bg;
            Font = Theme.UI(10);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The height is capped at the working area of the screen under the cursor minus a
            // margin, so the window fits on short screens.
            ClientSize = new Size(Dpi.S(660), Math.Min(Dpi.S(740), wa.Height - Dpi.S(60)));
            // Uses the outer Width, so the window cannot shrink narrower than it opens.
            MinimumSize = new Size(Width, Dpi.S(360));
            bubble = Fun.Mood;

            view = new DoubleBufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
            view.Paint += PaintView;
            view.MouseClick += ViewClick;
            view.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // AutoScrollPosition is zero or negative, so subtracting it turns a panel point
                // into a content point. For example, after scrolling down 100, a mouse at Y 50
                // maps to content Y 150.
                Point p = new Point(e.X - view.AutoScrollPosition.X, e.Y - view.AutoScrollPosition.Y);
                view.Cursor = petRect.Contains(p) || nameRect.Contains(p) ? Cursors.Hand : Cursors.Default;
            };
            view.Resize += delegate { view.Invalidate(); };
            Controls.Add(view);

            anim.Tick += delegate
            {
                // Let the poke bounce settle, then stop ticking.
                if ((DateTime.Now - poked).TotalMilliseconds > 700) anim.Stop();
                view.Invalidate();
            };

            // These are static events, and Dispose removes both handlers again.
            Fun.Changed += OnFunChanged;
            Theme.Changed += OnTheme;
            SetScrollSize();
        }

        private void OnTheme()
        {
            BackColor = view.BackColor = Theme.Bg;
            Theme.StyleWindow(this);
            Theme.StyleScrollbars(view);
            view.Invalidate();
        }

        private void OnFunChanged()
        {
            // Skips the repaint if the form has already been disposed.
            if (IsDisposed) return;
            view.Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.StyleWindow(this);
            Theme.StyleScrollbars(view);
        }

        /// <summary>
        /// Sets only the scroll height; width 0 means the panel never scrolls sideways. Rows round
        /// up, so 10 achievements give (10 + 2) / 3 = 4 rows. It runs once, in the constructor.
        /// </summary>
        private void SetScrollSize()
        {
            int rows = (Fun.All.Length + Cols - 1) / Cols;
            view.AutoScrollMinSize = new Size(0, HeaderH + StatsH + Dpi.S(44) + rows * (CardH + Dpi.S(10)) + Dpi.S(20));
        }

        private void ViewClick(object sender, MouseEventArgs e)
        {
            // Converts the click to content coordinates the same way the mouse-move handler does.
            Point p = new Point(e.X - view.AutoScrollPosition.X, e.Y - view.AutoScrollPosition.Y);
            if (petRect.Contains(p))
            {
                // Restarting the timestamp replays the bounce from its start, even if a bounce is
                // already playing.
                poked = DateTime.Now;
                bubble = Fun.RandomLine();
                anim.Start();
                view.Invalidate();
                return;
            }
            if (nameRect.Contains(p))
            {
                // A cancelled or blank answer leaves the name unchanged. Otherwise the name is
                // trimmed and cut to 24 characters, then saved.
                string name = TextPrompt.Ask(this, "Name your pet", Fun.PetName);
                if (string.IsNullOrWhiteSpace(name)) return;
                Fun.Stats.PetName = name.Trim().Length > 24 ? name.Trim().Substring(0, 24) : name.Trim();
                Fun.Save();
                view.Invalidate();
                if (Fun.App != null) Fun.App.UpdatePet();
            }
        }

        private void PaintView(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Everything after this line is drawn in content coordinates, which matches petRect
            // and nameRect.
            g.TranslateTransform(view.AutoScrollPosition.X, view.AutoScrollPosition.Y);
            FunStats st = Fun.Stats;
            int pad = Dpi.S(20);
            int w = view.ClientSize.Width - pad * 2;

            // ---------- header: pet + level ----------
            Rectangle hdr = new Rectangle(pad, pad, w, HeaderH - pad);
            using (LinearGradientBrush lgb = new LinearGradientBrush(hdr,
                Theme.Blend(Theme.Accent, Theme.Layer, Theme.IsDark ? 0.55f : 0.78f), Theme.Layer, 0f))
            using (var path = Theme.RoundRect(hdr, Dpi.S(10))) g.FillPath(lgb, path);
            Theme.DrawRound(g, new RectangleF(hdr.X + .5f, hdr.Y + .5f, hdr.Width - 1, hdr.Height - 1),
                Dpi.S(10), Theme.Stroke, 1f);

            int ps = Dpi.S(104);
            petRect = new Rectangle(hdr.X + Dpi.S(22), hdr.Y + (hdr.Height - ps) / 2, ps, ps);
            double since = (DateTime.Now - poked).TotalMilliseconds;
            // Produces a bounce height that decays over time: |sin(2π·t/700)|·(1 − t/700). This
            // gives two hops that fade out. At t = 175 ms it is 1 × 0.75 = 0.75, lifting the pet
            // 0.75 × S(26). At t = 350 ms it is 0.
            float bounce = since < 700 ? (float)(Math.Abs(Math.Sin(since / 700.0 * Math.PI * 2)) * (1 - since / 700.0)) : 0f;
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillEllipse(shadow, petRect.X + ps * 0.18f, petRect.Bottom - ps * 0.08f, ps * 0.64f * (1 - bounce * 0.3f), ps * 0.1f);
            EmojiRenderer.Draw(g, Fun.PetEmoji, new RectangleF(petRect.X, petRect.Y - bounce * Dpi.S(26), ps, ps));

            int tx = petRect.Right + Dpi.S(22);
            int tw = hdr.Right - tx - Dpi.S(20);
            Font fn = Theme.Semibold(18);
            Size nsz = TextRenderer.MeasureText(g, Fun.PetName, fn, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The hit box is widened by S(26) so it also covers the edit glyph drawn just after
            // the name.
            nameRect = new Rectangle(tx, hdr.Y + Dpi.S(22), nsz.Width + Dpi.S(26), nsz.Height);
            TextRenderer.DrawText(g, Fun.PetName, fn, new Point(tx, hdr.Y + Dpi.S(22)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            Theme.DrawGlyph(g, "\uE70F", new RectangleF(tx + nsz.Width + Dpi.S(6), nameRect.Y + Dpi.S(4), Dpi.S(16), nsz.Height - Dpi.S(4)), Theme.TextSecondary, Dpi.S(12));

            int lvl = Fun.LevelNow;
            TextRenderer.DrawText(g, "Level " + lvl + "  ·  " + Fun.StageName, Theme.Semibold(10.5f),
                new Point(tx, nameRect.Bottom + Dpi.S(4)), Theme.AccentText, TextFormatFlags.NoPrefix);

            int lo = Fun.XpForLevel(lvl), hi = Fun.XpForLevel(lvl + 1);
            RectangleF barR = new RectangleF(tx, nameRect.Bottom + Dpi.S(32), tw, Dpi.S(8));
            Theme.FillRound(g, barR, Dpi.S(4), Theme.IsDark ? Color.FromArgb(60, 255, 255, 255) : Color.FromArgb(30, 0, 0, 0));
            // Gives the fraction of the current level's XP range that has been earned. For
            // example, lo 100, hi 250 and Xp 175 give 0.5. It is clamped at 1, and a level with no
            // range counts as full.
            float frac = hi > lo ? Math.Min(1f, (float)(st.Xp - lo) / (hi - lo)) : 1f;
            // The fill is never narrower than the bar's height, so any progress above zero still
            // shows as a round dot.
            if (frac > 0) Theme.FillRound(g, new RectangleF(barR.X, barR.Y, Math.Max(barR.Height, barR.Width * frac), barR.Height), Dpi.S(4), Theme.Accent);
            TextRenderer.DrawText(g, st.Xp + " / " + hi + " XP  ·  " + Fun.NextStageInfo, Theme.UI(9),
                new Point(tx, (int)barR.Bottom + Dpi.S(6)), Theme.TextSecondary, TextFormatFlags.NoPrefix);

            // Speech bubble.
            Font bf = Theme.UI(9.5f);
            string txt = "“" + bubble + "”";
            Size bsz = TextRenderer.MeasureText(g, txt, bf, new Size(tw, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // The bubble grows with its wrapped text but never gets wider than the text column.
            Rectangle br = new Rectangle(tx, (int)barR.Bottom + Dpi.S(32), Math.Min(tw, bsz.Width + Dpi.S(20)), bsz.Height + Dpi.S(12));
            Theme.FillRound(g, br, Dpi.S(8), Theme.Layer);
            TextRenderer.DrawText(g, txt, bf, new Rectangle(br.X + Dpi.S(10), br.Y + Dpi.S(6), br.Width - Dpi.S(20), br.Height - Dpi.S(12)),
                Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            // ---------- stats row ----------
            int sy = HeaderH + Dpi.S(8), gap = Dpi.S(10);
            // Splits the width into four cells with three gaps between them.
            int cellW = (w - gap * 3) / 4;
            int streak = Fun.Streak;
            string[][] cells = new[]
            {
                new[] { "📸", st.Total.ToString("N0"), "screenshots" },
                new[] { "☀\uFE0F", Fun.Today.ToString(), "today" },
                new[] { "🔥", streak.ToString(), streak == 1 ? "day streak" : "day streak · best " + Math.Max(st.BestStreak, streak) },
                new[] { "🏆", st.Unlocked.Count + "/" + Fun.All.Length, "achievements" }
            };
            for (int i = 0; i < cells.Length; i++)
            {
                Rectangle cr = new Rectangle(pad + i * (cellW + gap), sy, cellW, StatsH - Dpi.S(8));
                Theme.FillRound(g, cr, Dpi.S(8), Theme.Layer);
                Theme.DrawRound(g, new RectangleF(cr.X + .5f, cr.Y + .5f, cr.Width - 1, cr.Height - 1), Dpi.S(8), Theme.Stroke, 1f);
                EmojiRenderer.Draw(g, cells[i][0], new RectangleF(cr.X + Dpi.S(12), cr.Y + Dpi.S(12), Dpi.S(22), Dpi.S(22)));
                TextRenderer.DrawText(g, cells[i][1], Theme.Semibold(14), new Point(cr.X + Dpi.S(40), cr.Y + Dpi.S(6)), Theme.Text, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, cells[i][2], Theme.UI(8.5f), new Rectangle(cr.X + Dpi.S(12), cr.Y + Dpi.S(40), cr.Width - Dpi.S(16), Dpi.S(20)),
                    Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }

            // ---------- achievements ----------
            int y = sy + StatsH + Dpi.S(6);
            TextRenderer.DrawText(g, "Achievements", Theme.Semibold(12), new Point(pad, y), Theme.Text, TextFormatFlags.NoPrefix);
            y += Dpi.S(36);
            int colGap = Dpi.S(10);
            // The column width subtracts gap, while card placement uses colGap; both are S(10)
            // here.
            int cw = (w - gap * (Cols - 1)) / Cols;
            using (ImageAttributes gray = new ImageAttributes())
            {
                gray.SetColorMatrix(GrayMatrix);
                for (int i = 0; i < Fun.All.Length; i++)
                {
                    Achievement ach = Fun.All[i];
                    bool got = st.Unlocked.Contains(ach.Id);
                    // Cards fill row by row. For example, index 4 with 3 columns lands in column
                    // 1, row 1.
                    Rectangle card = new Rectangle(pad + (i % Cols) * (cw + colGap), y + (i / Cols) * (CardH + colGap), cw, CardH);
                    Theme.FillRound(g, card, Dpi.S(8), got ? Theme.Layer : Theme.Blend(Theme.Bg, Theme.Layer, 0.5f));
                    Theme.DrawRound(g, new RectangleF(card.X + .5f, card.Y + .5f, card.Width - 1, card.Height - 1),
                        Dpi.S(8), got ? Theme.Blend(Theme.Accent, Theme.Stroke, 0.4f) : Theme.Stroke, 1f);

                    int icon = Dpi.S(36);
                    Rectangle ir = new Rectangle(card.X + Dpi.S(12), card.Y + Dpi.S(14), icon, icon);
                    if (got) EmojiRenderer.Draw(g, ach.Emoji, ir);
                    else g.DrawImage(EmojiRenderer.Get(ach.Emoji, icon), ir, 0, 0, icon, icon, GraphicsUnit.Pixel, gray);

                    int textX = ir.Right + Dpi.S(10);
                    int textW = card.Right - textX - Dpi.S(10);
                    TextRenderer.DrawText(g, ach.Name, Theme.Semibold(10f),
                        new Rectangle(textX, card.Y + Dpi.S(10), textW, Dpi.S(20)), got ? Theme.Text : Theme.TextSecondary,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, ach.Desc, Theme.UI(8.5f),
                        new Rectangle(textX, card.Y + Dpi.S(30), textW, Dpi.S(34)), Theme.TextSecondary,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

                    // Progress is clamped to the goal, so the bar and label never go past it. For
                    // example, Goal 50 and Value 20 give a 40% bar and the label "20/50".
                    int val = Math.Min(ach.Goal, ach.Value(st));
                    // The bar leaves S(54) on the right for the progress label.
                    RectangleF bar = new RectangleF(card.X + Dpi.S(12), card.Bottom - Dpi.S(18), cw - Dpi.S(24) - Dpi.S(54), Dpi.S(5));
                    Theme.FillRound(g, bar, 2.5f * Dpi.Factor, Theme.IsDark ? Color.FromArgb(50, 255, 255, 255) : Color.FromArgb(24, 0, 0, 0));
                    if (val > 0) Theme.FillRound(g, new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * val / ach.Goal), bar.Height), 2.5f * Dpi.Factor,
                        got ? Theme.Accent : Theme.TextTertiary);
                    TextRenderer.DrawText(g, got ? "Unlocked" : val.ToString("N0") + "/" + ach.Goal.ToString("N0"), Theme.UI(8f),
                        new Rectangle((int)bar.Right + Dpi.S(4), (int)bar.Y - Dpi.S(8), Dpi.S(52), Dpi.S(20)),
                        got ? Theme.AccentText : Theme.TextTertiary, TextFormatFlags.NoPrefix | TextFormatFlags.Right);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removes the handlers from the static events, so they no longer reference or
                // repaint this form once it is gone.
                Fun.Changed -= OnFunChanged;
                Theme.Changed -= OnTheme;
                anim.Dispose();
            }
            base.Dispose(disposing);
        }

        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                // The panel paints everything itself with a double buffer and repaints whole on
                // resize. This avoids flicker while scrolling and during the bounce animation.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }
    }
}
