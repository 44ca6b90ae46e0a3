/*
 * Holds every user preference as a public instance field and persists them as name=value lines in
 * settings.ini under the per-user app data folder. Load first moves data from the old product
 * folder, then maps each line to a field of the same name by reflection, parsing int and bool
 * fields and storing the raw text for everything else, and finally runs schema migrations keyed on
 * UiVersion. Save writes every public instance field back, so a new int, bool or string field
 * persists with no further code. Clone and CopyFrom let an editor work on a copy and then apply it
 * to the live instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Valroria
{
    internal class AppSettings
    {
        /// <summary>
        /// Set only when the settings file was found; as a property it is skipped by Save and
        /// CopyFrom, which handle public fields only, though Clone copies it.
        /// </summary>
        public bool Existed { get; private set; }

        // hotkeys (default: 1..9)
        public string HkRegion = "Ctrl+Shift+1", HkWindow = "Ctrl+Shift+2", HkMonitor = "Ctrl+Shift+3",
                      HkAllScreens = "Ctrl+Shift+4", HkDelayed = "Ctrl+Shift+5", HkText = "Ctrl+Shift+6",
                      HkRepeat = "Ctrl+Shift+7", HkRecord = "Ctrl+Shift+8", HkScroll = "Ctrl+Shift+9",
                      HkHistory = "";

        public int DelaySeconds = 3;

        // capture
        public bool CaptureCursor;
        public bool ShowMagnifier = true, CleanWindowCapture = true, CaptureFlash = true, OverlayCrosshair = true;
        public int OverlayDim = 50;
        public string LastRegion = ""; // persisted between runs
        public bool HistoryEnabled = true;
        public int HistoryMax = 200;

        // beautify + mockup
        public string BeautifyBg = "b:valroria";
        public int BeautifyPadding = 48, BeautifyRadius = 12;
        public bool BeautifyShadow = true;
        public string MockupShadow = "";
        public string MockupImage = "";
        public string MockupAspect = "auto";
        public string MockupFrame = "none";
        public string MockupBorderColor = "glass"; // glass | light | dark | accent | #RRGGBB
        public int MockupFov = 45, MockupFocusX = 500, MockupFocusY = 500, MockupFocusRange = 25, MockupZoom = 100, MockupScale = 100;
        public int MockupBlur;
        public bool MockupFrameDark;
        public int MockupBorder;
        public int MockupTiltX, MockupTiltY;
        public bool MockupBalance;
        public int MockupOffsetX, MockupOffsetY;

        // pin + record
        public string PinStyle = "Accent";
        public string RecordFormat = "MP4";
        public int RecordFps = 30;
        public bool RecordCursor = true, RecordCountdown = true;

        // tray
        public string TrayClick = "Fan"; // Fan | Hub | Menu
        public string QuickActions = "region,window,text,record";
        public string ShareTargets = "figma,github,jira,slack,teams,email";
        public string CloudSeen = ""; // targets already auto-opened once (pipe-separated ids)
        public string CloudAutoSave = ""; // per-target results: "target=folder"
        public string QuickFolders = ""; // saved folder shortcuts: "Label=path|Label=path"
        public string JiraSite = "", JiraEmail = "", JiraToken = "", JiraLastIssue = "";
        public string GitHubRepo = "", GitHubBranch = "main", GitHubFolder = "screenshots", GitHubToken = "", GitHubApi = "https://api.github.com";
        public string CustomUploadUrl = "", CustomUploadField = "file", CustomUploadHeader = "Authorization", CustomUploadHeaderValue = "", CustomUploadResponseKey = "url";

        // updates
        public string LastVersion = "";
        public bool AutoUpdate = true;
        public string UpdateFeed = "https://screenshot-tool.example/update.json"; // where Updater reads the newest version
        public string SkipVersion = "";
        public string LastUpdateCheck = ""; // ISO timestamp, for the 24h background check throttle

        // after capture
        public bool CopyToClipboard = true, AutoSave = true;
        /// <summary>
        /// SaveFolder starts at DefaultFolder, under the user's Pictures folder, until a loaded
        /// value replaces it.
        /// </summary>
        public string SaveFolder = DefaultFolder, FileNamePattern = "Screenshot_{yyyy-MM-dd_HH-mm-ss}";
        public string ImageFormat = "PNG";
        public int JpegQuality = 92, ExportScale = 1;      // ExportScale: 0=0.5x, 1=1x, 2=2x, 3=custom
        // default Preview = the floating thumbnail with the entrance/exit animation
        public string AfterCapture = "Preview";
        public int PreviewSeconds = 6;
        public bool PreviewEffectEnabled = true;
        public string PreviewEffect = "Comet";
        public string PreviewEffectColors = "accent";
        public int PreviewEffectSpeed = 2; // 0.5x..2x
        public bool PlaySound = true;
        public string SoundFile = "builtin:shutter";
        public string CustomSoundFile = "";
        public int SoundVolume = 80;

        // appearance
        public string ThemeMode = "System";
        public string AccentColor = "#34AA6F";   // Valroria green (older default was "System")
        public string Skin = "Default"; // Default | Glass | Graphite | Nord | Retro
        public string UiCorners = ""; // Rounded | Sharp (Win11 only)
        public string UiFont = "";    // Default | Inter | ... (Win11 only)
        public string UiBorders = ""; // Hidden | Visible (Win11 only)
        // UX layer
        public string CaptureAnimation = "";  // e.g. "None"
        public bool PetReactions = true;

        public int UiVersion = 0; // settings schema version; migrations below run once when it bumps
        public bool AchievementToasts = true;
        public bool TourDone = false;
        public bool TrayPet = false;
        public bool PresentationAuto = true;   // fullscreen/movie windows temporarily stand down (tray marker to restore)
        public bool PresentationMode = false;  // 24h quiet: snaps/shortcuts stand down until the timer ends

        public static string DefaultFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Valroria"); }
        }

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valroria"); }
        }

        /// <summary>
        /// The settings file lives in Dir, the same folder the migration moves old data into.
        /// </summary>
        private static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        // One-time migration from the old "SnapForge" name: keep the settings + history folder
        // and re-point the autostart entry, so existing users keep everything after the rename.
        private static void MigrateFromSnapForge()
        {
            string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SnapForge");
            try
            {
                // The move happens only when the new folder doesn't exist yet, so data already in
                // it is never overwritten; any failure is swallowed and Load continues with
                // whatever is there.
                if (Directory.Exists(old) && !Directory.Exists(Dir))
                {
                    Directory.Move(old, Dir);
                    string idx = Path.Combine(Dir, "history", "index.tsv"); // old absolute thumb paths
                    if (File.Exists(idx))
                        File.WriteAllText(idx, Regex.Replace(File.ReadAllText(idx), Regex.Escape(old), Dir.Replace("$", "$$"), RegexOptions.IgnoreCase));
                }
            }
            catch { }
            // The autostart entry is re-pointed only when running as Valroria.exe, so any other
            // executable name leaves the Run key alone.
            if (!string.Equals(Path.GetFileName(Application.ExecutablePath), "Valroria.exe", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // The new Run value is written only when the old one was present, and the
                // executable path is quoted so paths with spaces still start.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (rk != null && rk.GetValue("SnapForge") != null)
                    { rk.DeleteValue("SnapForge"); rk.SetValue("Valroria", "\"" + Application.ExecutablePath + "\""); }
            }
            catch { }
        }

        public static AppSettings Load()
        {
            // Migration runs before reading so a settings file just moved from the old folder is
            // the one that gets loaded.
            MigrateFromSnapForge();
            AppSettings s = new AppSettings();
            try
            {
                // A missing file returns the defaults straight away at the current schema
                // version, so the migration block runs only on files saved by older versions.
                if (!File.Exists(FilePath)) { s.UiVersion = 4; return s; }
                s.Existed = true;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    // Only the first "=" splits, so values may themselves contain "="; lines
                    // without one, or with an empty key, are skipped.
                    if (eq <= 0) continue;
                    FieldInfo fi = typeof(AppSettings).GetField(line.Substring(0, eq).Trim());
                    // Unknown keys, such as fields that no longer exist, are ignored, and static
                    // members are never set from the file.
                    if (fi == null || fi.IsStatic) continue;
                    string v = line.Substring(eq + 1).Trim();
                    try
                    {
                        // Ints parse with the invariant culture and bools accept the
                        // "True"/"False" that Save writes; an unparsable value is dropped and the
                        // field keeps its default.
                        if (fi.FieldType == typeof(int)) fi.SetValue(s, int.Parse(v, CultureInfo.InvariantCulture));
                        else if (fi.FieldType == typeof(bool)) fi.SetValue(s, bool.Parse(v));
                        else fi.SetValue(s, v);
                    }
                    catch { }
                }
            }
            catch { }
            // The steps cascade in order: a file with UiVersion=0, AccentColor=System and
            // TrayClick=Panel ends with the green accent, TrayPet false, TrayClick Fan and
            // UiVersion 4, and it stays that way on disk only once Save is called.
            if (s.UiVersion < 2)
            {
                // The old default accent "System" switches to Valroria green
                // (an explicitly chosen name like "Crimson" stays).
                if (s.AccentColor == "System") s.AccentColor = "#34AA6F";
                s.UiVersion = 2;
            }
            if (s.UiVersion < 3)
            {
                s.TrayPet = false; // tray pet is now off by default
                s.UiVersion = 3;
            }
            if (s.UiVersion < 4)
            {
                if (s.TrayClick == "Panel") s.TrayClick = "Fan";
                s.UiVersion = 4;
            }
            return s;
        }

        public void Save()
        {
            Directory.CreateDirectory(Dir);
            List<string> lines = new List<string>();
            // Convert.ToString with the invariant culture writes bools as True/False and ints
            // without grouping; a null string is written as an empty value.
            foreach (FieldInfo fi in typeof(AppSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                lines.Add(fi.Name + "=" + Convert.ToString(fi.GetValue(this), CultureInfo.InvariantCulture));
            // The whole file is rewritten on each save, so keys not backed by a current field are
            // dropped.
            File.WriteAllLines(FilePath, lines.ToArray());
        }

        /// <summary>
        /// A shallow copy is enough here because every field is an int, bool or string.
        /// </summary>
        public AppSettings Clone() { return (AppSettings)MemberwiseClone(); }

        /// <summary>
        /// Copies every public instance field, but not Existed, so the target keeps its own record
        /// of whether a file was found.
        /// </summary>
        public void CopyFrom(AppSettings other)
        {
            foreach (FieldInfo fi in typeof(AppSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                fi.SetValue(this, fi.GetValue(other));
        }
    }
}
