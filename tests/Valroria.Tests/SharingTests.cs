using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Valroria.Tests
{
    public class SharingTests
    {
        static readonly Bitmap Shot = new Bitmap(64, 48);

        static TrayApp NewApp()
        {
            foreach (var n in Application.OpenForms.OfType<NoticeForm>().ToList()) n.Close();
            var s = AppSettings.Load();
            s.LastVersion = "3.2";
            s.Save();
            var app = new TrayApp();
            app.Settings.QuickFolders = ""; app.Settings.ShareTargets = "";
            return app;
        }

        static string TempDir() { string d = Path.Combine(Path.GetTempPath(), "vt-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.CreateDirectory(d); return d; }
        static string Get(object o, string field) { return (string)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }
        static NoticeForm Notice(string title) { return Application.OpenForms.OfType<NoticeForm>().LastOrDefault(n => Get(n, "title") == title); }

        static void Pump(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done());
        }

        static IEnumerable<Control> Controls(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (var d in Controls(k)) yield return d; }
        }

        // Answers the next modal dialog from a UI timer and tells which form it was.
        static Func<Form> Answer(string text, DialogResult r)
        {
            Form seen = null;
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (f == null) return;
                t.Dispose(); seen = f;
                if (text != null) foreach (var tb in Controls(f).OfType<TextBox>()) tb.Text = text;
                f.DialogResult = r;
            };
            t.Start();
            return () => seen;
        }

        static void ClickMenu(TrayApp app, string text)
        {
            var m = new ContextMenuStrip();
            Sharing.BuildMenu(m.Items, app, () => Shot, null);
            m.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text).PerformClick();
        }

        // The upload stand-in on a free port; returns its base URL.
        static Process Server(string dir, out string url, params string[] extra)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/upload-server/upload_server.py");
            var psi = new ProcessStartInfo("python3", "\"" + script + "\" --port 0 --token sekrit --dir \"" + dir + "\" " + string.Join(" ", extra))
            { UseShellExecute = false, RedirectStandardOutput = true };
            var p = Process.Start(psi);
            url = p.StandardOutput.ReadLine().Split(' ')[0];
            return p;
        }

        [Fact]
        public void SavesToQuickFolderFromShareMenu()
        {
            var app = NewApp();
            string dir = Path.Combine(TempDir(), "Drops");
            QuickFolders.Add(app.Settings, dir);
            ClickMenu(app, "Save to Drops");
            var file = Directory.GetFiles(dir).Single();
            Assert.Equal(".png", Path.GetExtension(file));
            using (var img = Image.FromFile(file)) Assert.Equal(Shot.Size, img.Size);
            Assert.Equal(Path.GetFileName(file), Get(Notice("Saved to Drops"), "message"));
        }

        [Fact]
        public void SettingsRemovesQuickFolderAndFreeLimitShowsPaywall()
        {
            var app = NewApp();
            string dir = TempDir();
            QuickFolders.Add(app.Settings, dir);
            app.OpenSettings("After capture");
            var form = Application.OpenForms.OfType<SettingsForm>().Single();
            Application.DoEvents();
            var more = Controls(form).OfType<SettingCard>().Single(c => c.Title == "More quick folders");
            var paywall = Answer(null, DialogResult.Cancel);
            Controls(more).OfType<FluentButton>().Single(b => b.Text == "Upgrade").PerformClick();
            Assert.IsType<PaywallForm>(paywall());

            var card = Controls(form).OfType<SettingCard>().Single(c => c.Title == Path.GetFileName(dir));
            Controls(card).OfType<FluentButton>().Single(b => b.Glyph == "\uE74D").PerformClick();
            Application.DoEvents();
            Assert.Equal("", app.Settings.QuickFolders);
            Assert.Contains(Controls(form).OfType<SettingCard>(), c => c.Title == "Add your first quick folder");
            form.Dispose();
        }

        [Fact]
        public void SavesToCloudFolder()
        {
            var app = NewApp();
            string root = TempDir();
            Environment.SetEnvironmentVariable("VALRORIA_CLOUD_TEST", "box=" + root);
            try
            {
                CloudFolders.Refresh();
                Sharing.SetEnabled(app.Settings, "cloud:box", true);
                ClickMenu(app, "Box");
                Assert.Single(Directory.GetFiles(Path.Combine(root, "Valroria")));
                Assert.NotNull(Notice("Saved to Box"));
            }
            finally { Environment.SetEnvironmentVariable("VALRORIA_CLOUD_TEST", null); CloudFolders.Refresh(); }
        }

        [Fact]
        public void SharesToAppByCopyingAndOpeningItsPage()
        {
            var app = NewApp();
            Clipboard.Clear();
            Sharing.Share(app, Sharing.OpenTargets.Single(t => t.Id == "slack"), Shot, null);
            Assert.True(Clipboard.ContainsImage());
            // Mono 6.8 never runs xdg-open for a URL (ShellExecuteEx gives up after finding it), so the
            // notice is "Couldn't open Slack" here and "Image copied" on Windows.
            Assert.Contains(Application.OpenForms.OfType<NoticeForm>(), n => (Get(n, "title") + Get(n, "message")).Contains("Slack"));
        }

        // Shares to an upload target against a fresh server; returns its folder and base URL.
        static (string dir, string url) Upload(int target, string title, Action<AppSettings, string> setup, params string[] extra)
        {
            var app = NewApp();
            string dir = TempDir(), url;
            using (var server = Server(dir, out url, extra))
            {
                try
                {
                    setup(app.Settings, url);
                    Sharing.Share(app, Sharing.UploadTargets[target], Shot, null);
                    Pump(() => Notice(title) != null);
                }
                finally { server.Kill(); }
            }
            return (dir, url);
        }

        [Fact]
        public void UploadsToGitHubAndCopiesMarkdown()
        {
            var (dir, url) = Upload(0, "Uploaded", (s, u) => { s.GitHubApi = u; s.GitHubRepo = "me/shots"; s.GitHubToken = Secrets.Protect("sekrit"); });
            string file = Directory.GetFiles(Path.Combine(dir, "github", "me", "shots", "main", "screenshots")).Single();
            string name = Path.GetFileNameWithoutExtension(file);
            Assert.Equal("![" + name + "](" + url + "/files/github/me/shots/main/screenshots/" + Uri.EscapeDataString(name) + ".png)", Clipboard.GetText());
            using (var img = Image.FromFile(file)) Assert.Equal(Shot.Size, img.Size);
        }

        [Fact]
        public void WrongGitHubTokenShowsRejection()
        {
            Upload(0, "Upload failed", (s, u) => { s.GitHubApi = u; s.GitHubRepo = "me/shots"; s.GitHubToken = Secrets.Protect("wrong"); });
            Assert.Equal("The token or password was rejected. (Bad credentials)", Get(Notice("Upload failed"), "message"));
        }

        [Fact]
        public void AttachesToJiraIssueAskedFor()
        {
            AppSettings settings = null;
            var (dir, url) = Upload(1, "Uploaded", (s, u) =>
            {
                settings = s; s.JiraSite = u; s.JiraEmail = "me@example.com"; s.JiraToken = Secrets.Protect("sekrit");
                Answer("proj-7", DialogResult.OK);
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
            string link = Clipboard.GetText();
            Assert.Equal(url + "/files/custom/" + Path.GetFileName(Directory.GetFiles(Path.Combine(dir, "custom")).Single()), link);
        }
    }
}
