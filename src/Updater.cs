/*
 * Looks for a newer version: the feed at Settings.UpdateFeed is a small JSON object with the
 * newest "version" and the "url" of its download page. Start checks in the background once a day
 * when AutoUpdate is on and passes over a version the user chose to skip; Check runs now and
 * reports a status line. The request runs on a thread and every result is handed back on the UI
 * thread, where Available is set. Nothing installs: UpdateForm only opens the download page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Web.Script.Serialization;

namespace Valroria
{
    /// <summary>A version the feed offers.</summary>
    internal class UpdateInfo
    {
        public string Version, Url;
    }

    /// <summary>The update check.</summary>
    internal static class Updater
    {
        public const string Current = "3.2";

        /// <summary>A newer version than this one, or null; set on the UI thread.</summary>
        public static UpdateInfo Available;

        private static TrayApp app;

        /// <summary>Checks in the background when AutoUpdate is on and the last check is a day old.</summary>
        public static void Start(TrayApp a)
        {
            app = a;
            AppSettings s = a.Settings;
            if (!s.AutoUpdate) return;
            DateTime last;
            if (DateTime.TryParse(s.LastUpdateCheck, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last)
                && DateTime.UtcNow - last.ToUniversalTime() < TimeSpan.FromHours(24)) return;
            Check(false, null);
        }

        /// <summary>
        /// Checks now. A manual check reports every outcome and offers a skipped version again;
        /// the background check stays quiet.
        /// </summary>
        public static void Check(bool manual, Action<string> report)
        {
            AppSettings s = app.Settings;
            string feed = s.UpdateFeed;
            var t = new System.Threading.Thread(() =>
            {
                UpdateInfo info = null; string error = null;
                try { info = Fetch(feed); } catch (Exception ex) { error = ex.Message; }
                Action done = () =>
                {
                    if (error == null)
                    {
                        s.LastUpdateCheck = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                        try { s.Save(); } catch { }
                        bool newer = info != null && IsNewer(info.Version);
                        Available = newer && (manual || info.Version != s.SkipVersion) ? info : null;
                    }
                    if (report == null) return;
                    if (error != null) report("Couldn't check for updates: " + error);
                    else if (Available != null) report("Valroria " + Available.Version + " is available.");
                    else report("You have the latest version (" + Current + ").");
                };
                // A check that ends after the app has exited is dropped, as TextGrab drops its callbacks.
                try { app.Invoke(done); } catch { }
            });
            t.IsBackground = true;
            t.Name = "Valroria update check";
            t.Start();
        }

        private static UpdateInfo Fetch(string feed)
        {
            string json;
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.UserAgent] = "Valroria/" + Current;
                web.Encoding = System.Text.Encoding.UTF8;
                json = web.DownloadString(feed);
            }
            var o = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object v, u;
            if (o == null || !o.TryGetValue("version", out v)) throw new FormatException("The update feed names no version.");
            o.TryGetValue("url", out u);
            return new UpdateInfo { Version = Convert.ToString(v, CultureInfo.InvariantCulture), Url = u as string };
        }

        private static bool IsNewer(string version)
        {
            Version v;
            return System.Version.TryParse(version, out v) && v > System.Version.Parse(Current);
        }
    }
}
