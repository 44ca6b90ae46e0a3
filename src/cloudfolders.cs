/*
 * Finds the local folder of each supported cloud drive and saves captures into a fixed subfolder
 * there, leaving upload to the drive's own client. Refresh probes the registry, environment
 * variables, mounted drives and a JSON settings file, then caches the roots it finds. Root
 * rebuilds that cache when it is missing or older than 30 seconds, and Folder, Available, Save and
 * OpenFolder all read through it. Share wraps Save with success or failure notices. SyncWarning
 * flags a signed-out OneDrive, and EnableNewlyFound switches on drives the settings have never
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace Valroria {
  // Cloud drives as share targets: Valroria writes into a Valroria\ subfolder
  // of the drive's local folder and the drive's own app does the syncing, so we
  // only need to find each drive's local folder.
  internal static class CloudFolders {
    /// <summary>
    /// Joined under every root by Folder, so changing it moves both where new captures land and
    /// where OpenFolder points.
    /// </summary>
    public const string SubFolder = "Valroria";
    /// <summary>
    /// Available yields targets in this order, and each Id must match the keys used in Refresh,
    /// DownloadUrls and the CloudLogos.Draw cases.
    /// </summary>
    public static readonly ShareTarget[] Targets = new[] {
      T("cloud:onedrive", "OneDrive", "OD", "#0078D4",
        "Saves to your OneDrive — it syncs to your other devices"),
      T("cloud:gdrive", "Google Drive", "G", "#1FA463",
        "Saves to Google Drive for desktop — it syncs to your other devices"),
      T("cloud:dropbox", "Dropbox", "Db", "#0061FF",
        "Saves to your Dropbox — it syncs to your other devices"),
      T("cloud:icloud", "iCloud Drive", "iC", "#3693F3",
        "Saves to iCloud Drive — it shows up on your iPhone and Mac"),
      T("cloud:box", "Box", "Bx", "#0061D5",
        "Saves to Box Drive — it syncs to your Box account"),
    };
    static ShareTarget T(string id, string name, string badge, string hex, string desc) {
      return new ShareTarget { Id = id, Name = name, Badge = badge, Brand = Theme.FromHex(hex), Description = desc };
    }
    /// <summary>
    /// Maps target id to root path without a trailing backslash; it stays null until the first Root
    /// call, and Refresh replaces it whole.
    /// </summary>
    static Dictionary<string, string> roots;
    static DateTime detectedAt;
    public static string Root(string id) {
      // A call 31 seconds after the last detection probes again, while one at 20 seconds reuses
      // the cache; an unknown or absent id returns null.
      if (roots == null || (DateTime.Now - detectedAt).TotalSeconds > 30) Refresh();
      string r; return roots.TryGetValue(id, out r) ? r : null;
    }
    public static string Folder(string id) {
      string root = Root(id);
      return root == null ? null : Path.Combine(root, SubFolder);
    }
    public static IEnumerable<ShareTarget> Available {
      // Evaluated lazily, so every enumeration asks Root again and can see drives appear or vanish
      // once the cache expires.
      get { return Targets.Where(t => Root(t.Id) != null); }
    }
    public static ShareTarget Get(string id) {
      return Targets.FirstOrDefault(t => t.Id == id);
    }
    public static void Refresh() {
      // Every probe result passes through Add, which keeps only existing directories, so a drive
      // whose folder is missing gets no key at all.
      var r = new Dictionary<string, string>();
      Add(r, "cloud:onedrive", OneDrive());
      Add(r, "cloud:gdrive", GoogleDrive());
      Add(r, "cloud:dropbox", Dropbox());
      string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      // iCloud Drive and Box are detected only by these fixed folder names under the user profile.
      Add(r, "cloud:icloud", Path.Combine(home, "iCloudDrive"));
      Add(r, "cloud:box", Path.Combine(home, "Box"));
      // Test hook: VALRORIA_CLOUD_TEST="id=folder;id=folder". Adds targets (or
      // overrides roots) so the targeting/size/delete paths can be exercised
      // without the real clients installed.
      string test = Environment.GetEnvironmentVariable("VALRORIA_CLOUD_TEST");
      // For "box=D:\Fake;x", "box=D:\Fake" maps cloud:box to D:\Fake if that folder exists, while
      // "x" (no '=') and "=y" (empty id) are skipped. Remove runs first, so an override naming a
      // missing folder drops the real root too.
      if (!String.IsNullOrEmpty(test))
        foreach (string part in test.Split(';')) {
          int eq = part.IndexOf('=');
          if (eq > 0) {
            string tid = "cloud:" + part.Substring(0, eq).Trim();
            r.Remove(tid);
            Add(r, tid, part.Substring(eq + 1).Trim());
          }
        }
      roots = r; detectedAt = DateTime.Now;
    }
    static void Add(Dictionary<string, string> r, string id, string path) {
      try {
        // Any exception from a malformed path is swallowed and leaves the entry out; trimming
        // turns "C:\Users\me\Box\" into "C:\Users\me\Box".
        if (!String.IsNullOrEmpty(path) && Directory.Exists(path)) r[id] = path.TrimEnd('\\');
      } catch {}
    }
    // OneDrive: each synced account is a registry subkey carrying UserFolder;
    // failing that, the OneDrive[|Consumer|Commercial] folder variables.
    static string OneDrive() {
      // Personal is tried before Business1, so a personal account's folder wins when both exist.
      string[] subs = { "Personal", "Business1" };
      foreach (string sub in subs) {
        try {
          using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts\" + sub)) {
            string f = k == null ? null : k.GetValue("UserFolder") as string;
            if (!String.IsNullOrEmpty(f) && Directory.Exists(f)) return f;
          }
        } catch {}
      }
      // Reached only when neither registry account yields an existing folder; the consumer
      // variable is preferred over the generic one, then the commercial one.
      foreach (string v in new[] { "OneDriveConsumer", "OneDrive", "OneDriveCommercial" }) {
        string f = Environment.GetEnvironmentVariable(v);
        if (!String.IsNullOrEmpty(f) && Directory.Exists(f)) return f;
      }
      return null;
    }
    // Google Drive for desktop: the signed-in account is mounted as its own drive
    // letter with a "My Drive" folder, so a fixed drive labelled Google carrying
    // one counts. Otherwise fall back to the common local mirror folders.
    static string GoogleDrive() {
      try {
        foreach (DriveInfo dr in DriveInfo.GetDrives()) {
          // IsReady is checked first because reading VolumeLabel on a drive that isn't ready
          // throws; an exception anywhere abandons the scan for the home-folder fallbacks.
          if (dr.DriveType != DriveType.Fixed || !dr.IsReady) continue;
          string mine = Path.Combine(dr.RootDirectory.FullName, "My Drive");
          if (!Directory.Exists(mine)) continue;
          // Both conditions are needed: a "My Drive" folder at the root and a volume label
          // containing "Google" in any case.
          if ((dr.VolumeLabel ?? "").IndexOf("Google", StringComparison.OrdinalIgnoreCase) >= 0) return mine;
        }
      } catch {}
      string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      foreach (string p in new[] { Path.Combine(home, "My Drive"),
                                   Path.Combine(home, "Google Drive", "My Drive"),
                                   Path.Combine(home, "Google Drive") }) {
        if (Directory.Exists(p)) return p;
      }
      return null;
    }
    // Dropbox writes its location into info.json under personal and/or business.
    static string Dropbox() {
      foreach (var sp in new[] { Environment.SpecialFolder.ApplicationData,
                                 Environment.SpecialFolder.LocalApplicationData }) {
        try {
          // Roaming app data is tried before local. A missing file moves on, and malformed JSON
          // (including top-level values that aren't objects) is caught and also moves on.
          string f = Path.Combine(Environment.GetFolderPath(sp), "Dropbox", "info.json");
          if (!File.Exists(f)) continue;
          var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
          var j = ser.Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(f));
          foreach (string key in new[] { "personal", "business" }) {
            Dictionary<string, object> acct;
            object p;
            // The personal account's path is preferred over business, and only an existing
            // directory is accepted.
            if (j.TryGetValue(key, out acct) && acct.TryGetValue("path", out p) && p is string && Directory.Exists((string)p))
              return (string)p;
          }
        } catch {}
      }
      return null;
    }
    // Write a capture into <cloud folder>\Valroria\; the drive's client takes it
    // from there. Returns the path written.
    public static string Save(TrayApp app, string id, Bitmap img) {
      string folder = Folder(id);
      // The message names the drive, and Share shows it in its failure notice.
      if (folder == null) throw new InvalidOperationException(Name(id) + " isn't set up on this PC.");
      Directory.CreateDirectory(folder);
      // Only the file name from NextSavePath is used; its folder is replaced by the cloud folder.
      string baseName = Path.GetFileName(app.NextSavePath());
      string path = Path.Combine(folder, baseName);
      string stem = Path.GetFileNameWithoutExtension(baseName), ext = Path.GetExtension(baseName);
      // If "Shot.png" exists this tries "Shot (2).png", then "Shot (3).png", and so on until a
      // free name is found.
      for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, stem + " (" + n + ")" + ext);
      app.SaveImage(img, path);
      return path;
    }
    public static string Name(string id) {
      ShareTarget t = Get(id);
      // Unknown ids fall back to the generic name "Cloud".
      return t == null ? "Cloud" : t.Name;
    }
    // OneDrive only syncs once you're signed in; while signed out the folder is
    // just a local folder. null means it looks ready.
    public static string SyncWarning(string id) {
      if (id != "cloud:onedrive") return null;
      // Tests stand in fake folders for drives that aren't really there; don't
      // hold those to the real drive's sign-in state.
      if (Environment.GetEnvironmentVariable("VALRORIA_CLOUD_TEST") != null) return null;
      try {
        // Signed in means the Accounts key has a subkey named Personal or starting with Business;
        // a registry error counts as ready, while a missing key falls through to the warning.
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts"))
          if (k != null && k.GetSubKeyNames().Any(n => n == "Personal" || n.StartsWith("Business"))) return null;
      } catch { return null; }
      return "OneDrive isn't signed in, so files stay on this PC until you sign in to the OneDrive app";
    }
    // Send a capture to a cloud drive: save it, then toast and get out of the way.
    public static void Share(TrayApp app, ShareTarget t, Bitmap img) {
      try {
        string saved = Save(app, t.Id, img);
        // Any exception, including the InvalidOperationException from Save, turns into a failure
        // notice instead of reaching the caller. The Show action asks Explorer to select the saved
        // file, quoted so paths with spaces work.
        NoticeForm.Notify(t, "Saved to " + t.Name, "In Valroria — " + t.Name + " uploads it in the background.",
                          "Show", delegate {
          try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + saved + "\""); }
          catch {}
        });
      } catch (Exception ex) {
        NoticeForm.Notify(t, "Couldn't save to " + t.Name, ex.Message, null, null);
      }
    }
    // The Valroria folder inside the drive (created on open), or the drive root
    // if it doesn't exist yet.
    public static void OpenFolder(string id) {
      string f = Folder(id) ?? Root(id);
      // Returns quietly when no folder is known; the folder is created before Explorer opens it,
      // and launch failures are ignored.
      if (f == null) return;
      try { Directory.CreateDirectory(f); System.Diagnostics.Process.Start("explorer.exe", "\"" + f + "\""); }
      catch {}
    }
    // Enable drives found this launch that we haven't seen before (so installing a
    // drive later lights it up without the user hunting through settings) while
    // leaving deliberate choices alone. Returns true if anything was enabled.
    public static bool EnableNewlyFound(AppSettings s) {
      // CloudSeen is a comma-separated id list, with null treated as empty and blank entries
      // dropped. With CloudSeen "cloud:box" and Box and OneDrive both available, only OneDrive is
      // enabled, and CloudSeen ends up holding both ids.
      var seen = new HashSet<string>((s.CloudSeen ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
      bool changed = false;
      foreach (ShareTarget t in Available)
        if (seen.Add(t.Id)) { Sharing.SetEnabled(s, t.Id, true); changed = true; }
      if (changed) s.CloudSeen = String.Join(",", seen);
      return changed;
    }
    /// <summary>
    /// Keyed by the same ids as Targets.
    /// </summary>
    public static readonly Dictionary<string, string> DownloadUrls = new Dictionary<string, string> {
      { "cloud:onedrive", "https://www.microsoft.com/microsoft-365/onedrive/download" },
      { "cloud:gdrive",   "https://www.google.com/drive/download/" },
      { "cloud:dropbox",  "https://www.dropbox.com/install" },
      { "cloud:icloud",   "https://apps.microsoft.com/detail/9PKTQ5699M62" },
      { "cloud:box",      "https://www.box.com/drive" },
    };
  }
}
