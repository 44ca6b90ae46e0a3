using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Valroria {
    // =================================================================
    // Plan
    //
    // Two paid tiers on top of the free one.  Pro is one licence for one pc;
    // Pro Max allows five (same for everyone).  Being on a given tier means
    // holding a licence that was still valid the last time it was checked.
    // =================================================================
    static class Plan {
        public const string ProPrice = "$22";       // the Pro plan, one-off
        public const string ProMaxPrice = "$72";    // the Pro Max plan, one-off
        public const int ProDevices = 1;              // Pro: one pc
        public const int ProMaxDevices = 5;           // Pro Max: five pcs
        public const int FreeVideoExports = 5;        // free: five video exports a month
        public const int FreeVideoHeight = 720;       // exports capped at 720p on free
        public const int FreeFps = 30;                // framerate limited on free
        public const int FreeHistory = 25;
        public const int FreeQuickFolders = 1;

        // Where a buttonless user is sent to grab a key – the checkout for
        // that tier.
        public static string BuyUrl(PlanTier t) {
            return "https://shop.example/buy/" + (t == PlanTier.ProMax ? "promax" : "pro");
        }
        public static string PricingUrl { get { return "https://shop.example/pricing"; } }

        public static PlanTier Tier {
            get { return TestTier ?? License.Tier; }
        }

        // Override so a build can be looked at on a free or pro plan without
        // buying anything.  Null = use the real licence.
        internal static PlanTier? TestTier = null;

        public static bool IsPro { get { return Tier != PlanTier.Free; } }
        public static string Name(PlanTier t) {
            return t == PlanTier.ProMax ? "Pro Max" : t == PlanTier.Pro ? "Pro" : "Free";
        }

        public static event Action Changed;
        internal static void RaiseChanged() { var c = Changed; if (c != null) c(); }

        // The skins free users keep.
        public static readonly string[] FreeSkins = { "Default", "Midnight", "Matcha" };
        public static bool FreeSkin(string id) {
            return FreeSkins.Contains(id ?? "Default", StringComparer.OrdinalIgnoreCase);
        }

        // Free users keep the default solid fills; the blur and image
        // backgrounds are Pro.
        public static bool FreeBackground(string key) {
            if (key == "blur" || key == "image") return false;
            return Mockup.Solids.Any(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        // Gate a feature: returns true if the user can use it, otherwise
        // shows the pricing page (explaining what they've hit) and returns
        // false.
        public static bool Require(string feature) {
            if (IsPro) return true;
            PaywallForm.Open(feature);
            return false;
        }
    }

    // =================================================================
    // License
    //
    // A licence key is verified online against Lemon Squeezy's licence API.
    // The activation is DPAPI-encrypted on disk and re-checked every week; a
    // saved licence keeps working for a month after its last successful
    // check before falling back to free.
    // =================================================================
    static class License {
        const string Api = "https://api.lemonsqueezy.com/v1/licenses/";

        // Store ID the keys must belong to.  0 = any store.
        static readonly long StoreId = 0;

        static readonly TimeSpan CheckEvery = TimeSpan.FromDays(7);
        static readonly TimeSpan Grace = TimeSpan.FromDays(30);
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Valroria license v1");

        // ----- the stored activation -----
        public class State {
            public string Key;          // licence key
            public string Instance;     // this pc's activation instance id
            public string Tier;         // "pro" or "promax"
            public string Email;        // buyer
            public string Product;      // product and variant name
            public int Devices;         // activation limit on the key
            public DateTime Validated;  // last successful online check
        }

        static string FilePath {
            get {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Valroria");
                return Path.Combine(dir, "license.dat");
            }
        }

        static State current;
        static bool loaded;

        public static State Current {
            get { Load(); return current; }
        }

        public static PlanTier Tier {
            get {
                var s = Current;
                if (s == null) return PlanTier.Free;
                if (DateTime.UtcNow - s.Validated > Grace) return PlanTier.Free;
                return s.Tier == "promax" ? PlanTier.ProMax : PlanTier.Pro;
            }
        }

        public static bool NeedsCheck {
            get {
                var s = Current;
                return s != null && DateTime.UtcNow - s.Validated > Grace;
            }
        }

        // unique-enough name for the activation
        public static string DeviceName {
            get { return Environment.MachineName + " (Windows)"; }
        }

        // First and last four characters with the middle hidden (the full key
        // is still stored and sent as-is).
        public static string Masked(string key) {
            if (string.IsNullOrEmpty(key) || key.Length < 8) return key;
            return key.Substring(0, 4) + new string('\u2022', 8) + key.Substring(key.Length - 4);
        }

        // ----- storage -----
        static void Load() {
            if (loaded) return;
            loaded = true;
            try {
                if (!File.Exists(FilePath)) return;
                byte[] enc = File.ReadAllBytes(FilePath);
                byte[] raw = System.Security.Cryptography.ProtectedData.Unprotect(
                    enc, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                current = new JavaScriptSerializer().Deserialize<State>(Encoding.UTF8.GetString(raw));
            } catch { current = null; }
        }

        static void Save(State s) {
            current = s; loaded = true;
            try {
                if (s == null) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(s));
                byte[] enc = System.Security.Cryptography.ProtectedData.Protect(
                    raw, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(FilePath, enc);
            } catch { }
        }

        // ----- public actions -----
        // Activate a key for this pc.  Returns an error message, or null on
        // success.  Runs synchronously - callers should do it off the UI
        // thread.
        public static string Activate(string key) {
            key = (key ?? "").Trim();
            if (key.Length < 8) return "That doesn't look like a license key.";

            Dictionary<string, object> r;
            string err = Post("activate",
                "license_key=" + Uri.EscapeDataString(key) +
                "&instance_name=" + Uri.EscapeDataString(DeviceName), out r);
            if (err != null) return err;
            if (!Bool(r, "activated")) return Friendly(Str(r, "error"));

            var meta = Obj(r, "meta");

            // A key from a different store has no business unlocking this one.
            if (StoreId != 0 && Long(meta, "store_id") != StoreId)
                return "That key is for a different product.";
            var key_ = Obj(r, "license_key");
            int limit = (int)Long(key_, "activation_limit");
            string product = (Str(meta, "product_name") + " " + Str(meta, "variant_name")).Trim();
            Save(new State {
                Key = key,
                Instance = Str(Obj(r, "instance"), "id"),
                Tier = (limit >= Plan.ProMaxDevices ||
                        product.IndexOf("max", StringComparison.OrdinalIgnoreCase) >= 0)
                       ? "promax" : "pro",
                Devices = limit,
                Email = Str(meta, "customer_email"),
                Product = product,
                Validated = DateTime.UtcNow
            });
            return null;
        }

        // Remove this pc's activation; the key can then be used elsewhere.
        public static string Deactivate() {
            var s = Current;
            if (s == null) return null;
            Dictionary<string, object> r;
            string err = Post("deactivate",
                "license_key=" + Uri.EscapeDataString(s.Key) +
                "&instance_id=" + Uri.EscapeDataString(s.Instance ?? ""), out r);
            if (err != null && r == null) return err;   // couldn't reach the server
            Save(null);                                 // drop it even if LS already had
            return null;
        }

        // Re-validate quietly in the background; notifies when the tier changes.
        public static void CheckInBackground(Control ui) {
            var s = Current;
            if (s == null || DateTime.UtcNow - s.Validated < CheckEvery) return;
            var t = new System.Threading.Thread(() => {
                var before = Tier;
                Dictionary<string, object> r;
                string err = Post("validate",
                    "license_key=" + Uri.EscapeDataString(s.Key) +
                    "&instance_id=" + Uri.EscapeDataString(s.Instance ?? ""), out r);
                if (r != null) {
                    var key_ = Obj(r, "license_key");
                    string status = Str(key_, "status");
                    if (Bool(r, "valid") && status != "disabled" && status != "expired") {
                        s.Validated = DateTime.UtcNow;
                        Save(s);
                    } else if (err == null || Str(r, "error") != null) {
                        Save(null);   // refunded / revoked / over-limit -> drop Pro
                    }
                }
                if (Tier != before && ui != null && ui.IsHandleCreated) {
                    try { ui.BeginInvoke(new Action(Plan.RaiseChanged)); } catch { }
                }
            });
            t.IsBackground = true;
            t.Name = "Valroria license check";
            t.Start();
        }

        // ----- HTTP -----
        // Returns an error-message string, or null if the request reached the
        // server and gave a usable reply (check result's own fields).
        static string Post(string action, string form, out Dictionary<string, object> result) {
            result = null;
            try {
                var req = (HttpWebRequest)WebRequest.Create(Api + action);
                req.Method = "POST";
                req.Accept = "application/json";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "Valroria/3.2";
                req.Timeout = 15000;
                byte[] b = Encoding.UTF8.GetBytes(form);
                using (var os = req.GetRequestStream()) os.Write(b, 0, b.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    result = new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd())
                             as Dictionary<string, object>;
                return result != null ? null : "The license server sent an unexpected reply.";
            } catch (WebException we) {
                // Non-2xx responses still carry the JSON body we need.
                var resp = we.Response as HttpWebResponse;
                if (resp != null) {
                    try {
                        using (var sr = new StreamReader(resp.GetResponseStream()))
                            result = new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd())
                                     as Dictionary<string, object>;
                        if (result != null) return Friendly(Str(result, "error"));
                    } catch { }
                }
                return "Couldn't reach the license server. Check your connection and try again.";
            } catch (Exception ex) {
                return "Couldn't check the license: " + ex.Message;
            }
        }

        static string Friendly(string error) {
            if (string.IsNullOrEmpty(error)) return "The license couldn't be activated.";
            if (error.IndexOf("activation limit", StringComparison.OrdinalIgnoreCase) >= 0)
                return "This key is already in use on all its devices. Deactivate it on another PC (Settings › Plan), then try again.";
            if (error.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                error.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0)
                return "That license key wasn't recognised. Check it against your receipt email.";
            return error;
        }

        // ----- tiny dictionary helpers -----
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) {
            object v; return (d != null && d.TryGetValue(k, out v)) ? v as Dictionary<string, object> : null;
        }
        static string Str(Dictionary<string, object> d, string k) {
            object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? v.ToString() : null;
        }
        static bool Bool(Dictionary<string, object> d, string k) {
            object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
        static long Long(Dictionary<string, object> d, string k) {
            object v; long n;
            return d != null && d.TryGetValue(k, out v) && v != null && long.TryParse(v.ToString(), out n) ? n : 0;
        }
    }

    // =================================================================
    // VideoQuota
    //
    // Free exports per month, counted in a DPAPI-protected file.
    // =================================================================
    static class VideoQuota {
        static string FilePath {
            get {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Valroria");
                return Path.Combine(dir, "usage.dat");
            }
        }
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Valroria usage v1");

        static string Month { get { return DateTime.Now.ToString("yyyy-MM"); } }

        public static int Used {
            get {
                try {
                    if (!File.Exists(FilePath)) return 0;
                    byte[] raw = System.Security.Cryptography.ProtectedData.Unprotect(
                        File.ReadAllBytes(FilePath), Entropy,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    var parts = Encoding.UTF8.GetString(raw).Split('|');
                    return parts.Length == 2 && parts[0] == Month ? int.Parse(parts[1]) : 0;
                } catch { return 0; }
            }
        }
        public static int Left { get { return Plan.IsPro ? int.MaxValue : Math.Max(0, Plan.FreeVideoExports - Used); } }

        // Call before an export: true if one is allowed; otherwise shows the
        // pricing page and returns false.
        public static bool CanExport() {
            if (Left > 0) return true;
            PaywallForm.Open("video-quota");
            return false;
        }
        // Record one export against this month's quota.
        public static void Count() {
            if (Plan.IsPro) return;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                byte[] raw = Encoding.UTF8.GetBytes(Month + "|" + (Used + 1));
                File.WriteAllBytes(FilePath, System.Security.Cryptography.ProtectedData.Protect(
                    raw, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            } catch { }
        }
        // e.g. "3 of 5 free video exports left this month"
        public static string Summary {
            get { int n = Left; return n + " of " + Plan.FreeVideoExports + " free video exports left this month"; }
        }
    }

    // =================================================================
    // ProBadge
    //
    // The PRO capsule and the lock glyph used across the interface.
    // =================================================================
    static class ProBadge {
        // A small accent-filled "PRO" capsule.  Returns its width.
        public static float Draw(Graphics g, float x, float y) {
            Font f = Theme.Semibold(7.5f);
            Size ts = TextRenderer.MeasureText(g, "PRO", f, Size.Empty, TextFormatFlags.NoPadding);
            float w = ts.Width + Dpi.S(10), h = ts.Height + Dpi.S(4);
            var r = new RectangleF(x, y - h / 2f, w, h);
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, r, h / 2f, Theme.Accent);
            g.SmoothingMode = prev;
            TextRenderer.DrawText(g, "PRO", f, Rectangle.Round(r), Theme.OnAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return w;
        }

        // The padlock used on locked controls and previews.
        public static void Lock(Graphics g, PointF centre, float d) {
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(Color.FromArgb(220, 20, 20, 24)))
                g.FillEllipse(b, centre.X - d / 2f, centre.Y - d / 2f, d, d);
            g.SmoothingMode = prev;
            Theme.DrawGlyph(g, "\uE72E", new RectangleF(centre.X - d / 2f, centre.Y - d / 2f, d, d),
                Color.White, d * 0.55f);
        }
    }
}
