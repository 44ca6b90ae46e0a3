using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Valroria.Tests
{
    public class FunTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        static TrayApp NewApp()
        {
            foreach (var n in Application.OpenForms.OfType<NoticeForm>().ToList()) n.Close();
            var s = AppSettings.Load();
            s.LastVersion = "3.2";
            s.Save();
            Fun.Reset("Snappy");
            return new TrayApp();
        }

        static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, Any).Invoke(o, args); }
        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }
        static string Day(int back) { return DateTime.Today.AddDays(-back).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        // Answers the next modal dialog (TextPrompt, MessageBox) from a UI timer.
        static void Answer(string text, DialogResult r)
        {
            var t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (f == null) return;
                t.Dispose();
                foreach (var tb in Controls(f).OfType<TextBox>()) tb.Text = text;
                f.DialogResult = r;
            };
            t.Start();
        }

        static System.Collections.Generic.IEnumerable<Control> Controls(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (var d in Controls(k)) yield return d; }
        }

        [Fact]
        public void CaptureEarnsXpAndStreakShownOnTrayPet()
        {
            var app = NewApp();
            app.Settings.AfterCapture = "None"; app.Settings.AutoSave = false; app.Settings.TrayPet = true;
            Fun.Stats.Xp = 45;
            Fun.Stats.Days[Day(1)] = 2;
            Fun.Stats.Days[Day(3)] = 1;   // a gap: not part of the streak
            using (var bmp = new Bitmap(40, 30)) Call(app, "HandleResult", bmp, Rectangle.Empty);
            Application.DoEvents();

            Assert.Equal(1, Fun.Stats.Total);
            Assert.Equal(1, Fun.Today);
            Assert.Equal(55, Fun.Stats.Xp);
            Assert.Equal(2, Fun.LevelNow);
            Assert.Equal(2, Fun.Streak);
            Assert.Equal(2, Fun.Stats.BestStreak);
            Assert.Equal("Valroria — Snappy · Lv 2 · 2-day streak", Field<NotifyIcon>(app, "tray").Text);
            Assert.Equal(Fun.PetEmoji, Field<string>(app, "petFramesFor"));
            Assert.Contains("\"Total\":1", File.ReadAllText(Path.Combine(AppSettings.Dir, "fun.json")));
        }

        [Fact]
        public void EditorCountsStickersAndEditsAndUnlocks()
        {
            var app = NewApp();
            Fun.Stats.Stickers = 19;
            var img = new Bitmap(200, 150);
            img.SetResolution(96, 96);   // Mono leaves a new Bitmap at 0 dpi, which Flatten cannot copy
            var ed = new EditorForm(app, img, null, null);
            ed.Show(); Application.DoEvents();
            Call(ed, "AddTextSticker", "Hi");
            ed.Close(); Application.DoEvents();
            ed.Dispose();

            Assert.Equal(20, Fun.Stats.Stickers);
            Assert.Equal(1, Fun.Stats.Edits);
            Assert.Equal(new[] { "sticker" }, Fun.Stats.Unlocked);
            Assert.Equal(7, Fun.Stats.Xp);
            Assert.Contains(Application.OpenForms.OfType<NoticeForm>(), n => Field<string>(n, "title").Contains("Achievement unlocked"));
        }

        [Fact]
        public void AchievementsFormPaintsPokesAndRenames()
        {
            var app = NewApp();
            Fun.Stats.Xp = 175; Fun.Stats.Memes = 2;
            AchievementsForm.Open();
            var form = Application.OpenForms.OfType<AchievementsForm>().Single();
            Application.DoEvents();
            var view = Field<Panel>(form, "view");
            using (var bmp = new Bitmap(view.Width, view.Height))
            using (var g = Graphics.FromImage(bmp))
                Call(form, "PaintView", view, new PaintEventArgs(g, view.ClientRectangle));
            Assert.True(Fun.XpForLevel(Fun.LevelNow) <= 175 && 175 < Fun.XpForLevel(Fun.LevelNow + 1));
            Assert.Equal("hatchling", Fun.StageName);

            Rectangle pet = Field<Rectangle>(form, "petRect"), name = Field<Rectangle>(form, "nameRect");
            string mood = Field<string>(form, "bubble");
            Call(form, "ViewClick", view, new MouseEventArgs(MouseButtons.Left, 1, pet.X + 5, pet.Y + 5, 0));
            Assert.NotEqual(mood, Field<string>(form, "bubble"));

            Answer("Pixel", DialogResult.OK);
            Call(form, "ViewClick", view, new MouseEventArgs(MouseButtons.Left, 1, name.X + 2, name.Y + 2, 0));
            form.Dispose();
            Assert.Equal("Pixel", Fun.PetName);
            Assert.Contains("Pixel", File.ReadAllText(Path.Combine(AppSettings.Dir, "fun.json")));
        }

        [Fact]
        public void SettingsResetStartsOverWithFreshEggKeepingName()
        {
            var app = NewApp();
            Fun.Stats.PetName = "Pixel";
            Fun.Stats.Xp = 900; Fun.Stats.Total = 3; Fun.Stats.BestStreak = 4; Fun.Stats.Days[Day(0)] = 3; Fun.Stats.Unlocked.Add("meme");
            app.OpenSettings("Fun");
            var form = Application.OpenForms.OfType<SettingsForm>().Single();
            Application.DoEvents();
            var reset = Controls(form).OfType<FluentButton>().First(b => b.Text == "Reset");
            Answer(null, DialogResult.Yes);
            reset.PerformClick();
            form.Dispose();

            Assert.Equal("Pixel", Fun.PetName);
            Assert.Equal(0, Fun.Stats.Xp + Fun.Stats.Total + Fun.Stats.BestStreak + Fun.Streak + Fun.Stats.Unlocked.Count);
            Assert.Equal("fresh egg", Fun.StageName);
        }
    }
}
