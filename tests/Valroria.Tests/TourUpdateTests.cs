/*
 * The first-start tour and its coach marks in the editor, the welcome window, and the update check
 * against the update-server stand-in, through TrayApp, Updater and UpdateForm as the program joins them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Valroria.Tests.TestKit;

namespace Valroria.Tests
{
    /// <summary>
    /// Drives the tour, the welcome window and the update check through the same objects the
    /// running program uses.
    /// </summary>
    public class TourUpdateTests
    {
        /// <summary>
        /// Searches only the direct children of the parent and matches the text exactly. First
        /// throws if no button matches, which fails the test at that step.
        /// </summary>
        static FluentButton Button(Control parent, string text)
        {
            return parent.Controls.OfType<FluentButton>().First(b => b.Text == text);
        }

        [Fact]
        public void FirstStartShowsTourThatHandsOverToCoachMarks()
        {
            // With the saved settings file removed, the new TrayApp starts as if for the first
            // time, and the test expects the tour card to appear.
            Clean();
            File.Delete(Path.Combine(AppSettings.Dir, "settings.ini"));
            var app = new TrayApp();
            try
            {
                Pump(() => Application.OpenForms.OfType<TourCard>().Any(), 5000);
                var card = Application.OpenForms.OfType<TourCard>().Single();
                Assert.True(card.Visible);
                Assert.Equal(0, card.Index);
                // Starting again reveals the same card instead of a second one.
                Tour.Start(app);
                Assert.Single(Application.OpenForms.OfType<TourCard>());
                Pump(() => false, 600);   // the card's rise into place
                // The bottom edge is recorded after the card has risen into place, so the check
                // near the end compares two settled positions.
                int bottom = card.Bottom;

                // Each "try it" step hides the card, is ticked while it is hidden, and brings it back.
                Button(card, "Start the tour").PerformClick();
                // The answer is queued before "Try it now" so the selector that step opens is
                // dragged over a 100 × 60 area and a capture completes.
                Answer<RegionSelector>(sel => { Call(sel, "OnMouseDown", M(10, 10)); Call(sel, "OnMouseMove", M(110, 70)); Call(sel, "OnMouseUp", M(110, 70)); });
                Button(card, "Try it now").PerformClick();
                Assert.True(Pump(() => card.IsDone(1) && card.Visible), "no capture ticked the step");
                Button(card, "Next").PerformClick();
                Button(card, "Open the editor").PerformClick();
                var coach = Get<CoachTour>(card, "coach");
                // Every tip except the last moves on with "Next", and the last closes with "Done".
                // Each tip waits up to 3 s for its mark to become visible before the button is
                // clicked.
                for (int tip = 0; tip < CoachTour.Tips.Length; tip++)
                {
                    string label = tip == CoachTour.Tips.Length - 1 ? "Done" : "Next";
                    Assert.True(Pump(() => coach.Mark != null && coach.Mark.Visible, 3000), "no tip " + tip);
                    Button(coach.Mark, label).PerformClick();
                }
                Assert.True(Pump(() => card.IsDone(2) && card.Visible, 3000), "the editor walk did not end the step");
                Assert.Equal(bottom, card.Bottom);
                Assert.True(Button(card, "Back").Right < Button(card, "Open the editor").Left, "Back over the action");
            }
            finally { Exit(app); }
        }

        [Fact]
        public void WelcomeListsTheUsersShortcuts()
        {
            var app = NewApp();
            try
            {
                app.Settings.HkRegion = "Ctrl+Alt+R";
                app.ShowWelcome(false);
                var form = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Welcome to Valroria");
                var labels = form.Controls.OfType<Panel>().Single().Controls.OfType<FluentLabel>().Select(l => l.Text).ToList();
                Assert.Contains("Capture a region", labels);
                // The expected label is formatted through HotkeyDef, so the test follows whatever
                // display form the chord takes.
                Assert.Contains(HotkeyDef.Parse("Ctrl+Alt+R").ToString(), labels);
                app.ShowWelcome(true);
                // The !IsDisposed filter skips the first welcome window in case it is still
                // listed, which would otherwise make Single throw.
                form = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Welcome to Valroria" && !f.IsDisposed);
                labels = form.Controls.OfType<Panel>().Single().Controls.OfType<FluentLabel>().Select(l => l.Text).ToList();
                Assert.DoesNotContain("Capture a region", labels);
            }
            finally { Exit(app); }
        }

        [Fact]
        public void CheckFindsServedVersionAndSkipHidesIt()
        {
            // The -u flag turns off Python's output buffering, so the line with the port arrives
            // at once. The working directory is three levels above the output folder so the
            // relative script path resolves.
            var server = Process.Start(new ProcessStartInfo("python3", "-u stubs/update-server/server.py 0")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                WorkingDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."))
            });
            // The app is declared outside the try block so the finally block can reach it.
            TrayApp app = null;
            try
            {
                // The port is the text after the last colon. For example, a line ending in
                // ":43127" gives "43127".
                string port = server.StandardOutput.ReadLine().Split(':').Last();
                app = NewApp();
                app.Settings.UpdateFeed = "http://127.0.0.1:" + port + "/update.json";
                // Clearing any skipped version makes sure an earlier skip can't hide 3.3 from the
                // first check.
                app.Settings.SkipVersion = "";
                string status = null;
                Updater.Check(true, m => status = m);
                Pump(() => status != null, 10000);
                Assert.Equal("Valroria 3.3 is available.", status);

                // The tray menu offers it.
                Assert.Equal("Update to Valroria 3.3…", Menu(app, "Update to").Text);

                // Skip this version stores it, and the background check then passes over it.
                UpdateForm.ShowFor(app, Updater.Available);
                var form = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Update available");
                Button(form, "Skip this version").PerformClick();
                Assert.Equal("3.3", app.Settings.SkipVersion);
                // The status is reset so the wait below ends only on the new check's message, not
                // on the earlier one.
                status = null;
                Updater.Check(false, m => status = m);
                Pump(() => status != null, 10000);
                Assert.Null(Updater.Available);

                // A feed that can't be reached reports the error.
                app.Settings.UpdateFeed = "http://127.0.0.1:1/update.json";
                status = null;
                Updater.Check(true, m => status = m);
                Pump(() => status != null, 10000);
                Assert.StartsWith("Couldn't check for updates", status);
            }
            finally { server.Kill(); Exit(app); }
        }
    }
}
