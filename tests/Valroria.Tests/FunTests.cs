/*
 * Exercises the Fun progress tracking through the app. Each test resets it with the pet name
 * Snappy and builds a fresh TrayApp, which Dispose exits. A capture through HandleResult, an
 * editor session, the achievements view and the settings reset each update Fun.Stats. The tests
 * then read back XP, level, streak, unlocks, tray text and the saved fun.json.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    public class FunTests : IDisposable
    {
        readonly TrayApp app;

        /// <summary>
        /// Reset comes before NewApp, so the app starts from the reset stats.
        /// </summary>
        public FunTests() { Fun.Reset("Snappy"); app = NewApp(); }
        public void Dispose() { Exit(app); }

        /// <summary>
        /// Keys days as yyyy-MM-dd in the invariant culture, counting back days before today;
        /// Day(0) is today.
        /// </summary>
        static string Day(int back) { return DateTime.Today.AddDays(-back).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        [Fact]
        public void CaptureEarnsXpAndStreakShownOnTrayPet()
        {
            // These settings let HandleResult run with no after-capture action and no auto-save.
            app.Settings.AfterCapture = "None"; app.Settings.AutoSave = false; app.Settings.TrayPet = true;
            Fun.Stats.Xp = 45;
            // Yesterday had two captures. With today's capture the streak is two days, today and
            // yesterday, and the empty Day(2) cuts off Day(3).
            Fun.Stats.Days[Day(1)] = 2;
            Fun.Stats.Days[Day(3)] = 1;   // a gap: not part of the streak
            using (var bmp = new Bitmap(40, 30)) Call(app, "HandleResult", bmp, Rectangle.Empty);
            Application.DoEvents();

            Assert.Equal(1, Fun.Stats.Total);
            Assert.Equal(1, Fun.Today);
            // One capture adds 10 XP, taking 45 to 55, which the test expects to be level 2.
            Assert.Equal(55, Fun.Stats.Xp);
            Assert.Equal(2, Fun.LevelNow);
            Assert.Equal(2, Fun.Streak);
            Assert.Equal(2, Fun.Stats.BestStreak);
            // The tray text shows pet name, level and streak.
            Assert.Equal("Valroria — Snappy · Lv 2 · 2-day streak", Get<NotifyIcon>(app, "tray").Text);
            Assert.Equal(Fun.PetEmoji, Get<string>(app, "petFramesFor"));
            Assert.Contains("\"Total\":1", File.ReadAllText(Path.Combine(AppSettings.Dir, "fun.json")));
        }

        [Fact]
        public void EditorCountsStickersAndEditsAndUnlocks()
        {
            // With 19 stickers, one more reaches 20, and the test expects that to unlock
            // "sticker".
            Fun.Stats.Stickers = 19;
            var img = new Bitmap(200, 150);
            img.SetResolution(96, 96);   // Mono leaves a new Bitmap at 0 dpi, which Flatten cannot copy
            var ed = new EditorForm(app, img, null, null);
            ed.Show(); Application.DoEvents();
            Call(ed, "AddTextSticker", "Hi");
            // Closing the editor counts one edit.
            ed.Close(); Application.DoEvents();
            ed.Dispose();

            Assert.Equal(20, Fun.Stats.Stickers);
            Assert.Equal(1, Fun.Stats.Edits);
            Assert.Equal(new[] { "sticker" }, Fun.Stats.Unlocked);
            Assert.Equal(7, Fun.Stats.Xp);
            Assert.Contains(Application.OpenForms.OfType<NoticeForm>(), n => Get<string>(n, "title").Contains("Achievement unlocked"));
        }

        [Fact]
        public void AchievementsFormPaintsPokesAndRenames()
        {
            // 175 XP and two memes; the level must be the one whose XP range holds 175.
            Fun.Stats.Xp = 175; Fun.Stats.Memes = 2;
            AchievementsForm.Open();
            var form = Application.OpenForms.OfType<AchievementsForm>().Single();
            Application.DoEvents();
            var view = Get<Panel>(form, "view");
            using (var bmp = new Bitmap(view.Width, view.Height))
            using (var g = Graphics.FromImage(bmp))
                Call(form, "PaintView", view, new PaintEventArgs(g, view.ClientRectangle));
            Assert.True(Fun.XpForLevel(Fun.LevelNow) <= 175 && 175 < Fun.XpForLevel(Fun.LevelNow + 1));
            Assert.Equal("hatchling", Fun.StageName);

            Rectangle pet = Get<Rectangle>(form, "petRect"), name = Get<Rectangle>(form, "nameRect");
            string mood = Get<string>(form, "bubble");
            // A click inside the pet rectangle changes its speech bubble.
            Call(form, "ViewClick", view, M(pet.X + 5, pet.Y + 5));
            Assert.NotEqual(mood, Get<string>(form, "bubble"));

            // The rename prompt is answered OK with Pixel before the name rectangle is clicked.
            Answer(DialogResult.OK, "Pixel");
            Call(form, "ViewClick", view, M(name.X + 2, name.Y + 2));
            form.Dispose();
            Assert.Equal("Pixel", Fun.PetName);
            // The new name is written to fun.json.
            Assert.Contains("Pixel", File.ReadAllText(Path.Combine(AppSettings.Dir, "fun.json")));
        }

        [Fact]
        public void SettingsResetStartsOverWithFreshEggKeepingName()
        {
            Fun.Stats.PetName = "Pixel";
            Fun.Stats.Xp = 900; Fun.Stats.Total = 3; Fun.Stats.BestStreak = 4; Fun.Stats.Days[Day(0)] = 3; Fun.Stats.Unlocked.Add("meme");
            app.OpenSettings("Fun");
            var form = Application.OpenForms.OfType<SettingsForm>().Single();
            Application.DoEvents();
            // The Reset button on the Fun page is found by caption, and its confirmation is
            // answered Yes.
            var reset = All(form).OfType<FluentButton>().First(b => b.Text == "Reset");
            Answer(DialogResult.Yes);
            reset.PerformClick();
            form.Dispose();

            Assert.Equal("Pixel", Fun.PetName);
            // Every counter and the unlock list are back to zero, yet the name Pixel stays.
            Assert.Equal(0, Fun.Stats.Xp + Fun.Stats.Total + Fun.Stats.BestStreak + Fun.Streak + Fun.Stats.Unlocked.Count);
            Assert.Equal("fresh egg", Fun.StageName);
        }
    }
}
