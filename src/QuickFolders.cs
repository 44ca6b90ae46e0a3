/*
 * Quick folders: the folders a user saves captures into often, on this PC or in a cloud drive.
 * They live in the QuickFolders setting as "Label=path|Label=path" and are keyed by path. Like
 * CloudFolders, SaveImage writes a capture there under the app's file-name pattern, Saved shows the
 * notice, Open hands the folder to Explorer, and Target and Icon give the folder a badge, or the
 * drive's logo when the folder is in a cloud drive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Valroria
{
    /// <summary>The user's quick folders, keyed by folder path.</summary>
    internal static class QuickFolders
    {
        /// <summary>Labels read from the setting by List, by path.</summary>
        private static readonly Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many quick folders the plan allows: one on Free, eight on Pro.</summary>
        public static int Max { get { return Plan.IsPro ? 8 : Plan.FreeQuickFolders; } }

        /// <summary>The folder paths, in the order they were added.</summary>
        public static List<string> List(AppSettings s)
        {
            var list = new List<string>();
            foreach (string part in (s.QuickFolders ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string path = part.Substring(eq + 1);
                if (eq > 0) labels[path] = part.Substring(0, eq);
                list.Add(path);
            }
            return list;
        }

        public static void Add(AppSettings s, string folder)
        {
            if (List(s).Contains(folder, StringComparer.OrdinalIgnoreCase)) return;
            s.QuickFolders = ((s.QuickFolders ?? "").Length > 0 ? s.QuickFolders + "|" : "") + Name(folder).Replace("=", "") + "=" + folder;
        }

        public static void Remove(AppSettings s, string folder)
        {
            s.QuickFolders = string.Join("|", (s.QuickFolders ?? "").Split('|')
                .Where(p => p.Length > 0 && !string.Equals(p.Substring(p.IndexOf('=') + 1), folder, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The cloud drive target whose Valroria folder this is, or null.</summary>
        private static ShareTarget Cloud(string folder)
        {
            return CloudFolders.Targets.FirstOrDefault(t => string.Equals(CloudFolders.Folder(t.Id), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The saved label; otherwise the drive's name for a cloud folder, or the folder's own name.</summary>
        public static string Name(string folder)
        {
            string label;
            if (labels.TryGetValue(folder, out label)) return label;
            ShareTarget c = Cloud(folder);
            if (c != null) return c.Name;
            string leaf = Path.GetFileName(folder.TrimEnd('\\', '/'));
            return leaf.Length > 0 ? leaf : folder;
        }

        /// <summary>The badge a notice about this folder carries: the cloud drive's, or the folder's initial.</summary>
        public static ShareTarget Target(string folder)
        {
            return Cloud(folder) ?? new ShareTarget { Id = "folder:" + folder, Name = Name(folder), Badge = Name(folder).Substring(0, 1).ToUpperInvariant(), Brand = Theme.Accent, Description = folder };
        }

        /// <summary>The folder's icon; the caller owns it.</summary>
        public static Image Icon(string folder, int size) { return Sharing.Icon(Target(folder), size); }

        public static void Open(string folder)
        {
            try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); }
            catch { }
        }

        /// <summary>Writes the capture into the folder as a PNG named by the app's pattern, numbered if taken; returns the path.</summary>
        public static string SaveImage(TrayApp app, string folder, Bitmap img)
        {
            Directory.CreateDirectory(folder);
            string stem = Path.GetFileNameWithoutExtension(app.NextSavePath());
            string path = Path.Combine(folder, stem + ".png");
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, stem + " (" + n + ").png");
            app.SaveImage(img, path);
            return path;
        }

        /// <summary>The notice after a save, with Open for the folder.</summary>
        public static void Saved(string folder, string path)
        {
            NoticeForm.Notify(Target(folder), "Saved to " + Name(folder), Path.GetFileName(path), "Open", delegate { Open(folder); });
        }
    }
}
