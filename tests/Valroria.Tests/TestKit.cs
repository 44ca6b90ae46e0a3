/*
 * What the test classes share: pumping the message loop, a tray app over known settings and its
 * exit (which also undoes what the app left in static state), private member access, the control
 * tree, answering modal dialogs from a timer, temp folders, PATH stand-ins, GIFs and ffprobe.
 */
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
    internal static class TestKit
    {
        public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly string path = Environment.GetEnvironmentVariable("PATH");
        static readonly List<System.Windows.Forms.Timer> timers = new List<System.Windows.Forms.Timer>();

        public static bool Pump(Func<bool> done, int ms = 8000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        /// <summary>A TrayApp over saved settings that skip the welcome, the tour and the update check.</summary>
        public static TrayApp NewApp(Action<AppSettings> set = null)
        {
            Clean();
            File.Delete(Path.Combine(AppSettings.Dir, "usage.dat"));   // a fresh monthly video quota
            var s = new AppSettings { LastVersion = "3.2", AutoUpdate = false, TourDone = true, UiVersion = 4 };
            if (set != null) set(s);
            s.Save();
            return new TrayApp();
        }

        /// <summary>Ends what a test left behind: answer timers, open forms, an offered update.</summary>
        public static void Clean()
        {
            foreach (var t in timers) t.Dispose();
            timers.Clear();
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) { f.Close(); f.Dispose(); }
            Updater.Available = null;
            Application.DoEvents();
        }

        /// <summary>
        /// Exits the app as its menu does, takes its handlers off the static events and puts back
        /// PATH, which a test's stand-in may have changed.
        /// </summary>
        public static void Exit(TrayApp app)
        {
            if (app == null) return;
            Clean();
            Environment.SetEnvironmentVariable("PATH", path);
            Call(app, "ExitApp");
            Application.DoEvents();
            foreach (var t in new[] { typeof(HotkeyBox), typeof(Plan), typeof(Fun), typeof(Theme) })
                foreach (var f in t.GetFields(Any).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    var d = (Delegate)f.GetValue(null);
                    if (d != null) f.SetValue(null, d.GetInvocationList().Where(h => h.Target != app).Aggregate((Delegate)null, Delegate.Combine));
                }
            if (Fun.App == app) Fun.App = null;
            if (Presentation.Settings == app.Settings) Presentation.Settings = null;
        }

        public static object Get(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }
        public static T Get<T>(object o, string name) { return (T)Get(o, name); }

        /// <summary>Calls a method by name, picking the overload by its number of arguments.</summary>
        public static object Call(object o, string name, params object[] args)
        {
            for (Type t = o.GetType(); ; t = t.BaseType)
            {
                var m = t.GetMethods(Any | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
                if (m != null) return m.Invoke(o, args);
            }
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (var d in All(k)) yield return d; }
        }

        public static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(); }

        /// <summary>
        /// Runs user, from a UI timer, on the next visible modal T once its loop runs, then closes it
        /// if user left it open; tells which form it was. A failure in user ends the dialog with
        /// Abort and is thrown by the answer.
        /// </summary>
        public static Func<T> Answer<T>(Action<T> user) where T : Form
        {
            T seen = null;
            Exception error = null;
            var t = new System.Windows.Forms.Timer { Interval = 30 };
            timers.Add(t);
            t.Tick += delegate
            {
                var f = Application.OpenForms.OfType<T>().LastOrDefault(x => x.Modal && x.Visible && x.DialogResult == DialogResult.None);
                if (f == null) return;
                t.Dispose(); timers.Remove(t); seen = f;
                try { user(f); }
                catch (Exception e) { error = e; f.DialogResult = DialogResult.Abort; }
                finally { if (!f.IsDisposed && f.DialogResult == DialogResult.None) f.Close(); }
            };
            t.Start();
            return () => { if (error != null) throw error; return seen; };
        }

        /// <summary>Answers the next modal dialog with r, typing text into its boxes first unless null.</summary>
        public static Func<Form> Answer(DialogResult r, string text = null)
        {
            return Answer<Form>(f => { if (text != null) foreach (var tb in All(f).OfType<TextBox>()) tb.Text = text; f.DialogResult = r; });
        }

        public static MouseEventArgs M(int x, int y, MouseButtons b = MouseButtons.Left) { return new MouseEventArgs(b, 1, x, y, 0); }

        /// <summary>The tray menu item at path, opened the way a user opens it, so submenus fill.</summary>
        public static ToolStripItem Menu(TrayApp app, params string[] path)
        {
            var menu = ((NotifyIcon)Get(app, "tray")).ContextMenuStrip;
            Call(menu, "OnOpening", new System.ComponentModel.CancelEventArgs());
            ToolStripItemCollection items = menu.Items;
            ToolStripItem it = null;
            for (int k = 0; k < path.Length; k++)
            {
                it = items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(path[k]));
                if (k == path.Length - 1) break;
                Call(it, "OnDropDownShow", EventArgs.Empty);   // raises DropDownOpening, which fills some submenus
                items = ((ToolStripMenuItem)it).DropDownItems;
            }
            return it;
        }

        /// <summary>Pumps until a capture lands in history and returns its entry.</summary>
        public static HistoryEntry Captured(TrayApp app, int before, int ms = 8000)
        {
            Assert.True(Pump(() => app.History.Items.Count > before, ms), "no capture");
            return app.History.Items[0];
        }

        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vt-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Puts a recording stand-in for a command first on PATH (Exit restores it); returns the file
        /// it writes its arguments to, which appears whole.
        /// </summary>
        public static string Record(string command)
        {
            string dir = TempDir(), log = Path.Combine(dir, "log");
            File.WriteAllText(Path.Combine(dir, command), "#!/bin/sh\necho \"$@\" > '" + log + ".new' && mv '" + log + ".new' '" + log + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, command)).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
            return log;
        }

        /// <summary>A GIF of one frame per colour, step seconds each; draw marks each frame.</summary>
        public static void Gif(string file, int w, int h, double step, Action<Graphics> draw, params Color[] colors)
        {
            using (var sink = new GifSink(file, w, h))
            using (var b = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                for (int i = 0; i < colors.Length; i++)
                {
                    using (var g = Graphics.FromImage(b)) { g.Clear(colors[i]); if (draw != null) draw(g); }
                    sink.Add(b, TimeSpan.FromSeconds(i * step));
                }
                sink.Finish(TimeSpan.FromSeconds(colors.Length * step));
            }
        }

        public static string Probe(string file, string entries)
        {
            var p = Process.Start(new ProcessStartInfo("ffprobe", "-v error -count_frames -show_entries " + entries + " -of csv=p=0 \"" + file + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o.Trim();
        }
    }

    /// <summary>One tray app shared by a class's tests, exited after the last of them.</summary>
    public sealed class AppFixture : IDisposable
    {
        internal readonly TrayApp App = TestKit.NewApp();
        public void Dispose() { TestKit.Exit(App); }
    }
}
