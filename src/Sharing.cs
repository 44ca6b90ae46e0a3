/*
 * Turns a captured bitmap into the share action picked from a tray or button menu. BuildMenu lists
 * only the targets that are both switched on in the comma-separated ShareTargets setting and
 * Ready, with separators between kinds, then adds the quick-save folders. Each click asks the
 * supplied delegate for a fresh image and hands it to Share. Share sends it to email through MAPI,
 * to a background upload or to a cloud folder; otherwise it copies the image and opens the
 * service's app or web page. Uploads and credential tests run on pool threads, and every result
 * goes back through app.Invoke before it touches the clipboard or the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Valroria {
	// ═════════════════════════════════════════════════════════ PUSH TARGETS ═════
	//
	// Most share targets have no upload we can use, so what we do is: copy the image,
	// open the right place, explain the one gesture that finishes the job. Upload targets
	// send the image in the background and put the result on the clipboard ready to paste.
	//
	//	figma      open Figma                      paste
	//	github     open a new issue                paste
	//	jira       open Jira                       paste
	//	confluence open Confluence                 paste
	//	slack      open Slack                      paste
	//	teams      open Teams                      paste
	//	discord    open Discord                    paste
	//	notion     open Notion                     paste
	//	trello     open Trello                     paste
	//	email      compose a mail, image attached
	//
	//	up:github   Contents API → repo/folder/img.png → ![..](url) | token — uploaded
	//	up:jira     attachments on an issue KEY   → /browse/KEY      | email + token — uploaded
	//	up:custom   multipart POST to a URL       → JSON, any shape | optional header — uploaded

	internal static class Sharing {
	    /// <summary>
	    /// Array order sets menu order through All. SendEmail takes OpenTargets.Last() for its
	    /// notice badge, so the email entry has to stay last. A null protocol means the target
	    /// always opens in the browser.
	    /// </summary>
	    public static readonly ShareTarget[] OpenTargets = new[] {
	        T("figma",      "Figma",            "F",  "#A259FF", "figma", "Opens Figma — paste into any file with Ctrl+V"),
	        T("github",     "GitHub",           "GH", "#24292F", null,    "Opens a new issue in your repository — paste into the description"),
	        T("jira",       "Jira",             "J",  "#0052CC", null,    "Opens Jira on your site — paste into an issue or comment"),
	        T("confluence", "Confluence",       "C",  "#1868DB", null,    "Opens Confluence on your site — paste into a page"),
	        T("slack",      "Slack",            "S",  "#4A154B", "slack", "Opens Slack — paste into any conversation"),
	        T("teams",      "Microsoft Teams",  "T",  "#5059C9", "msteams","Opens Teams — paste into a chat or channel"),
	        T("discord",    "Discord",          "D",  "#5865F2", "discord","Opens Discord — paste into any channel"),
	        T("notion",     "Notion",           "N",  "#191919", "notion",  "Opens Notion — paste into a page"),
	        T("trello",     "Trello",           "Tr", "#0079BF", null,    "Opens Trello — paste into a card"),
	        T("email",      "Email",            "@",  "#0F6CBD", null,    "Starts a new email with the screenshot attached")
	    };

	    /// <summary>
	    /// These have no Protocol. Upload=true sends them down the Upload path in Share, puts them
	    /// in menu group 2 and adds the bar mark in Icon.
	    /// </summary>
	    public static readonly ShareTarget[] UploadTargets = new[] {
	        new ShareTarget { Id="up:github", Name="Upload to GitHub", Badge="GH", Brand=Theme.FromHex("#24292F"), Upload=true,
	                          Description="Commits the image to a repository and copies a Markdown link" },
	        new ShareTarget { Id="up:jira",   Name="Attach to Jira issue", Badge="J", Brand=Theme.FromHex("#0052CC"), Upload=true,
	                          Description="Attaches the image to the issue you choose" },
	        new ShareTarget { Id="up:custom", Name="Custom upload", Badge="↑", Brand=Theme.FromHex("#5B5FC7"), Upload=true,
	                          Description="Posts the image to your own server and copies the link" }
	    };

	    private static ShareTarget T(string id, string name, string badge, string hex, string protocol, string desc) {
	        return new ShareTarget { Id = id, Name = name, Badge = badge, Brand = Theme.FromHex(hex), Protocol = protocol, Description = desc };
	    }

	    /// <summary>
	    /// Open targets, then cloud folders, then uploads. This order drives the menu and also the
	    /// order in which SetEnabled writes ids back.
	    /// </summary>
	    public static IEnumerable<ShareTarget> All { get { return OpenTargets.Concat(CloudFolders.Targets).Concat(UploadTargets); } }
	    /// <summary>
	    /// Cloud folder targets are recognised only by the "cloud:" id prefix.
	    /// </summary>
	    private static bool IsCloud(ShareTarget t) { return t.Id.StartsWith("cloud:"); }

	    // ───────────────────────────────────────────────────────── settings ─────
	    public static HashSet<string> Enabled(AppSettings s) {
	        // A null setting gives an empty set. Empty entries are dropped and the rest trimmed,
	        // so "figma, slack,," yields {figma, slack}.
	        var have = (s.ShareTargets ?? "").Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
	        return new HashSet<string>(have.Select(x => x.Trim()));
	    }

	    public static void SetEnabled(AppSettings s, string id, bool on) {
	        var set = Enabled(s);
	        if (on) set.Add(id); else set.Remove(id);
	        // The setting is rebuilt from All, so unknown ids are dropped and order is canonical.
	        // Enabling "slack" on "email,figma" writes "figma,slack,email".
	        s.ShareTargets = string.Join(",", All.Select(t => t.Id).Where(set.Contains));
	    }

	    // A push target is usable when it has what it needs; otherwise it is hidden from
	    // the menu rather than failing on use.
	    public static bool Ready(AppSettings s, ShareTarget t) {
	        switch (t.Id) {
	            // The repo must contain a slash (owner/repo), and the decrypted token must be
	            // non-empty.
	            case "up:github": return s.GitHubRepo.Contains("/") && Secrets.Unprotect(s.GitHubToken).Length > 0;
	            case "up:jira":   return s.JiraSite.Length > 0 && s.JiraEmail.Length > 0 && Secrets.Unprotect(s.JiraToken).Length > 0;
	            // A plain prefix test, so both http and https URLs pass.
	            case "up:custom": return s.CustomUploadUrl.StartsWith("http");
	        }
	        // Open targets are always ready. A cloud target needs CloudFolders to resolve a root
	        // folder.
	        return !IsCloud(t) || CloudFolders.Root(t.Id) != null;
	    }

	    // ──────────────────────────────────────────────────────────── icons ─────
	    // A drawn logo where one exists, otherwise a brand-colored badge with the service
	    // mark, outlined when the colour is near black so it doesn't vanish.
	    public static Bitmap Icon(ShareTarget t, int size) {
	        // The caller owns the returned bitmap.
	        var bmp = new Bitmap(size, size);
	        using (var g = Graphics.FromImage(bmp)) {
	            // A drawn logo replaces the whole badge, so the method returns before any fill or
	            // text.
	            if (CloudLogos.Has(t.Id)) { CloudLogos.Draw(g, t.Id, size); return bmp; }
	            g.SmoothingMode = SmoothingMode.AntiAlias;
	            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
	            Theme.FillRound(g, new RectangleF(0.5f, 0.5f, size - 1, size - 1), size * 0.24f, t.Brand);
	            // Brands that Theme.Luma rates below 0.2 get a translucent white outline inset
	            // half a pixel further.
	            if (Theme.Luma(t.Brand) < 0.2)
	                Theme.DrawRound(g, new RectangleF(0.5f, 0.5f, size - 1.5f, size - 1.5f), size * 0.24f, Color.FromArgb(90, 255, 255, 255), 1);
	            // Two-letter badges such as "GH" or "Tr" use 42% of the size and single marks use
	            // 58%. At 16 px that is about 6.7 px against 9.3 px.
	            float fs = size * (t.Badge.Length > 1 ? 0.42f : 0.58f);
	            using (var f = new Font("Segoe UI", fs, FontStyle.Bold, GraphicsUnit.Pixel))
	            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
	                g.DrawString(t.Badge, f, Brushes.White, new RectangleF(0, size * 0.03f, size, size), sf);
	            // Upload targets get a short white bar near the top right, which tells them apart
	            // from open targets with the same badge. The pen is size/12 but never thinner than
	            // 1.2, so 16 px gives about 1.33.
	            if (t.Upload) using (var p = new Pen(Color.White, Math.Max(1.2f, size / 12f))) {
	                g.DrawLine(p, size * 0.72f, size * 0.12f, size * 0.88f, size * 0.12f);
	            }
	        }
	        return bmp;
	    }

	    // ──────────────────────────────────────────────────── menu / sharing ───
	    public static void BuildMenu(ToolStripItemCollection items, TrayApp app, Func<Bitmap> image, IWin32Window owner) {
	        var s = app.Settings;
	        var on = Enabled(s);
	        bool any = false;
	        // Kind of the last added item: 0 open, 1 cloud, 2 upload, 3 quick folders; -1 before
	        // anything is added.
	        int group = -1;
	        foreach (var t in All) {
	            if (!on.Contains(t.Id) || !Ready(s, t)) continue;
	            int kind = t.Upload ? 2 : IsCloud(t) ? 1 : 0;
	            // Copied so each click delegate keeps its own target.
	            var target = t;
	            // The menu owns the icon and disposes it with the item.
	            var icon = Icon(t, Dpi.S(16));
	            var mi = new ToolStripMenuItem(t.Name, icon) { Padding = new Padding(Dpi.S(4), Dpi.S(5), Dpi.S(4), Dpi.S(5)) };
	            mi.Disposed += delegate { icon.Dispose(); };
	            mi.Click += delegate {
	                // The image is fetched at click time, not at build time. A null image makes
	                // the click do nothing.
	                var img = image(); if (img != null) Share(app, target, img, owner);
	            };
	            // Separators go only between kinds and never before the first item. Figma, Slack,
	            // up:github gives Figma, Slack, separator, up:github.
	            if (any && kind != group) items.Add(new ToolStripSeparator());
	            group = kind; items.Add(mi); any = true;
	        }
	        foreach (string folder in QuickFolders.List(s)) {
	            string key = folder;
	            // After the first folder, group is 3, so the folders are separated from earlier
	            // items just once.
	            if (any && group != 3) items.Add(new ToolStripSeparator());
	            group = 3;
	            var icon = QuickFolders.Icon(key, Dpi.S(16));
	            var mi = new ToolStripMenuItem("Save to " + QuickFolders.Name(key), icon) {
	                Padding = new Padding(Dpi.S(4), Dpi.S(5), Dpi.S(4), Dpi.S(5))
	            };
	            mi.Disposed += delegate { icon.Dispose(); };
	            // Save errors are shown as a notice for that folder instead of escaping the menu
	            // click handler.
	            mi.Click += delegate { var img = image(); if (img != null) { try { QuickFolders.Saved(key, QuickFolders.SaveImage(app, key, img)); } catch (Exception ex) { NoticeForm.Notify(QuickFolders.Target(key), "Couldn't save to " + QuickFolders.Name(key), ex.Message); } } };
	            items.Add(mi); any = true;
	        }
	        // The closing separator appears only when items exist above it, and the label then
	        // says Manage rather than Set up.
	        if (any) items.Add(new ToolStripSeparator());
	        Menus.Item(items, any ? "Manage integrations…" : "Set up integrations…", "\uE713", delegate { app.OpenSettings("Integrations"); });
	    }

	    // Standalone menu for a Share button.
	    public static void ShowMenu(Control anchor, Point at, TrayApp app, Func<Bitmap> image) {
	        var m = Menus.Create(true);
	        BuildMenu(m.Items, app, image, anchor.FindForm());
	        // Glyphs are refreshed after BuildMenu has added every item.
	        Menus.RefreshGlyphs(m.Items);
	        // Disposal is posted with BeginInvoke so the menu is not disposed inside its own
	        // Closed event.
	        m.Closed += delegate { anchor.BeginInvoke((Action)m.Dispose); };
	        m.Show(anchor, at);
	    }

	    // ───────────────────────────────────────────── per-service behaviour ───
	    // Desktop apps that register a URL scheme are reached directly; everything else opens
	    // in the browser — Jira/Confluence/GitHub at the user's own site, with
	    // home.atlassian.com as the fallback when no site is set.
	    private static bool ProtocolRegistered(string scheme) {
	        // A scheme counts as registered only when its HKEY_CLASSES_ROOT key exists and has a
	        // "URL Protocol" value. Any registry error counts as not registered.
	        try {
	            using (var k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(scheme))
	                return k != null && k.GetValue("URL Protocol") != null;
	        } catch { return false; }
	    }

	    private static string Site(string site) {
	        site = (site ?? "").Trim().TrimEnd('/');
	        if (site.Length > 0 && !site.StartsWith("http")) site = "https://" + site;
	        return site;
	    }

	    // The page opened in the browser for a target.
	    public static string WebUrl(AppSettings s, string id) {
	        // The Jira site setting serves both Jira and Confluence.
	        string site = Site(s.JiraSite);
	        switch (id) {
	            case "figma":      return "https://www.figma.com/files/recents-and-sharing";
	            // With an owner/repo value this opens a new issue in that repo; otherwise it opens
	            // the general issues page.
	            case "github":     return s.GitHubRepo.Contains("/") ? "https://github.com/" + s.GitHubRepo.Trim() + "/issues/new" : "https://github.com/issues";
	            case "jira":       return site.Length > 0 ? site + "/jira/your-work" : "https://home.atlassian.com";
	            case "confluence": return site.Length > 0 ? site + "/wiki/home" : "https://home.atlassian.com";
	            case "slack":      return "https://app.slack.com/client";
	            case "teams":      return "https://teams.microsoft.com";
	            case "discord":    return "https://discord.com/app";
	            case "notion":     return "https://www.notion.so";
	            case "trello":     return "https://trello.com";
	        }
	        // Null for every other id (email, uploads, cloud). Share only gets here for open
	        // targets other than email.
	        return null;
	    }

	    public static void Share(TrayApp app, ShareTarget t, Bitmap img, IWin32Window owner) {
	        var s = app.Settings;
	        try {
	            Fun.Record("share", 1);
	            // Order matters: email, then uploads, then cloud folders, then the copy-and-open
	            // default.
	            if (t.Id == "email") { SendEmail(app, img); return; }
	            if (t.Upload) { Upload(app, t, img, owner); return; }
	            if (IsCloud(t)) { CloudFolders.Share(app, t, img); return; }
	            ImageUtil.CopyToClipboard(img);
	            if (t.Protocol != null && ProtocolRegistered(t.Protocol))
	                Process.Start(t.Protocol == "msteams" ? "msteams:" : t.Protocol + "://");
	            else
	                Process.Start(WebUrl(s, t.Id));
	            // The notice is shown once the app or page has launched, because the paste is left
	            // to the user.
	            NoticeForm.Notify(t, "Image copied", "Paste it into " + t.Name + " with Ctrl+V.");
	        } catch (Exception ex) {
	            // Any failure, including clipboard or Process.Start, becomes a notice and is not
	            // rethrown to the menu.
	            NoticeForm.Notify(t, "Couldn't open " + t.Name, ex.Message);
	        }
	    }

	    // ───────────────────────────────────────────────────────── mail ──────
	    [StructLayout(LayoutKind.Sequential)] private class MapiMessage {
	        public int reserved; public string subject, noteText, messageType, dateReceived, conversationID;
	        public int flags; public IntPtr originator; public int recipCount; public IntPtr recips;
	        public int fileCount; public IntPtr files;
	    }
	    /// <summary>
	    /// Marshalled into unmanaged memory by hand in SendEmail, so its layout must also match the
	    /// native file descriptor.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential)] private class MapiFileDesc {
	        public int reserved, flags, position = -1; public string path, name; public IntPtr type;
	    }
	    /// <summary>
	    /// ANSI marshalling, so the subject and file paths are passed as ANSI strings.
	    /// </summary>
	    [DllImport("mapi32.dll", SetLastError = false, CharSet = CharSet.Ansi)]
	    private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

	    // MAPI hands the message, PNG attached, to the user's default mail client on an STA
	    // thread. When that fails, we fall back to mailto and put the PNG on the clipboard.
	    private static void SendEmail(TrayApp app, Bitmap img) {
	        // The temp file reuses the base name of the next save path and always gets a .png
	        // extension.
	        string file = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(app.NextSavePath()) + ".png");
	        // The file is fully written before the thread starts, so the mail client attaches a
	        // complete image.
	        File.WriteAllBytes(file, ImageUtil.ExportPng(img));
	        // A dedicated thread is used because the MAPI call blocks while the compose dialog is
	        // open and is run in an STA apartment.
	        var t = new Thread(delegate() {
	            int r = -1;
	            IntPtr pFile = IntPtr.Zero;
	            try {
	                var desc = new MapiFileDesc { path = file, name = Path.GetFileName(file) };
	                // MapiMessage.files is a raw pointer, so the descriptor is copied into
	                // unmanaged memory. The finally frees it and its strings whatever the outcome.
	                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiFileDesc)));
	                Marshal.StructureToPtr(desc, pFile, false);
	                var msg = new MapiMessage { subject = "Screenshot", noteText = "", fileCount = 1, files = pFile };
	                r = MAPISendMail(IntPtr.Zero, IntPtr.Zero, msg, 0x09, 0); // MAPI_DIALOG | MAPI_LOGON_UI
	            } catch { /* MAPI missing or refused — fall through to the clipboard path. */ }
	            finally { if (pFile != IntPtr.Zero) { Marshal.DestroyStructure(pFile, typeof(MapiFileDesc)); Marshal.FreeHGlobal(pFile); } }
	            // r stays -1 if the call threw. Results 0 and 1 end quietly; any other code copies
	            // the image, opens a blank mailto and explains the paste, all on the UI thread.
	            if (r != 0 && r != 1) app.Invoke((Action)delegate {
	                ImageUtil.CopyToClipboard(img);
	                SettingsForm.OpenUrl("mailto:?subject=Screenshot");   // no mail client at all is ignored
	                // The last open target is the email entry, so the notice carries the email
	                // badge.
	                NoticeForm.Notify(OpenTargets.Last(), "Image copied",
	                    "Your mail app doesn't accept attachments from other apps — paste the screenshot into the message.");
	            });
	        });
	        // A background thread does not keep the process alive on exit.
	        t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start();
	    }

	    // ─────────────────────────────────────────────────────── uploads ────
	    private static void Upload(TrayApp app, ShareTarget t, Bitmap img, IWin32Window owner) {
	        var s = app.Settings;
	        string jiraKey = null;
	        if (t.Id == "up:jira") {
	            // The issue key is asked for on the UI thread before any work, defaulting to the
	            // last key used. Cancel or a blank entry ends the share with nothing uploaded.
	            jiraKey = TextPrompt.Ask(owner, "Attach to Jira issue — issue key (e.g. PROJ-123)", s.JiraLastIssue);
	            if (string.IsNullOrWhiteSpace(jiraKey)) return;
	            // " proj-123 " becomes "PROJ-123" and is remembered for next time.
	            jiraKey = jiraKey.Trim().ToUpperInvariant();
	            s.JiraLastIssue = jiraKey;
	        }
	        // PNG bytes and file name are made on the UI thread, so the worker never touches the
	        // bitmap.
	        byte[] png = ImageUtil.ExportPng(img);
	        string name = Path.GetFileNameWithoutExtension(app.NextSavePath()) + ".png";
	        // Size is shown in whole KB by integer division: 1,536,000 bytes shows 1500 KB, and
	        // anything under 1024 bytes shows 0 KB.
	        var toast = NoticeForm.Notify(t, "Uploading…", t.Name + " — " + (png.Length / 1024) + " KB");
	        ThreadPool.QueueUserWorkItem(delegate {
	            string title, msg, link = null, copy = null;
	            try {
	                // Any upload id other than GitHub or Jira goes to the custom uploader.
	                if (t.Id == "up:github")      UploadGitHub(s, png, name, out link, out copy);
	                else if (t.Id == "up:jira")   UploadJira(s, jiraKey, png, name, out link, out copy);
	                else                          UploadCustom(s, png, name, out link, out copy);
	                title = "Uploaded";
	                msg = t.Id == "up:github" ? "Markdown image link copied."
	                    : t.Id == "up:jira" ? "Attached to " + jiraKey + ". Issue link copied." : "Link copied.";
	            } catch (Exception ex) { title = "Upload failed"; msg = Friendly(ex); }
	            // Back on the UI thread the progress toast is closed before the result notice
	            // replaces it.
	            app.Invoke((Action)delegate {
	                toast.Close();
	                // A busy clipboard is ignored, and the result notice is still shown.
	                if (copy != null) try { Clipboard.SetText(copy); } catch { }
	                NoticeForm.Notify(t, title, msg, link != null ? "Open" : null, link != null ? (Action)delegate { SettingsForm.OpenUrl(link); } : null);
	            });
	        });
	    }

	    /// <summary>
	    /// Only WebExceptions that carry an HTTP response are rewritten. The body is read and
	    /// parsed for a "message" string or an "errorMessages" array as detail, and the status
	    /// picks the main text. A 404 with {"message":"Not Found"} gives the "Not found — …" line
	    /// plus "(Not Found)". Anything else, such as a timeout, returns ex.Message.
	    /// </summary>
	    private static string Friendly(Exception ex) {
	        var web = ex as WebException;
	        if (web != null && web.Response is HttpWebResponse) {
	            var resp = (HttpWebResponse)web.Response;
	            string body = "";
	            // A body that cannot be read leaves detail empty; a body that is not JSON does the
	            // same a few lines down.
	            try { using (var sr = new StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd(); } catch { }
	            string detail = "";
	            try {
	                var o = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
	                if (o != null && o.ContainsKey("message")) detail = Convert.ToString(o["message"]);
	                else if (o != null && o.ContainsKey("errorMessages")) detail = string.Join(" ", ((object[])o["errorMessages"]).Select(Convert.ToString));
	            } catch { }
	            string what;
	            switch ((int)resp.StatusCode) {
	                case 401: what = "The token or password was rejected."; break;
	                case 403: what = "The token doesn't have permission for this."; break;
	                case 404: what = "Not found — check the repository, issue key or URL, and that the token can access it."; break;
	                default:  what = "Server said " + (int)resp.StatusCode + "."; break;
	            }
	            return what + (detail.Length > 0 ? " (" + detail + ")" : "");
	        }
	        return ex.Message;
	    }

	    /// <summary>
	    /// Every request carries the same user agent and a 60,000 ms (60 s) timeout.
	    /// </summary>
	    private static HttpWebRequest Request(string url, string method) {
	        var req = (HttpWebRequest)WebRequest.Create(url);
	        req.Method = method;
	        req.UserAgent = "Valroria/3.2 (+https://valroria.com)";
	        req.Timeout = 60000;
	        return req;
	    }

	    /// <summary>
	    /// A null body sends no content, as used for the GET checks. A non-success status throws a
	    /// WebException from GetResponse, which Friendly later decodes.
	    /// </summary>
	    private static string Send(HttpWebRequest req, byte[] body, string contentType) {
	        if (body != null) {
	            req.ContentType = contentType; req.ContentLength = body.Length;
	            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
	        }
	        using (var resp = (HttpWebResponse)req.GetResponse())
	        using (var sr = new StreamReader(resp.GetResponseStream())) return sr.ReadToEnd();
	    }

	    private static byte[] Multipart(string field, string fileName, byte[] data, out string contentType) {
	        // A random GUID boundary keeps the separator from turning up inside the PNG bytes.
	        string boundary = "----Valroria" + Guid.NewGuid().ToString("N");
	        // The out content type carries the boundary and must be sent with this body.
	        contentType = "multipart/form-data; boundary=" + boundary;
	        var ms = new MemoryStream();
	        // One file part: header with field and file name, CRLF blank line, raw PNG, then the
	        // closing boundary with its trailing "--".
	        byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field + "\"; filename=\"" + fileName + "\"\r\nContent-Type: image/png\r\n\r\n");
	        ms.Write(head, 0, head.Length);
	        ms.Write(data, 0, data.Length);
	        byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
	        ms.Write(tail, 0, tail.Length);
	        return ms.ToArray();
	    }

	    // ── GitHub: repos/{r}/contents/{folder}/{name} — PUT the file, reply with its download URL.
	    private static string Api(AppSettings s) { return (string.IsNullOrWhiteSpace(s.GitHubApi) ? "https://api.github.com" : s.GitHubApi.Trim()).TrimEnd('/'); }
	    /// <summary>
	    /// The token is decrypted on each request, and a fixed API version header is sent with it.
	    /// </summary>
	    private static void GitHubHeaders(HttpWebRequest req, AppSettings s) {
	        req.Headers["Authorization"] = "Bearer " + Secrets.Unprotect(s.GitHubToken);
	        req.Accept = "application/vnd.github+json";
	        req.Headers["X-GitHub-Api-Version"] = "2022-11-28";
	    }

	    private static void UploadGitHub(AppSettings s, byte[] png, string name, out string link, out string copy) {
	        // Slashes are trimmed from the folder, and every path segment is escaped apart while
	        // the separators stay. Folder "/docs/img/" with "Shot 1.png" gives
	        // "docs/img/Shot%201.png".
	        string folder = (s.GitHubFolder ?? "").Trim().Trim('/');
	        string path = (folder.Length > 0 ? folder + "/" : "") + name;
	        string enc = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
	        var req = Request(Api(s) + "/repos/" + s.GitHubRepo.Trim() + "/contents/" + enc, "PUT");
	        GitHubHeaders(req, s);
	        // The file content is sent as base64 along with a commit message.
	        var body = new Dictionary<string, object>{{ "message", "Add screenshot " + name }, { "content", Convert.ToBase64String(png) }};
	        // Without a branch, the repository's default branch receives the commit.
	        if (!string.IsNullOrWhiteSpace(s.GitHubBranch)) body["branch"] = s.GitHubBranch.Trim();
	        // MaxJsonLength is raised because the serializer's default limit would reject the
	        // base64 of a large image.
	        string json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body);
	        string reply = Send(req, Encoding.UTF8.GetBytes(json), "application/json");
	        // Missing keys in the reply throw here, which the caller reports as "Upload failed".
	        var data = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(reply);
	        var content = (Dictionary<string, object>)data["content"];
	        string raw = Convert.ToString(content["download_url"]);
	        link = Convert.ToString(content["html_url"]);
	        // The copied Markdown uses the name without extension as alt text and the raw download
	        // URL. The Open button uses the html_url page.
	        copy = "![" + Path.GetFileNameWithoutExtension(name) + "](" + raw + ")";
	    }

	    // ── Jira: POST /rest/api/3/issue/{key}/attachments — the file goes as multipart.
	    private static void JiraAuth(HttpWebRequest req, AppSettings s) {
	        // Basic auth: base64 of "email:token", with the token decrypted on each call.
	        string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(s.JiraEmail.Trim() + ":" + Secrets.Unprotect(s.JiraToken)));
	        req.Headers["Authorization"] = "Basic " + token;
	        req.Accept = "application/json";
	    }

	    private static void UploadJira(AppSettings s, string key, byte[] png, string name, out string link, out string copy) {
	        string site = Site(s.JiraSite);
	        // The key is escaped into the path, and the site is normalised by Site.
	        var req = Request(site + "/rest/api/3/issue/" + Uri.EscapeDataString(key) + "/attachments", "POST");
	        JiraAuth(req, s);
	        // Jira's CSRF filter rejects a multipart post without this header.
	        req.Headers["X-Atlassian-Token"] = "no-check";
	        string ct;
	        byte[] body = Multipart("file", name, png, out ct);
	        // The reply body is not used; success means GetResponse did not throw.
	        Send(req, body, ct);
	        // Both the Open button and the clipboard get the issue's browse page.
	        link = site + "/browse/" + key;
	        copy = link;
	    }

	    // ── Custom: POST the PNG; the link is a URL in the reply, possibly nested in JSON.
	    private static void UploadCustom(AppSettings s, byte[] png, string name, out string link, out string copy) {
	        var req = Request(s.CustomUploadUrl.Trim(), "POST");
	        // An optional single header, with its name trimmed and its value decrypted.
	        if (!string.IsNullOrWhiteSpace(s.CustomUploadHeader)) req.Headers[s.CustomUploadHeader.Trim()] = Secrets.Unprotect(s.CustomUploadHeaderValue);
	        string ct;
	        // The multipart field name defaults to "file".
	        byte[] body = Multipart(string.IsNullOrWhiteSpace(s.CustomUploadField) ? "file" : s.CustomUploadField.Trim(), name, png, out ct);
	        string reply = Send(req, body, ct).Trim();
	        string found = null;
	        try {
	            object o = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(reply);
	            // A blank key reads the default "url", as a blank field name sends "file".
	            foreach (string key in (string.IsNullOrWhiteSpace(s.CustomUploadResponseKey) ? "url" : s.CustomUploadResponseKey.Trim()).Split('.')) {
	                var d = o as Dictionary<string, object>;
	                o = d != null && d.ContainsKey(key) ? d[key] : null;
	            }
	            // Whatever value sits at the path, not only a string, is converted to text.
	            if (o != null) found = Convert.ToString(o);
	        } catch { }
	        // Plain-text fallback: the first line of a reply that starts with http.
	        if (found == null && reply.StartsWith("http")) found = reply.Split('\n')[0].Trim();
	        // With no link found the upload counts as failed, even though the server replied.
	        if (found == null) throw new InvalidOperationException("The server answered, but no link was found in the response.");
	        link = found; copy = found;
	    }

	    // ── Settings: check the credentials without uploading anything.
	    public static void Test(TrayApp app, string id, Action<string> done) {
	        var s = app.Settings;
	        ThreadPool.QueueUserWorkItem(delegate {
	            string msg;
	            try {
	                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
	                if (id == "up:github") {
	                    // Reading the repository checks both token and repo access, and reports
	                    // whether it is private.
	                    var req = Request(Api(s) + "/repos/" + s.GitHubRepo.Trim(), "GET");
	                    GitHubHeaders(req, s);
	                    var data = (Dictionary<string, object>)ser.DeserializeObject(Send(req, null, null));
	                    msg = "Connected to " + data["full_name"] + (Convert.ToBoolean(data["private"]) ? " (private — links need a GitHub login)" : " (public)");
	                } else if (id == "up:jira") {
	                    // The current-user endpoint checks the email and token pair and returns
	                    // the display name.
	                    var req = Request(Site(s.JiraSite) + "/rest/api/3/myself", "GET");
	                    JiraAuth(req, s);
	                    var data = (Dictionary<string, object>)ser.DeserializeObject(Send(req, null, null));
	                    msg = "Connected as " + data["displayName"];
	                } else msg = "Nothing to test.";
	            } catch (Exception ex) { msg = Friendly(ex); }
	            // done is called exactly once, on the UI thread, with either the success text or
	            // Friendly's error.
	            app.Invoke((Action)delegate { done(msg); });
	        });
	    }
	}
}
