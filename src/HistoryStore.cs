/*
 * Keeps an in-memory list of capture entries that is mirrored to a tab-separated index file. Each
 * entry points at an image on disk and has a PNG thumbnail. Captures that already have a file are
 * only indexed; the rest get a PNG copy under files/. Every change writes the whole index and
 * raises Changed, and Add prunes down to the size limit first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Valroria
{
    /// <summary>
    /// Holds one capture; Path always points at an image file, either the user's saved file or the
    /// cached copy.
    /// </summary>
    internal class HistoryEntry
    {
        public string Id, Path, App, Title;
        public DateTime Time;
        public int W, H;
        public bool Cached;   // clipboard-only captures are stored as files too (one viewer path)
        public string Kind = "image";

        /// <summary>
        /// Builds one lower-cased text blob for matching. The date is formatted with the current
        /// culture, so day and month names follow the user's locale.
        /// </summary>
        public string Search { get { return (App + " " + Title + " " + System.IO.Path.GetFileName(Path) + " " + Time.ToString("dddd d MMMM yyyy") + " " + Kind).ToLowerInvariant(); } }
    }

    /// Persistent capture history — the manager's timeline of everything you've shot.
    /// Layout under the settings folder's history directory: index.tsv (tab-separated, one line per entry),
    /// files/ (captures that were not saved elsewhere) and thumbs/ (previews up to 360x280).
    /// Entries whose Path is a real save are just indexed (the image already exists); the rest are
    /// written to files/ as PNG so every history item has a working Open/Pin/Copy.
    internal class HistoryStore
    {
        private readonly AppSettings settings;
        public event Action Changed;

        public HistoryStore(AppSettings settings) { this.settings = settings; Load(); }

        private readonly List<HistoryEntry> items = new List<HistoryEntry>();
        /// <summary>
        /// Returns a fresh list, newest first; changing it does not affect the store.
        /// </summary>
        public List<HistoryEntry> Items { get { return items.OrderByDescending(i => i.Time).ToList(); } }

        private static string Dir { get { return Path.Combine(AppSettings.Dir, "history"); } }
        private static string IndexFile { get { return Path.Combine(Dir, "index.tsv"); } }
        public static string ThumbPath(string id) { return Path.Combine(Dir, "thumbs", id + ".png"); }

        private void Load()
        {
            try
            {
                if (!File.Exists(IndexFile)) return;
                foreach (string line in File.ReadAllLines(IndexFile))
                {
                    string[] f = line.Split('\t');
                    // Lines with fewer than nine fields are skipped. The fields are Id, Time
                    // ticks, Path, W, H, App, Title, Cached and Kind.
                    if (f.Length < 9) continue;
                    HistoryEntry e = new HistoryEntry
                    {
                        Id = f[0],
                        Time = new DateTime(long.Parse(f[1], CultureInfo.InvariantCulture)),
                        Path = f[2],
                        W = int.Parse(f[3], CultureInfo.InvariantCulture),
                        H = int.Parse(f[4], CultureInfo.InvariantCulture),
                        App = f[5],
                        Title = f[6],
                        Cached = f[7] == "1",
                        Kind = f[8]
                    };
                    // Entries whose image no longer exists are dropped on load. A parse error ends
                    // loading, keeping the entries read so far.
                    if (File.Exists(e.Path)) items.Add(e);
                }
            }
            catch { }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Rewrites the whole index every time. App and Title are cleaned because a tab or
                // line break in them would shift the fields when the file is read back.
                File.WriteAllLines(IndexFile, items.Select(e => string.Join("\t", new[] {
                    e.Id, e.Time.Ticks.ToString(CultureInfo.InvariantCulture), e.Path, e.W.ToString(CultureInfo.InvariantCulture), e.H.ToString(CultureInfo.InvariantCulture), Clean(e.App), Clean(e.Title), e.Cached ? "1" : "0", e.Kind })).ToArray());
            }
            catch { }
            // Changed is raised even when the write failed.
            if (Changed != null) Changed();
        }

        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        private static void WriteThumb(string id, Image img)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ThumbPath(id)));
            // Scales the image to 360 wide, or to 280 tall if that would be taller. For example,
            // 1920×1080 becomes 360×202, while 1000×2000 first gives a height of 720 and becomes
            // 140×280.
            int tw = 360; int th = Math.Max(1, (int)(img.Height * (tw / (double)img.Width)));
            if (th > 280) { th = 280; tw = Math.Max(1, (int)(img.Width * (th / (double)img.Height))); }
            using (Bitmap t = new Bitmap(tw, th))
            {
                using (Graphics g = Graphics.FromImage(t))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, new Rectangle(0, 0, tw, th));
                }
                t.Save(ThumbPath(id), ImageFormat.Png);
            }
        }

        /// <summary>Index a finished image. savedPath = the file the app already wrote (null → store a copy here).</summary>
        public string Add(Bitmap bmp, string savedPath, string app, string title, string kind = "image")
        {
            if (!settings.HistoryEnabled) return null;
            try
            {
                // The id is a timestamp to the millisecond. It names both the thumbnail and any
                // cached copy.
                string id = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
                bool cached = savedPath == null;
                string path = savedPath;
                if (cached)
                {
                    path = Path.Combine(Dir, "files", id + ".png");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    bmp.Save(path, ImageFormat.Png);
                }
                WriteThumb(id, bmp);
                items.Add(new HistoryEntry { Id = id, Time = DateTime.Now, Path = path, W = bmp.Width, H = bmp.Height, App = app ?? "", Title = title ?? "", Cached = cached, Kind = kind });
                // Prunes before Save, so the index is written once and already trimmed. The method
                // returns null when history is off or any step fails.
                Prune();
                Save();
                return id;
            }
            catch { return null; }
        }

        /// <summary>Re-index an entry whose pixels were just edited — keeps Pin linked to the saved history item.</summary>
        public void Update(string id, Bitmap bmp, string savedPath)
        {
            HistoryEntry e = items.FirstOrDefault(i => i.Id == id);
            if (e == null) return;
            try
            {
                // There are three cases. A cached entry that now has a real save switches to that
                // file and deletes its cached copy. A cached entry without a save is overwritten
                // in place. A saved entry only gets new dimensions and a new thumbnail.
                if (savedPath != null && e.Cached)
                {
                    // first conversion: the clipboard-cache file gives way to the real save
                    try { File.Delete(e.Path); } catch { }
                    e.Path = savedPath;
                    e.Cached = false;
                }
                else if (e.Cached)
                {
                    bmp.Save(e.Path, ImageFormat.Png);
                }
                e.W = bmp.Width; e.H = bmp.Height;
                WriteThumb(id, bmp);
                Save();
            }
            catch { }
        }

        private void Prune()
        {
            // The limit is never below 10, so a HistoryMax of 0 still keeps 10 entries. Everything
            // past the newest cap entries is removed.
            int cap = Math.Max(10, settings.HistoryMax);
            foreach (HistoryEntry e in items.OrderByDescending(i => i.Time).Skip(cap).ToList()) Remove(e, false);
        }

        public void Remove(HistoryEntry e, bool save = true)
        {
            items.Remove(e);
            // Only cached copies are deleted; a file the user saved stays on disk.
            if (e.Cached) { try { File.Delete(e.Path); } catch { } }
            try { File.Delete(ThumbPath(e.Id)); } catch { }
            if (save) Save();
        }

        public void Clear()
        {
            // Works on a copy because Remove changes items, and the index is saved once at the end
            // instead of once per entry.
            foreach (HistoryEntry e in items.ToList()) Remove(e, false);
            Save();
        }
    }
}
