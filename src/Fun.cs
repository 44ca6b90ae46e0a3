/*
 * The logic of the playful layer over FunData.cs's data: XP, levels and the pet's life stages,
 * daily streaks, achievements and the pet's lines. Stats is the FunStats record, kept in fun.json in
 * the settings folder and loaded at first use. Capture and Record count what the user does, add XP,
 * unlock achievements, save and raise Changed; unlocks and level-ups pop a notice when the
 * AchievementToasts setting is on, and each capture's reaction does when PetReactions is on.
 * PetBitmap draws the tray pet's frames.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Valroria
{
    /// <summary>Pet, XP, levels, streaks and achievements.</summary>
    internal static class Fun
    {
        /// <summary>The running app, for its icon, settings and tray pet.</summary>
        public static TrayApp App { get; set; }
        /// <summary>Raised when progress or the pet changes (callers are on the UI thread).</summary>
        public static event Action Changed;

        private static FunStats stats;
        private static readonly Random rnd = new Random();
        private static string FilePath { get { return Path.Combine(AppSettings.Dir, "fun.json"); } }

        /// <summary>The progress record, stored on this PC only.</summary>
        public static FunStats Stats
        {
            get
            {
                if (stats == null)
                {
                    try { stats = new JavaScriptSerializer().Deserialize<FunStats>(File.ReadAllText(FilePath)); } catch { }
                    if (stats == null) stats = new FunStats();
                }
                return stats;
            }
        }

        /// <summary>Writes Stats to the settings folder; a failed write keeps the progress in memory.</summary>
        public static void Save()
        {
            try { Directory.CreateDirectory(AppSettings.Dir); File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(Stats)); } catch { }
        }

        /// <summary>Starts over with a fresh egg, keeping the pet's name.</summary>
        public static void Reset(string keepName)
        {
            stats = new FunStats { PetName = keepName };
            Save();
            Raise();
        }

        // ---- levels and stages ----

        /// <summary>The XP at which a level starts: 0, 50, 150, 300, 500, …</summary>
        public static int XpForLevel(int level) { return 25 * level * (level - 1); }

        public static int LevelNow
        {
            get { int l = 1; while (XpForLevel(l + 1) <= Stats.Xp) l++; return l; }
        }

        // Life stages: the level each starts at, its name and its emoji.
        private static readonly int[] StageLevels = { 1, 3, 6, 10, 15, 20 };
        private static readonly string[] StageNames = { "fresh egg", "hatchling", "chick", "songbird", "eagle", "dragon" };
        private static readonly string[] StageEmoji = { "🥚", "🐣", "🐥", "🐦", "🦅", "🐉" };
        private static int Stage { get { int l = LevelNow, i = 0; while (i + 1 < StageLevels.Length && StageLevels[i + 1] <= l) i++; return i; } }

        public static string StageName { get { return StageNames[Stage]; } }
        public static string PetEmoji { get { return StageEmoji[Stage]; } }
        public static string NextStageInfo
        {
            get { int i = Stage + 1; return i < StageLevels.Length ? "becomes a " + StageNames[i] + " at level " + StageLevels[i] : "fully grown"; }
        }

        public static string PetName { get { return Stats.PetName; } }

        // ---- days and streaks ----

        private static string Key(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        /// <summary>Captures today.</summary>
        public static int Today { get { int n; return Stats.Days.TryGetValue(Key(DateTime.Today), out n) ? n : 0; } }

        /// <summary>Consecutive capture days up to today; a streak from yesterday still counts until today ends.</summary>
        public static int Streak
        {
            get
            {
                DateTime d = DateTime.Today;
                if (!Stats.Days.ContainsKey(Key(d))) d = d.AddDays(-1);
                int n = 0;
                while (Stats.Days.ContainsKey(Key(d))) { n++; d = d.AddDays(-1); }
                return n;
            }
        }

        // ---- achievements ----

        /// <summary>One achievement per counter, each with its goal.</summary>
        public static readonly Achievement[] All =
        {
            new Achievement("shots", "📸", "Shutterbug", "Take 100 screenshots", 100, s => s.Total),
            new Achievement("streak", "🔥", "On a roll", "Capture on 7 days in a row", 7, s => s.BestStreak),
            new Achievement("night", "🦉", "Night owl", "Take 10 screenshots between 10 pm and 5 am", 10, s => s.Night),
            new Achievement("early", "🐓", "Early bird", "Take 10 screenshots between 5 and 8 am", 10, s => s.Early),
            new Achievement("text", "🔤", "Word catcher", "Grab text from the screen 10 times", 10, s => s.Texts),
            new Achievement("record", "🎬", "Director", "Record 5 videos or GIFs", 5, s => s.Recordings),
            new Achievement("edit", "✏️", "Touch-up artist", "Edit 25 screenshots", 25, s => s.Edits),
            new Achievement("meme", "😂", "Meme lord", "Caption 5 memes", 5, s => s.Memes),
            new Achievement("faces", "🙈", "Incognito", "Cover 10 faces", 10, s => s.FacesCovered),
            new Achievement("sticker", "🌟", "Sticker fan", "Place 20 stickers", 20, s => s.Stickers),
            new Achievement("share", "📤", "Sharer", "Share 10 screenshots", 10, s => s.Shares),
            new Achievement("scroll", "📜", "Scroll master", "Take 5 scrolling screenshots", 5, s => s.Scrolls),
            new Achievement("long", "🦒", "Long read", "Capture a page 5,000 pixels tall", 5000, s => s.LongestScroll),
        };

        // ---- counting ----

        /// <summary>Counts one image capture and returns the pet's reaction to it.</summary>
        public static PetReaction Capture()
        {
            var s = Stats;
            int hour = DateTime.Now.Hour;
            s.Total++;
            s.Days[Key(DateTime.Today)] = Today + 1;
            if (hour >= 22 || hour < 5) s.Night++;
            else if (hour < 8) s.Early++;
            s.LastCapture = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            s.BestStreak = Math.Max(s.BestStreak, Streak);
            var r = new PetReaction { Emoji = PetEmoji, Line = RandomLine(), Xp = 10 };
            Earn(r.Xp);
            if (App != null && App.Settings.PetReactions) Toast(r.Emoji + " +" + r.Xp + " XP", r.Line);
            return r;
        }

        /// <summary>Counts an activity: sticker, meme, edit, faces, record, share, text or scroll (amount = image height).</summary>
        public static void Record(string kind, int amount = 1)
        {
            var s = Stats;
            switch (kind)
            {
                case "sticker": s.Stickers += amount; break;
                case "meme": s.Memes += amount; break;
                case "edit": s.Edits += amount; break;
                case "faces": s.FacesCovered += amount; break;
                case "record": s.Recordings += amount; break;
                case "share": s.Shares += amount; break;
                case "text": s.Texts += amount; break;
                case "scroll": s.Scrolls++; s.LongestScroll = Math.Max(s.LongestScroll, amount); break;
            }
            Earn(kind == "sticker" ? 2 : kind == "record" || kind == "scroll" ? 10 : 5);
        }

        // Adds XP, unlocks what is now reached, celebrates, saves and tells the listeners.
        private static void Earn(int xp)
        {
            int before = LevelNow;
            string stage = StageName;
            Stats.Xp += xp;
            foreach (var a in All.Where(a => !Stats.Unlocked.Contains(a.Id) && a.Value(Stats) >= a.Goal))
            {
                Stats.Unlocked.Add(a.Id);
                Celebrate(a.Emoji + " Achievement unlocked", a.Name + " — " + a.Desc);
            }
            if (LevelNow > before)
                Celebrate("🎉 Level " + LevelNow, PetName + (StageName != stage ? " became a " + StageName + "!" : " levelled up!"));
            Save();
            Raise();
        }

        private static void Celebrate(string title, string msg)
        {
            if (App != null && App.Settings.AchievementToasts) Toast(title, msg);
        }

        private static void Toast(string title, string msg)
        {
            if (Presentation.Quiet) return;
            NoticeForm.Notify(new ShareTarget { Id = "fun", Name = PetName, Badge = "★", Brand = Theme.Accent }, title, msg);
        }

        private static void Raise() { var c = Changed; if (c != null) c(); }

        // ---- the pet's voice ----

        private static readonly string[] Lines =
        {
            "Snap! Another one for the album.", "Pixel-perfect, as always.", "Hee hee, that tickles!",
            "Feed me more screenshots!", "I'm growing, can you tell?", "Crop it like it's hot.",
            "Say cheese!", "Every capture makes me stronger.", "Boop!"
        };

        public static string RandomLine() { return Lines[rnd.Next(Lines.Length)]; }

        /// <summary>The pet's opening line, from today's captures and the streak.</summary>
        public static string Mood
        {
            get
            {
                if (Today > 0) return Streak > 1 ? Streak + " days in a row — I'm on fire!" : "What a productive day!";
                return Stats.Total == 0 ? "Hi, I'm " + PetName + "! Take a screenshot and watch me grow." : "I missed you! Got something to capture?";
            }
        }

        /// <summary>
        /// One tray pet frame: the emoji lifted by lift (0..1 of the free height) and squashed
        /// (positive: wider and flatter) or stretched (negative) by squash. The caller disposes it.
        /// </summary>
        public static Bitmap PetBitmap(string emoji, int size, float lift, float squash)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float b = size * 0.78f, w = b * (1 + squash * 0.3f), h = b * (1 - squash * 0.3f);
                EmojiRenderer.Draw(g, emoji, new RectangleF((size - w) / 2, size - h - lift * (size - b), w, h));
            }
            return bmp;
        }
    }
}
