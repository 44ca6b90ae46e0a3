/*
 * Theme through its real caller Skins.ApplyTheme: the default skin follows the OS (light here, with
 * no registry values), a dark skin recolours the palette and raises Changed, and an accent button
 * paints in the chosen accent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Valroria.Tests
{
    public class ThemeTests : IDisposable
    {
        public void Dispose() { Skins.ApplyTheme(new AppSettings()); }   // the default look for the next tests

        [Fact]
        public void DarkSkinRecoloursAndRaisesChanged()
        {
            var s = new AppSettings { Skin = "Default", ThemeMode = "System", AccentColor = "#34AA6F" };
            Skins.ApplyTheme(s);
            Assert.False(Theme.IsDark);
            Assert.Equal("#34AA6F", Theme.ToHex(Theme.Accent));
            Color bg = Theme.Bg, text = Theme.Text;

            int raised = 0;
            Action h = () => raised++;
            Theme.Changed += h;
            try
            {
                s.Skin = "Midnight";
                Skins.ApplyTheme(s);
            }
            finally { Theme.Changed -= h; }
            Assert.Equal(1, raised);
            Assert.True(Theme.IsDark);
            Assert.NotEqual(bg, Theme.Bg);
            Assert.NotEqual(text, Theme.Text);
            Assert.True(Theme.Luma(Theme.Bg) < 0.3 && Theme.Luma(Theme.Text) > 0.7);
            Assert.Equal("#9B7BFF", Theme.ToHex(Theme.Accent));
        }

        [Fact]
        public void AccentButtonPaintsInChosenAccent()
        {
            Skins.ApplyTheme(new AppSettings { Skin = "Default", ThemeMode = "Light", AccentColor = "#C50F1F" });
            using (var f = new Form())
            using (var b = new FluentButton("Save", null, ButtonKind.Accent))
            using (var bmp = new Bitmap(b.Width, b.Height))
            {
                f.Controls.Add(b);
                f.Show();
                Application.DoEvents();
                b.DrawToBitmap(bmp, new Rectangle(0, 0, b.Width, b.Height));
                int hits = 0;
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                        if (bmp.GetPixel(x, y).ToArgb() == Theme.Accent.ToArgb()) hits++;
                Assert.True(hits > bmp.Width * bmp.Height / 3, hits + " accent pixels");
            }
        }
    }
}
