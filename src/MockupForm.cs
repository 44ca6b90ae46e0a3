/*
 * Lets the user style a screenshot or imported clip and returns the styled image, or records a
 * video from it. The main constructor builds a settings column whose controls each write one field
 * of a shared MockupStyle and call Changed, which restarts a short timer that re-renders a
 * downscaled preview. Each control also registers a closure in sync, which is replayed whenever
 * code changes the style directly, so the controls show the new values. Video mode keeps a
 * MockupTimeline of keyframes: selecting a key loads it into the style, and edits are written back
 * into the selected key. Playback renders interpolated styles from a wall-clock timer. A
 * full-resolution render is made only by Full or when Run returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Valroria {
    /// <summary>Mockup designer: live preview plus every style control.</summary>
    internal class MockupForm : Form {
        /// <summary>
        /// Blocks until the dialog closes. Returns null on Cancel, and the style is then neither
        /// saved nor rendered.
        /// </summary>
        public static Bitmap Run(IWin32Window owner, TrayApp app, Bitmap img, string title) {
            using (var f = new MockupForm(app, img, title)) {
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                // Save failures are swallowed so that a settings write error never loses the
                // result. The final render uses the original image at scale 1, not the downscaled
                // preview.
                f.style.SaveTo(app.Settings);
                try { app.Settings.Save(); } catch { }
                Cursor.Current = Cursors.WaitCursor;
                return Mockup.Render(img, f.style, title, 1f);
            }
        }

        // Video mode for an imported clip: the same keyframes, but frame 0 is the clip's first frame and
        // exporting replays the clip instead of re-rendering one screenshot.
        public static void RunClip(IWin32Window owner, TrayApp app, ClipSource clip, Bitmap first, string title) {
            // The style is saved whatever button closed the dialog, because clip output is
            // produced by the Record action inside the dialog and not by a return value.
            using (var f = new MockupForm(app, first, title, clip)) {
                f.ShowDialog(owner);
                f.style.SaveTo(app.Settings);
                try { app.Settings.Save(); } catch { }
            }
        }
        private readonly AppSettings settings;
        private readonly TrayApp app;
        private readonly Bitmap source;
        /// <summary>
        /// Owned by the form and disposed with it, so callers of Full must not dispose it.
        /// </summary>
        private Bitmap full;       // full-resolution output, rendered on demand
        /// <summary>
        /// Built by StyleKey from every public field, so any style change makes the cached render
        /// stale.
        /// </summary>
        private string fullKey;    // the style the full render was made from
        private readonly FloatingActions actions;

        private readonly MockupStyle style;
        private readonly Bitmap previewSrc;
        /// <summary>
        /// Ratio of preview pixels to source pixels, at most 1. Renders get it so that sizes in
        /// pixels look the same at both resolutions.
        /// </summary>
        private readonly float previewScale;
        private readonly string title;
        private Bitmap preview;
        /// <summary>
        /// Written by every Render call that takes it as an out argument. It maps preview pixels to
        /// the screenshot's shape and source coordinates for mouse hit tests.
        /// </summary>
        private MockupLayout layout;
        /// <summary>
        /// Rectangle in view pixels where the preview was last painted; shownScale is its ratio to
        /// preview pixels. Both are set in PaintPreview and read by the mouse handlers.
        /// </summary>
        private Rectangle shown;
        private float shownScale = 1f;
        private readonly Panel view;
        /// <summary>
        /// Each change restarts this 60 ms timer, so a burst of slider ticks leads to one Rebuild
        /// once input pauses.
        /// </summary>
        private readonly Timer debounce = new Timer { Interval = 60 };
        /// <summary>
        /// One refresh closure per control. Replaying all of them copies the current style back
        /// into the controls after code changes the style directly.
        /// </summary>
        private readonly List<Action> sync = new List<Action>();

        // Video.
        private readonly SegmentedControl mode;
        private readonly SequenceBar seq;
        private readonly MockupTimeline timeline = new MockupTimeline();
        private readonly Timer player = new Timer { Interval = 33 };
        private readonly Dictionary<string, Bitmap> thumbs = new Dictionary<string, Bitmap>();
        private Bitmap tinySrc; private float tinyScale;   // cheap source for the thumbnail strip
        private Bitmap playSrc;                             // half-size source kept while playing
        /// <summary>
        /// loading is true only while LoadKey copies a key into the controls, so that Changed does
        /// not write the key back into itself. playing makes Changed skip writing to keys during
        /// playback.
        /// </summary>
        private bool videoMode, playing, loading;
        /// <summary>
        /// Playback position comes from the wall clock (playFrom plus time elapsed since
        /// playStart), so slow renders skip frames instead of slowing the animation.
        /// </summary>
        private DateTime playStart;
        private double playFrom;
        private Panel applyBar;

        // Where the source comes from: a captured bitmap, or an imported clip whose first frame is `source`.
        private readonly ClipSource clip;

        /// <summary>
        /// The chained constructor runs first, so applyBar, mode and timeline already exist here.
        /// clip is still null while that constructor runs.
        /// </summary>
        private MockupForm(TrayApp app, Bitmap first, string title, ClipSource clip) : this(app, first, title) {
            this.clip = clip;
            Text = "Video mockup";
            timeline.MinLength = clip.Length;   // the timeline lasts at least the clip's length
            applyBar.Visible = false;
            mode.Visible = false;
            // Set after clip is assigned, so the switch to video mode takes the clip branch of
            // SetVideo.
            mode.SelectedIndex = 1;             // straight into Video: there is nothing to switch between
        }

        private MockupForm(TrayApp app, Bitmap img, string title) {
            Anim.Intro(this);
            settings = app.Settings;
            this.app = app;
            source = img;
            // The style starts from the saved settings, so every dialog opens with the last look
            // that was used.
            style = MockupStyle.From(settings);
            // Free accounts get plain colours and their own image, nothing installed or imported. A locked
            // background saved by an earlier Pro session falls back to the first one.
            if (!Plan.IsPro && !Plan.FreeBackground(style.Background)) style.Background = "#F2F2F4";
            this.title = title;

            Text = "Mockup";
            Icon = app.AppIcon;
            Font = Theme.UI(10f);
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Prefers 1240×800 scaled for DPI, and shrinks to leave a 40-unit margin on the work
            // area of the screen that holds the cursor.
            ClientSize = new Size(Math.Min(Dpi.S(1240), wa.Width - Dpi.S(40)),
                                  Math.Min(Dpi.S(800), wa.Height - Dpi.S(40)));
            MinimumSize = new Size(Dpi.S(900), Dpi.S(560));
            // Set the title bar and caption colours once the native window exists.
            HandleCreated += (s, e) => Theme.StyleWindow(this);

            // Small source for the editor; full size only when saving.
            previewScale = Math.Min(1f, Math.Min(760f / img.Width, 520f / img.Height));
            // Example: a 1920×1080 capture gives previewScale min(1, 760/1920, 520/1080) ≈ 0.396,
            // so previewSrc is 760×427. Images smaller than 760×520 keep scale 1 and are never
            // enlarged. Math.Max keeps each side at least 1 pixel.
            previewSrc = new Bitmap(Math.Max(1, (int)(img.Width * previewScale)),
                                    Math.Max(1, (int)(img.Height * previewScale)));
            using (var g = Graphics.FromImage(previewSrc)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, new Rectangle(0, 0, previewSrc.Width, previewSrc.Height));
            }

            // Controls panel on the right side of the dialog.
            var panel = new StackPanel {
                Dock = DockStyle.Right, Width = Dpi.S(470),
                Padding = new Padding(Dpi.S(8), Dpi.S(18), Dpi.S(20), Dpi.S(20)), BackColor = Theme.Bg,
            };

            // Quick looks.
            var looks = new ButtonGrid { BackColor = Theme.Bg };
            // A look may change many fields. For a Basic user only the background is reverted when
            // it is locked, and the other fields of the look are kept.
            foreach (string look in Mockup.Looks) {
                string l = look;
                var b = new FluentButton(look, kind: ButtonKind.Standard);
                b.Click += (s, e) => {
                    string was = style.Background;
                    Mockup.ApplyLook(style, l);
                    if (!Plan.IsPro && !Plan.FreeBackground(style.Background)) style.Background = was;
                    // Sync runs before Changed, so the controls already show the look when the
                    // re-render is queued.
                    foreach (var a in sync) a();
                    Changed();
                };
                looks.Controls.Add(b);
            }
            panel.Controls.Add(Header("Quick looks"));
            panel.Controls.Add(looks);

            // Background.
            panel.Controls.Add(Header("Background"));
            // Opens on the current background's own category, with plain colours there for Basic.
            var browser = new BackgroundBrowser(style.Background);
            var picker = browser.Picker;
            // The lock rule here matches the rule applied when the style is loaded and when a look
            // is applied.
            picker.Locked = key => !Plan.IsPro && !Plan.FreeBackground(key);
            picker.ValueChanged += (a, b) => {
                // A refused locked background, or a cancelled image pick, puts the picker back on
                // the current background. The style itself is left as it was.
                if (!Plan.FreeBackground(picker.Value) && !Plan.Require("backgrounds")) {
                    picker.Value = style.Background; picker.Invalidate(); return;
                }
                if (picker.Value == "image" && !ChooseImage()) { picker.Value = style.Background; picker.Invalidate(); return; }
                style.Background = picker.Value;
                Changed();
            };
            sync.Add(() => browser.ShowValue(style.Background));
            panel.Controls.Add(new SettingCard(null, Mockup.Count + " backgrounds",
                "Gradients, meshes, glows and patterns. Basic has plain colours, a blurred copy of your screenshot and your own image").SetBottom(browser));

            // Camera blur and focus.
            panel.Controls.Add(Header("Camera"));
            // Focus blur and the focus point are stored on the style. PaintPreview shows the focus
            // marker whenever Blur is above zero.
            panel.Controls.Add(SliderCard("Focus blur", "Like a camera lens: sharp at the focus point, softer farther away. Click the preview to choose where to focus.", 0, 60,
                () => style.Blur, v => style.Blur = v, "px"));
            panel.Controls.Add(SliderCard("Sharp area", "How much stays in focus (depth of field)", 0, 90,
                () => style.FocusRange, v => style.FocusRange = v, "%"));
            var center = new FluentButton("Center focus", kind: ButtonKind.Standard) { Width = Dpi.S(130) };
            // Focus coordinates are thousandths of the source (see the click handler), so 500, 500
            // is the centre of the screenshot.
            center.Click += (s, e) => { style.FocusX = style.FocusY = 500; Changed(); };
            panel.Controls.Add(new SettingCard(null, "Focus point", "Click anywhere on the preview to focus there").Add(center));

            // Canvas padding and the whole placement.
            panel.Controls.Add(Header("Canvas"));
            // Each SliderCard reads its getter once for the initial value and writes through its
            // setter on every change.
            panel.Controls.Add(SliderCard("Padding", null, 0, 240, () => style.Padding, v => style.Padding = v, "px"));
            var sizeCard = SliderCard("Size", "Bigger or smaller on the background — past 100% it runs off the edges", 40, 150,
                () => style.Scale, v => style.Scale = v, "%");
            panel.Controls.Add(sizeCard);
            var even = new ToggleSwitch(style.Balance);
            // Even spacing takes over sizing, so the Size slider is disabled whenever Balance is
            // on. The toggle handler and the sync closure both keep this in step.
            sizeCard.Enabled = !style.Balance;
            even.CheckedChanged += (a, b) => { style.Balance = even.Checked; sizeCard.Enabled = !even.Checked; Changed(); };
            sync.Add(() => { even.Checked = style.Balance; sizeCard.Enabled = !style.Balance; });
            panel.Controls.Add(new SettingCard(null, "Even spacing",
                "Sizes the screenshot so the space around it is the same on every side — for 16:9, 4:3 and other fixed canvases").Add(even));
            panel.Controls.Add(SliderCard("Left / right", "Or drag the screenshot in the preview", -100, 100,
                () => style.OffsetX, v => style.OffsetX = v, "%"));
            panel.Controls.Add(SliderCard("Up / down", null, -100, 100,
                () => style.OffsetY, v => style.OffsetY = v, "%"));
            var recenter = new FluentButton("Center", kind: ButtonKind.Standard) { Width = Dpi.S(110) };
            recenter.Click += (s, e) => { style.OffsetX = style.OffsetY = 0; foreach (var a in sync) a(); Changed(); };
            panel.Controls.Add(new SettingCard(null, "Position", "Back to the middle of the canvas").Add(recenter));
            var aspect = new SegmentedControl(Mockup.Aspects.Select(a => a == "auto" ? "Auto" : a).ToArray());
            // IndexOf returns -1 for a value the list does not have, and Math.Max turns that into
            // the first option. The same pattern is used for frame, border colour and shadow.
            aspect.SelectedIndex = Math.Max(0, Array.IndexOf(Mockup.Aspects, style.Aspect));
            aspect.SelectedIndexChanged += (a, b) => { style.Aspect = Mockup.Aspects[aspect.SelectedIndex]; Changed(); };
            sync.Add(() => aspect.SelectedIndex = Math.Max(0, Array.IndexOf(Mockup.Aspects, style.Aspect)));
            panel.Controls.Add(new SettingCard(null, "Canvas size").SetBottom(aspect));

            // Window frame, corners and border.
            panel.Controls.Add(Header("Frame"));
            // FrameNames are the labels and Frames the stored keys, matched by index.
            var frame = new SegmentedControl(Mockup.FrameNames);
            frame.SelectedIndex = Math.Max(0, Array.IndexOf(Mockup.Frames, style.Frame));
            frame.SelectedIndexChanged += (a, b) => { style.Frame = Mockup.Frames[frame.SelectedIndex]; Changed(); };
            sync.Add(() => frame.SelectedIndex = Math.Max(0, Array.IndexOf(Mockup.Frames, style.Frame)));
            panel.Controls.Add(new SettingCard(null, "Window", "A browser tab, or a macOS or Windows title bar").SetBottom(frame));
            var dark = new ToggleSwitch(style.FrameDark);
            dark.CheckedChanged += (a, b) => { style.FrameDark = dark.Checked; Changed(); };
            sync.Add(() => dark.Checked = style.FrameDark);
            panel.Controls.Add(new SettingCard(null, "Dark frame").Add(dark));
            panel.Controls.Add(SliderCard("Corner radius", null, 0, 48, () => style.Radius, v => style.Radius = v, "px"));
            panel.Controls.Add(SliderCard("Border", "A thicker frame around the screenshot", 0, 40,
                () => style.Border, v => style.Border = v, "px"));
            // Stored keys, matched by index to the labels on the next line.
            string[] borderKeys = { "glass", "white", "black", "accent" };
            var bcol = new SegmentedControl(new[] { "Glass", "White", "Black", "Accent" });
            bcol.SelectedIndex = Math.Max(0, Array.IndexOf(borderKeys, style.BorderColor));
            bcol.SelectedIndexChanged += (a, b) => { style.BorderColor = borderKeys[bcol.SelectedIndex]; Changed(); };
            sync.Add(() => bcol.SelectedIndex = Math.Max(0, Array.IndexOf(borderKeys, style.BorderColor)));
            panel.Controls.Add(new SettingCard(null, "Border colour").SetBottom(bcol));

            // Shadow.
            panel.Controls.Add(Header("Shadow"));
            string[] shadowKeys = { "none", "small", "medium", "large" };
            var shadow = new SegmentedControl(new[] { "None", "Small", "Medium", "Large" });
            shadow.SelectedIndex = Math.Max(0, Array.IndexOf(shadowKeys, style.Shadow));
            shadow.SelectedIndexChanged += (a, b) => { style.Shadow = shadowKeys[shadow.SelectedIndex]; Changed(); };
            sync.Add(() => shadow.SelectedIndex = Math.Max(0, Array.IndexOf(shadowKeys, style.Shadow)));
            panel.Controls.Add(new SettingCard(null, "Drop shadow").SetBottom(shadow));

            // 3D perspective.
            panel.Controls.Add(Header("3D"));
            panel.Controls.Add(SliderCard("Tilt up / down", null, -40, 40, () => style.TiltX, v => style.TiltX = v, "°"));
            panel.Controls.Add(SliderCard("Turn left / right", null, -45, 45, () => style.TiltY, v => style.TiltY = v, "°"));
            panel.Controls.Add(SliderCard("Roll", "Rotate it flat on the canvas", -45, 45, () => style.RotZ, v => style.RotZ = v, "°"));
            panel.Controls.Add(SliderCard("Field of view", "Lower is flatter, higher is more dramatic perspective", 10, 120, () => style.Fov, v => style.Fov = v, "°"));
            var flat = new FluentButton("Reset 3D", kind: ButtonKind.Standard) { Width = Dpi.S(110) };
            flat.Click += (s, e) => {
                // A field of view of 45 counts as flat here, the same value the reset writes back.
                style.TiltX = style.TiltY = style.RotZ = 0; style.Fov = 45;
                foreach (var a in sync) a();
                Changed();
            };
            panel.Controls.Add(new SettingCard(null, "Flat again").Add(flat));

            // Apply / Cancel buttons. The bar sits in flow under the controls, so dragging the
            // scrollbar can never slide the buttons off or over the sliders.
            var buttons = applyBar = new Panel { Height = Dpi.S(56), Margin = new Padding(0, Dpi.S(12), 0, 0), BackColor = Theme.Bg };
            // Clicking Apply or Cancel closes the modal dialog with its DialogResult, which Run
            // checks.
            var ok = new FluentButton("Apply", "\uE73E", ButtonKind.Accent) {
                DialogResult = DialogResult.OK, Width = Dpi.S(120)
            };
            var cancel = new FluentButton("Cancel", kind: ButtonKind.Standard) {
                DialogResult = DialogResult.Cancel, Width = Dpi.S(110)
            };
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            // The buttons are aligned to the right edge on each layout pass: Cancel at the edge,
            // Apply 8 units to its left.
            buttons.Layout += (a, b) => {
                cancel.Location = new Point(buttons.Width - cancel.Width, Dpi.S(12));
                ok.Location = new Point(cancel.Left - Dpi.S(8) - ok.Width, Dpi.S(12));
            };
            panel.Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            // Live preview on the left.
            view = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas };
            // DoubleBuffered is protected on Control, so it is set through reflection to stop the
            // preview flickering on frequent repaints.
            typeof(Panel).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(view, true, null);
            view.Paint += PaintPreview;
            // Dragging the preview moves the screenshot; a plain click sets the focus point. Both go
            // through the same hit test, so the click never fires once the drag threshold is crossed.
            view.Cursor = Cursors.Cross;
            // State shared by the four mouse handlers below through the closures. dragged stays
            // true after MouseUp until MouseClick clears it.
            Point dragFrom = Point.Empty;
            int dragX0 = 0, dragY0 = 0;
            bool dragging = false, dragged = false;
            view.MouseDown += (s, e) => {
                // A drag starts only on a left press inside the painted preview.
                if (e.Button != MouseButtons.Left || layout == null || !shown.Contains(e.Location)) return;
                // Converts view pixels to preview-bitmap pixels, the coordinate space of
                // layout.Shape.
                var p = new PointF((e.X - shown.X) / shownScale, (e.Y - shown.Y) / shownScale);
                // Presses on the background and not on the screenshot start no drag, though they
                // can still set focus in MouseClick.
                if (!layout.Shape.Contains(p)) return;
                dragging = true; dragged = false; dragFrom = e.Location;
                dragX0 = style.OffsetX; dragY0 = style.OffsetY;
            };
            view.MouseMove += (s, e) => {
                if (!dragging || preview == null) return;
                var d = SystemInformation.DragSize;
                // Nothing moves until the pointer leaves the system drag rectangle around the
                // press point. Small jitter therefore stays a click.
                if (!dragged && Math.Abs(e.X - dragFrom.X) <= d.Width && Math.Abs(e.Y - dragFrom.Y) <= d.Height) return;
                dragged = true; view.Cursor = Cursors.SizeAll;
                float dx = (e.X - dragFrom.X) / shownScale, dy = (e.Y - dragFrom.Y) / shownScale;
                // Offset is a percentage of half the preview's size. Example: a 760-wide preview
                // dragged 190 preview pixels right adds round(190/380×100) = 50 to the starting
                // OffsetX, clamped to ±100.
                style.OffsetX = Math.Max(-100, Math.Min(100, dragX0 + (int)Math.Round(dx / (preview.Width / 2f) * 100f)));
                style.OffsetY = Math.Max(-100, Math.Min(100, dragY0 + (int)Math.Round(dy / (preview.Height / 2f) * 100f)));
                // Sliders are not synced while dragging; MouseUp syncs them once the drag is over.
                Changed();
            };
            view.MouseUp += (s, e) => { if (dragging && dragged) foreach (var a in sync) a(); dragging = false; view.Cursor = Cursors.Cross; };
            view.MouseClick += (s, e) => {
                // WinForms raises MouseClick after MouseUp, so the click that ends a drag arrives
                // here with dragged still set and is ignored.
                if (dragged) { dragged = false; return; }        // the click that ended a drag
                if (layout == null || !shown.Contains(e.Location)) return;
                // ToSource gives a nullable point in 0–1 source fractions; null means the click
                // missed the screenshot.
                var src = layout.ToSource(new PointF((e.X - shown.X) / shownScale, (e.Y - shown.Y) / shownScale));
                if (src == null) return;
                // Clamped to 0–1 and stored in thousandths, so a click a quarter of the way across
                // gives FocusX = 250.
                style.FocusX = (int)Math.Round(Math.Max(0f, Math.Min(1f, src.Value.X)) * 1000f);
                style.FocusY = (int)Math.Round(Math.Max(0f, Math.Min(1f, src.Value.Y)) * 1000f);
                Changed();
            };
            // Photo/Video switch floats centred over the top of the canvas.
            view.Resize += (a, b) => {
                // The Resize handler is attached before mode is assigned, so the null check covers
                // any resize that happens during construction.
                if (mode != null) mode.Location = new Point((view.Width - mode.Width) / 2, Dpi.S(12));
                view.Invalidate();
            };
            // parallel arrays for SegmentedControl (strings + icon glyphs aligned by index)
            var modeLabels = new[] { "Photo", "Video" };
            var modeGlyphs = new[] { "\uE722", "\uE714" }; // photo / video camera
            mode = new SegmentedControl(modeLabels, modeGlyphs) { Width = Dpi.S(240), Height = Dpi.S(38) };
            mode.SelectedIndexChanged += (s, e) => SetVideo(mode.SelectedIndex == 1);
            view.Controls.Add(mode);

            // Only the photo action buttons float on the canvas; the sequence has its own bar at the bottom.
            seq = new SequenceBar(timeline, Thumb) { Dock = DockStyle.Bottom, Visible = false };
            // Choosing a key copies it into the controls. Scrubbing stops playback first so that
            // PlayTick doesn't overwrite the scrubbed time.
            seq.SelectedChanged += i => LoadKey(i);
            seq.Scrubbed += t => { StopPlay(); ShowTime(t); };
            // Any edit to the sequence can change a key's look, so every cached thumbnail is
            // dropped.
            seq.Changed += () => {
                ClearThumbs();
                if (!playing) ShowTime(seq.Time);
            };
            seq.PlayClicked += TogglePlay;
            // Recording gets the full-resolution source and the clip, if there is one, and not the
            // preview bitmaps.
            seq.RecordClicked += () => { StopPlay(); MockupVideoExport.Record(this, app, source, style, timeline, title, seq.OutputHeight, seq.Fps, clip, null); };
            view.Controls.Add(seq);

            player.Tick += (s, e) => PlayTick();
            // FloatingActions receives the form, which is how it reaches Full and App.
            actions = new FloatingActions(this);
            view.Controls.Add(actions);

            // view is added before panel so the right-docked panel keeps its width and the filled
            // view takes the rest of the space.
            Controls.Add(view);
            Controls.Add(panel);
            debounce.Tick += (s, e) => { debounce.Stop(); Rebuild(); };
            // Renders the first preview synchronously, so the dialog never opens empty.
            Rebuild();
        }

        /// <summary>Section label in the settings column.</summary>
        private FluentLabel Header(string text) =>
            new FluentLabel(text, Theme.Semibold(9f), TextRole.Secondary, false) { Margin = new Padding(Dpi.S(4), Dpi.S(18), 0, Dpi.S(6)), Height = Dpi.S(22) };

        private SettingCard SliderCard(string titleText, string desc, int min, int max,
                                       Func<int> get, Action<int> set, string unit) {
            var sl = new FluentSlider(min, max, get()) { Width = Dpi.S(170) };
            var lbl = new FluentLabel(get() + " " + unit, Theme.UI(10f), TextRole.Secondary, false)
                      { Width = Dpi.S(56) };
            sl.ValueChanged += (a, b) => { set(sl.Value); lbl.Text = sl.Value + " " + unit; Changed(); };
            // Lets a direct style change move both the slider and its value label.
            sync.Add(() => { sl.Value = get(); lbl.Text = get() + " " + unit; });
            return new SettingCard(null, titleText, desc).Add(sl, lbl);
        }

        /// <summary>Pick an image for the image background. Keeps the current one on Cancel.</summary>
        private bool ChooseImage() {
            using (var dlg = new OpenFileDialog {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files|*.*"
            }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                // The file is opened only to check that it decodes, and is disposed at once so it
                // is not left locked. Only its path is stored in the style.
                try { using (Image.FromFile(dlg.FileName)) { } }
                catch {
                    MessageBox.Show(this, "That file couldn't be opened as an image.", "Valroria");
                    return false;
                }
                style.Image = dlg.FileName;
                return true;
            }
        }

        /// <summary>Something changed: re-render after a short pause so dragging a slider doesn't
        /// re-render on every tick.</summary>
        private void Changed() {
            // In video mode every edit is written into the selected keyframe and the time jumps to
            // that key's start, so the preview shows the key being edited. This is skipped during
            // playback and while LoadKey fills the controls.
            if (videoMode && !playing && !loading && timeline.Keys.Count > 0) {
                timeline.Keys[seq.Selected].Capture(style);
                seq.Time = timeline.StartOf(seq.Selected);
                ClearThumbs();
                seq.Invalidate();
            }
            // Stop then Start restarts the interval, so the render waits for 60 ms without
            // changes.
            debounce.Stop();
            debounce.Start();
        }

        /// <summary>Switch between the photo editor and the video timeline. The keyframes never leave the
        /// form, so neither pass throws away what the other one built.</summary>
        private void SetVideo(bool on) {
            videoMode = on;
            // Stops playback first so that switching modes never leaves the player timer running.
            StopPlay();
            actions.Visible = !on;
            seq.Visible = on;
            if (on && timeline.Keys.Count == 0) {
                // Three starting keys: flat, then tilted and turned one way, then the other.
                var a = MockupKey.From(style);
                a.TiltX = 0; a.TiltY = 0; a.RotZ = 0;
                var b = a.Clone();
                b.TiltX = 10; b.TiltY = -18; b.RotZ = -2; b.Scale = Math.Min(a.Scale, 86);
                var c = a.Clone();
                c.TiltX = 8; c.TiltY = 16; c.RotZ = 2; c.Scale = Math.Min(a.Scale, 86); c.Ease = "Smooth";
                timeline.Keys.AddRange(new[] { a, b, c });
                if (clip != null) {
                    // One second per keyframe for a real clip.
                    a.Seconds = b.Seconds = c.Seconds = 1f;
                    timeline.Fit();
                }
            }
            // Entering video selects the first key. Leaving re-renders the photo frame from the
            // style, which still holds the last loaded key's values.
            if (on) seq.Select(0, true); else Rebuild();
        }

        /// <summary>Load keyframe i into the controls and show it as its own frame.</summary>
        private void LoadKey(int i) {
            if (i < 0 || i >= timeline.Keys.Count) return;
            // The flag brackets the sync replay. Control events raised by it then reach Changed
            // without writing back into the key.
            loading = true;
            timeline.Keys[i].ApplyTo(style);
            foreach (var a in sync) a();
            loading = false;
            ShowTime(seq.Time);
        }

        private void TogglePlay() {
            if (playing) { StopPlay(); return; }
            // If playback is within 0.02 s of the end, it starts over from 0 instead of ending at
            // once.
            if (seq.Time >= timeline.Length - 0.02) seq.Time = 0;
            playFrom = seq.Time;
            playStart = DateTime.Now;
            playing = true;
            seq.SetPlaying(true);
            player.Start();
        }

        private void StopPlay() {
            // Returns early when nothing is playing, so callers can call it unconditionally. It
            // ends by reloading the selected key so the controls match it again.
            if (!playing) return;
            playing = false;
            player.Stop();
            seq.SetPlaying(false);
            LoadKey(seq.Selected);
        }

        private void PlayTick() {
            double t = playFrom + (DateTime.Now - playStart).TotalSeconds;
            // Clamps the last tick to the exact end. That frame renders at full preview quality
            // before playback stops.
            bool done = t >= timeline.Length;
            if (done) t = timeline.Length;
            double local;
            // BlockAt returns the index of the key whose block holds t, or a negative number when
            // there is none. Only a real index moves the selection.
            int block = timeline.BlockAt(t, out local);
            if (block >= 0) seq.Selected = block;
            ShowTime(t, fast: !done);
            if (done) StopPlay();
        }

        /// <summary>Show the video frame at time t.</summary>
        private void ShowTime(double t, bool fast = false) {
            seq.Time = t;
            seq.Invalidate();
            // The old bitmap is disposed only after the new one is assigned, so preview never
            // refers to a disposed image.
            var old = preview;
            preview = RenderAt(t, fast);
            if (old != null) old.Dispose();
            view.Invalidate();
        }

        /// <summary>t = -1 gives the photo editor's own frame.</summary>
        private Bitmap RenderAt(double t, bool fast) {
            // With t below 0 the editor's style is used unchanged. Otherwise the timeline
            // interpolates a style for that time from the keys.
            var s = t >= 0 ? timeline.StyleAt(style, t) : style;
            if (clip != null && t >= 0) {
                // The clip's own frame for this time, sized like the editor would size its still, so the two
                // modes never disagree about where the canvas edge is.
                float fs = fast ? previewScale / 2f : previewScale;
                // During fast playback the clip frame is fetched at half the preview scale, and
                // that same scale goes to Render.
                return Mockup.Render(clip.Preview(t, fs), s, title, fs, out layout);
            }
            if (!fast) return Mockup.Render(previewSrc, s, title, previewScale, out layout);
            // The half-size copy is built on first use and reused for the rest of the form's life.
            // previewSrc never changes, so the copy never goes stale.
            if (playSrc == null) {
                playSrc = new Bitmap(Math.Max(1, previewSrc.Width / 2), Math.Max(1, previewSrc.Height / 2));
                using (var g = Graphics.FromImage(playSrc)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(previewSrc, 0, 0, playSrc.Width, playSrc.Height);
                }
            }
            // The scale passed in is the copy's real ratio to the source. Example: with previewSrc
            // 760 wide and playSrc 380 wide it is previewScale / 2.
            return Mockup.Render(playSrc, s, title, previewScale * playSrc.Width / previewSrc.Width, out layout);
        }

        /// <summary>Thumbnail of keyframe i: the keyframe's own look over a small copy of the capture.</summary>
        private Bitmap Thumb(int i) {
            if (i < 0 || i >= timeline.Keys.Count) return null;
            if (tinySrc == null) {
                // The longest side is scaled to at most 160 pixels. Example: 760×427 gives r ≈
                // 0.21, so tinySrc is 160×89 and tinyScale is previewScale × r.
                float r = Math.Min(1f, 160f / Math.Max(previewSrc.Width, previewSrc.Height));
                tinySrc = new Bitmap(Math.Max(1, (int)(previewSrc.Width * r)), Math.Max(1, (int)(previewSrc.Height * r)));
                using (var g = Graphics.FromImage(tinySrc)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(previewSrc, 0, 0, tinySrc.Width, tinySrc.Height);
                }
                tinyScale = previewScale * r;
            }
            // The cache key combines the key index, the keyframe's signature, and the style fields
            // the thumbnail takes from the editor and not from the key.
            string key = i + "|" + timeline.Keys[i].Signature + "|" + style.Background + style.Frame +
                          style.Radius + style.Border + style.Shadow + style.Aspect;
            Bitmap b;
            if (!thumbs.TryGetValue(key, out b)) {
                var s = style.Clone();
                s.Video = true;
                // Blur is cleared before and after the key is applied, so thumbnails stay sharp
                // whatever blur the key carries.
                s.Blur = 0;
                timeline.Keys[i].ApplyTo(s);
                s.Blur = 0;
                b = Mockup.Render(tinySrc, s, title, tinyScale);
                // Cached bitmaps stay owned by this dictionary and are disposed by ClearThumbs.
                thumbs[key] = b;
            }
            return b;
        }

        private void ClearThumbs() {
            foreach (var b in thumbs.Values) b.Dispose();
            thumbs.Clear();
        }

        private string StyleKey() {
            var parts = new List<string>();
            // Only public fields of MockupStyle are read, each written as name=value, so the key
            // changes whenever any of those fields changes.
            foreach (var f in typeof(MockupStyle).GetFields())
                parts.Add(f.Name + "=" + f.GetValue(style));
            return string.Join(";", parts);
        }

        /// <summary>Full-resolution render of the current settings for the action buttons.</summary>
        public Bitmap Full() {
            // The full-resolution render is slow, so it is reused until the style key changes.
            string key = StyleKey();
            if (full == null || key != fullKey) {
                Cursor.Current = Cursors.WaitCursor;
                if (full != null) full.Dispose();
                full = Mockup.Render(source, style, title, 1f);
                fullKey = key;
                Cursor.Current = Cursors.Default;
            }
            return full;
        }

        public TrayApp App { get { return app; } }

        /// <summary>Re-render the preview for the current settings.</summary>
        private void Rebuild() {
            var old = preview;
            // In video mode the frame at the sequence's current time is rendered; otherwise
            // RenderAt gets -1, the photo frame.
            preview = RenderAt(videoMode ? seq.Time : -1, false);
            if (old != null) old.Dispose();
            view.Invalidate();
        }

        private void PaintPreview(object sender, PaintEventArgs e) {
            Graphics g = e.Graphics;
            int pad = Dpi.S(28);
            // The space below the preview is reserved for whichever is visible: the floating
            // actions in photo mode, or the sequence bar in video mode.
            int bottom = pad + (actions.Visible ? actions.Height + Dpi.S(16) : 0) + (seq.Visible ? seq.Height : 0);
            // The area starts 64 units down, leaving room for the mode switch, which sits 12 units
            // from the top and is 38 high.
            var area = new Rectangle(pad, Dpi.S(64), view.Width - pad * 2, view.Height - Dpi.S(64) - bottom);
            if (preview == null || area.Width < 10 || area.Height < 10) return;
            // Fit the mockup into the area, letting it grow a little larger than 100 %.
            float f = Math.Min(1.4f, Math.Min((float)area.Width / preview.Width, (float)area.Height / preview.Height));
            int w = (int)(preview.Width * f), h = (int)(preview.Height * f);
            var r = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
            // A checkerboard behind the mockup, so canvas framing — and it biting into the screenshot — is
            // obvious instead of reading as plain grey.
            int cell = Dpi.S(8);
            using (var light = new SolidBrush(Theme.IsDark ? Color.FromArgb(58, 58, 58) : Color.White))
            using (var dark = new SolidBrush(Theme.IsDark ? Color.FromArgb(44, 44, 44) : Color.FromArgb(225, 225, 225))) {
                // Clipping to the preview rectangle trims the last partial row and column of
                // cells.
                g.SetClip(r);
                for (int yy = r.Y; yy < r.Bottom; yy += cell)
                    for (int xx = r.X; xx < r.Right; xx += cell)
                        g.FillRectangle(((xx - r.X) / cell + (yy - r.Y) / cell) % 2 == 0 ? light : dark, xx, yy, cell, cell);
                g.ResetClip();
            }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(preview, r);
            // Recorded for the mouse handlers, which divide by shownScale to get back to preview
            // pixels.
            shown = r;
            shownScale = f;
            // Float the action buttons at the bottom of the canvas, under the mockup — or at the bottom
            // edge when the mockup fills the whole canvas.
            var loc = new Point(r.X + (r.Width - actions.Width) / 2,
                Math.Min(r.Bottom + Dpi.S(14), view.Height - actions.Height - Dpi.S(8)));
            // Moving the actions only when the location changes avoids a layout pass on every
            // paint.
            if (actions.Location != loc) actions.Location = loc;
            // Mark where the camera is looking once there is a point to show for it.
            if (layout != null && (style.Blur > 0 || style.Zoom > 100)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // layout.Focus is in preview pixels, so it is scaled by f and offset by the drawn
                // rectangle's corner.
                float cx = r.X + layout.Focus.X * f, cy = r.Y + layout.Focus.Y * f;
                float rr = Dpi.S(14);
                using (var shade = new Pen(Color.FromArgb(150, 0, 0, 0), Dpi.S(4)))
                    g.DrawEllipse(shade, cx - rr, cy - rr, rr * 2, rr * 2);
                using (var ring = new Pen(Color.White, Dpi.S(2)))
                    g.DrawEllipse(ring, cx - rr, cy - rr, rr * 2, rr * 2);
                g.FillEllipse(Brushes.White, cx - Dpi.S(3), cy - Dpi.S(3), Dpi.S(6), Dpi.S(6));
                TextRenderer.DrawText(g, "Click to set the focus point", Theme.UI(9f),
                    new Rectangle(0, Dpi.S(54), view.Width, Dpi.S(20)), Theme.TextSecondary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            }
        }

        protected override void Dispose(bool disposing) {
            // Releases every bitmap the form created or cached, including the full render handed
            // out by Full. source and clip came from the caller and are not disposed here.
            if (disposing) { debounce.Dispose(); player.Dispose(); ClearThumbs(); if (tinySrc != null) tinySrc.Dispose(); if (playSrc != null) playSrc.Dispose(); previewSrc.Dispose(); if (preview != null) preview.Dispose(); if (full != null) full.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
