/*
 * Builds two parts of the mockup editor's controls. BackgroundBrowser stacks a category tab strip
 * above a swatch picker: choosing a tab reloads the picker's rows for that category, recomputes
 * its own height and asks every ancestor to lay out again so the enclosing dialog follows.
 * FloatingActions is a pill-shaped row of three buttons acting on the image from form.Full, read
 * at click time. Its export menu lists save targets and a sharpness slider whose value applies at
 * once and is written to settings when the menu closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valroria {
    /// <summary>Category tabs plus the picker for the selected category.</summary>
    internal class BackgroundBrowser : FluentControl {
        public readonly SwatchPicker Picker;
        readonly SegmentedControl tabs;

        public BackgroundBrowser (string value) {
            int cat = Mockup.CategoryOf (value);
            tabs = new SegmentedControl (Mockup.Categories) { Height = S (36) };
            // The first tab comes from the value's category, so the picker opens on rows that
            // contain it. This assignment runs before the handler below is attached, so it does
            // not trigger SwitchTo.
            tabs.SelectedIndex = cat;
            Picker = new SwatchPicker (Mockup.RowsFor (cat), value);
            tabs.SelectedIndexChanged += (s, e) => SwitchTo (tabs.SelectedIndex);
            Controls.Add (tabs);
            Controls.Add (Picker);
            Height = Want;
        }

        /// <summary>
        /// Stacked height is the tab strip, a fixed gap, then the picker. OnLayout uses the same
        /// gap, so measuring and placing agree.
        /// </summary>
        int Want { get { return tabs.Height + S (14) + Picker.Height; } }

        /// <summary>Selects a value, switching to its category when needed.</summary>
        public void ShowValue (string value) {
            Picker.Value = value;
            int cat = Mockup.CategoryOf (value);
            // A tab change raises SelectedIndexChanged, which reloads the rows through SwitchTo.
            // Only when the category is unchanged does the picker need an explicit repaint to show
            // the new selection.
            if (cat != tabs.SelectedIndex) tabs.SelectedIndex = cat; else Picker.Invalidate ();
        }

        void SwitchTo (int cat) {
            Picker.SetRows (Mockup.RowsFor (cat));
            // Height must change before the ancestors lay out, because StackHeight reports Want to
            // them.
            Height = Want;
            // Resize the dialog so the window matches the shorter/taller content.
            for (Control c = Parent; c != null; c = c.Parent) c.PerformLayout ();
        }

        public override int StackHeight (int width) { return Want; }

        protected override void OnLayout (LayoutEventArgs e) {
            base.OnLayout (e);
            // Guards layout passes that arrive before the constructor has created the tabs and
            // picker.
            if (tabs == null) return;
            tabs.SetBounds (0, 0, Width, tabs.Height);
            Picker.SetBounds (0, tabs.Height + S (14), Width, Picker.Height);
        }

        protected override void OnPaint (PaintEventArgs e) {
            e.Graphics.Clear (BackColor);
        }
    }

    /// <summary>
    /// Copy, export and share for the image editor. Lives in the image’s
    /// own window so its settings dialog can never cover it, and so these
    /// actions act on what you are looking at rather than on the capture.
    /// </summary>
    internal class FloatingActions : FluentControl {
        readonly MockupForm form;
        readonly FluentButton copy, export, share;

        public FloatingActions (MockupForm form) {
            this.form = form;
            copy   = new FluentButton ("Copy",   "\uE8C8", ButtonKind.Accent);
            export = new FluentButton ("Export", "\uE896", ButtonKind.Subtle);
            share  = new FluentButton ("Share",  "\uE72D", ButtonKind.Subtle);
            // Each button is sized to its preferred width plus a small margin first, because the
            // placement loop below positions them by width.
            foreach (var b in new[] { copy, export, share }) {
                b.Height = S (34);
                b.Width = b.GetPreferredSize (Size.Empty).Width + S (6);
            }
            copy.Click   += (s, e) => Copy ();
            export.Click += (s, e) => ExportMenu ();
            // form.Full is passed uncalled, as a method, so the share menu gets a way to render
            // the image rather than an image made now.
            share.Click  += (s, e) => Sharing.ShowMenu (share, new Point (0, share.Height + S (4)), form.App, form.Full);

            Controls.AddRange (new Control[] { copy, export, share });
            int pad = S (6), gap = S (4), x = pad;
            // Places the buttons left to right, each one gap after the previous. The width then
            // becomes pad + w1 + gap + w2 + gap + w3 + pad, with the trailing gap taken back off.
            // The height is one button plus padding above and below.
            foreach (Control c in Controls) { c.Location = new Point (x, pad); x += c.Width + gap; }
            Size = new Size (x - gap + pad, S (34) + pad * 2);
            BackColor = Theme.Canvas;
            foreach (Control c in Controls) c.BackColor = Theme.Flyout;
        }

        /// <summary>
        /// Repeats the constructor's colour assignments, so the two must be kept in step.
        /// </summary>
        protected override void OnThemeChanged () {
            BackColor = Theme.Canvas;
            foreach (Control c in Controls) c.BackColor = Theme.Flyout;
            Invalidate (true);
        }

        protected override void OnPaint (PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear (BackColor);
            // Inset by half a pixel so the 1-pixel stroke falls on pixel centres. A radius of half
            // the height makes the ends fully round, and clearing first leaves the canvas colour
            // in the corners.
            var rc = new RectangleF (0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound (g, rc, rc.Height / 2f, Theme.Flyout);
            Theme.DrawRound (g, rc, rc.Height / 2f, Theme.Stroke, 1f);
        }

        void Copy () {
            // If the clipboard copy fails, nothing else happens: no sound and no label change.
            if (!ImageUtil.CopyToClipboard (form.Full ())) return;
            Sound.Play (form.App.Settings);
            copy.Text = "Copied";
            // A one-shot timer restores the label after 1.4 seconds and disposes itself. The
            // IsDisposed check covers a window closed in the meantime.
            var t = new Timer { Interval = 1400 };
            t.Tick += (s, e) => { t.Stop (); t.Dispose (); if (!copy.IsDisposed) copy.Text = "Copy"; };
            t.Start ();
        }

        /// <summary>Save choices and, under them, how sharp an export is — adjustable in place.</summary>
        void ExportMenu () {
            var app = form.App;
            var m = Menus.Create (false);
            Menus.Item (m.Items, "Save as…", null, () => {
                // A null path means the dialog was cancelled, so nothing is saved.
                string p = app.AskSavePath (form);
                if (p != null) { try { app.SaveImage (form.Full (), p); } catch (Exception ex) { MessageBox.Show (form, ex.Message, "Valroria"); } }
            });
            Menus.Item (m.Items, "Quick save to Valroria folder", null, () => {
                // The folder is created first because the next save path may point into a folder
                // that does not exist yet.
                try { string p = app.NextSavePath (); System.IO.Directory.CreateDirectory (System.IO.Path.GetDirectoryName (p)); app.SaveImage (form.Full (), p); QuickFolders.Saved (System.IO.Path.GetDirectoryName (p), p); }
                catch (Exception ex) { MessageBox.Show (form, ex.Message, "Valroria"); }
            });
            foreach (var folder in QuickFolders.List (app.Settings)) {
                // A per-iteration local that the click handler closes over, so each item saves to
                // its own folder.
                string f = folder;
                var item = new ToolStripMenuItem ("Save to " + QuickFolders.Name (f), QuickFolders.Icon (f, S (16)),
                    (s, e) => { try { QuickFolders.Saved (f, QuickFolders.SaveImage (app, f, form.Full ())); } catch (Exception ex) { MessageBox.Show (form, ex.Message, "Valroria"); } });
                item.Padding = new Padding (S (8), S (5), S (8), S (5));
                m.Items.Add (item);
            }

            m.Items.Add (new ToolStripSeparator ());
            var notes = new[] { "actual pixels", "sharper when enlarged", "sharper still", "sharpest, biggest files" };
            // A disabled item serves as a label. Indexing notes requires ExportScale to stay
            // within 1..4, one entry per step.
            var head = new ToolStripMenuItem ("Export size  ·  " + notes[ImageUtil.ExportScale - 1]) {
                Enabled = false, Padding = new Padding (S (8), S (6), S (8), 0) };
            m.Items.Add (head);
            // The callback updates the live scale, the stored setting and the label together. The
            // setting is only persisted when the menu closes.
            var slider = SettingsForm.ExportSlider (v => {
                ImageUtil.ExportScale = v;             // takes effect on the next save or copy
                app.Settings.ExportScale = v;
                head.Text = "Export size  ·  " + notes[v - 1];
            });
            slider.Width = S (260);
            slider.BackColor = Theme.Flyout;
            var host = new ToolStripControlHost (slider);
            host.AutoSize = false;
            host.Size = new Size (slider.Width + S (8), slider.Height + S (6));
            host.Margin = new Padding (S (4), 0, S (4), S (4));
            host.BackColor = Theme.Flyout;
            m.Items.Add (host);
            // A failure to save settings is ignored so the menu still closes. Disposal is posted
            // rather than done inside the menu's own Closed handler.
            m.Closed += (s, e) => { try { app.Settings.Save (); } catch { }
                BeginInvoke (new Action (m.Dispose)); };
            m.Show (export, new Point (0, export.Height + S (4)));
        }
    }
}
