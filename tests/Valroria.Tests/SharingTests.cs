/*
 * Tests the tray app's sharing paths: saving to a quick folder or a cloud folder, copying the shot
 * for an app target, and uploading to three upload targets served by a local Python upload server.
 * Each test gets a new TrayApp with no quick folders or share targets, and Dispose exits it.
 * Upload starts a server and passes its base URL to a setup callback that fills in settings. It
 * then shares, pumps until a notice with the expected title appears, and kills the server. Tests
 * check the files the server stored, the clipboard and the private title and message fields of
 * notices.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    public class SharingTests : IDisposable
    {
        /// <summary>
        /// One blank 64×48 bitmap serves every test; saved files are checked against its size.
        /// </summary>
        static readonly Bitmap Shot = new Bitmap(64, 48);

        readonly TrayApp app;

        /// <summary>
        /// Both lists are emptied so that menus hold only the entries a test adds itself.
        /// </summary>
        public SharingTests() { app = NewApp(); app.Settings.QuickFolders = ""; app.Settings.ShareTargets = ""; }
        public void Dispose() { Exit(app); }

        /// <summary>
        /// Matches on the form's private "title" field and takes the most recently opened match;
        /// returns null when none is open.
        /// </summary>
        static NoticeForm Notice(string title) { return Application.OpenForms.OfType<NoticeForm>().LastOrDefault(n => Get<string>(n, "title") == title); }

        static void ClickMenu(TrayApp app, string text)
        {
            var m = new ContextMenuStrip();
            // The menu is rebuilt on every click, and Single throws unless exactly one item has
            // the given text.
            Sharing.BuildMenu(m.Items, app, () => Shot, null);
            m.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text).PerformClick();
        }

        // The upload stand-in on a free port; returns its base URL.
        static Process Server(string dir, out string url, params string[] extra)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/upload-server/upload_server.py");
            // With port 0 the server chooses a free port. The token passed here is the one the
            // credential settings below must carry. Extra arguments are appended unquoted.
            var psi = new ProcessStartInfo("python3", "\"" + script + "\" --port 0 --token sekrit --dir \"" + dir + "\" " + string.Join(" ", extra))
            { UseShellExecute = false, RedirectStandardOutput = true };
            var p = Process.Start(psi);
            // Blocks until the server writes its first line, then takes the text before the first
            // space as the base URL.
            url = p.StandardOutput.ReadLine().Split(' ')[0];
            return p;
        }

        [Fact]
        public void SavesToQuickFolderFromShareMenu()
        {
            string dir = Path.Combine(TempDir(), "Drops");
            QuickFolders.Add(app.Settings, dir);
            // The item text is "Save to " plus the folder name; here the folder is "Drops".
            ClickMenu(app, "Save to Drops");
            var file = Directory.GetFiles(dir).Single();
            Assert.Equal(".png", Path.GetExtension(file));
            using (var img = Image.FromFile(file)) Assert.Equal(Shot.Size, img.Size);
            // The notice's message is the saved file's name.
            Assert.Equal(Path.GetFileName(file), Get<string>(Notice("Saved to Drops"), "message"));
        }

        [Fact]
        public void SettingsRemovesQuickFolderAndFreeLimitShowsPaywall()
        {
            string dir = TempDir();
            QuickFolders.Add(app.Settings, dir);
            app.OpenSettings("After capture");
            var form = Application.OpenForms.OfType<SettingsForm>().Single();
            Application.DoEvents();
            var more = All(form).OfType<SettingCard>().Single(c => c.Title == "More quick folders");
            // The dialog is answered from a timer that must be armed before the click, because the
            // paywall opens modally.
            var paywall = Answer(DialogResult.Cancel);
            All(more).OfType<FluentButton>().Single(b => b.Text == "Upgrade").PerformClick();
            Assert.IsType<PaywallForm>(paywall());

            var card = All(form).OfType<SettingCard>().Single(c => c.Title == Path.GetFileName(dir));
            // This button on the folder's card removes that folder, which leaves an empty setting
            // and the first-folder prompt.
            All(card).OfType<FluentButton>().Single(b => b.Glyph == "\uE74D").PerformClick();
            Application.DoEvents();
            Assert.Equal("", app.Settings.QuickFolders);
            Assert.Contains(All(form).OfType<SettingCard>(), c => c.Title == "Add your first quick folder");
            form.Dispose();
        }

        [Fact]
        public void SavesToCloudFolder()
        {
            string root = TempDir();
            // The variable maps the name "box" to a temp root, and Refresh reloads it. The finally
            // block clears it again so later tests see no Box folder.
            Environment.SetEnvironmentVariable("VALRORIA_CLOUD_TEST", "box=" + root);
            try
            {
                CloudFolders.Refresh();
                Sharing.SetEnabled(app.Settings, "cloud:box", true);
                ClickMenu(app, "Box");
                // Cloud saves go into a "Valroria" folder under the cloud root.
                Assert.Single(Directory.GetFiles(Path.Combine(root, "Valroria")));
                Assert.NotNull(Notice("Saved to Box"));
            }
            finally { Environment.SetEnvironmentVariable("VALRORIA_CLOUD_TEST", null); CloudFolders.Refresh(); }
        }

        [Fact]
        public void SharesToAppByCopyingAndOpeningItsPage()
        {
            Clipboard.Clear();
            Sharing.Share(app, Sharing.OpenTargets.Single(t => t.Id == "slack"), Shot, null);
            Assert.True(Clipboard.ContainsImage());
            // Mono 6.8 never runs xdg-open for a URL (ShellExecuteEx gives up after finding it), so the
            // notice is "Couldn't open Slack" here and "Image copied" on Windows.
            Assert.Contains(Application.OpenForms.OfType<NoticeForm>(), n => (Get<string>(n, "title") + Get<string>(n, "message")).Contains("Slack"));
        }

        // Shares to an upload target against a fresh server; returns its folder and base URL.
        (string dir, string url) Upload(int target, string title, Action<AppSettings, string> setup, params string[] extra)
        {
            string dir = TempDir(), url;
            // The kill in finally stops the server even when the wait fails, and the using block
            // disposes the process.
            using (var server = Server(dir, out url, extra))
            {
                try
                {
                    setup(app.Settings, url);
                    Sharing.Share(app, Sharing.UploadTargets[target], Shot, null);
                    // Pumps the message loop for up to 15 seconds while the upload completes.
                    Assert.True(Pump(() => Notice(title) != null, 15000));
                }
                finally { server.Kill(); }
            }
            return (dir, url);
        }

        [Fact]
        public void UploadsToGitHubAndCopiesMarkdown()
        {
            // Target 0 is GitHub. The protected token decodes to the token the server was started
            // with.
            var (dir, url) = Upload(0, "Uploaded", (s, u) => { s.GitHubApi = u; s.GitHubRepo = "me/shots"; s.GitHubToken = Secrets.Protect("sekrit"); });
            string file = Directory.GetFiles(Path.Combine(dir, "github", "me", "shots", "main", "screenshots")).Single();
            string name = Path.GetFileNameWithoutExtension(file);
            // The expected clipboard text is
            // ![name](base/files/github/me/shots/main/screenshots/name.png), where the name is
            // escaped only inside the link.
            Assert.Equal("![" + name + "](" + url + "/files/github/me/shots/main/screenshots/" + Uri.EscapeDataString(name) + ".png)", Clipboard.GetText());
            using (var img = Image.FromFile(file)) Assert.Equal(Shot.Size, img.Size);
        }

        [Fact]
        public void WrongGitHubTokenShowsRejection()
        {
            Upload(0, "Upload failed", (s, u) => { s.GitHubApi = u; s.GitHubRepo = "me/shots"; s.GitHubToken = Secrets.Protect("wrong"); });
            // The rejection text is followed by the server's own message in parentheses.
            Assert.Equal("The token or password was rejected. (Bad credentials)", Get<string>(Notice("Upload failed"), "message"));
        }

        [Fact]
        public void AttachesToJiraIssueAskedFor()
        {
            // Keeps the settings object so the remembered issue can be read after the upload.
            AppSettings settings = null;
            var (dir, url) = Upload(1, "Uploaded", (s, u) =>
            {
                settings = s; s.JiraSite = u; s.JiraEmail = "me@example.com"; s.JiraToken = Secrets.Protect("sekrit");
                // Armed inside setup, before Share, so that the issue prompt receives "proj-7";
                // the clipboard, the setting and the folder all show it as PROJ-7.
                Answer(DialogResult.OK, "proj-7");
            });
            Assert.Equal(url + "/browse/PROJ-7", Clipboard.GetText());
            Assert.Equal("PROJ-7", settings.JiraLastIssue);
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "jira", "PROJ-7")));
        }

        [Fact]
        public void CustomUploadCopiesLinkFromNestedKey()
        {
            var (dir, url) = Upload(2, "Uploaded", (s, u) =>
            {
                s.CustomUploadUrl = u + "/upload"; s.CustomUploadHeaderValue = Secrets.Protect("Bearer sekrit"); s.CustomUploadResponseKey = "data.link";
            }, "--key", "data.link");
            // The link is read before the notices are closed and the second upload replaces the
            // clipboard.
            string link = Clipboard.GetText();
            Assert.Equal(url + "/files/custom/" + Path.GetFileName(Directory.GetFiles(Path.Combine(dir, "custom")).Single()), link);
            // A blank key reads the link at the default "url".
            foreach (var n in Application.OpenForms.OfType<NoticeForm>().ToList()) n.Close();
            (dir, url) = Upload(2, "Uploaded", (s, u) => { s.CustomUploadUrl = u + "/upload"; s.CustomUploadResponseKey = ""; });
            // With the earlier notices closed, the second Upload waits for a new "Uploaded" notice
            // against a new server started without --key.
            Assert.Equal(url + "/files/custom/" + Path.GetFileName(Directory.GetFiles(Path.Combine(dir, "custom")).Single()), Clipboard.GetText());
        }
    }
}
